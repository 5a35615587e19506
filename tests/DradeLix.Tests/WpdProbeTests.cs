/*
 * Runs the bridge with --probe-wpd against simulated bodies and checks its exit code and the
 * probe.log it writes. A Nikon body gives code 0 and twenty saved frames, no Nikon-looking device
 * or no device at all gives 1, and a failed frame write gives 2.
 */
namespace DradeLix.Tests;

public class WpdProbeTests : BridgeTest
{
    int Probe(out string log)
    {
        // The probe writes to the user's Desktop folder, which a Linux home may lack.
        Directory.CreateDirectory(Path.Combine(Root, "Desktop"));
        // HOME points at Root, so the probe's Desktop folder is the one created above; the process
        // has sixty seconds to exit before the test fails.
        var bridge = Track(new Bridge(Cameras, new Dictionary<string, string> { ["HOME"] = Root }, "--probe-wpd"));
        Assert.True(bridge.Process.WaitForExit(60_000));
        log = File.ReadAllText(Path.Combine(Root, "Desktop", "wpd-probe", "probe.log"));
        return bridge.Process.ExitCode;
    }

    [Fact]
    public void NikonBody_ExtractsTwentyFrames()
    {
        Bridge.AddBody(Cameras, "Nikon D300");
        Assert.Equal(0, Probe(out var log));
        Assert.Contains("name=\"Nikon D300\"", log);
        Assert.EndsWith("done — extracted 20 JPEGs from 20 poll attempts", log.TrimEnd());
        var dir = Path.Combine(Root, "Desktop", "wpd-probe");
        for (int i = 0; i < 20; i++)
        {
            // Each poll leaves a raw .bin and a .jpg numbered 000 to 019, and the .jpg must equal
            // the scene.
            Assert.True(File.Exists(Path.Combine(dir, $"frame-{i:D3}.bin")));
            Assert.Equal(Bridge.Scene, File.ReadAllBytes(Path.Combine(dir, $"frame-{i:D3}.jpg")));
        }
    }

    [Fact]
    public void AFrameThatCannotBeWritten_StillEndsLiveView()
    {
        Bridge.AddBody(Cameras, "Nikon D300");
        // A folder in the way of the first frame's file makes its write fail mid-poll.
        Directory.CreateDirectory(Path.Combine(Root, "Desktop", "wpd-probe", "frame-000.bin"));
        // The failed write ends with code 2, yet EndLiveView is still sent and answered with
        // 0x2001, the OK response the simulated device gives.
        Assert.Equal(2, Probe(out var log));
        Assert.Contains("UNCAUGHT", log);
        Assert.Contains("EndLiveView after error rc=0x2001", log);
    }

    [Fact]
    public void OnlyACanonBody_Aborts()
    {
        Bridge.AddBody(Cameras, "Canon EOS 90D");
        Assert.Equal(1, Probe(out var log));
        Assert.Contains("no Nikon-looking WPD device — aborting", log);
    }

    [Fact]
    public void NoBody_Aborts()
    {
        Assert.Equal(1, Probe(out var log));
        Assert.Contains("no WPD devices — aborting", log);
    }
}
