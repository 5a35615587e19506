/*
 * Runs the bridge against simulated Canon bodies. Each body is a folder under Cameras whose
 * SD/DCIM tree is its card. Tests check replies, log lines and the files left on the card and in
 * Output. A test that must seed the card first calls Bridge.AddBody and builds a tracked Bridge
 * itself instead of calling Start.
 */
namespace DradeLix.Tests;

public class CanonTests : BridgeTest
{
    [Fact]
    public void Start90D_SetsSaveToCameraAndProbesRemoteEvf()
    {
        // At startup the 90D must be set to SaveTo=Camera and its remote-EVF probe must succeed,
        // and the capabilities must then report both probe flags as true.
        var bridge = Start("Canon EOS 90D");
        bridge.WaitForLog("[config] SaveTo=Camera err=0x00000000");
        bridge.WaitForLog("hasRemoteEvf=True");
        var caps = bridge.Data("getCapabilities");
        Assert.True(caps.GetProperty("evfProbed").GetBoolean());
        Assert.True(caps.GetProperty("evfPropertyOk").GetBoolean());
    }

    [Fact]
    public void Capture_PullsTheNewPhotoFromTheCard()
    {
        Bridge.AddBody(Cameras, "Canon EOS 90D");
        var dcim = Path.Combine(Cameras, "Canon EOS 90D", "SD", "DCIM");
        // Two older photos sit in separate folders, IMG_0007 in 100CANON and IMG_0012 in 101CANON.
        // The expected new file, IMG_0013, shows that numbering continues from the highest number
        // across all folders.
        foreach (var old in new[] { "100CANON/IMG_0007.JPG", "101CANON/IMG_0012.JPG" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dcim, old))!);
            File.WriteAllText(Path.Combine(dcim, old), "an older photo");
        }
        var bridge = Track(new Bridge(Cameras));

        var path = bridge.Data("capture", Capture("shot.png")).GetProperty("outputPath").GetString()!;
        // Asked for shot.png, the bridge writes shot.JPG, keeping the base name and taking the
        // extension from the card file.
        Assert.Equal(Path.Combine(Output, "shot.JPG"), path);
        Assert.Equal(Bridge.Scene, File.ReadAllBytes(path));
        Assert.Equal(new[] { "IMG_0007.JPG", "IMG_0012.JPG", "IMG_0013.JPG" }, CardFiles("Canon EOS 90D"));
    }

    [Fact]
    public void CaptureSkippingTheCard_ComesThroughSaveToHost()
    {
        var bridge = Start("Canon EOS 90D");
        // With skipSdCard the photo must come through SaveTo=Host, so the card stays empty.
        var path = bridge.Data("capture", Capture("host.jpg", new { skipSdCard = true })).GetProperty("outputPath").GetString()!;
        Assert.Equal(Bridge.Scene, File.ReadAllBytes(path));
        bridge.WaitForLog("[capture] SaveTo=Host err=0x00000000");
        Assert.Empty(CardFiles("Canon EOS 90D"));
    }

    [Fact]
    public void FastShutter_AppliesSaveToHostOnceAndCaptureFiresStraightAway()
    {
        var bridge = Start("Canon EOS 90D");
        // Enabling fast shutter applies SaveTo=Host up front, so the capture finds it already set
        // and fires straight away.
        Assert.True(bridge.Data("setFastShutter", new { enabled = true }).GetProperty("applied").GetBoolean());
        var path = bridge.Data("capture", Capture("fast.jpg", new { skipSdCard = true, fastShutter = true })).GetProperty("outputPath").GetString()!;
        Assert.Equal(Bridge.Scene, File.ReadAllBytes(path));
        bridge.WaitForLog("fast shutter: camera already in SaveTo=Host — firing straight away");
        // Turning fast shutter off is expected to report applied=false.
        Assert.False(bridge.Data("setFastShutter", new { enabled = false }).GetProperty("applied").GetBoolean());
    }

    [Fact]
    public void CaptureWithoutAutofocus_PressesTheShutterFullyAndPullsFromTheCard()
    {
        var bridge = Start("Canon EOS 90D");
        var path = bridge.Data("capture", Capture("noaf.jpg", new { skipAutofocus = true })).GetProperty("outputPath").GetString()!;
        Assert.Equal(Bridge.Scene, File.ReadAllBytes(path));
        // skipAutofocus becomes a full non-AF press, and without skipSdCard the photo lands on the
        // card as IMG_0001.
        bridge.WaitForLog("PressShutterButton(Completely_NonAF) err=0x00000000");
        Assert.Equal(new[] { "IMG_0001.JPG" }, CardFiles("Canon EOS 90D"));
    }

    [Fact]
    public void BodyWithoutRemoteEvf_PullsFromTheCardAndHasNoFastShutter()
    {
        // The 2000D has no remote EVF, so skipSdCard is logged as ignored, the photo goes to the
        // card and fast shutter is not applied.
        var bridge = Start("Canon EOS 2000D");
        var path = bridge.Data("capture", Capture("rebel.jpg", new { skipSdCard = true })).GetProperty("outputPath").GetString()!;
        Assert.Equal(Bridge.Scene, File.ReadAllBytes(path));
        bridge.WaitForLog("skipSdCard=true ignored");
        Assert.Equal(new[] { "IMG_0001.JPG" }, CardFiles("Canon EOS 2000D"));
        Assert.False(bridge.Data("setFastShutter", new { enabled = true }).GetProperty("applied").GetBoolean());
    }

    [Fact]
    public void CaptureWithNoCard_IsRefusedByTheBody()
    {
        // With card: false the body is refused the capture, and the error text must carry code
        // 0x00008D06.
        Bridge.AddBody(Cameras, "Canon EOS 2000D", card: false);
        var bridge = Track(new Bridge(Cameras));
        Assert.Contains("0x00008D06", bridge.Error("capture", Capture("none.jpg")));
    }

    [Fact]
    public void Liveview_StreamsTheScene()
    {
        var bridge = Start("Canon EOS 90D");
        bridge.Data("startLiveview");
        bridge.WaitForFrames(3);
        // Frames is read under a lock on the list itself, and the first frame must equal the scene
        // bytes.
        lock (bridge.Frames)
            Assert.Equal(Bridge.Scene, bridge.Frames[0]);
    }

    [Fact]
    public void BodyShutter_IsDownloadedThroughEdsdkAndQueued()
    {
        var bridge = Start("Canon EOS 90D");
        bridge.WaitForLog("Camera connected");
        // An empty file named shutter in the body folder presses the shutter on the body. The new
        // card file must be reported as a shutter capture, and takeShutterCapture with that id
        // writes it under the requested name.
        File.WriteAllText(Path.Combine(Cameras, "Canon EOS 90D", "shutter"), "");

        var capture = bridge.WaitForShutterCapture();
        Assert.Equal("IMG_0001.JPG", capture.GetProperty("fileName").GetString());
        var taken = bridge.Data("takeShutterCapture", new { id = capture.GetProperty("id").GetInt32(), outputDir = Output, filename = "own.jpg" });
        Assert.Equal(Bridge.Scene, File.ReadAllBytes(taken.GetProperty("outputPath").GetString()!));
    }
}
