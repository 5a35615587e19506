/*
 * Runs one live-view capture session against the first WPD device whose friendly name, description
 * or manufacturer matches a camera-name test, and writes a timestamped log and the captured frames
 * into a "wpd-probe" folder on the desktop. Run is the only entry point. It uses
 * SendMtpNoDataPhase for opcodes that return just a response code and SendMtpReadPhase for the
 * image opcode, which opens a transfer, reads chunks and then closes it. Both helpers build fresh
 * IPortableDeviceValues bags keyed by the static PROPERTYKEY fields. Every message goes through
 * Log and the shared _log writer, which Run creates first and disposes last. The COM interface
 * declarations at the end must match the native vtable order, or calls reach the wrong methods.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace DradeLix
{
    /// <summary>
    /// Standalone driver that exercises Windows' built-in WPD layer (PortableDevice
    /// API in PortableDeviceApi.dll) to talk to a Nikon DSLR with Live View enabled.
    /// The device is owned by WPD's PnP driver stack; this process just sends
    /// vendor-specific MTP commands via SendCommand.
    /// 
    /// Flow:
    ///   1. Enumerate WPD devices via IPortableDeviceManager.GetDevices.
    ///   2. Open the Nikon device by its device ID.
    ///   3. Ping with DeviceReady, then issue NIKON_OP_StartLiveView (0x9201).
    ///   4. Poll NIKON_OP_GetLiveViewImg (0x9203) via the EXEC_WITH_DATA_TO_READ
    ///      command to retrieve frame bytes through a temp buffer.
    ///   5. Issue EndLiveView (0x9202) when done.
    ///   6. Close everything cleanly.
    /// 
    /// Output: we don't decode JPEG here — we save raw payloads and the JPEG
    /// found inside them to disk. For a probe that's enough.
    /// 
    /// Compile-time deps: we marshal with COM interop, so no extra NuGet
    /// package needed — the System.Runtime.InteropServices COM marshaller
    /// handles the IDL types.
    /// </summary>
    internal static partial class WpdLiveviewProbe
    {
        /// <summary>
        /// These category GUIDs serve twice: as the value of the command-category property and as
        /// the fmtid half of the property keys below.
        /// </summary>
        private static readonly Guid CAT_MTP_EXT_VENDOR_OPS = new("4D545058-1A2E-4106-A357-771E0819FC56");
        private static readonly Guid CAT_COMMON = new("F0422A9C-5DC8-4440-B5BD-5DF28835658A");
        private static readonly Guid CAT_CLIENT_INFO = new("204D9F0C-2292-4080-9F42-40664E70F859");

        /// <summary>
        /// Kept as non-readonly statics because every IPortableDeviceValues method takes its key by
        /// ref, and C# rejects passing a static readonly field by ref outside the static
        /// constructor. Only the pid of these command keys is sent, as the command ID; the category
        /// goes in a separate property.
        /// </summary>
        private static PROPERTYKEY CMD_MTP_EXEC_NO_DATA = new(CAT_MTP_EXT_VENDOR_OPS, 12);
        private static PROPERTYKEY CMD_MTP_EXEC_WITH_DATA_TO_READ = new(CAT_MTP_EXT_VENDOR_OPS, 13);

        private static PROPERTYKEY WPD_PROPERTY_COMMON_CATEGORY = new(CAT_COMMON, 1001);
        private static PROPERTYKEY WPD_PROPERTY_COMMON_COMMAND_ID = new(CAT_COMMON, 1002);
        private static PROPERTYKEY WPD_PROPERTY_COMMON_HRESULT = new(CAT_COMMON, 1003);
        private static PROPERTYKEY WPD_PROPERTY_MTP_EXT_OPERATION_CODE = new(CAT_MTP_EXT_VENDOR_OPS, 1001);
        private static PROPERTYKEY WPD_PROPERTY_MTP_EXT_OPERATION_PARAMS = new(CAT_MTP_EXT_VENDOR_OPS, 1002);
        private static PROPERTYKEY WPD_PROPERTY_MTP_EXT_RESPONSE_CODE = new(CAT_MTP_EXT_VENDOR_OPS, 1003);
        private static PROPERTYKEY WPD_PROPERTY_MTP_EXT_RESPONSE_PARAMS = new(CAT_MTP_EXT_VENDOR_OPS, 1004);
        private static PROPERTYKEY WPD_PROPERTY_MTP_EXT_TRANSFER_TOTAL_DATA_SIZE = new(CAT_MTP_EXT_VENDOR_OPS, 1007);
        private static PROPERTYKEY WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_TO_READ = new(CAT_MTP_EXT_VENDOR_OPS, 1008);
        private static PROPERTYKEY WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_READ = new(CAT_MTP_EXT_VENDOR_OPS, 1009);
        private static PROPERTYKEY WPD_PROPERTY_MTP_EXT_TRANSFER_DATA = new(CAT_MTP_EXT_VENDOR_OPS, 1012);
        private static PROPERTYKEY WPD_PROPERTY_MTP_EXT_OPTIMAL_TRANSFER_BUFFER_SIZE = new(CAT_MTP_EXT_VENDOR_OPS, 1013);
        /// <summary>
        /// The transfer context is a string that the EXEC_WITH_DATA_TO_READ result hands back;
        /// every later ReadData and CloseTransfer command must echo it.
        /// </summary>
        private static PROPERTYKEY WPD_PROPERTY_MTP_EXT_TRANSFER_CONTEXT = new(CAT_MTP_EXT_VENDOR_OPS, 1006);

        /// <summary>
        /// Client-information keys, filled once in Run and passed to Open.
        /// </summary>
        private static PROPERTYKEY WPD_CLIENT_NAME = new(CAT_CLIENT_INFO, 2);
        private static PROPERTYKEY WPD_CLIENT_MAJOR_VERSION = new(CAT_CLIENT_INFO, 3);
        private static PROPERTYKEY WPD_CLIENT_MINOR_VERSION = new(CAT_CLIENT_INFO, 4);
        private static PROPERTYKEY WPD_CLIENT_REVISION = new(CAT_CLIENT_INFO, 5);

        // Nikon-private opcodes.
        private const uint NIKON_OP_StartLiveView = 0x9201;
        private const uint NIKON_OP_EndLiveView = 0x9202;
        private const uint NIKON_OP_GetLiveViewImg = 0x9203;
        /// <summary>
        /// Used only as a responsiveness ping before live view starts; its response code just
        /// decides whether the ping loop stops early.
        /// </summary>
        private const uint NIKON_OP_DeviceReady = 0x90C8;

        /// <summary>
        /// Null until Run opens it and disposed in Run's finally block; Log tolerates both states,
        /// so calls outside Run only reach the console.
        /// </summary>
        private static StreamWriter _log;

        /// <summary>
        /// Returns 0 when the poll loop completes, 1 when no device or no matching device is found
        /// or StartLiveView is refused, and 2 when any exception escapes the main block.
        /// </summary>
        public static int Run()
        {
            var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
            var outDir = Path.Combine(desktop, "wpd-probe");
            Directory.CreateDirectory(outDir);
            // FileMode.Create truncates any earlier log. FileShare.Read lets the log be viewed
            // while the probe runs, and AutoFlush keeps lines on disk even if the process dies
            // mid-run.
            _log = new StreamWriter(new FileStream(Path.Combine(outDir, "probe.log"), FileMode.Create, FileAccess.Write, FileShare.Read)) { AutoFlush = true };

            IPortableDevice device = null;
            try
            {
                Log($"probe start pid={Process.GetCurrentProcess().Id} os={Environment.OSVersion}");

                // 1. Enumerate WPD devices.
                var mgr = (IPortableDeviceManager)new PortableDeviceManagerClass();
                uint count = 0;
                // Two-call pattern: a null array asks only for the count, and the second call
                // fills an array of that size.
                mgr.GetDevices(null, ref count);
                Log($"WPD device count: {count}");
                if (count == 0)
                {
                    Log("no WPD devices — aborting");
                    return 1;
                }

                var ids = new string[count];
                mgr.GetDevices(ids, ref count);

                string nikonId = null;
                string nikonName = null;
                foreach (var id in ids)
                {
                    var name = SafeGetFriendlyName(mgr, id);
                    var desc = SafeGetDescription(mgr, id);
                    var mfg  = SafeGetManufacturer(mgr, id);
                    Log($"  device id=\"{id}\"");
                    Log($"         name=\"{name}\" desc=\"{desc}\" mfg=\"{mfg}\"");

                    // The first match in enumeration order wins; later matching devices are still
                    // logged but never selected.
                    if (nikonId == null && LooksLikeNikon(name, desc, mfg))
                    {
                        nikonId = id;
                        nikonName = name;
                    }
                }

                if (nikonId == null)
                {
                    Log("no Nikon-looking WPD device — aborting");
                    return 1;
                }

                Log($"selected: name=\"{nikonName}\" id=\"{nikonId}\"");

                // 2. Open the device.
                device = (IPortableDevice)new PortableDeviceClass();
                // Open requires a client-information bag; name, major, minor and revision are
                // filled here.
                var clientInfo = (IPortableDeviceValues)new PortableDeviceValuesClass();
                clientInfo.SetStringValue(ref WPD_CLIENT_NAME, "TalranixWpdProbe");
                clientInfo.SetUnsignedIntegerValue(ref WPD_CLIENT_MAJOR_VERSION, 1);
                clientInfo.SetUnsignedIntegerValue(ref WPD_CLIENT_MINOR_VERSION, 0);
                clientInfo.SetUnsignedIntegerValue(ref WPD_CLIENT_REVISION, 0);

                device.Open(nikonId, clientInfo);
                Log("device.Open OK");

                // 3. DeviceReady ping (sanity check the device is responsive).
                for (int i = 0; i < 5; i++)
                {
                    // Sent up to five times, 200 ms apart, stopping on 0x2001. The loop has no
                    // failure branch, so the code goes on to StartLiveView whatever the last ping
                    // returned, including the 0xFFFF sentinel.
                    var resp = SendMtpNoDataPhase(device, NIKON_OP_DeviceReady, Array.Empty<uint>());
                    Log($"DeviceReady ping #{i}: rc=0x{resp:X4}");
                    if (resp == 0x2001) break;
                    Thread.Sleep(200);
                }

                // 4. StartLiveView.
                var startResp = SendMtpNoDataPhase(device, NIKON_OP_StartLiveView, Array.Empty<uint>());
                Log($"StartLiveView rc=0x{startResp:X4}");

                // Any other code aborts, including the 0xFFFF sentinel SendMtpNoDataPhase returns
                // on a failed HRESULT. The device is closed here because the catch block only
                // handles exceptions.
                if (startResp != 0x2001 && startResp != 0x201D)  // OK or 0x201D
                {
                    Log("StartLiveView failed — aborting");
                    SafeClose(device);
                    return 1;
                }

                // Give the camera a moment to fully start the LV pipeline.
                Thread.Sleep(500);

                // 5. Poll GetLiveViewImg 20 times, saving every frame.
                int frameCount = 0;
                // Exactly 20 polls at roughly 80 ms plus transfer time each. A poll that returns
                // no bytes is logged and skipped without ending the loop.
                for (int i = 0; i < 20; i++)
                {
                    Thread.Sleep(80);
                    // The cap 0x200000 is 2,097,152 bytes and is passed both as the requested
                    // total size and as the read loop's stop threshold.
                    var (rc, frameBytes) = SendMtpReadPhase(device, NIKON_OP_GetLiveViewImg, Array.Empty<uint>(), 0x200000);  // 2 MB cap
                    Log($"GetLiveViewImg #{i}: rc=0x{rc:X4} bytes={frameBytes?.Length ?? 0}");
                    // SendMtpReadPhase returns an empty array on failure, so a failed poll writes
                    // no files; the rc is logged either way.
                    if (frameBytes != null && frameBytes.Length > 0)
                    {
                        // D3 pads the index to three digits, so poll 7 gives frame-007.bin and, if
                        // a JPEG is found, frame-007.jpg.
                        var rawPath = Path.Combine(outDir, $"frame-{i:D3}.bin");
                        File.WriteAllBytes(rawPath, frameBytes);

                        int jpegStart = FindJpegStart(frameBytes);
                        if (jpegStart >= 0)
                        {
                            // Everything from the first SOI marker to the end of the payload is
                            // kept, so any bytes that follow the image in the payload land in the
                            // .jpg too.
                            var jpegLen = frameBytes.Length - jpegStart;
                            var jpeg = new byte[jpegLen];
                            Array.Copy(frameBytes, jpegStart, jpeg, 0, jpegLen);
                            var jpegPath = Path.Combine(outDir, $"frame-{i:D3}.jpg");
                            File.WriteAllBytes(jpegPath, jpeg);
                            frameCount++;
                            Log($"  → JPEG extracted at offset {jpegStart}, length {jpegLen}");
                        }
                        else
                        {
                            Log($"  → no JPEG SOI found in payload (see .bin)");
                        }
                    }
                }

                // 6. EndLiveView.
                var endResp = SendMtpNoDataPhase(device, NIKON_OP_EndLiveView, Array.Empty<uint>());
                Log($"EndLiveView rc=0x{endResp:X4}");

                SafeClose(device);
                Log($"done — extracted {frameCount} JPEGs from 20 poll attempts");
                return 0;
            }
            catch (Exception ex)
            {
                // Any exception from COM calls, file writes or marshaling lands here, including
                // one thrown after StartLiveView, so live view is ended before the device is
                // closed.
                Log($"UNCAUGHT: {ex.GetType().Name}: {ex.Message}");
                Log(ex.StackTrace ?? "");
                // A device opened before the failure still has live view ended and is closed.
                if (device != null)
                {
                    // Wrapped separately so a failing EndLiveView still lets SafeClose run.
                    try { Log($"EndLiveView after error rc=0x{SendMtpNoDataPhase(device, NIKON_OP_EndLiveView, Array.Empty<uint>()):X4}"); }
                    catch (Exception endEx) { Log($"EndLiveView after error threw: {endEx.Message}"); }
                    SafeClose(device);
                }
                return 2;
            }
            finally
            {
                // Logging after this point is silently dropped, because Log ignores write errors on
                // the disposed writer.
                try { _log?.Flush(); _log?.Dispose(); } catch { }
            }
        }

        /// <summary>
        /// Each line gets a UTC timestamp with milliseconds, e.g. "[14:03:07.125] device.Open OK",
        /// and goes to both the log file and the console. Write failures on either target are
        /// swallowed so logging never throws into the caller.
        /// </summary>
        private static void Log(string line)
        {
            var stamped = $"[{DateTime.UtcNow:HH:mm:ss.fff}] {line}";
            try { _log?.WriteLine(stamped); } catch { }
            try { Console.WriteLine(stamped); } catch { }
        }

        /// <summary>
        /// Close errors are logged; the RCW is then released so the underlying COM object is not
        /// held until finalization. The device reference must not be used after this call.
        /// </summary>
        private static void SafeClose(IPortableDevice device)
        {
            try { device.Close(); } catch (Exception ex) { Log($"device.Close threw: {ex.Message}"); }
            try { Marshal.ReleaseComObject(device); } catch { }
        }

        /// <summary>
        /// Matches when the combined text contains the word or a model-style token. For example
        /// "D850" becomes "d850" and matches d[0-9]{3,4}, and "Z 6" matches z\s?[0-9]+, but
        /// "d12345" fails because the word boundary after four digits is not met.
        /// </summary>
        private static bool LooksLikeNikon(string name, string desc, string mfg)
        {
            var haystack = (name + " " + desc + " " + mfg).ToLowerInvariant();
            // Lowercasing first lets both the substring test and the lowercase-only regex ignore
            // the case of the device strings.
            if (haystack.Contains("nikon")) return true;
            // Nikon model naming convention: D### / Z## / COOLPIX.
            if (System.Text.RegularExpressions.Regex.IsMatch(haystack, @"\b(d[0-9]{3,4}|z\s?[0-9]+|coolpix)\b"))
                return true;
            return false;
        }

        /// <summary>
        /// The three wrappers differ only in which manager getter they pass; each returns ""
        /// instead of throwing, so enumeration logs every device even when a string cannot be read.
        /// </summary>
        private static string SafeGetFriendlyName(IPortableDeviceManager mgr, string id)
        {
            return SafeGetString((buf, len) => mgr.GetDeviceFriendlyName(id, buf, ref len));
        }
        private static string SafeGetDescription(IPortableDeviceManager mgr, string id)
        {
            return SafeGetString((buf, len) => mgr.GetDeviceDescription(id, buf, ref len));
        }
        private static string SafeGetManufacturer(IPortableDeviceManager mgr, string id)
        {
            return SafeGetString((buf, len) => mgr.GetDeviceManufacturer(id, buf, ref len));
        }

        /// <summary>
        /// The length goes in by value, so nothing a native call writes to it reaches the caller.
        /// </summary>
        private delegate void WpdStringGetter(ushort[] buffer, uint length);

        /// <summary>
        /// Returns the UTF-16 units up to the first NUL, or up to the buffer length if none is
        /// present. Any exception from either getter call turns into an empty string.
        /// </summary>
        private static string SafeGetString(WpdStringGetter getter)
        {
            try
            {
                // Probe call with an empty buffer; the length is not passed back, so fall back to 256.
                uint len = 0;
                try { getter(null, len); } catch { }
                if (len == 0) len = 256;

                // The buffer is ushort rather than char so the native wide string is copied as raw
                // 16-bit units, and each unit is then cast to char.
                var buf = new ushort[len];
                getter(buf, len);
                var chars = new char[len];
                int outLen = 0;
                // Stops at the terminator, so "ABC\0\0..." in a 256-unit buffer yields the
                // 3-character string "ABC".
                for (int i = 0; i < len && buf[i] != 0; i++) { chars[i] = (char)buf[i]; outLen++; }
                return new string(chars, 0, outLen);
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Send a no-data-phase MTP operation. Returns the MTP response code
        /// from the device (0x2001 on OK). Returns 0xFFFF when the command's
        /// HRESULT signals failure.
        /// </summary>
        private static ushort SendMtpNoDataPhase(IPortableDevice device, uint opcode, uint[] parameters)
        {
            // A fresh values bag per call, so nothing from an earlier command leaks into this one.
            var values = (IPortableDeviceValues)new PortableDeviceValuesClass();
            values.SetGuidValue(ref WPD_PROPERTY_COMMON_CATEGORY, CAT_MTP_EXT_VENDOR_OPS);
            values.SetUnsignedIntegerValue(ref WPD_PROPERTY_COMMON_COMMAND_ID, CMD_MTP_EXEC_NO_DATA.pid);
            values.SetUnsignedIntegerValue(ref WPD_PROPERTY_MTP_EXT_OPERATION_CODE, opcode);

            // Parameters become a collection of VT_UI4 PROPVARIANTs, one per uint in order. With
            // an empty array, as every caller in Run passes, the property is left out entirely.
            if (parameters != null && parameters.Length > 0)
            {
                var coll = (IPortableDevicePropVariantCollection)new PortableDevicePropVariantCollectionClass();
                foreach (var p in parameters)
                {
                    var v = PROPVARIANT.FromUint32(p);
                    coll.Add(ref v);
                }
                values.SetIPortableDevicePropVariantCollectionValue(ref WPD_PROPERTY_MTP_EXT_OPERATION_PARAMS, coll);
            }

            IPortableDeviceValues results;
            // Flags are 0. The results bag carries both the driver's HRESULT and, on success, the
            // device's MTP response code.
            device.SendCommand(0, values, out results);

            int hr;
            results.GetErrorValue(ref WPD_PROPERTY_COMMON_HRESULT, out hr);
            // A negative HRESULT (high bit set) means failure, and 0xFFFF is returned as a
            // sentinel that none of Run's OK checks accept. GetErrorValue is not guarded here, so
            // a missing HRESULT throws out to Run's catch.
            if (hr < 0)
            {
                Log($"  SendCommand hr=0x{hr:X8}");
                return 0xFFFF;
            }

            uint respCode;
            results.GetUnsignedIntegerValue(ref WPD_PROPERTY_MTP_EXT_RESPONSE_CODE, out respCode);
            // The response code is narrowed to 16 bits for the ushort return, matching how Run
            // formats it as four hex digits.
            return (ushort)respCode;
        }

        /// <summary>
        /// Issue an MTP vendor op with data-to-read phase + return the bytes
        /// read. This is the path GetLiveViewImg needs — image data comes back
        /// in the data phase of EXEC_WITH_DATA_TO_READ (command 13).
        /// 
        /// WPD's EXEC_WITH_DATA_TO_READ protocol:
        ///   1. SendCommand(0, values{cmd=13, opcode, params, total_size})
        ///   2. results contain WPD_PROPERTY_MTP_EXT_TRANSFER_CONTEXT (string)
        ///   3. Loop: SendCommand(0, values{cmd=15, context, ...})  read next chunk
        ///      until a short or empty read, or the size cap is reached
        ///   4. SendCommand(0, values{cmd=17, context})  close transfer
        /// 
        /// WPD_PROPERTY_MTP_EXT_TRANSFER_DATA is a byte buffer, so
        /// SetBufferValue / GetBufferValue are the marshaling primitives.
        /// </summary>
        private static (ushort rc, byte[] data) SendMtpReadPhase(
            IPortableDevice device, uint opcode, uint[] parameters, uint maxSize)
        {
            // Command 13 only starts the transfer; the bytes arrive through the ReadData commands
            // in the loop below.
            var ctx = (IPortableDeviceValues)new PortableDeviceValuesClass();
            ctx.SetGuidValue(ref WPD_PROPERTY_COMMON_CATEGORY, CAT_MTP_EXT_VENDOR_OPS);
            ctx.SetUnsignedIntegerValue(ref WPD_PROPERTY_COMMON_COMMAND_ID, CMD_MTP_EXEC_WITH_DATA_TO_READ.pid);
            ctx.SetUnsignedIntegerValue(ref WPD_PROPERTY_MTP_EXT_OPERATION_CODE, opcode);
            // Total size is set to the caller's cap, not to a known payload length.
            ctx.SetUnsignedIntegerValue(ref WPD_PROPERTY_MTP_EXT_TRANSFER_TOTAL_DATA_SIZE, maxSize);

            if (parameters != null && parameters.Length > 0)
            {
                var coll = (IPortableDevicePropVariantCollection)new PortableDevicePropVariantCollectionClass();
                foreach (var p in parameters)
                {
                    var v = PROPVARIANT.FromUint32(p);
                    coll.Add(ref v);
                }
                ctx.SetIPortableDevicePropVariantCollectionValue(ref WPD_PROPERTY_MTP_EXT_OPERATION_PARAMS, coll);
            }

            IPortableDeviceValues results;
            device.SendCommand(0, ctx, out results);

            int hr;
            // Unlike the no-data path, a missing HRESULT is treated as success (0) and only a
            // negative value aborts.
            try { results.GetErrorValue(ref WPD_PROPERTY_COMMON_HRESULT, out hr); } catch { hr = 0; }
            if (hr < 0)
            {
                Log($"  SendCommand(WITH_DATA_TO_READ) hr=0x{hr:X8}");
                return (0xFFFF, Array.Empty<byte>());
            }

            string transferCtx;
            // Without a context string no chunk can be read or closed, so the call returns the
            // 0xFFFF sentinel and an empty payload.
            try { results.GetStringValue(ref WPD_PROPERTY_MTP_EXT_TRANSFER_CONTEXT, out transferCtx); }
            catch (Exception e)
            {
                Log($"  no transfer context: {e.Message}");
                return (0xFFFF, Array.Empty<byte>());
            }

            uint optimalBufSize;
            // A missing or zero optimal size falls back to 65536 bytes.
            try { results.GetUnsignedIntegerValue(ref WPD_PROPERTY_MTP_EXT_OPTIMAL_TRANSFER_BUFFER_SIZE, out optimalBufSize); }
            catch { optimalBufSize = 65536; }
            if (optimalBufSize == 0) optimalBufSize = 65536;

            using (var accum = new MemoryStream())
            {
                // The chunk length is the optimal size capped at 1,048,576 bytes, e.g. 65536 stays
                // 65536 while a reported 4 MB becomes 1 MB. The same chunk array is reused for
                // every read.
                var bufLen = (int)Math.Min(optimalBufSize, 1 * 1024 * 1024);
                var chunk = new byte[bufLen];

                while (true)
                {
                    // Each read builds a new bag with command 15, the saved context, the requested
                    // byte count and an output buffer of that size.
                    var dataCtx = (IPortableDeviceValues)new PortableDeviceValuesClass();
                    dataCtx.SetGuidValue(ref WPD_PROPERTY_COMMON_CATEGORY, CAT_MTP_EXT_VENDOR_OPS);
                    dataCtx.SetUnsignedIntegerValue(ref WPD_PROPERTY_COMMON_COMMAND_ID, 15 /* ReadData */);
                    dataCtx.SetStringValue(ref WPD_PROPERTY_MTP_EXT_TRANSFER_CONTEXT, transferCtx);
                    dataCtx.SetUnsignedIntegerValue(ref WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_TO_READ, (uint)bufLen);
                    dataCtx.SetBufferValue(ref WPD_PROPERTY_MTP_EXT_TRANSFER_DATA, chunk, (uint)bufLen);

                    IPortableDeviceValues readResults;
                    device.SendCommand(0, dataCtx, out readResults);

                    int dataHr;
                    // A missing HRESULT counts as success; a negative one stops reading, but the
                    // transfer is still closed below.
                    try { readResults.GetErrorValue(ref WPD_PROPERTY_COMMON_HRESULT, out dataHr); } catch { dataHr = 0; }
                    if (dataHr < 0)
                    {
                        Log($"  READ_DATA hr=0x{dataHr:X8}");
                        break;
                    }

                    uint numRead;
                    try { readResults.GetUnsignedIntegerValue(ref WPD_PROPERTY_MTP_EXT_TRANSFER_NUM_BYTES_READ, out numRead); }
                    catch { numRead = 0; }

                    // A zero or unreadable byte count means the data phase is finished.
                    if (numRead == 0) break;

                    uint actualBufSize = 0;
                    byte[] writtenData = null;
                    try { readResults.GetBufferValue(ref WPD_PROPERTY_MTP_EXT_TRANSFER_DATA, out writtenData, out actualBufSize); }
                    catch (Exception e) { Log($"  GetBufferValue threw: {e.Message}"); break; }

                    if (writtenData != null && actualBufSize > 0)
                    {
                        // Copies no more than the reported read count, even if the returned buffer
                        // is larger.
                        accum.Write(writtenData, 0, (int)Math.Min(actualBufSize, numRead));
                    }

                    // A short read ends the data phase. With a 65536-byte chunk, a 150,000-byte
                    // payload reads as 65536, 65536, then 18928, and the third read stops the loop
                    // with 150,000 bytes gathered.
                    if (numRead < bufLen) break;
                    // Checked after a full chunk. With 1 MB chunks and the 2 MB cap, two full
                    // reads bring the total to 2,097,152 and stop here.
                    if (accum.Length >= maxSize) { Log("  hit maxSize cap — stopping read"); break; }
                }

                // Command 17 runs after every exit from the read loop, including error breaks, so
                // the driver's transfer context is always released once it was obtained.
                var closeCtx = (IPortableDeviceValues)new PortableDeviceValuesClass();
                closeCtx.SetGuidValue(ref WPD_PROPERTY_COMMON_CATEGORY, CAT_MTP_EXT_VENDOR_OPS);
                closeCtx.SetUnsignedIntegerValue(ref WPD_PROPERTY_COMMON_COMMAND_ID, 17 /* CloseTransfer */);
                closeCtx.SetStringValue(ref WPD_PROPERTY_MTP_EXT_TRANSFER_CONTEXT, transferCtx);
                IPortableDeviceValues closeResults;
                device.SendCommand(0, closeCtx, out closeResults);

                // The reported rc comes from the close results and stays 0xFFFF if that property
                // is absent.
                uint respCode = 0xFFFF;
                try { closeResults.GetUnsignedIntegerValue(ref WPD_PROPERTY_MTP_EXT_RESPONSE_CODE, out respCode); } catch { }

                // Whatever was gathered is returned even when the loop ended on an error, so the
                // caller can still save a partial payload.
                return ((ushort)respCode, accum.ToArray());
            }
        }

        /// <summary>
        /// Returns the index of the first FF D8 byte pair, or -1. For { 0x00, 0xFF, 0xD8 } it
        /// returns 1. The bound of Length - 1 keeps data[i + 1] in range, and an empty or one-byte
        /// array returns -1.
        /// </summary>
        private static int FindJpegStart(byte[] data)
        {
            for (int i = 0; i < data.Length - 1; i++)
            {
                if (data[i] == 0xFF && data[i + 1] == 0xD8) return i;
            }
            return -1;
        }

        // ===== COM interop =====

        // PROPERTYKEY layout: GUID fmtid + UInt32 pid.
        private struct PROPERTYKEY
        {
            public Guid fmtid;
            public uint pid;
            public PROPERTYKEY(Guid g, uint id) { fmtid = g; pid = id; }
        }

        // PROPVARIANT layout: VARTYPE vt + 3 reserved words + 8 bytes of
        // value. VT_UI4 keeps the value in uintVal.
        private struct PROPVARIANT
        {
            public ushort vt;
            public ushort r1, r2, r3;
            public uint uintVal;
            /// <summary>
            /// Fills the upper half of the 8-byte value area so the struct is 16 bytes, as the
            /// native layout expects.
            /// </summary>
            public uint pad;

            private const ushort VT_UI4 = 19;

            /// <summary>
            /// vt and uintVal are set; the reserved words and pad stay zero.
            /// </summary>
            public static PROPVARIANT FromUint32(uint v) => new()
            {
                vt = VT_UI4,
                uintVal = v,
            };
        }

        /// <summary>
        /// Methods are listed in vtable order. Content, Capabilities and the callback in Advise are
        /// typed as IntPtr because their interfaces are not declared here.
        /// </summary>
        [ComImport, Guid("625E2DF8-6392-4CF0-9AD1-3CFA5F17775C"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPortableDevice
        {
            void Open([In, MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID, [In] IPortableDeviceValues pClientInfo);
            void SendCommand([In] uint dwFlags, [In] IPortableDeviceValues pParameters, out IPortableDeviceValues ppResults);
            void Content(out IntPtr ppContent);
            void Capabilities(out IntPtr ppCapabilities);
            void Cancel();
            void Close();
            void Advise(uint dwFlags, IntPtr pCallback, IPortableDeviceValues pParameters, out string ppszCookie);
            void Unadvise([In, MarshalAs(UnmanagedType.LPWStr)] string pszCookie);
            void GetPnPDeviceID([MarshalAs(UnmanagedType.LPWStr)] out string ppszPnPDeviceID);
        }

        [ComImport, Guid("A1567595-4C2F-4574-A6FA-ECEF917B9A40"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPortableDeviceManager
        {
            /// <summary>
            /// SizeParamIndex = 1 makes the marshaller size the ID array from the count argument,
            /// which is why a null array works for the count-only call.
            /// </summary>
            void GetDevices(
                [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 1)] string[] pPnPDeviceIDs,
                [In, Out] ref uint pcPnPDeviceIDs
            );
            void RefreshDeviceList();
            /// <summary>
            /// The name buffer is marshaled as a ushort array whose length comes from the third
            /// argument.
            /// </summary>
            void GetDeviceFriendlyName(
                [In, MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID,
                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] ushort[] pDeviceFriendlyName,
                [In, Out] ref uint pcchDeviceFriendlyName
            );
            void GetDeviceDescription(
                [In, MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID,
                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] ushort[] pDeviceDescription,
                [In, Out] ref uint pcchDeviceDescription
            );
            void GetDeviceManufacturer(
                [In, MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID,
                [In, Out, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] ushort[] pDeviceManufacturer,
                [In, Out] ref uint pcchDeviceManufacturer
            );
            void GetDeviceProperty(
                [In, MarshalAs(UnmanagedType.LPWStr)] string pszPnPDeviceID,
                [In, MarshalAs(UnmanagedType.LPWStr)] string pszDevicePropertyName,
                [In, Out] IntPtr pData,
                [In, Out] ref uint pcbData,
                [In, Out] ref uint pdwType
            );
            void GetPrivateDevices(
                [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.LPWStr, SizeParamIndex = 1)] string[] pPnPDeviceIDs,
                [In, Out] ref uint pcPnPDeviceIDs
            );
        }

        /// <summary>
        /// Only Add is called; the other members keep the vtable slots in order.
        /// </summary>
        [ComImport, Guid("89B2E422-4F1B-4316-BCEF-A44AFEA83EB3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPortableDevicePropVariantCollection
        {
            void GetCount([In, Out] ref uint pcElems);
            void GetAt([In] uint dwIndex, [In, Out] ref PROPVARIANT pValue);
            /// <summary>
            /// PROPVARIANT is passed by ref so the native side receives a pointer to the 16-byte
            /// struct.
            /// </summary>
            void Add([In] ref PROPVARIANT pValue);
            void GetType(out ushort pvt);
            void ChangeType([In] ushort vt);
            void Clear();
            void RemoveAt([In] uint dwIndex);
        }

        // Full IPortableDeviceValues vtable in declaration order. Dropping or
        // reordering rows would corrupt the InterfaceIsIUnknown vtable layout.
        [ComImport, Guid("6848F6F2-3155-4F86-B6F5-263EEEAB3143"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IPortableDeviceValues
        {
            void GetCount([In, Out] ref uint pcelt);
            void GetAt([In] uint index, [In, Out] ref PROPERTYKEY pKey, [In, Out] IntPtr pValue);
            void SetValue([In] ref PROPERTYKEY key, [In] IntPtr pValue);
            void GetValue([In] ref PROPERTYKEY key, [Out] IntPtr pValue);
            void SetStringValue([In] ref PROPERTYKEY key, [In, MarshalAs(UnmanagedType.LPWStr)] string Value);
            void GetStringValue([In] ref PROPERTYKEY key, [MarshalAs(UnmanagedType.LPWStr)] out string pValue);
            void SetUnsignedIntegerValue([In] ref PROPERTYKEY key, [In] uint Value);
            void GetUnsignedIntegerValue([In] ref PROPERTYKEY key, out uint pValue);
            void SetSignedIntegerValue([In] ref PROPERTYKEY key, [In] int Value);
            void GetSignedIntegerValue([In] ref PROPERTYKEY key, out int pValue);
            void SetUnsignedLargeIntegerValue([In] ref PROPERTYKEY key, [In] ulong Value);
            void GetUnsignedLargeIntegerValue([In] ref PROPERTYKEY key, out ulong pValue);
            void SetSignedLargeIntegerValue([In] ref PROPERTYKEY key, [In] long Value);
            void GetSignedLargeIntegerValue([In] ref PROPERTYKEY key, out long pValue);
            void SetFloatValue([In] ref PROPERTYKEY key, [In] float Value);
            void GetFloatValue([In] ref PROPERTYKEY key, out float pValue);
            void SetErrorValue([In] ref PROPERTYKEY key, [In] int Value);
            void GetErrorValue([In] ref PROPERTYKEY key, out int pValue);
            void SetKeyValue([In] ref PROPERTYKEY key, [In] ref PROPERTYKEY Value);
            void GetKeyValue([In] ref PROPERTYKEY key, out PROPERTYKEY pValue);
            void SetBoolValue([In] ref PROPERTYKEY key, [In] int Value);
            void GetBoolValue([In] ref PROPERTYKEY key, out int pValue);
            void SetIUnknownValue([In] ref PROPERTYKEY key, [In, MarshalAs(UnmanagedType.IUnknown)] object pValue);
            void GetIUnknownValue([In] ref PROPERTYKEY key, [MarshalAs(UnmanagedType.IUnknown)] out object ppValue);
            void SetGuidValue([In] ref PROPERTYKEY key, [In] Guid Value);
            void GetGuidValue([In] ref PROPERTYKEY key, out Guid pValue);
            void SetBufferValue([In] ref PROPERTYKEY key,
                [In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] byte[] pValue,
                [In] uint cbValue);
            void GetBufferValue([In] ref PROPERTYKEY key,
                [MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 2)] out byte[] pValue,
                out uint cbValue);
            void SetIPortableDeviceValuesValue([In] ref PROPERTYKEY key, [In] IPortableDeviceValues pValue);
            void GetIPortableDeviceValuesValue([In] ref PROPERTYKEY key, out IPortableDeviceValues ppValue);
            void SetIPortableDevicePropVariantCollectionValue([In] ref PROPERTYKEY key, [In] IPortableDevicePropVariantCollection pValue);
            void GetIPortableDevicePropVariantCollectionValue([In] ref PROPERTYKEY key, out IPortableDevicePropVariantCollection ppValue);
            void SetIPortableDeviceKeyCollectionValue([In] ref PROPERTYKEY key, [In] IntPtr pValue);
            void GetIPortableDeviceKeyCollectionValue([In] ref PROPERTYKEY key, out IntPtr ppValue);
            void SetIPortableDeviceValuesCollectionValue([In] ref PROPERTYKEY key, [In] IntPtr pValue);
            void GetIPortableDeviceValuesCollectionValue([In] ref PROPERTYKEY key, out IntPtr ppValue);
            void RemoveValue([In] ref PROPERTYKEY key);
            void CopyValuesFromPropertyStore([In] IntPtr pStore);
            void CopyValuesToPropertyStore([In] IntPtr pStore);
            void Clear();
        }
    }
}
