// Stand-in for Windows Portable Devices (PortableDeviceApi), compiled where the OS is not Windows in
// place of src/WpdLiveviewProbe.Com.cs. Its devices are the simulated bodies of CAMERA_STUB_DIR; a
// device answers the Nikon vendor operations the probe sends. Only the members the probe calls do
// work; the others throw NotSupportedException.
#nullable disable
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using CameraControl.Devices.Simulation;

namespace DradeLix
{
    internal static partial class WpdLiveviewProbe
    {
        private const uint MtpResponseOk = 0x2001;
        private const uint MtpResponseOperationNotSupported = 0x2005;
        private const uint MtpResponseDeviceBusy = 0x2019;
        private const int E_NOTIMPL = unchecked((int)0x80004001);
        private const int ElementNotFound = unchecked((int)0x80070490);

        /// <summary>
        /// The MTP extension keys with the pids of Windows' PortableDevice.h: a device reads
        /// commands and answers under these, as Windows does.
        /// </summary>
        private static class MtpExt
        {
            public static PROPERTYKEY OperationCode = new(CAT_MTP_EXT_VENDOR_OPS, 1001);
            public static PROPERTYKEY ResponseCode = new(CAT_MTP_EXT_VENDOR_OPS, 1003);
            public static PROPERTYKEY TransferContext = new(CAT_MTP_EXT_VENDOR_OPS, 1006);
            public static PROPERTYKEY NumBytesToRead = new(CAT_MTP_EXT_VENDOR_OPS, 1008);
            public static PROPERTYKEY NumBytesRead = new(CAT_MTP_EXT_VENDOR_OPS, 1009);
            public static PROPERTYKEY TransferData = new(CAT_MTP_EXT_VENDOR_OPS, 1012);
            public static PROPERTYKEY OptimalTransferBufferSize = new(CAT_MTP_EXT_VENDOR_OPS, 1013);
        }

        /// <summary>
        /// Device ids are the bodies' folders; name and description are the folder's name, the
        /// manufacturer the model's first word.
        /// </summary>
        private class PortableDeviceManagerClass : IPortableDeviceManager
        {
            public void GetDevices(string[] pPnPDeviceIDs, ref uint pcPnPDeviceIDs)
            {
                var bodies = SimulatedBody.Attached();
                if (pPnPDeviceIDs == null) { pcPnPDeviceIDs = (uint)bodies.Count; return; }
                pcPnPDeviceIDs = (uint)Math.Min(pcPnPDeviceIDs, bodies.Count);
                for (int i = 0; i < pcPnPDeviceIDs; i++) pPnPDeviceIDs[i] = bodies[i].Folder;
            }

            public void GetDeviceFriendlyName(string id, ushort[] buffer, ref uint length) => CopyString(Path.GetFileName(id), buffer, ref length);
            public void GetDeviceDescription(string id, ushort[] buffer, ref uint length) => CopyString(Path.GetFileName(id), buffer, ref length);
            public void GetDeviceManufacturer(string id, ushort[] buffer, ref uint length) => CopyString(Path.GetFileName(id).Split(' ')[0], buffer, ref length);

            // A null buffer asks for the length, terminator included.
            private static void CopyString(string value, ushort[] buffer, ref uint length)
            {
                if (buffer == null) { length = (uint)value.Length + 1; return; }
                int n = Math.Min(value.Length, (int)length - 1);
                for (int i = 0; i < n; i++) buffer[i] = value[i];
                buffer[n] = 0;
                length = (uint)n + 1;
            }

            public void RefreshDeviceList() => throw new NotSupportedException();
            public void GetDeviceProperty(string id, string name, IntPtr data, ref uint size, ref uint type) => throw new NotSupportedException();
            public void GetPrivateDevices(string[] ids, ref uint count) => throw new NotSupportedException();
        }

        /// <summary>
        /// An opened body. Reads of an EXEC_WITH_DATA_TO_READ transfer come in chunks of at most
        /// the optimal buffer size.
        /// </summary>
        private class PortableDeviceClass : IPortableDevice
        {
            private const uint OptimalBufferSize = 65536;
            private readonly Dictionary<string, byte[]> _transfers = new();
            private SimulatedBody _body;
            private bool _liveView;
            private int _lastTransfer;

            /// <summary>
            /// pClientInfo is ignored here, whereas Windows reads the client's name and version
            /// from it when a device is opened.
            /// </summary>
            public void Open(string pszPnPDeviceID, IPortableDeviceValues pClientInfo)
            {
                _body = SimulatedBody.Attached().FirstOrDefault(b => b.Folder == pszPnPDeviceID)
                    ?? throw new COMException("No such device: " + pszPnPDeviceID, ElementNotFound);
            }

