// Stand-in: one simulated camera body. Each subfolder of CAMERA_STUB_DIR is a body, plugged in while
// the folder exists and named after its model; its other subfolders are its memory cards. Shared by
// the wrappers, the EDSDK stand-in and the WPD stand-in (stubs/Wpd/).
using System.Text.RegularExpressions;

namespace CameraControl.Devices.Simulation;

public sealed class SimulatedBody
{
    // The length of the vendor header that Nikon bodies put before a liveview JPEG.
    public const int NikonLiveviewHeaderLength = 384;

    public SimulatedBody(string folder) { Folder = folder; }

    public string Folder { get; }
    public string Model => Path.GetFileName(Folder);
    public bool IsPlugged => Directory.Exists(Folder);

    /// <summary>
    /// The bodies plugged in now, in name order.
    /// </summary>
    public static List<SimulatedBody> Attached()
    {
        var root = Environment.GetEnvironmentVariable("CAMERA_STUB_DIR");
        if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return new();
        return Subfolders(root).Select(f => new SimulatedBody(f)).ToList();
    }

    /// <summary>
    /// The memory cards (volumes) of the body, in name order.
    /// </summary>
    public List<string> Cards() => IsPlugged ? Subfolders(Folder) : new();

    /// <summary>
    /// What the sensor sees: the body's own scene.jpg, else the blank placeholder beside the program.
    /// </summary>
    public byte[] Scene()
    {
        var own = Path.Combine(Folder, "scene.jpg");
        return File.ReadAllBytes(File.Exists(own) ? own : Path.Combine(AppContext.BaseDirectory, "scene.jpg"));
    }

    /// <summary>
    /// A Nikon liveview frame: the scene behind the vendor header.
    /// </summary>
    public byte[] NikonLiveviewFrame()
    {
        var scene = Scene();
        var frame = new byte[NikonLiveviewHeaderLength + scene.Length];
        scene.CopyTo(frame, NikonLiveviewHeaderLength);
        return frame;
    }

    /// <summary>
    /// The number after the highest numbered file (e.g. IMG_0041.JPG) on the first card.
    /// </summary>
    public int NextFileNumber()
    {
        var card = Cards().FirstOrDefault();
        if (card == null) return 1;
        return Directory.EnumerateFiles(card, "*", SearchOption.AllDirectories)
            .Select(f => Regex.Match(Path.GetFileName(f), @"^[A-Za-z]{3}_(\d{4})\."))
            .Where(m => m.Success)
            .Select(m => int.Parse(m.Groups[1].Value))
            .DefaultIfEmpty(0).Max() + 1;
    }

    /// <summary>
    /// Writes the next numbered file onto the first card under DCIM/folder and returns its path.
    /// </summary>
    public string WriteNextFile(string folder, string prefix, string extension, byte[] data)
    {
        var card = Cards().FirstOrDefault() ?? throw new IOException("No memory card in the camera");
        var dir = Path.Combine(card, "DCIM", folder);
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, $"{prefix}_{NextFileNumber():D4}{extension}");
        File.WriteAllBytes(path, data);
        return path;
    }

    /// <summary>
    /// True once for each press of the body's own shutter: a file named "shutter" in its folder,
    /// which the body takes away.
    /// </summary>
    public bool TakeShutterPress()
    {
        var press = Path.Combine(Folder, "shutter");
        if (!File.Exists(press)) return false;
        File.Delete(press);
        return true;
    }

    static List<string> Subfolders(string dir) =>
        Directory.GetDirectories(dir)
            .Where(d => !Path.GetFileName(d).StartsWith('.'))
            .OrderBy(d => d, StringComparer.Ordinal)
            .ToList();
}
