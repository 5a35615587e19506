/*
 * Drives the bridge against simulated Nikon and other bodies and checks what reaches the host:
 * captures read from camera memory or pulled from the card, liveview frames, the wrapper chosen
 * for each model, photos queued by the body's own shutter, and refused recording. Each test starts
 * a bridge for one body and sends commands through Data when a result is expected or Error when a
 * failure is. Every image is compared byte for byte with Bridge.Scene.
 */
namespace DradeLix.Tests;

public class NikonTests : BridgeTest
{
    [Fact]
    public void CaptureOnD300_IsReadOutOfTheCameraRam()
    {
        var bridge = Start("Nikon D300");
        var path = bridge.Data("capture", Capture("shot.jpg")).GetProperty("outputPath").GetString()!;
        // The D300 capture lands under the requested name in Output and leaves the card empty, so
        // the image has to come from camera memory rather than from a copy on the card.
        Assert.Equal(Path.Combine(Output, "shot.jpg"), path);
        Assert.Equal(Bridge.Scene, File.ReadAllBytes(path));
        Assert.Empty(CardFiles("Nikon D300"));

        // skipAutofocus asks for a capture without autofocus; the log must not report that the
        // wrapper lacks a no-AF capture.
        var noAf = bridge.Data("capture", Capture("noaf.jpg", new { skipAutofocus = true })).GetProperty("outputPath").GetString()!;
        Assert.Equal(Bridge.Scene, File.ReadAllBytes(noAf));
        Assert.False(bridge.HasLog("has no no-AF capture"));
    }

    [Fact]
    public void CaptureWithEmptyOutputDir_IsAnError()
    {
        var bridge = Start("Nikon D300");
        // An empty outputDir must come back as an error, not as a path.
        bridge.Error("capture", new { outputDir = "", filename = "x.jpg" });
    }

    [Fact]
    public void Liveview_StreamsTrimmedJpegFrames()
    {
        var bridge = Start("Nikon D300");
        Assert.Equal("started", bridge.Data("startLiveview").GetProperty("status").GetString());
        bridge.WaitForFrames(5);
        // The count is read after five frames and again after five more, and it must have grown,
        // so liveviewFrameCount follows frames as they stream rather than being fixed.
        int first = bridge.Data("getCapabilities").GetProperty("liveviewFrameCount").GetInt32();
        bridge.WaitForFrames(bridge.FrameCount() + 5);
        Assert.True(bridge.Data("getCapabilities").GetProperty("liveviewFrameCount").GetInt32() > first);
        Assert.Equal("stopped", bridge.Data("stopLiveview").GetProperty("status").GetString());
        // Frames is locked while it is read because other code may still be adding to it; every
        // frame must equal the scene exactly, with no bytes around the JPEG.
        lock (bridge.Frames)
            Assert.All(bridge.Frames, frame => Assert.Equal(Bridge.Scene, frame));
    }

    [Fact]
    public void Z30_ConnectsWithTheD600WrapperStreamsLiveviewAndCapturesOntoTheCard()
    {
        var bridge = Start("Nikon Z 30");
        // The Z 30 gets the NikonD600Base wrapper, and unlike the D300 its capture is written to
        // the card as DSC_0001.JPG.
        bridge.WaitForLog("Camera connected: Nikon Z 30 (wrapper=CameraControl.Devices.Nikon.NikonD600Base)");
        bridge.Data("startLiveview");
        bridge.WaitForFrames(3);
        bridge.Data("stopLiveview");

        var path = bridge.Data("capture", Capture("z.jpg")).GetProperty("outputPath").GetString()!;
        Assert.Equal(Bridge.Scene, File.ReadAllBytes(path));
        Assert.Equal(new[] { "DSC_0001.JPG" }, CardFiles("Nikon Z 30"));
    }

    [Fact]
    public void UnknownModel_CapturesThroughTheWiaWrapperAndRefusesLiveview()
    {
        var bridge = Start("Sony A7");
        bridge.WaitForLog("wrapper=CameraControl.Devices.Wia.WiaCameraDevice");
        var path = bridge.Data("capture", Capture("wia.jpg")).GetProperty("outputPath").GetString()!;
        Assert.Equal(Bridge.Scene, File.ReadAllBytes(path));
        // The WIA wrapper has no liveview: the refusal reaches the host.
        Assert.StartsWith("StartLiveView failed", bridge.Error("startLiveview"));
        Assert.False(bridge.Data("getCapabilities").GetProperty("liveviewActive").GetBoolean());
    }

    [Fact]
    public void BodyShutter_QueuesThePhotoUntilTheHostTakesIt()
    {
        var bridge = Start("Nikon D300");
        bridge.WaitForLog("Camera connected");
        // An empty file named shutter in the body's folder fires the simulated body's own shutter.
        File.WriteAllText(Path.Combine(Cameras, "Nikon D300", "shutter"), "");

        var capture = bridge.WaitForShutterCapture();
        // The queued photo carries an id and an age; taking it by id saves it and empties the
        // list, and an id that was never queued, such as 999, is an error.
        Assert.True(capture.GetProperty("ageMs").GetInt64() >= 0);
        var taken = bridge.Data("takeShutterCapture", new { id = capture.GetProperty("id").GetInt32(), outputDir = Output, filename = "own.jpg" });
        Assert.Equal(Bridge.Scene, File.ReadAllBytes(taken.GetProperty("outputPath").GetString()!));
        Assert.Empty(bridge.Data("listShutterCaptures").GetProperty("captures").EnumerateArray());
        Assert.Contains("No shutter capture", bridge.Error("takeShutterCapture", new { id = 999, outputDir = Output, filename = "x.jpg" }));
    }

    [Fact]
    public void PrepareRecording_NeedsAnEdsdkHandle()
    {
        var bridge = Start("Nikon D300");
        // A Nikon body gets the exact EDSDK error text, with no recording attempted.
        Assert.Equal("Could not obtain EDSDK camera handle — direct movie recording requires native EDSDK access", bridge.Error("prepareRecording"));
    }
}
