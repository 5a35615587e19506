// Windows Portable Devices' COM classes (PortableDeviceApi) that WpdLiveviewProbe creates. Built on
// Windows only; elsewhere stubs/Wpd/ stands in for them.
using System.Runtime.InteropServices;

namespace DradeLix
{
    internal static partial class WpdLiveviewProbe
    {
        [ComImport, Guid("0AF10CEC-2ECD-4B92-9581-34F6AE0637F3")]
        private class PortableDeviceManagerClass { }

        [ComImport, Guid("728A21C5-3D9E-48D7-9810-864848F0F404")]
        private class PortableDeviceClass { }

        [ComImport, Guid("0C15D503-D017-47CE-9016-7B3F978721CC")]
        private class PortableDeviceValuesClass { }

        [ComImport, Guid("08A99E2F-6D6D-4B80-AF5A-BAF2BCBE4CB9")]
        private class PortableDevicePropVariantCollectionClass { }
    }
}
