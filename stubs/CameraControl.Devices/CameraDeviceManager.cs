// Stand-in for CameraControl.Devices' manager: ConnectToCamera scans CAMERA_STUB_DIR for simulated
// bodies and picks each one's wrapper by its model.
using CameraControl.Devices.Canon;
using CameraControl.Devices.Nikon;
using CameraControl.Devices.Simulation;
using CameraControl.Devices.Wia;

namespace CameraControl.Devices;

public class CameraDeviceManager
{
    /// <summary>
    /// Nikon model (without the maker's name) to wrapper type. Filled on first use by
    /// PopulateDeviceClass.
    /// </summary>
    public static Dictionary<string, Type> DeviceClass { get; } = new(StringComparer.OrdinalIgnoreCase);

    public List<ICameraDevice> ConnectedDevices { get; } = new();
    public ICameraDevice? SelectedCameraDevice { get; set; }
    public bool UseExperimentalDrivers { get; set; }
    public bool DisableNativeDrivers { get; set; }

    /// <summary>
    /// Adds a wrapper for every plugged body that has no live one yet, and selects the first live
    /// device when the selection is gone.
    /// </summary>
    public void ConnectToCamera()
    {
        if (DeviceClass.Count == 0) PopulateDeviceClass();
        foreach (var body in SimulatedBody.Attached())
        {
            if (ConnectedDevices.OfType<BaseCameraDevice>().Any(d => d.IsConnected && d.Body.Folder == body.Folder))
                continue;
            var device = CreateDevice(body);
            Console.WriteLine($"CameraDeviceManager: connected \"{body.Model}\" as {device.GetType().Name}");
            ConnectedDevices.Add(device);
        }
        if (SelectedCameraDevice is not { IsConnected: true })
            SelectedCameraDevice = ConnectedDevices.FirstOrDefault(d => d.IsConnected);
    }

    public void DisconnectCamera(ICameraDevice device)
    {
        device.Close();
        ConnectedDevices.Remove(device);
        if (ReferenceEquals(SelectedCameraDevice, device)) SelectedCameraDevice = null;
    }

    public void CloseAll()
    {
        foreach (var device in ConnectedDevices) device.Close();
        ConnectedDevices.Clear();
        SelectedCameraDevice = null;
    }

    static ICameraDevice CreateDevice(SimulatedBody body)
    {
        if (body.Model.Contains("Canon", StringComparison.OrdinalIgnoreCase)) return new CanonCamera(body);
        var model = body.Model.StartsWith("Nikon ", StringComparison.OrdinalIgnoreCase) ? body.Model[6..] : body.Model;
        return DeviceClass.TryGetValue(model, out var type)
            ? (ICameraDevice)Activator.CreateInstance(type, body)!
            : new WiaCameraDevice(body);
    }

    void PopulateDeviceClass()
    {
        foreach (var model in new[] { "D300", "D300S" })
            DeviceClass[model] = typeof(NikonD300);
        foreach (var model in new[] { "D600", "D610", "D750", "D780", "D7100", "D7200", "D800", "D810", "Z 6", "Z 7", "Z 50" })
            DeviceClass[model] = typeof(NikonD600Base);
        foreach (var model in new[] { "D90", "D3200", "D3300", "D5100", "D5200", "D7000" })
            DeviceClass[model] = typeof(NikonBase);
    }
}
