// Stand-in: the C# half of the EDSDK.dll stand-in. stubs/native/edsdk.c forwards each export to
// the function registered here, which works on the simulated body and its cards.
using System.Runtime.InteropServices;

namespace CameraControl.Devices.Canon;

internal static unsafe class Edsdk
{
    internal const uint Ok = 0x00000000;
    internal const uint NotSupported = 0x00000007;
    internal const uint InvalidHandle = 0x00000061;
    internal const uint Internal = 0x00000002;
    internal const uint NoCard = 0x00008D06;

    static readonly Dictionary<long, object> Refs = new();
    static long _lastRef = 0x1000;
    static bool _registered;

    /// <summary>
    /// A folder or file on a card, or an image the body hands to the host (Data).
    /// </summary>
    internal sealed class Item
    {
        public Item(string path) { Path = path; Name = System.IO.Path.GetFileName(path); }
        public Item(string name, byte[] data) { Name = name; Data = data; }
        public string Name { get; }
        public string? Path { get; }
        public byte[]? Data { get; }
        public bool IsFolder => Path != null && Directory.Exists(Path);
    }

    sealed class FileStreamRef
    {
        public FileStreamRef(string path) { Path = path; }
        public string Path { get; }
    }

    [StructLayout(LayoutKind.Sequential, Pack = 4, CharSet = CharSet.Ansi)]
    struct DirectoryItemInfo
    {
        public ulong Size;
        public int IsFolder;
        public uint GroupID;
        public uint Option;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string SzFileName;
        public uint Format;
        public uint DateTime;
    }

    // The order of stubs/native/edsdk.c's table.
    [StructLayout(LayoutKind.Sequential)]
    struct Table
    {
        public delegate* unmanaged<IntPtr, uint*, uint> GetChildCount;
        public delegate* unmanaged<IntPtr, int, IntPtr*, uint> GetChildAtIndex;
        public delegate* unmanaged<IntPtr, IntPtr, uint> GetDirectoryItemInfo;
        public delegate* unmanaged<IntPtr, ulong, IntPtr, uint> Download;
        public delegate* unmanaged<IntPtr, uint> DownloadComplete;
        public delegate* unmanaged<IntPtr, uint> DownloadCancel;
        public delegate* unmanaged<byte*, uint, uint, IntPtr*, uint> CreateFileStream;
        public delegate* unmanaged<IntPtr, uint> Release;
        public delegate* unmanaged<IntPtr, uint, int, int, uint*, uint> GetPropertyData;
        public delegate* unmanaged<IntPtr, uint, int, int, uint*, uint> SetPropertyData;
        public delegate* unmanaged<IntPtr, uint, int, uint> SendCommand;
        public delegate* unmanaged<IntPtr, int, int, int, uint> SetCapacity;
    }

    [DllImport("EDSDK.dll")] static extern void EdsStubRegister(Table* table, int size);

    /// <summary>
    /// Gives a reference to an object, registering the EDSDK functions on first use.
    /// </summary>
    internal static IntPtr Register(object o)
    {
        lock (Refs)
        {
            if (!_registered)
            {
                var table = new Table {
                    GetChildCount = &GetChildCount,
                    GetChildAtIndex = &GetChildAtIndex,
                    GetDirectoryItemInfo = &GetDirectoryItemInfo,
                    Download = &Download,
                    DownloadComplete = &DownloadComplete,
                    DownloadCancel = &DownloadCancel,
                    CreateFileStream = &CreateFileStream,
                    Release = &Release,
                    GetPropertyData = &GetPropertyData,
                    SetPropertyData = &SetPropertyData,
                    SendCommand = &SendCommand,
                    SetCapacity = &SetCapacity,
                };
                EdsStubRegister(&table, sizeof(Table));
                _registered = true;
            }
            Refs[++_lastRef] = o;
            return new IntPtr(_lastRef);
        }
    }

    static object? Lookup(IntPtr r)
    {
        lock (Refs) return Refs.GetValueOrDefault((long)r);
    }

    // Cards of a body, entries of a folder, in name order.
    static List<Item>? Children(IntPtr r) => Lookup(r) switch {
        CanonBody body => body.Cards().Select(c => new Item(c)).ToList(),
        Item { IsFolder: true } folder => Directory.EnumerateFileSystemEntries(folder.Path!)
            .Where(e => !System.IO.Path.GetFileName(e).StartsWith('.'))
            .OrderBy(e => e, StringComparer.Ordinal).Select(e => new Item(e)).ToList(),
        _ => null,
    };

    // No exception may leave a function that native code called: each one answers Internal instead.

    [UnmanagedCallersOnly]
    static uint GetChildCount(IntPtr r, uint* count)
    {
        try {
            var children = Children(r);
            if (children == null) return InvalidHandle;
            *count = (uint)children.Count;
            return Ok;
        } catch { return Internal; }
    }

