// Stand-in: the Canon wrapper and the body behind Canon's EDSDK. The wrapper holds the body, whose
// Handle is the EDSDK camera reference; the body keeps its properties and fires as EDSDK commands it.
using CameraControl.Devices.Simulation;

namespace CameraControl.Devices.Canon;

public class CanonCamera : BaseCameraDevice
{
    public CanonCamera(SimulatedBody body) : base(body)
    {
        Camera = new CanonBody(this, body);
    }

    public CanonBody Camera { get; }

    public override void CapturePhoto()
    {
        uint err = Camera.Fire();
        if (err != Edsdk.Ok) throw new InvalidOperationException($"TakePicture failed: 0x{err:X8}");
    }

    // The body's own shutter fires as a remote TakePicture does, with the body's SaveTo.
    protected override void TakeShot() => Camera.Fire();

    internal void Announce(string fileName, IntPtr item) => RaisePhotoCaptured(fileName, item);
}

public class CanonBody
{
    const uint PropSaveTo = 0xb;
    const uint PropEvfOutputDevice = 0x500;
    const uint PropEvfMode = 0x501;
    const uint PropRecord = 0x510;
    const uint PropFixedMovie = 0x01000422;
    const uint SaveToCamera = 0x1;
    const uint SaveToHost = 0x2;
    const uint RecordStart = 4;
    const uint CommandTakePicture = 0x0;
    const uint CommandPressShutterButton = 0x4;
    const uint CommandMovieSelectSwOn = 0x107;
    const uint CommandMovieSelectSwOff = 0x108;
    const int ShutterCompletely = 3;
    const int ShutterCompletelyNonAf = 0x10003;

    readonly CanonCamera _owner;
    readonly SimulatedBody _body;
    uint _saveTo = SaveToCamera;
    uint _evfOutputDevice = 1;
    uint _record;
    uint _fixedMovie;
    DateTime _recordingSince;

    internal CanonBody(CanonCamera owner, SimulatedBody body)
    {
        _owner = owner;
        _body = body;
        Handle = Edsdk.Register(this);
    }

    public IntPtr Handle { get; }

    internal List<string> Cards() => _body.Cards();

    internal uint GetProperty(uint property, out uint value)
    {
        switch (property)
        {
            case PropSaveTo: value = _saveTo; break;
            case PropEvfOutputDevice: value = _evfOutputDevice; break;
            case PropEvfMode: value = 1; break;
            case PropRecord: value = _record; break;
            case PropFixedMovie: value = _fixedMovie; break;
            default: value = 0; return Edsdk.NotSupported;
        }
        return Edsdk.Ok;
    }

    internal uint SetProperty(uint property, uint value)
    {
        switch (property)
        {
            case PropSaveTo: _saveTo = value; return Edsdk.Ok;
            case PropEvfOutputDevice: _evfOutputDevice = value; return Edsdk.Ok;
            case PropRecord: return SetRecord(value);
            default: return Edsdk.NotSupported;
        }
    }

    internal uint SendCommand(uint command, int param)
    {
        switch (command)
        {
            case CommandTakePicture:
                return Fire();
            case CommandPressShutterButton:
                // Only a full press fires; OFF and half presses do not.
                return param is ShutterCompletely or ShutterCompletelyNonAf ? Fire() : Edsdk.Ok;
            case CommandMovieSelectSwOn:
                _fixedMovie = 1;
                return Edsdk.Ok;
            case CommandMovieSelectSwOff:
                _fixedMovie = 0;
                return Edsdk.Ok;
            default:
                return Edsdk.NotSupported;
        }
    }

    /// <summary>
    /// Takes a photo. SaveTo=Camera writes it onto the card; SaveTo=Host hands it to the host
    /// only. Either way the wrapper raises PhotoCaptured with the item's handle.
    /// </summary>
    internal uint Fire()
    {
        bool toCard = (_saveTo & SaveToCamera) != 0;
        if (toCard && Cards().Count == 0) return Edsdk.NoCard;
        var scene = _body.Scene();
        var onCard = toCard ? _body.WriteNextFile("100CANON", "IMG", ".JPG", scene) : null;
        var item = (_saveTo & SaveToHost) != 0
            ? new Edsdk.Item(Path.GetFileName(onCard) ?? $"IMG_{_body.NextFileNumber():D4}.JPG", scene)
            : onCard != null ? new Edsdk.Item(onCard) : null;
        if (item == null) return Edsdk.NotSupported;
        _owner.Announce(item.Name, Edsdk.Register(item));
        return Edsdk.Ok;
    }

    /// <summary>
    /// Record=4 in movie mode starts recording; Record=0 stops it and writes the movie, one copy of
    /// the scene for each whole second recorded, onto the card.
    /// </summary>
    uint SetRecord(uint value)
    {
        if (value == RecordStart && _record == 0 && _fixedMovie == 1 && Cards().Count > 0)
        {
            _record = RecordStart;
            _recordingSince = DateTime.UtcNow;
            return Edsdk.Ok;
        }
        if (value == 0 && _record == RecordStart)
        {
            _record = 0;
            var scene = _body.Scene();
            int seconds = Math.Max(1, (int)(DateTime.UtcNow - _recordingSince).TotalSeconds);
            var movie = new byte[scene.Length * seconds];
            for (int i = 0; i < seconds; i++) scene.CopyTo(movie, i * scene.Length);
            _body.WriteNextFile("100CANON", "MVI", ".MOV", movie);
            return Edsdk.Ok;
        }
        return Edsdk.NotSupported;
    }
}
