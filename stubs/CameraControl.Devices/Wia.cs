// Stand-in: the generic WIA wrapper, given to a body whose model the library does not know. It
// captures onto the card but has no liveview.
using CameraControl.Devices.Classes;
using CameraControl.Devices.Simulation;

namespace CameraControl.Devices.Wia;

public class WiaCameraDevice : BaseCameraDevice
{
    public WiaCameraDevice(SimulatedBody body) : base(body) { }

    public override void StartLiveView() => throw new NotSupportedException("Live view is not supported by the WIA driver");
    public override LiveViewData? GetLiveViewImage() => null;
}