            public void SendCommand(uint dwFlags, IPortableDeviceValues pParameters, out IPortableDeviceValues ppResults)
            {
                var results = (IPortableDeviceValues)new PortableDeviceValuesClass();
                ppResults = results;
                results.SetErrorValue(ref WPD_PROPERTY_COMMON_HRESULT, 0);
                pParameters.GetUnsignedIntegerValue(ref WPD_PROPERTY_COMMON_COMMAND_ID, out var command);
                // The command is picked by its id alone; Windows identifies a WPD command by its
                // category GUID together with this id, and the category is never read here.
                switch (command)
                {
                    case 12: // EXEC_NO_DATA
                        pParameters.GetUnsignedIntegerValue(ref MtpExt.OperationCode, out var op);
                        results.SetUnsignedIntegerValue(ref MtpExt.ResponseCode, NoDataOperation(op));
                        break;
                    case 13: // EXEC_WITH_DATA_TO_READ
                        pParameters.GetUnsignedIntegerValue(ref MtpExt.OperationCode, out var readOp);
                        var context = (++_lastTransfer).ToString();
                        _transfers[context] = readOp == NIKON_OP_GetLiveViewImg && _liveView ? _body.NikonLiveviewFrame() : Array.Empty<byte>();
                        results.SetStringValue(ref MtpExt.TransferContext, context);
                        results.SetUnsignedIntegerValue(ref MtpExt.OptimalTransferBufferSize, OptimalBufferSize);
                        break;
                    case 15: // READ_DATA
                        pParameters.GetStringValue(ref MtpExt.TransferContext, out var readContext);
                        pParameters.GetUnsignedIntegerValue(ref MtpExt.NumBytesToRead, out var wanted);
                        var pending = _transfers[readContext];
                        var chunk = pending.Take((int)Math.Min(wanted, OptimalBufferSize)).ToArray();
                        _transfers[readContext] = pending.Skip(chunk.Length).ToArray();
                        results.SetUnsignedIntegerValue(ref MtpExt.NumBytesRead, (uint)chunk.Length);
                        results.SetBufferValue(ref MtpExt.TransferData, chunk, (uint)chunk.Length);
                        break;
                    case 17: // END_DATA_TRANSFER
                        pParameters.GetStringValue(ref MtpExt.TransferContext, out var closeContext);
                        _transfers.Remove(closeContext);
                        results.SetUnsignedIntegerValue(ref MtpExt.ResponseCode, _liveView ? MtpResponseOk : MtpResponseDeviceBusy);
                        break;
                    default:
                        results.SetErrorValue(ref WPD_PROPERTY_COMMON_HRESULT, E_NOTIMPL);
                        break;
                }
            }

            private uint NoDataOperation(uint op)
            {
                switch (op)
                {
                    case NIKON_OP_DeviceReady:
                        return MtpResponseOk;
                    case NIKON_OP_StartLiveView:
                        _liveView = true;
                        return MtpResponseOk;
                    case NIKON_OP_EndLiveView:
                        _liveView = false;
                        return MtpResponseOk;
                    default:
                        return MtpResponseOperationNotSupported;
                }
            }

            /// <summary>
            /// Close only drops pending transfers and keeps the body and the live view state, so
            /// later commands still reach the body, whereas Windows refuses commands on a closed
            /// device.
            /// </summary>
            public void Close() => _transfers.Clear();

            public void Content(out IntPtr ppContent) => throw new NotSupportedException();
            public void Capabilities(out IntPtr ppCapabilities) => throw new NotSupportedException();
            public void Cancel() => throw new NotSupportedException();
            public void Advise(uint dwFlags, IntPtr pCallback, IPortableDeviceValues pParameters, out string ppszCookie) => throw new NotSupportedException();
            public void Unadvise(string pszCookie) => throw new NotSupportedException();
            public void GetPnPDeviceID(out string ppszPnPDeviceID) => throw new NotSupportedException();
        }

        /// <summary>
        /// A property bag: each value is kept under its key as set; reading a missing key fails as
        /// WPD does.
        /// </summary>
        private class PortableDeviceValuesClass : IPortableDeviceValues
        {
            private readonly Dictionary<PROPERTYKEY, object> _values = new();

            private T Get<T>(PROPERTYKEY key) =>
                _values.TryGetValue(key, out var value) ? (T)value : throw new COMException("Element not found", ElementNotFound);

            public void SetStringValue(ref PROPERTYKEY key, string Value) => _values[key] = Value;
            public void GetStringValue(ref PROPERTYKEY key, out string pValue) => pValue = Get<string>(key);
            public void SetUnsignedIntegerValue(ref PROPERTYKEY key, uint Value) => _values[key] = Value;
            public void GetUnsignedIntegerValue(ref PROPERTYKEY key, out uint pValue) => pValue = Get<uint>(key);
            public void SetErrorValue(ref PROPERTYKEY key, int Value) => _values[key] = Value;
            public void GetErrorValue(ref PROPERTYKEY key, out int pValue) => pValue = Get<int>(key);
            public void SetGuidValue(ref PROPERTYKEY key, Guid Value) => _values[key] = Value;
            public void SetBufferValue(ref PROPERTYKEY key, byte[] pValue, uint cbValue) => _values[key] = pValue.Take((int)cbValue).ToArray();
            public void GetBufferValue(ref PROPERTYKEY key, out byte[] pValue, out uint cbValue)
            {
                pValue = Get<byte[]>(key);
                cbValue = (uint)pValue.Length;
            }
            public void SetIPortableDevicePropVariantCollectionValue(ref PROPERTYKEY key, IPortableDevicePropVariantCollection pValue) => _values[key] = pValue;

