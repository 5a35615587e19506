// Stand-in for CameraControl.Devices.Classes: event, liveview, property and PTP reply types.
namespace CameraControl.Devices.Classes;

public delegate void PhotoCapturedEventHandler(object sender, PhotoCapturedEventArgs eventArgs);

public class PhotoCapturedEventArgs : EventArgs
{
    public string FileName { get; set; } = string.Empty;
    // What the wrapper needs to fetch the photo: an EDSDK item handle (IntPtr) for Canon, the
    // photo's place on the card or in the camera's RAM (a string) for the other wrappers.
    public object? Handle { get; set; }
}

public class LiveViewData
{
    public byte[]? ImageData { get; set; }
    // Where the JPEG starts inside ImageData, past any vendor header.
    public int ImageDataPosition { get; set; }
}

/// <summary>
/// A camera setting: the current value and the values the body offers, as display strings. A value
/// not among Values is not taken.
/// </summary>
public class PropertyValue<T>
{
    readonly List<string> _values;
    string _value;

    public PropertyValue(string value, params string[] values)
    {
        _values = values.ToList();
        _value = value;
    }

    public string Value
    {
        get => _value;
        set { if (_values.Contains(value)) _value = value; }
    }

    public IReadOnlyList<string> Values => _values;
}

/// <summary>
/// The answer to a PTP operation with a data phase.
/// </summary>
public class DataResponse
{
    public uint ErrorCode { get; set; }
    public byte[]? Data { get; set; }
}
