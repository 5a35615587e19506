/*
 * Checks movie recording on a simulated Canon body: prepare, start and stop, the movie pulled from
 * the card, and the errors when no card is present or nothing is recording.
 */
namespace DradeLix.Tests;

public class RecordingTests : BridgeTest
{
    [Fact]
    public void Recording_PullsTheNewMovieFromTheCard()
    {
        Bridge.AddBody(Cameras, "Canon EOS 90D");
        var folder = Path.Combine(Cameras, "Canon EOS 90D", "SD", "DCIM", "100CANON");
        Directory.CreateDirectory(folder);
        // An older movie already on the card makes the test fail unless the bridge takes the file
        // this recording added.
        File.WriteAllText(Path.Combine(folder, "MVI_0001.MOV"), "an older movie");
        var bridge = Track(new Bridge(Cameras));

        Assert.Equal("prepared", bridge.Data("prepareRecording").GetProperty("status").GetString());
        // A second prepare is accepted and only logged as already prepared.
        bridge.Data("prepareRecording");
        bridge.WaitForLog("[record] already prepared");
        Assert.Equal("started", bridge.Data("startRecording", Capture("movie.mp4")).GetProperty("status").GetString());
        // Liveview frames must keep arriving while the movie records.
        int framesAtStart = bridge.FrameCount();
        Thread.Sleep(1200);
        Assert.True(bridge.FrameCount() > framesAtStart);

        var path = bridge.Data("stopRecording").GetProperty("outputPath").GetString()!;
        // The requested name keeps its stem but takes the card file's extension: movie.mp4 comes
        // back as movie.MOV.
        Assert.Equal(Path.Combine(Output, "movie.MOV"), path);
        var movie = File.ReadAllBytes(path);
        // The movie must be made of whole copies of the scene, the first copy at its start.
        Assert.True(movie.Length >= Bridge.Scene.Length && movie.Length % Bridge.Scene.Length == 0);
        Assert.Equal(Bridge.Scene, movie[..Bridge.Scene.Length]);
        // The card keeps both movies; the new one is MVI_0002.MOV.
        Assert.Equal(new[] { "MVI_0001.MOV", "MVI_0002.MOV" }, CardFiles("Canon EOS 90D"));
    }

    [Fact]
    public void StartRecordingWithNoCard_HintsAtTheSoftwareMovieSwitch()
    {
        Bridge.AddBody(Cameras, "Canon EOS 90D", card: false);
        var bridge = Track(new Bridge(Cameras));
        Assert.Contains("software movie switch engaged", bridge.Error("startRecording", Capture("movie.mov")));
    }

    [Fact]
    public void StopRecordingWithNothingRecording_IsAnErrorAndTheNextStartPreparesAgain()
    {
        var bridge = Start("Canon EOS 90D");
        bridge.Data("prepareRecording");
        Assert.StartsWith("StopRecording failed", bridge.Error("stopRecording"));
        // The failed stop left movie mode, so the next start must not skip the setup.
        Assert.Equal("started", bridge.Data("startRecording", Capture("movie.mov")).GetProperty("status").GetString());
    }
}