            public void GetCount(ref uint pcelt) => throw new NotSupportedException();
            public void GetAt(uint index, ref PROPERTYKEY pKey, IntPtr pValue) => throw new NotSupportedException();
            public void SetValue(ref PROPERTYKEY key, IntPtr pValue) => throw new NotSupportedException();
            public void GetValue(ref PROPERTYKEY key, IntPtr pValue) => throw new NotSupportedException();
            public void SetSignedIntegerValue(ref PROPERTYKEY key, int Value) => throw new NotSupportedException();
            public void GetSignedIntegerValue(ref PROPERTYKEY key, out int pValue) => throw new NotSupportedException();
            public void SetUnsignedLargeIntegerValue(ref PROPERTYKEY key, ulong Value) => throw new NotSupportedException();
            public void GetUnsignedLargeIntegerValue(ref PROPERTYKEY key, out ulong pValue) => throw new NotSupportedException();
            public void SetSignedLargeIntegerValue(ref PROPERTYKEY key, long Value) => throw new NotSupportedException();
            public void GetSignedLargeIntegerValue(ref PROPERTYKEY key, out long pValue) => throw new NotSupportedException();
            public void SetFloatValue(ref PROPERTYKEY key, float Value) => throw new NotSupportedException();
            public void GetFloatValue(ref PROPERTYKEY key, out float pValue) => throw new NotSupportedException();
            public void SetKeyValue(ref PROPERTYKEY key, ref PROPERTYKEY Value) => throw new NotSupportedException();
            public void GetKeyValue(ref PROPERTYKEY key, out PROPERTYKEY pValue) => throw new NotSupportedException();
            public void SetBoolValue(ref PROPERTYKEY key, int Value) => throw new NotSupportedException();
            public void GetBoolValue(ref PROPERTYKEY key, out int pValue) => throw new NotSupportedException();
            public void SetIUnknownValue(ref PROPERTYKEY key, object pValue) => throw new NotSupportedException();
            public void GetIUnknownValue(ref PROPERTYKEY key, out object ppValue) => throw new NotSupportedException();
            public void GetGuidValue(ref PROPERTYKEY key, out Guid pValue) => throw new NotSupportedException();
            public void SetIPortableDeviceValuesValue(ref PROPERTYKEY key, IPortableDeviceValues pValue) => throw new NotSupportedException();
            public void GetIPortableDeviceValuesValue(ref PROPERTYKEY key, out IPortableDeviceValues ppValue) => throw new NotSupportedException();
            public void GetIPortableDevicePropVariantCollectionValue(ref PROPERTYKEY key, out IPortableDevicePropVariantCollection ppValue) => throw new NotSupportedException();
            public void SetIPortableDeviceKeyCollectionValue(ref PROPERTYKEY key, IntPtr pValue) => throw new NotSupportedException();
            public void GetIPortableDeviceKeyCollectionValue(ref PROPERTYKEY key, out IntPtr ppValue) => throw new NotSupportedException();
            public void SetIPortableDeviceValuesCollectionValue(ref PROPERTYKEY key, IntPtr pValue) => throw new NotSupportedException();
            public void GetIPortableDeviceValuesCollectionValue(ref PROPERTYKEY key, out IntPtr ppValue) => throw new NotSupportedException();
            public void RemoveValue(ref PROPERTYKEY key) => throw new NotSupportedException();
            public void CopyValuesFromPropertyStore(IntPtr pStore) => throw new NotSupportedException();
            public void CopyValuesToPropertyStore(IntPtr pStore) => throw new NotSupportedException();
            public void Clear() => throw new NotSupportedException();
        }

        /// <summary>
        /// The operation parameters of a command.
        /// </summary>
        private class PortableDevicePropVariantCollectionClass : IPortableDevicePropVariantCollection
        {
            private readonly List<PROPVARIANT> _items = new();

            /// <summary>
            /// The parameters added here are never read back: the device answers each vendor
            /// operation without them.
            /// </summary>
            public void Add(ref PROPVARIANT pValue) => _items.Add(pValue);

            public void GetCount(ref uint pcElems) => throw new NotSupportedException();
            public void GetAt(uint dwIndex, ref PROPVARIANT pValue) => throw new NotSupportedException();
            public void GetType(out ushort pvt) => throw new NotSupportedException();
            public void ChangeType(ushort vt) => throw new NotSupportedException();
            public void Clear() => throw new NotSupportedException();
            public void RemoveAt(uint dwIndex) => throw new NotSupportedException();
        }
    }
}
