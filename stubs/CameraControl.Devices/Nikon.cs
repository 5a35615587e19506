// Stand-in: the Nikon wrappers. The body answers the PTP operations the bridge sends from its own
// state, puts its liveview JPEG behind a vendor header and, with CaptureInSdRam, keeps a shot in
// its RAM until it is read out.
using CameraControl.Devices.Classes;
using CameraControl.Devices.Simulation;

namespace CameraControl.Devices.Nikon;

public class NikonBase : BaseCameraDevice
{
    const uint PtpOk = 0x2001;
    const uint PtpOperationNotSupported = 0x2005;
    const uint PtpDevicePropNotSupported = 0x200A;
    const uint OpGetDevicePropValue = 0x1015;
    const uint OpDeleteImagesInSdram = 0x90C3;
    const uint OpDeviceReady = 0x90C8;
    const uint PropLiveViewStatus = 0xD1A2;
    const uint PropLiveViewProhibit = 0xD1A4;
    const uint ProhibitImageInRam = 0x1000;
    // PhotoCaptured handle of a shot held in the camera's RAM.
    const string RamImage = "sdram";

    byte[]? _ramImage;
    int _ramShots;

    public NikonBase(SimulatedBody body) : base(body) { }

    public bool CaptureInSdRam { get; set; }

    protected override string PhotoFolder => "100NIKON";
    protected override string PhotoPrefix => "DSC";

    public override void StartLiveView()
    {
        if (_ramImage != null) throw new InvalidOperationException("Device Busy: a shot is held in the camera's RAM");
        base.StartLiveView();
    }

    public override LiveViewData? GetLiveViewImage() =>
        LiveViewOn && IsConnected
            ? new LiveViewData { ImageData = Body.NikonLiveviewFrame(), ImageDataPosition = SimulatedBody.NikonLiveviewHeaderLength }
            : null;

    public override bool GetCapability(CapabilityEnum capability) => capability == CapabilityEnum.CaptureNoAf;

    public override string GetProhibitionCondition(OperationEnum operation) =>
        _ramImage != null ? "image in the camera's RAM" : string.Empty;

    public uint ExecuteWithNoData(uint code, params uint[] parameters)
    {
        EnsureOpen();
        switch (code)
        {
            // Always ready in this stub, whereas a real Nikon body answers DeviceReady with Device
            // Busy while it is still processing.
            case OpDeviceReady:
                return PtpOk;
            case OpDeleteImagesInSdram:
                _ramImage = null;
                return PtpOk;
            default:
                return PtpOperationNotSupported;
        }
    }

    public DataResponse ExecuteReadDataEx(uint code, uint param)
    {
        EnsureOpen();
        // Only GetDevicePropValue for the liveview status and prohibit properties is answered
        // here; a real body also answers the other operations and properties it supports.
        if (code != OpGetDevicePropValue) return new DataResponse { ErrorCode = PtpOperationNotSupported };
        switch (param)
        {
            case PropLiveViewStatus:
                return new DataResponse { ErrorCode = PtpOk, Data = new[] { (byte)(LiveViewOn ? 1 : 0) } };
            case PropLiveViewProhibit:
                return new DataResponse { ErrorCode = PtpOk, Data = BitConverter.GetBytes(_ramImage != null ? ProhibitImageInRam : 0u) };
            default:
                return new DataResponse { ErrorCode = PtpDevicePropNotSupported };
        }
    }

    public override void TransferFile(object handle, string destination)
    {
        if (!RamImage.Equals(handle)) { base.TransferFile(handle, destination); return; }
        File.WriteAllBytes(destination, _ramImage ?? throw new InvalidOperationException("No shot in the camera's RAM"));
        _ramImage = null;
    }

    protected override void TakeShot()
    {
        if (!CaptureInSdRam) { base.TakeShot(); return; }
        _ramImage = Body.Scene();
        RaisePhotoCaptured($"DSC_{++_ramShots:D4}.JPG", RamImage);
    }

    // Windows closes the connection to a body that is gone; its calls then fail with WPD's
    // "object closed" error.
    void EnsureOpen()
    {
        if (!Body.IsPlugged) throw new InvalidOperationException("The object has been closed (HRESULT 0x802A0002)");
    }
}

public class NikonD600Base : NikonBase
{
    public NikonD600Base(SimulatedBody body) : base(body) { }
}

public class NikonD300 : NikonBase
{
    public NikonD300(SimulatedBody body) : base(body) { }
}
