// Stand-in: what every simulated wrapper shares: settings, liveview, capture onto the card and the
// body's own shutter.
using CameraControl.Devices.Classes;
using CameraControl.Devices.Simulation;

namespace CameraControl.Devices;

public abstract class BaseCameraDevice : ICameraDevice
{
    readonly Timer _shutterWatch;
    bool _closed;
    protected bool LiveViewOn;

    protected BaseCameraDevice(SimulatedBody body)
    {
        Body = body;
        // A person presses the body's own shutter by creating the "shutter" file.
        _shutterWatch = new Timer(_ => {
            try { if (IsConnected && Body.TakeShutterPress()) TakeShot(); } catch { }
        }, null, 200, 200);
    }

    public SimulatedBody Body { get; }
    public string DeviceName => Body.Model;
    public string? SerialNumber => null;
    public bool IsConnected => !_closed && Body.IsPlugged;
    public event PhotoCapturedEventHandler? PhotoCaptured;

    public PropertyValue<long> IsoNumber { get; } = new("400", "100", "200", "400", "800", "1600", "3200", "6400");
    public PropertyValue<long> FNumber { get; } = new("5.6", "2.8", "4", "5.6", "8", "11", "16");
    public PropertyValue<long> ShutterSpeed { get; } = new("1/125", "1/4000", "1/1000", "1/250", "1/125", "1/60", "1/30", "1");
    public PropertyValue<long> ExposureCompensation { get; } = new("0", "-2", "-1", "0", "+1", "+2");
    public PropertyValue<long> WhiteBalance { get; } = new("Auto", "Auto", "Daylight", "Cloudy", "Shade", "Tungsten", "Fluorescent", "Flash");

    // The card folder and file prefix of this maker's photos.
    protected virtual string PhotoFolder => "100CAMERA";
    protected virtual string PhotoPrefix => "IMG";

    public virtual void StartLiveView() => LiveViewOn = true;
    public virtual void StopLiveView() => LiveViewOn = false;

    public virtual LiveViewData? GetLiveViewImage() =>
        LiveViewOn && IsConnected ? new LiveViewData { ImageData = Body.Scene() } : null;

    public virtual void CapturePhoto() => TakeShot();
    public virtual void CapturePhotoNoAf() => TakeShot();
    public virtual bool GetCapability(CapabilityEnum capability) => false;
    public virtual string GetProhibitionCondition(OperationEnum operation) => string.Empty;

    /// <summary>
    /// Writes a photo fetched by its PhotoCaptured handle, here its path on the card.
    /// </summary>
    public virtual void TransferFile(object handle, string destination) => File.Copy((string)handle, destination, true);

    public void Close()
    {
        _closed = true;
        _shutterWatch.Dispose();
    }

    /// <summary>
    /// The body fires: the photo goes onto its first card and the wrapper announces it.
    /// </summary>
    protected virtual void TakeShot()
    {
        var path = Body.WriteNextFile(PhotoFolder, PhotoPrefix, ".JPG", Body.Scene());
        RaisePhotoCaptured(Path.GetFileName(path), path);
    }

    /// <summary>
    /// Raised on a pool thread, as a camera's own events arrive apart from the call that fired it.
    /// </summary>
    protected void RaisePhotoCaptured(string fileName, object handle) =>
        ThreadPool.QueueUserWorkItem(_ => PhotoCaptured?.Invoke(this, new PhotoCapturedEventArgs { FileName = fileName, Handle = handle }));
}
