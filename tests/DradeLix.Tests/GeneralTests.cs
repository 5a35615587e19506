/*
 * Checks behaviour of the bridge process that does not depend on the brand, using no body or a
 * simulated Nikon D300. Covered are detection, capabilities, settings, unplugging and plugging
 * back in, and three ways the process ends: the shutdown command, stdin closing and the parent
 * process exiting.
 */
using System.Diagnostics;

namespace DradeLix.Tests;

public class GeneralTests : BridgeTest
{
    [Fact]
    public void StartWithNoBody_LogsAndDetectAnswers404()
    {
        // With no body folder, startup logs that no camera was found, detect answers 404 and
        // capabilities report connected=false.
        var bridge = Track(new Bridge(Cameras));
        bridge.WaitForLog("No camera detected on startup");
        Assert.Equal(404, bridge.Data("detect").GetProperty("status").GetInt32());
        Assert.False(bridge.Data("getCapabilities").GetProperty("connected").GetBoolean());
    }

    [Fact]
    public void StartWithNikonD300_ConnectsDetectsListsAndReportsCapabilities()
    {
        var bridge = Start("Nikon D300");
        // The cameraConnected event must name the model and carry a non-empty id.
        var connected = bridge.WaitFor(m => m.TryGetProperty("event", out var e) && e.GetString() == "cameraConnected");
        Assert.Equal("Nikon D300", connected.GetProperty("data").GetProperty("model").GetString());
        Assert.False(string.IsNullOrEmpty(connected.GetProperty("data").GetProperty("id").GetString()));

        Assert.Equal(200, bridge.Data("detect").GetProperty("status").GetInt32());
        var cameras = bridge.Data("listCameras").GetProperty("cameras");
        Assert.Equal("Nikon D300", Assert.Single(cameras.EnumerateArray()).GetProperty("model").GetString());
        var caps = bridge.Data("getCapabilities");
        Assert.True(caps.GetProperty("connected").GetBoolean());
        Assert.Equal("Nikon D300", caps.GetProperty("deviceName").GetString());
        // evfProbed is expected to be false for this Nikon body.
        Assert.False(caps.GetProperty("evfProbed").GetBoolean());
        // The library's console chatter while connecting never reaches the JSON stream.
        Assert.Empty(bridge.NotJson);
    }

    [Fact]
    public void Settings_ListedValueIsTakenOtherValueLeavesOldUnknownPropertyFails()
    {
        var bridge = Start("Nikon D300");
        foreach (var property in new[] { "iso", "aperture", "shutterspeed", "exposurecompensation", "whitebalance" })
        {
            var read = bridge.Data("getSetting", new { property });
            var current = read.GetProperty("currentValue").GetString();
            // The test picks the first listed option that differs from the current value. First
            // throws if none differs, so every property needs at least two distinct options.
            var other = read.GetProperty("options").EnumerateArray().Select(o => o.GetProperty("value").GetString()).First(v => v != current);

            var set = bridge.Data("setSetting", new { property, value = other });
            Assert.Equal(other, set.GetProperty("currentValue").GetString());
            // An unlisted value is not an error, and the previous value stays current. Only an
            // unknown property name such as zoom produces an error.
            var refused = bridge.Data("setSetting", new { property, value = "not-a-value" });
            Assert.Equal(other, refused.GetProperty("currentValue").GetString());
        }
        Assert.Contains("Unknown property", bridge.Error("setSetting", new { property = "zoom", value = "2" }));
    }

    [Fact]
    public void UnplugAndPlugAgain_DetectFollowsTheBody()
    {
        var bridge = Start("Nikon D300");
        Assert.Equal(200, bridge.Data("detect").GetProperty("status").GetInt32());

        var body = Path.Combine(Cameras, "Nikon D300");
        var away = Path.Combine(Root, "unplugged");
        // Moving the body folder out of Cameras acts as unplugging it, and detect must answer 404
        // straight away.
        Directory.Move(body, away);
        Assert.Equal(404, bridge.Data("detect").GetProperty("status").GetInt32());

        Directory.Move(away, body);
        // Reconnecting takes a while, so detect is polled every 300 ms for up to 10 seconds before
        // 200 is required and the reconnect log line is awaited.
        var deadline = DateTime.UtcNow.AddSeconds(10);
        int status;
        while ((status = bridge.Data("detect").GetProperty("status").GetInt32()) != 200 && DateTime.UtcNow < deadline)
            Thread.Sleep(300);
        Assert.Equal(200, status);
        bridge.WaitForLog("[reconnect] camera reconnected: Nikon D300");
    }

    [Fact]
    public void Shutdown_RepliesAndExitsZero()
    {
        var bridge = Start("Nikon D300");
        Assert.Equal("ok", bridge.Data("shutdown").GetProperty("status").GetString());
        // Shutdown must reply ok, then the process must exit with code 0 within 10 seconds.
        Assert.True(bridge.Process.WaitForExit(10_000));
        Assert.Equal(0, bridge.Process.ExitCode);
    }

    [Fact]
    public void ClosingStdin_EndsTheProcess()
    {
        var bridge = Start("Nikon D300");
        bridge.Data("detect");
        // One answered command confirms the process is running before stdin is closed.
        bridge.Process.StandardInput.Close();
        Assert.True(bridge.Process.WaitForExit(10_000));
    }

    [Fact]
    public void ParentGone_EndsTheProcess()
    {
        // The id of a sleep process goes into TALRANIX_PARENT_PID, and killing that process must
        // end the bridge within 10 seconds. This needs a sleep executable on the path.
        using var parent = Process.Start("sleep", "60");
        var bridge = Track(new Bridge(Cameras, new Dictionary<string, string> { ["TALRANIX_PARENT_PID"] = parent.Id.ToString() }));
        bridge.Data("detect");
        parent.Kill();
        Assert.True(bridge.Process.WaitForExit(10_000));
    }

    [Fact]
    public void UnknownCommandIsAnErrorAndALineThatIsNotJsonIsLogged()
    {
        var bridge = Track(new Bridge(Cameras));
        // An unknown command comes back as an error naming it, while a line that is not JSON is
        // checked only through the Parse error log entry.
        Assert.Equal("Unknown command: zoom", bridge.Error("zoom"));
        bridge.SendLine("this is not json");
        bridge.WaitForLog("Parse error");
    }
}
