/*
 * Runs the built program as a child process and talks to it over its standard input and output.
 * Each command goes out as one JSON line with a fresh id. A background thread splits standard
 * output into lines. A liveviewFrame event is followed by raw image bytes, which go into Frames.
 * Lines that are not JSON go into NotJson, and every other message goes into a list that WaitFor
 * searches under a monitor. BridgeTest gives each test its own temporary folder and disposes the
 * bridges it tracks before deleting that folder.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace DradeLix.Tests;

/// <summary>
/// The built program, started as the desktop application starts it, with CAMERA_STUB_DIR at a
/// temporary folder of simulated bodies. Replies and events are read as JSON lines, liveview frames
/// as the raw bytes that follow their header.
/// </summary>
public sealed class Bridge : IDisposable
{
    /// <summary>
    /// Built once from a fixed seed, so every body that AddBody makes holds these same bytes, and a
    /// test can compare any photo or frame against them.
    /// </summary>
    public static readonly byte[] Scene = MakeScene();

    readonly Process _process;
    readonly List<JsonElement> _messages = new();
    int _nextId;

    public Bridge(string cameras, IDictionary<string, string>? environment = null, string arguments = "")
    {
        // The dll path is quoted so a folder with spaces stays one argument, and any extra
        // arguments follow it.
        var start = new ProcessStartInfo("dotnet", $"\"{Path.Combine(ProgramDir(), "DradeLix.dll")}\" {arguments}") {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            UseShellExecute = false,
        };
        start.Environment["CAMERA_STUB_DIR"] = cameras;
        // These are applied after CAMERA_STUB_DIR, so a test's own environment can replace that
        // value as well.
        foreach (var (key, value) in environment ?? new Dictionary<string, string>())
            start.Environment[key] = value;
        _process = Process.Start(start)!;
        // Standard output has to be drained from the start, or the child can block once the pipe
        // fills; the thread is a background thread so it never keeps the test process alive.
        new Thread(Read) { IsBackground = true }.Start();
    }

    public Process Process => _process;
    public List<byte[]> Frames { get; } = new();
    public List<string> NotJson { get; } = new();

    public static string ProgramDir()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "DradeLix.sln"))) dir = Path.GetDirectoryName(dir)!;
        // For a base directory such as tests/DradeLix.Tests/bin/Debug/net10.0/, the parent is
        // Debug, so the program is looked for under src/bin/Debug/net10.0.
        var configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        return Path.Combine(dir, "src", "bin", configuration, "net10.0");
    }

    /// <summary>
    /// A JPEG-looking scene larger than one WPD transfer chunk.
    /// </summary>
    static byte[] MakeScene()
    {
        var bytes = new byte[100_000];
        new Random(7).NextBytes(bytes);
        // FF D8 at the start and FF D9 at the end are the JPEG start and end markers, so code that
        // checks only those bytes takes this buffer as a JPEG.
        bytes[0] = 0xFF; bytes[1] = 0xD8; bytes[^2] = 0xFF; bytes[^1] = 0xD9;
        return bytes;
    }

    /// <summary>
    /// Makes a body folder with a card (SD) and this test's scene.
    /// </summary>
    public static string AddBody(string cameras, string model, bool card = true)
    {
        var body = Path.Combine(cameras, model);
        // With a card, creating SD also creates the body folder; without one, the body has no
        // subfolder and so no cards.
        Directory.CreateDirectory(card ? Path.Combine(body, "SD") : body);
        // The scene sits at the top of the body folder, outside any card, which is why CardFiles
        // skips it.
        File.WriteAllBytes(Path.Combine(body, "scene.jpg"), Scene);
        return body;
    }

    public void SendLine(string line)
    {
        _process.StandardInput.WriteLine(line);
        _process.StandardInput.Flush();
    }

    public JsonElement Call(string cmd, object? args = null, int timeoutMs = 60_000)
    {
        // Interlocked keeps ids distinct when several threads call at once.
        int id = Interlocked.Increment(ref _nextId);
        SendLine(JsonSerializer.Serialize(new { id, cmd, args }));
        // Only a message that carries this id and an ok field counts as the reply.
        return WaitFor(m => m.GetProperty("id").GetInt32() == id && m.TryGetProperty("ok", out _), timeoutMs);
    }

    public JsonElement Data(string cmd, object? args = null)
    {
        var reply = Call(cmd, args);
        Assert.True(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.GetProperty("data");
    }

    public string Error(string cmd, object? args = null)
    {
        var reply = Call(cmd, args);
        Assert.False(reply.GetProperty("ok").GetBoolean(), reply.ToString());
        return reply.GetProperty("error").GetString()!;
    }

    /// <summary>
    /// Searches every message seen since start, including ones that arrived before the call;
    /// messages are never removed, so one message can satisfy several waits.
    /// </summary>
    public JsonElement WaitFor(Func<JsonElement, bool> match, int timeoutMs = 30_000)
    {
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        lock (_messages)
        {
            while (true)
            {
                foreach (var m in _messages)
                    if (match(m)) return m;
                if (DateTime.UtcNow > deadline)
                    throw new TimeoutException("No such message; seen:\n" + string.Join("\n", _messages));
                // The wait releases the lock so Read can add messages. The 200 ms cap makes the
                // deadline get rechecked even when no pulse comes.
                Monitor.Wait(_messages, 200);
            }
        }
    }

    /// <summary>
    /// Polls every 200 ms for up to 15 seconds and returns the first queued capture. It does not
    /// consume that capture.
    /// </summary>
    public JsonElement WaitForShutterCapture()
    {
        var deadline = DateTime.UtcNow.AddSeconds(15);
        while (true)
        {
            var captures = Data("listShutterCaptures").GetProperty("captures");
            if (captures.GetArrayLength() > 0) return captures[0];
            Assert.True(DateTime.UtcNow < deadline, "no shutter capture was queued");
            Thread.Sleep(200);
        }
    }

    public JsonElement WaitForLog(string fragment, int timeoutMs = 30_000) =>
        WaitFor(m => Logged(m, fragment), timeoutMs);

    public bool HasLog(string fragment)
    {
        lock (_messages) return _messages.Any(m => Logged(m, fragment));
    }

    public void WaitForFrames(int count)
    {
        var deadline = DateTime.UtcNow.AddSeconds(30);
        // Polls every 50 ms for up to 30 seconds until at least count frames have arrived.
        while (FrameCount() < count)
        {
            Assert.True(DateTime.UtcNow < deadline, $"only {FrameCount()} liveview frames");
            Thread.Sleep(50);
        }
    }

    public int FrameCount()
    {
        lock (Frames) return Frames.Count;
    }

    static bool Logged(JsonElement m, string fragment) =>
        m.TryGetProperty("event", out var e) && e.GetString() == "log"
        && m.GetProperty("data").GetProperty("message").GetString()!.Contains(fragment);

    void Read()
    {
        // Reads the raw stream byte by byte instead of using StandardOutput's text reader, because
        // that reader would buffer ahead and swallow the frame bytes that follow a liveviewFrame
        // line.
        var stdout = _process.StandardOutput.BaseStream;
        var line = new MemoryStream();
        int b;
        while ((b = stdout.ReadByte()) >= 0)
        {
            if (b != '\n') { line.WriteByte((byte)b); continue; }
            var text = Encoding.UTF8.GetString(line.ToArray());
            line.SetLength(0);
            JsonElement message;
            try { message = JsonDocument.Parse(text).RootElement; }
            catch (JsonException) { lock (_messages) NotJson.Add(text); continue; }
            if (message.TryGetProperty("event", out var e) && e.GetString() == "liveviewFrame")
            {
                // The frame's size comes from data.length: a length of 100000 means exactly the
                // next 100000 bytes of output are the image, and the line after them is JSON
                // again.
                var frame = new byte[message.GetProperty("data").GetProperty("length").GetInt32()];
                int read = 0;
                while (read < frame.Length) read += stdout.Read(frame, read, frame.Length - read);
                lock (Frames) Frames.Add(frame);
                continue;
            }
            lock (_messages)
            {
                _messages.Add(message);
                Monitor.PulseAll(_messages);
            }
        }
        // Once output ends, any waiter is woken so it can recheck its deadline.
        lock (_messages) Monitor.PulseAll(_messages);
    }

    public void Dispose()
    {
        // Kill(true) also ends the child's own child processes. Errors are swallowed, such as when
        // the process exits between the check and the kill.
        try { if (!_process.HasExited) _process.Kill(true); } catch { }
        _process.Dispose();
    }
}

/// <summary>
/// Each test gets a temporary folder holding its simulated bodies (cameras/) and its outputs (out/).
/// </summary>
public abstract class BridgeTest : IDisposable
{
    readonly List<Bridge> _bridges = new();

    protected BridgeTest()
    {
        // The bridge- prefix plus a random suffix gives each test its own folder; out/ is only a
        // path here and is not created.
        Root = Directory.CreateTempSubdirectory("bridge-").FullName;
        Directory.CreateDirectory(Cameras);
    }

    protected string Root { get; }
    protected string Cameras => Path.Combine(Root, "cameras");
    protected string Output => Path.Combine(Root, "out");

    protected Bridge Start(params string[] models)
    {
        foreach (var model in models) Bridge.AddBody(Cameras, model);
        return Track(new Bridge(Cameras));
    }

    protected Bridge Track(Bridge bridge)
    {
        _bridges.Add(bridge);
        return bridge;
    }

    /// <summary>
    /// Copies the public properties of an anonymous flags object into the dictionary, then sets
    /// outputDir and filename last, so these win over same-named flags; Capture("a.jpg", new { noAf
    /// = true }) gives noAf=true, outputDir=Output, filename="a.jpg".
    /// </summary>
    protected object Capture(string filename, object? flags = null) => new Dictionary<string, object?>(
        (flags?.GetType().GetProperties() ?? []).Select(p => KeyValuePair.Create(p.Name, p.GetValue(flags))))
        { ["outputDir"] = Output, ["filename"] = filename };

    /// <summary>
    /// Lists file names only, from every folder under the body, sorted, so equal names on different
    /// cards both appear; a pending shutter file is listed too.
    /// </summary>
    protected string[] CardFiles(string model) =>
        Directory.GetFiles(Path.Combine(Cameras, model), "*", SearchOption.AllDirectories)
            .Where(f => Path.GetFileName(f) != "scene.jpg").Select(Path.GetFileName).OrderBy(f => f).ToArray()!;

    public void Dispose()
    {
        foreach (var bridge in _bridges) bridge.Dispose();
        // A folder that cannot be deleted, for example because a file in it is still held open, is
        // left in place.
        try { Directory.Delete(Root, true); } catch { }
    }
}