    [UnmanagedCallersOnly]
    static uint GetChildAtIndex(IntPtr r, int index, IntPtr* child)
    {
        try {
            var children = Children(r);
            if (children == null) return InvalidHandle;
            if (index < 0 || index >= children.Count) return NotSupported;
            *child = Register(children[index]);
            return Ok;
        } catch { return Internal; }
    }

    [UnmanagedCallersOnly]
    static uint GetDirectoryItemInfo(IntPtr r, IntPtr info)
    {
        try {
            if (Lookup(r) is not Item item) return InvalidHandle;
            var written = item.Path != null ? File.GetLastWriteTimeUtc(item.Path) : DateTime.UtcNow;
            // Only size, the folder flag, name and time are filled in here; GroupID, Option and
            // Format stay zero, whereas EDSDK reports them for the item.
            Marshal.StructureToPtr(new DirectoryItemInfo {
                Size = item.IsFolder ? 0 : (ulong)(item.Data?.Length ?? new FileInfo(item.Path!).Length),
                IsFolder = item.IsFolder ? 1 : 0,
                SzFileName = item.Name,
                DateTime = (uint)new DateTimeOffset(written).ToUnixTimeSeconds(),
            }, info, false);
            return Ok;
        } catch { return Internal; }
    }

    [UnmanagedCallersOnly]
    static uint Download(IntPtr r, ulong size, IntPtr stream)
    {
        try {
            if (Lookup(r) is not Item { IsFolder: false } item || Lookup(stream) is not FileStreamRef file) return InvalidHandle;
            var bytes = item.Data ?? File.ReadAllBytes(item.Path!);
            using var output = new FileStream(file.Path, FileMode.Append, FileAccess.Write);
            output.Write(bytes, 0, (int)Math.Min(size, (ulong)bytes.Length));
            return Ok;
        } catch { return Internal; }
    }

    [UnmanagedCallersOnly]
    static uint DownloadComplete(IntPtr r) => Lookup(r) is Item ? Ok : InvalidHandle;

    /// <summary>
    /// Nothing is cancelled in this stub; only the handle is checked, unlike EDSDK's
    /// EdsDownloadCancel, which stops the transfer.
    /// </summary>
    [UnmanagedCallersOnly]
    static uint DownloadCancel(IntPtr r) => Lookup(r) is Item ? Ok : InvalidHandle;

    /// <summary>
    /// Disposition and access are ignored, and the file is always created empty or cut to empty,
    /// unlike EDSDK's EdsCreateFileStream, which follows the requested disposition, such as opening
    /// an existing file.
    /// </summary>
    [UnmanagedCallersOnly]
    static uint CreateFileStream(byte* name, uint disposition, uint access, IntPtr* stream)
    {
        try {
            var path = Marshal.PtrToStringUTF8((IntPtr)name)!;
            File.WriteAllBytes(path, Array.Empty<byte>());
            *stream = Register(new FileStreamRef(path));
            return Ok;
        } catch { return Internal; }
    }

    /// <summary>
    /// The reference is dropped at the first Release and the answer is Ok or InvalidHandle, whereas
    /// EDSDK's EdsRelease counts a reference down and returns the count left.
    /// </summary>
    [UnmanagedCallersOnly]
    static uint Release(IntPtr r)
    {
        lock (Refs) return Refs.Remove((long)r) ? Ok : InvalidHandle;
    }

    [UnmanagedCallersOnly]
    static uint GetPropertyData(IntPtr r, uint property, int param, int size, uint* data)
    {
        try {
            if (Lookup(r) is not CanonBody body) return InvalidHandle;
            uint err = body.GetProperty(property, out var value);
            if (err == Ok) *data = value;
            return err;
        } catch { return Internal; }
    }

    [UnmanagedCallersOnly]
    static uint SetPropertyData(IntPtr r, uint property, int param, int size, uint* data)
    {
        try { return Lookup(r) is CanonBody body ? body.SetProperty(property, *data) : InvalidHandle; }
        catch { return Internal; }
    }

    [UnmanagedCallersOnly]
    static uint SendCommand(IntPtr r, uint command, int param)
    {
        try { return Lookup(r) is CanonBody body ? body.SendCommand(command, param) : InvalidHandle; }
        catch { return Internal; }
    }

    /// <summary>
    /// The capacity values are ignored and only the handle is checked, whereas EDSDK passes them to
    /// the camera as the host's free space.
    /// </summary>
    [UnmanagedCallersOnly]
    static uint SetCapacity(IntPtr r, int freeClusters, int bytesPerSector, int reset) =>
        Lookup(r) is CanonBody ? Ok : InvalidHandle;
}
