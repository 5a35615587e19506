// Stand-in for CameraControl.Devices: the camera interface and enums the bridge uses.
using CameraControl.Devices.Classes;

namespace CameraControl.Devices;

public interface ICameraDevice
{
    string DeviceName { get; }
    string? SerialNumber { get; }
    bool IsConnected { get; }
    event PhotoCapturedEventHandler PhotoCaptured;

    PropertyValue<long> IsoNumber { get; }
    PropertyValue<long> FNumber { get; }
    PropertyValue<long> ShutterSpeed { get; }
    PropertyValue<long> ExposureCompensation { get; }
    PropertyValue<long> WhiteBalance { get; }

    void StartLiveView();
    void StopLiveView();
    LiveViewData? GetLiveViewImage();
    void CapturePhoto();
    void CapturePhotoNoAf();
    bool GetCapability(CapabilityEnum capability);
    string GetProhibitionCondition(OperationEnum operation);
    void Close();
}

/// <summary>
/// Only CaptureNoAf here; the library's enum also names LiveView and other capabilities.
/// </summary>
public enum CapabilityEnum { CaptureNoAf }

public enum OperationEnum { Capture, LiveView }
