/*
 * Runs a camera bridge process that reads line-delimited JSON commands from stdin and answers with
 * JSON lines on stdout. A background thread only queues input lines. The STA main thread dequeues
 * one command per loop, dispatches it through HandleCommand, streams liveview frames and pumps
 * Win32 messages so the library's COM calls can complete. Camera work goes through the
 * CameraControl.Devices manager, plus EDSDK P/Invoke calls on a native handle found by reflection
 * (SaveTo, shutter, recording, SD-card pulls) and PTP operations on Nikon wrappers. Static fields
 * carry state between command handlers and the OnPhotoCaptured event: the pending still path with
 * PendingStillEvent, movie state, the shutter-capture queue and the fast-shutter handle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using CameraControl.Devices;
using CameraControl.Devices.Classes;

namespace DradeLix;

/// <summary>
/// All members are static, and commands are served against the manager's single selected camera.
/// Handlers run one at a time on the main thread, while OnPhotoCaptured, the stdin reader and the
/// parent watchdog touch the shared fields from other threads.
/// </summary>
class Program
{
    static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Serializes every write to stdout. JSON lines from WriteJsonLine and the header-plus-binary
    /// pairs from FetchLiveviewFrame share one pipe, so a log line raised on another thread can
    /// never land between a frame header and its JPEG bytes.
    /// </summary>
    static readonly object StdoutLock = new();
    /// <summary>
    /// Set by OnPhotoCaptured when a movie item or any event arrives during recording, and reset by
    /// HandleStartRecording.
    /// </summary>
    static readonly ManualResetEventSlim MovieTransferEvent = new(false);

    /// <summary>
    /// Holds the real console writers captured before any muting. SuppressConsoleForSdk and the SD
    /// poll swap Console.Out to TextWriter.Null, but WriteJsonLine writes here, so protocol output
    /// keeps flowing while the library's own console output is discarded.
    /// </summary>
    static TextWriter _realStdout = Console.Out;
    static TextWriter _realStderr = Console.Error;
    /// <summary>
    /// Stays null until InitCamera builds the manager. EnsureCamera, FirstLiveDevice, DropDevice
    /// and the other helpers return null, zero or nothing while it is null.
    /// </summary>
    static CameraDeviceManager? _manager;

    /// <summary>
    /// Filled by the StdinReader thread and drained one line per main-loop pass. Access is guarded
    /// by locking the queue object itself.
    /// </summary>
    static readonly Queue<string> _commandQueue = new();
    /// <summary>
    /// Cleared when stdin reaches end of file or Shutdown runs. The main loop then exits and calls
    /// Shutdown. It is volatile because it is written off the main thread.
    /// </summary>
    static volatile bool _running = true;

    /// <summary>
    /// Set by HandleStartRecording and used by HandleStopRecording as the download target.
    /// DownloadDirectoryItem then replaces its extension with the card file's own.
    /// </summary>
    static volatile string? _movieDestPath;
    /// <summary>
    /// Cleared each time a recording starts.
    /// </summary>
    static volatile string? _movieCapturedPath;
    // Movie files present on the card before recording started, so the stop
    // pull only picks up the newly written file.
    static readonly HashSet<string> _moviePreRecordFiles = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// While true, OnPhotoCaptured routes every event to the movie branch, whatever its file name.
    /// </summary>
    static volatile bool _isRecordingMovie = false;
    // PropID_Record value observed once recording engaged.
    static volatile uint _movieRecordState = 0;
    // PropID_Record value read before recording was engaged (the idle baseline).
    static volatile uint _movieIdleState = 0;
    // Recording prep (SaveTo=Camera, movie mode, liveview warmup) is done once
    // per recording and reset when recording stops.
    static volatile bool _recordingPrepared = false;
    /// <summary>
    /// True only when TryEnterMovieMode watched PropID_FixedMovie reach 1 after its SwON command.
    /// TryExitMovieMode sends SwOFF only in that case, so a body that was already in movie mode is
    /// left as it was.
    /// </summary>
    static volatile bool _movieModeSwitched = false;
    /// <summary>
    /// While true, the main loop fetches a frame on every pass and sleeps 30 ms instead of 50.
    /// Capture paths clear it before firing. HandleStopRecording clears it, and a failed
    /// HandleStartRecording does too.
    /// </summary>
    static volatile bool _liveviewActive = false;

    // Still capture state shared with OnPhotoCaptured.
    static volatile string? _pendingStillDestPath;
    /// <summary>
    /// Written by OnPhotoCaptured only after the file exists on disk. The capture code reads it
    /// after PendingStillEvent or a timeout, and a null value means no image arrived.
    /// </summary>
    static volatile string? _pendingStillCapturedPath;
    /// <summary>
    /// Picks the branch in OnPhotoCaptured. When true, the wrapper's TransferFile writes the image.
    /// When false, the pushed EDSDK item is downloaded directly.
    /// </summary>
    static volatile bool _pendingStillWrapperOnly;
    /// <summary>
    /// Reset before each shot and set by OnPhotoCaptured once a pending transfer has finished or
    /// failed. A skipped non-JPEG item leaves it unset, so the wait continues for the JPEG.
    /// </summary>
    static readonly ManualResetEventSlim PendingStillEvent = new(false);
    /// <summary>
    /// Forms the echo filter together with the completion time and the window below. A photo event
    /// with no pending destination is dropped if it arrives while a capture is running or within 15
    /// s after one. For example, an event 10 s after completion is dropped, and one 16 s after is
    /// queued as a shutter capture.
    /// </summary>
    static volatile bool _handleCaptureInFlight;
    static DateTime _handleCaptureCompletedAtUtc = DateTime.MinValue;
    static readonly TimeSpan HandleCaptureEchoWindow = TimeSpan.FromSeconds(15);

    // Native handle of the camera session that currently has SaveTo=Host applied
    // for fast shutter; Zero whenever SaveTo is put back to Camera.
    static IntPtr _fastShutterHandle = IntPtr.Zero;

    /// <summary>
    /// The three counters are reset when liveview starts. The null count is also reset on every
    /// good frame, so its sampled logging restarts after each run of empty reads.
    /// </summary>
    private static int _liveviewNullCount = 0;
    private static int _liveviewFrameCount = 0;
    private static int _liveviewErrorCount = 0;

    // Settle time after a failed autofocus before the next shutter command.
    const int AfFailSettleMs = 700;

    // How long to wait for the camera to deliver a SaveTo=Host capture.
    const int HostTransferTimeoutSeconds = 30;

    // The first camera failure is logged; later ones are silent until the
    // camera reconnects.
    static bool _cameraLossLogged;

    // While a reconnect attempt failed within this window, EnsureCamera returns
    // null without rescanning, so bursts of commands with no camera attached
    // don't block the single-threaded command loop.
    static DateTime _lastReconnectFailUtc = DateTime.MinValue;
    /// <summary>
    /// The throttle only applies once a loss has been logged. For example, if a rescan fails at
    /// t=0, a detect at t=400 ms returns null at once, and one at t=1200 ms rescans.
    /// </summary>
    const int ReconnectRetryMs = 1000;

    // Shutter captures taken on the camera itself, kept until the host claims them.
    const int ShutterCaptureBufferMax = 50;
    /// <summary>
    /// Guards both _shutterCaptures and _nextShutterId. EnqueueShutterCapture takes it on the event
    /// thread, and the list and take handlers take it on the main thread.
    /// </summary>
    static readonly object _shutterQueueLock = new();
    /// <summary>
    /// Kept oldest first. When an add brings the count to 51, the entry at index 0 is removed and
    /// its temp file deleted.
    /// </summary>
    static readonly List<ShutterCapture> _shutterCaptures = new();
    /// <summary>
    /// Only ever incremented, so within one process run no two queued captures share an id, even
    /// after eviction.
    /// </summary>
    static int _nextShutterId = 1;

    /// <summary>
    /// One photo taken with the camera's own shutter, downloaded to a temp file and waiting for
    /// takeShutterCapture. FileName is the camera's name without any directory part, and TempPath
    /// is the file on disk.
    /// </summary>
    sealed class ShutterCapture
    {
        public int Id;
        public string FileName = string.Empty;
        public string TempPath = string.Empty;
        /// <summary>
        /// Set when the entry is built; HandleListShutterCaptures reports now minus this as ageMs.
        /// </summary>
        public DateTime QueuedAtUtc = DateTime.UtcNow;
    }

    // Error text of a WPD call on a connection Windows has closed.
    const string WpdObjectClosed = "802A0002";

    // PTP / Nikon vendor codes.
    const uint NikonPropLiveViewProhibit = 0xD1A4;
    /// <summary>
    /// A bit mask tested against the prohibit word read for NikonPropLiveViewProhibit in
    /// ClearNikonImageInRam. The delete opcode below runs only when this bit is set.
    /// </summary>
    const uint NikonProhibitImageInRam = 0x1000;
    const uint NikonOpDelImageSdram = 0x90C3;
    const uint PtpOpGetDevicePropValue = 0x1015;
    const uint NikonPropLiveViewStatus = 0xD1A2;
    const uint NikonOpDeviceReady = 0x90C8;
    /// <summary>
    /// WaitForNikonReady treats PtpOk, or a zero return, as ready, and PtpDeviceBusy as a reason to
    /// keep polling.
    /// </summary>
    const uint PtpOk = 0x2001;
    const uint PtpDeviceBusy = 0x2019;

    // Bodies whose firmware has no remote EVF / does not honor SaveTo=Host.
    // Substring-matched case-insensitively against the device name.
    static readonly string[] _noRemoteEvfBodyMarkers = { "2000D", "1300D", "4000D", "Rebel T6", "Rebel T7", "Kiss X80", "Kiss X90" };

    // Re-query the manager for a usable camera if the cached selection is
    // missing, disconnected, or no longer in the manager's live list.
    static ICameraDevice? EnsureCamera()
    {
        // No manager means InitCamera failed or has not run, so no reconnect is attempted.
        if (_manager == null) return null;
        var cam = _manager.SelectedCameraDevice;
        // The cached device is reused only if it reports connected and is still held in the
        // manager's live list. A wrapper the manager has dropped is treated as lost even while
        // IsConnected still reads true.
        if (cam is { IsConnected: true } && _manager.ConnectedDevices.Contains(cam))
            return cam;

        // Only a loss that has already been logged is throttled. The first failure after a working
        // camera always gets one immediate rescan.
        if (_cameraLossLogged && (DateTime.UtcNow - _lastReconnectFailUtc).TotalMilliseconds < ReconnectRetryMs) {
            // A reconnect already failed within the retry window.
            return null;
        }
        // Logs the loss once, with the first reason that applies. The flag stays set until a
        // reconnect succeeds, which keeps later failures quiet.
        if (!_cameraLossLogged)
        {
            string why = cam == null ? "no selected device"
                       : !cam.IsConnected ? "IsConnected=false"
                       : "not in ConnectedDevices";
            Log($"[reconnect] selected camera unusable ({why}) — reconnecting");
            _cameraLossLogged = true;
        }

        try {
            var staleCam = cam;
            // ConnectToCamera is muted because the library writes debug text to the console during
            // device scans, and that text would corrupt the JSON stream.
            SuppressConsoleForSdk(() => _manager.ConnectToCamera());
            // Pick the first live device; if there is none, drop the dead
            // wrappers and try once more.
            var newCam = FirstLiveDevice();
            // The second scan only happens when at least one dead wrapper was removed. A list
            // holding only live-but-absent entries gets a single scan.
            if (newCam == null && DropDeadDevices() > 0)
            {
                SuppressConsoleForSdk(() => _manager.ConnectToCamera());
                newCam = FirstLiveDevice();
            }
            if (newCam != null)
            {
                cam = newCam;
                _manager.SelectedCameraDevice = cam;
                // The Nikon swap may change the selected device, so the event handler and
                // configuration below are applied to whichever wrapper it returns.
                cam = PreferNikonWrapperIfAvailable(cam);
                // Removing before adding keeps the handler attached at most once, even when the
                // manager hands back the same wrapper object that was already subscribed.
                cam.PhotoCaptured -= OnPhotoCaptured;
                cam.PhotoCaptured += OnPhotoCaptured;
                // Reapplies SaveTo=Camera and reruns the remote-EVF probe, because a new session
                // may be a different body. This also clears the fast-shutter handle.
                ConfigureSaveToCamera(cam);
                Log($"[reconnect] camera reconnected: {cam.DeviceName} (wrapper={cam.GetType().FullName}, sameObject={ReferenceEquals(staleCam, cam)}, devices={_manager.ConnectedDevices.Count})");
                _cameraLossLogged = false;
                return cam;
            }
        } catch (Exception ex) {
            Log("Reconnect failed: " + ex.Message);
        }
        // Both a rescan that found nothing and one that threw start the retry window here.
        _lastReconnectFailUtc = DateTime.UtcNow;
        return null;
    }

    /// <summary>
    /// First manager-list device whose session is alive (IsConnected=true),
    /// or null.
    /// </summary>
    static ICameraDevice? FirstLiveDevice()
    {
        // A null manager or list reads as no live device.
        if (_manager?.ConnectedDevices == null)
            return null;
        // Iterates over a snapshot, so the manager changing its list during a scan cannot break
        // the loop.
        foreach (var d in _manager.ConnectedDevices.ToArray())
            if (d != null && d.IsConnected)
                return d;
        return null;
    }

    /// <summary>
    /// Retire a wrapper whose session is dead: unsubscribe, ask the library to
    /// disconnect it, and remove it from ConnectedDevices.
    /// </summary>
    static void DropDevice(ICameraDevice dev)
    {
        // Each step has its own try, so one failure still lets the unsubscribe, disconnect and
        // removal that follow run.
        if (_manager == null) return;
        try { dev.PhotoCaptured -= OnPhotoCaptured; } catch { }
        try { _manager.DisconnectCamera(dev); }
        catch (Exception ex) { Log("[reconnect] DisconnectCamera threw: " + ex.Message); }
        try {
            // Checked separately so the wrapper leaves ConnectedDevices whether or not
            // DisconnectCamera removed it.
            if (_manager.ConnectedDevices.Contains(dev))
                _manager.ConnectedDevices.Remove(dev);
        } catch { }
        // Cleared for any dropped device, so the next fast capture reapplies SaveTo=Host to
        // whichever session replaces it.
        _fastShutterHandle = IntPtr.Zero;
    }

    /// <summary>
    /// Drop every manager-list device whose session died (IsConnected=false).
    /// Returns the number of devices dropped.
    /// </summary>
    static int DropDeadDevices()
    {
        if (_manager?.ConnectedDevices == null)
            return 0;
        int dropped = 0;
        // Works on a snapshot because DropDevice removes entries from the live list during the
        // loop.
        foreach (var d in _manager.ConnectedDevices.ToArray())
        {
            if (d != null && !d.IsConnected)
            {
                Log("[reconnect] dropping dead device \"" + (d.DeviceName ?? "<null>") + "\" (IsConnected=false)");
                DropDevice(d);
                dropped++;
            }
        }
        return dropped;
    }

    /// <summary>
    /// Map the Z 30, which the library doesn't know, onto its Nikon wrapper
    /// before the WIA fallback can claim it.
    /// </summary>
    static void RegisterExtraNikonModels(CameraDeviceManager manager)
    {
        try
        {
            // The manager's model map is static. If it is still empty, the non-public
            // PopulateDeviceClass is invoked by reflection to fill it, so the added keys sit
            // alongside the default entries.
            if (CameraDeviceManager.DeviceClass == null
                || CameraDeviceManager.DeviceClass.Count == 0)
            {
                var populate = typeof(CameraDeviceManager).GetMethod(
                    "PopulateDeviceClass",
                    System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
                populate?.Invoke(manager, null);
            }

            var deviceClass = CameraDeviceManager.DeviceClass;
            if (deviceClass == null)
            {
                Log("[wrapper] Nikon model list unavailable — Z 30 stays on WIA");
                return;
            }
            // Both spellings of the model key are mapped to NikonD600Base. Indexer assignment
            // replaces any existing entry, so running this twice is harmless.
            foreach (var key in new[] { "Z 30", "Z30" })
                deviceClass[key] = typeof(CameraControl.Devices.Nikon.NikonD600Base);
        }
        catch (Exception ex)
        {
            Log("[wrapper] registering extra Nikon models failed: " + ex.Message);
        }
    }

    /// <summary>
    /// If the connected device is the generic WIA wrapper but a Nikon-named
    /// wrapper is also enumerated, switch to the latter so we get live view.
    /// Returns the (possibly swapped) device.
    /// </summary>
    static ICameraDevice PreferNikonWrapperIfAvailable(ICameraDevice cam)
    {
        // A null camera or list is passed back unchanged, so callers can always use the return
        // value.
        if (cam == null || _manager?.ConnectedDevices == null) return cam;
        var typeName = cam.GetType().FullName ?? "";
        // Only swap if cam is the generic WIA wrapper (not already Nikon-specific).
        if (typeName.IndexOf("Wia", StringComparison.OrdinalIgnoreCase) < 0) return cam;
        var cameraName = cam.DeviceName ?? "";
        // A body counts as likely Nikon if its name contains "Nikon", or has a standalone D
        // followed by three or four digits, a Z followed by digits (with an optional space), or
        // "Coolpix", in any case.
        bool likelyNikon = cameraName.IndexOf("Nikon", StringComparison.OrdinalIgnoreCase) >= 0
                        || System.Text.RegularExpressions.Regex.IsMatch(cameraName, @"\b(D[0-9]{3,4}|Z\s?[0-9]+|Coolpix)\b", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        if (!likelyNikon) return cam;

        ICameraDevice? nikonWrapper = null;
        var dbg = new List<string>();
        // The first enumerated wrapper with "Nikon" in its type name, other than cam itself, wins.
        // dbg lists the devices seen up to and including that match, for the log line below.
        foreach (var d in _manager.ConnectedDevices)
        {
            if (d == null) continue;
            var type = d.GetType().FullName ?? "";
            dbg.Add(type + " name=\"" + (d.DeviceName ?? "<null>") + "\"");
            // Match on driver class name containing "Nikon".
            if (!ReferenceEquals(d, cam) && type.IndexOf("Nikon", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                nikonWrapper = d;
                break;
            }
        }
        Log($"[wrapper] WIA fallback for Nikon body \"{cameraName}\" — connected devices: [{string.Join(", ", dbg)}]");
        if (nikonWrapper != null) {
            // If setting the selection throws, the original WIA wrapper is kept so the caller
            // still has a working device.
            try { _manager.SelectedCameraDevice = nikonWrapper; }
            catch (Exception ex) {
                Log("[wrapper] swap to Nikon wrapper threw: " + ex.Message);
                return cam;
            }
            Log($"[wrapper] swapped WIA → {nikonWrapper.GetType().FullName} for live view support");
            return nikonWrapper;
        }
        Log($"[wrapper] no Nikon-typed wrapper enumerated — live view will remain unavailable (\"{cameraName}\" is likely missing from the library's Nikon model list; see RegisterExtraNikonModels)");
        return cam;
    }

    static bool BodyLacksRemoteEvf(ICameraDevice? cam)
    {
        // A completed probe that found no remote EVF settles the answer. When the probe passed or
        // has not run, the name markers still decide, so a marker match returns true even after a
        // passing probe.
        if (_bodyEvfProbed && !_bodyHasRemoteEvf) return true;
        var name = cam?.DeviceName ?? "";
        // An empty or missing name matches no marker.
        if (string.IsNullOrEmpty(name)) return false;
        foreach (var marker in _noRemoteEvfBodyMarkers)
            if (name.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                return true;
        return false;
    }

    static string DescribeEdsdkError(uint err)
    {
        // Known codes get a hint for the user. For example, 0x81 reads "camera busy…", and any
        // other value falls through to the generic text with the code in hex.
        string meaning = err switch {
            EDSDK.EDS_ERR_TAKE_PICTURE_AF_NG => "autofocus failed — ensure the subject is in focus, lens AF is on, and there is enough light",
            0x00008D03 => "mirror-up failed — switch the camera out of mirror-lockup mode",
            0x00008D04 => "sensor cleaning in progress — wait for the camera to finish, then try again",
            0x00008D05 => "silent shutter mode rejected the command — disable silent shooting on the camera",
            0x00008D06 => "no SD card detected — insert a writable SD card in the camera",
            0x00008D07 => "SD card error — check the card: not write-locked (switch on the side), not full, and formatted in-camera (FAT32 for cards ≤32GB). Try a different known-good card if it persists",
            0x00008D08 => "SD card is write-protected — slide the lock switch on the side of the card off",
            0x00008D0A => "flash not yet charged — wait a few seconds and retry, or turn the flash off",
            0x00008D0B => "no lens attached — mount a lens and verify the contacts are clean",
            0x00008D0D => "the camera blocked the shutter in Live View — switch the mode dial to a still-photo mode (P/Av/Tv/M), not Movie",
            EDSDK.EDS_ERR_DEVICE_BUSY => "camera busy — another command is still in flight; retry shortly",
            0x000000A2 => "camera disconnected — check the USB cable / hub and reconnect the camera",
            0x000000A6 => "USB bus error — try a different USB port (prefer a direct port, not a hub) and a known-good cable",
            0x00002003 => "camera refused the shutter — check the mode dial is on P/Av/Tv/M (not Auto/Scene/Movie), lens AF can lock (or enable \"Take photo without autofocus\" in DSLR settings), battery is above ~20%, and the SD card isn't write-locked",
            _ => "unrecognized EDSDK error code — see Canon EDSDK reference for 0x" + err.ToString("X8"),
        };
        // The code is always printed as eight hex digits. For example, 0x81 becomes "0x00000081
        // (camera busy — …)".
        return $"0x{err:X8} ({meaning})";
    }

    // ─── EDSDK interop (subset used for SD-card pulls, SaveTo and recording) ───
    static class EDSDK
    {
        private const string DLL = "EDSDK.dll";

        public const uint EDS_ERR_OK = 0x00000000;
        public const uint EDS_ERR_DEVICE_BUSY = 0x00000081;
        public const uint EDS_ERR_TAKE_PICTURE_AF_NG = 0x00008D01;

        public const uint PropID_Record = 0x510U;
        public const uint PropID_FixedMovie = 0x01000422U;
        public const uint PropID_EvfOutputDevice = 0x500U;
        /// <summary>
        /// SaveTo, like the other uint properties here, is written with a size of 4 and a ref uint,
        /// matching the 4-byte native property.
        /// </summary>
        public const uint PropID_SaveTo = 0xb;
        public const uint SaveTo_Camera = 0x01;
        public const uint SaveTo_Host = 0x02;
        public const uint SaveTo_Both = 0x03;

        public const uint EvfOutputDevice_TFT = 0x1;
        public const uint EvfOutputDevice_PC = 0x2;

        /// <summary>
        /// DownloadDirectoryItem opens its target with CreateAlways and ReadWrite access, so an
        /// existing file at that path is replaced.
        /// </summary>
        public const uint FileCreateDisposition_CreateAlways = 0x1;
        public const uint Access_Read = 0x0;
        public const uint Access_ReadWrite = 0x2;

        public const uint CameraCommand_TakePicture = 0x0;
        public const uint CameraCommand_PressShutterButton = 0x4;
        public const uint CameraCommand_DoEvfAf = 0x102;
        public const uint CameraCommand_MovieSelectSwON  = 0x107;
        public const uint CameraCommand_MovieSelectSwOFF = 0x108;

        public const uint EvfAf_OFF = 0x00;
        public const uint EvfAf_ON = 0x01;

        // PressShutterButton parameters.
        public const uint ShutterButton_OFF              = 0;
        public const uint ShutterButton_Halfway          = 1;
        public const uint ShutterButton_Completely       = 3;
        /// <summary>
        /// These variants fire the same half and full presses without autofocus. FireShutter uses
        /// Completely_NonAF followed by OFF to release the button.
        /// </summary>
        public const uint ShutterButton_Halfway_NonAF    = 0x10001;
        public const uint ShutterButton_Completely_NonAF = 0x10003;

        /// <summary>
        /// Count and index calls walk the tree camera → volumes → folders → items. Every reference
        /// returned through outRef must be released by the caller.
        /// </summary>
        [DllImport(DLL)] public static extern uint EdsGetChildCount(IntPtr inRef, out uint outCount);
        [DllImport(DLL)] public static extern uint EdsGetChildAtIndex(IntPtr inRef, int inIndex, out IntPtr outRef);
        /// <summary>
        /// Ansi marshalling reads SzFileName from a 256-byte narrow-character buffer, to match the
        /// native struct.
        /// </summary>
        [DllImport(DLL, CharSet = CharSet.Ansi)] public static extern uint EdsGetDirectoryItemInfo(IntPtr inRef, out EdsDirectoryItemInfo outInfo);
        /// <summary>
        /// inReadSize is the item's full Size, so the whole file is read into the stream in one
        /// call.
        /// </summary>
        [DllImport(DLL)] public static extern uint EdsDownload(IntPtr inRef, ulong inReadSize, IntPtr outStream);
        [DllImport(DLL)] public static extern uint EdsDownloadComplete(IntPtr inRef);
        // Abort an item transfer the camera pushed without downloading it.
        [DllImport(DLL)] public static extern uint EdsDownloadCancel(IntPtr inRef);
        [DllImport(DLL, CharSet = CharSet.Ansi)] public static extern uint EdsCreateFileStream(string inFileName, uint inCreateDisposition, uint inDesiredAccess, out IntPtr outStream);
        [DllImport(DLL)] public static extern uint EdsRelease(IntPtr inRef);
        [DllImport(DLL)] public static extern uint EdsGetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, out uint outData);
        [DllImport(DLL)] public static extern uint EdsSetPropertyData(IntPtr inRef, uint inPropertyID, int inParam, int inPropertySize, ref uint inData);
        [DllImport(DLL)] public static extern uint EdsSendCommand(IntPtr inRef, uint inCommand, int inParam);
        [DllImport(DLL)] public static extern uint EdsSetCapacity(IntPtr inRef, EdsCapacity inCapacity);

        /// <summary>
        /// Passed by value to EdsSetCapacity. ApplySaveToHost fills it with int.MaxValue free
        /// clusters of 4096 bytes, so the host reports a very large amount of free space.
        /// </summary>
        public struct EdsCapacity
        {
            public int NumberOfFreeClusters;
            public int BytesPerSector;
            public int Reset;
        }

        /// <summary>
        /// The field order and the 4-byte packing must match the native item info exactly.
        /// Otherwise Size, IsFolder and the name would be read from the wrong offsets.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 4)]
        public struct EdsDirectoryItemInfo
        {
            public ulong Size;
            public int IsFolder;
            public uint GroupID;
            public uint Option;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
            public string SzFileName;
            public uint Format;
            /// <summary>
            /// Compared as a raw uint in the newest-file walks. Because those walks use &gt;=, the
            /// later-visited of two equal values wins.
            /// </summary>
            public uint DateTime;
        }
    }

    /// <summary>
    /// The library's camera objects are created on this STA thread. All camera calls therefore stay
    /// on the main thread, and every wait loop pumps messages instead of blocking.
    /// </summary>
    [STAThread]
    static void Main()
    {
        // UTF-8 on both directions keeps non-ASCII text in JSON lines intact, such as the "—" used
        // in many log and error messages.
        Console.OutputEncoding = System.Text.Encoding.UTF8;
        Console.InputEncoding = System.Text.Encoding.UTF8;

        // ---- Diagnostic mode -----------------------------------------
        // `--probe-wpd` runs the WPD liveview probe and exits.
        var cmdArgs = Environment.GetCommandLineArgs();
        // Index 0 is the executable path, so the scan starts at 1.
        for (int i = 1; i < cmdArgs.Length; i++)
        {
            if (string.Equals(cmdArgs[i], "--probe-wpd", StringComparison.OrdinalIgnoreCase))
            {
                Environment.Exit(WpdLiveviewProbe.Run());
                return;
            }
        }
        // ---- Normal operation ---------------------------------------

        _realStdout = Console.Out;
        _realStderr = Console.Error;

        // The watchdog starts before the camera scan, so a parent that exits during a slow
        // ConnectToCamera still ends this process.
        StartParentWatchdog();
        // Runs before the reader thread starts, so commands sent during startup wait in the stdin
        // pipe until initialization is done.
        InitCamera();

        // Stdin reader on a background thread so the main thread can pump WIN32
        // messages — CameraControl's COM ops dispatch on the calling thread, and
        // a thread blocked in Console.In.ReadLine can't service them.
        new Thread(() => {
            try {
                string? line;
                // ReadLine returns null at end of stream, which ends the loop. Blank lines are
                // dropped rather than queued as commands that would fail to parse.
                while ((line = Console.In.ReadLine()) != null) {
                    if (string.IsNullOrWhiteSpace(line)) continue;
                    lock (_commandQueue) _commandQueue.Enqueue(line);
                }
            } catch { /* stdin closed */ }
            // Lets the main loop finish its current pass and then run Shutdown.
            _running = false; // Exit loop when stdin closes
        }) { IsBackground = true, Name = "StdinReader" }.Start();

        // The raw stream is used for binary frame bytes, and WriteJsonLine uses the TextWriter.
        // Both reach the same handle, and StdoutLock plus the explicit flushes keep their output
        // in order.
        var stdout = Console.OpenStandardOutput();

        // Each pass handles at most one command, then one liveview frame, then a message pump.
        // With liveview on, the 30 ms sleep alone caps frames at about 33 per second.
        while (_running) {
            // Process pending command
            string? line = null;
            lock (_commandQueue) {
                if (_commandQueue.Count > 0) line = _commandQueue.Dequeue();
            }
            if (line != null) {
                try {
                    // Every line must be a JSON object with an int id and a string cmd. If either
                    // is missing or malformed, the error is only logged, and no reply is sent
                    // because no id is known.
                    using var doc = JsonDocument.Parse(line);
                    var root = doc.RootElement;
                    int id = root.GetProperty("id").GetInt32();
                    var cmd = root.GetProperty("cmd").GetString() ?? "";
                    // When args is absent it stays a default JsonElement. A handler calling
                    // GetProperty on it throws, and HandleCommand reports that as an error for the
                    // request's id.
                    root.TryGetProperty("args", out var args);
                    HandleCommand(id, cmd, args);
                }
                catch (Exception ex) { Log("Parse error: " + ex.Message); }
            }

            // Fetch liveview frame on the STA thread (where the camera lives).
            if (_liveviewActive)
                FetchLiveviewFrame(stdout);

            PumpWin32Messages();

            Thread.Sleep(_liveviewActive ? 30 : 50);
        }

        // Also reached after the parent watchdog or a shutdown command has already run Shutdown;
        // every step in it is wrapped, so running it twice is harmless.
        Shutdown();
    }

    static void InitCamera()
    {
        try
        {
            // Written first, so the host sees which SDK files were found even if manager
            // construction then throws.
            LogSdkInventory();

            _manager = new CameraDeviceManager();
            // Without this the library skips every "Experimental=true" driver node.
            try { _manager.UseExperimentalDrivers = true; } catch { }
            try { _manager.DisableNativeDrivers = false; } catch { }
            // Register the extra Nikon models before anything can identify a body.
            RegisterExtraNikonModels(_manager);
            // The manager's constructor and the option setters run unmuted; only the device scan's
            // console writes are discarded.
            SuppressConsoleForSdk(() => _manager.ConnectToCamera());
            ICameraDevice? cam = _manager.SelectedCameraDevice;
            // Some Nikon bodies get identified by the library as generic WIA —
            // then check ConnectedDevices for the Nikon-named wrapper.
            cam = PreferNikonWrapperIfAvailable(cam);
            // A camera that was selected but reports disconnected is treated as absent here. The
            // first command will then go through EnsureCamera's reconnect path.
            if (cam != null && cam.IsConnected)
            {
                cam.PhotoCaptured += OnPhotoCaptured;
                ConfigureSaveToCamera(cam);
                // The id falls back to "cam0" when the body reports no serial number, and the
                // model to "Camera" when it has no name.
                SendEvent("cameraConnected", new { id = cam.SerialNumber ?? "cam0", model = cam.DeviceName ?? "Camera" });
                Log("Camera connected: " + cam.DeviceName + " (wrapper=" + cam.GetType().FullName + ")");
            }
            else
            {
                Log("No camera detected on startup");
            }
        }
        catch (Exception ex) { Log("Init error: " + ex.Message); }
    }

    /// <summary>
    /// Each known command replies through its handler. Any exception that escapes a handler becomes
    /// an error reply carrying the exception message and the request id.
    /// </summary>
    static void HandleCommand(int id, string cmd, JsonElement args)
    {
        try
        {
            switch (cmd)
            {
                case "detect":
                    HandleDetect(id);
                    break;
                case "listCameras":
                    HandleListCameras(id);
                    break;
                case "getCapabilities":
                    HandleGetCapabilities(id);
                    break;
                case "getSetting":
                    HandleGetSetting(id, args);
                    break;
                case "setSetting":
                    HandleSetSetting(id, args);
                    break;
                case "capture":
                    HandleCapture(id, args);
                    break;
                case "setFastShutter":
                    HandleSetFastShutter(id, args);
                    break;
                case "prepareRecording":
                    HandlePrepareRecording(id);
                    break;
                case "startRecording":
                    HandleStartRecording(id, args);
                    break;
                case "stopRecording":
                    HandleStopRecording(id);
                    break;
                case "startLiveview":
                    HandleStartLiveview(id);
                    break;
                case "stopLiveview":
                    HandleStopLiveview(id);
                    break;
                case "listShutterCaptures":
                    HandleListShutterCaptures(id);
                    break;
                case "takeShutterCapture":
                    HandleTakeShutterCapture(id, args);
                    break;
                case "shutdown":
                    // The reply is written and flushed before Shutdown, so the host sees ok.
                    // Environment.Exit then ends the process without returning to the loop.
                    SendResponse(id, true, new { status = "ok" });
                    Shutdown();
                    Environment.Exit(0);
                    break;
                default:
                    SendError(id, "Unknown command: " + cmd);
                    break;
            }
        }
        catch (Exception ex) { SendError(id, ex.Message); }
    }

    static void HandleDetect(int id)
    {
        var cam = EnsureCamera();
        // The status is a number inside data: 200 when a usable camera was found or reconnected,
        // 404 otherwise.
        SendResponse(id, true, new { status = cam != null ? 200 : 404 });
    }

    /// <summary>
    /// Report the camera's connection, liveview state and whether the remote-EVF
    /// property probe has run and what it found.
    /// </summary>
    static void HandleGetCapabilities(int id)
    {
        // Goes through EnsureCamera, so a capabilities query may itself trigger a reconnect.
        var cam = EnsureCamera();
        if (cam == null) {
            SendResponse(id, true, new { connected = false, deviceName = (string?)null,
                                         liveviewActive = false, liveviewFrameCount = 0, evfProbed = false,
                                         evfPropertyOk = (bool?)null });
            return;
        }
        SendResponse(id, true, new {
            connected = true,
            deviceName = cam.DeviceName ?? "",
            liveviewActive = _liveviewActive,
            liveviewFrameCount = _liveviewFrameCount,
            evfProbed = _bodyEvfProbed,
            evfPropertyOk = _bodyEvfProbed ? _bodyHasRemoteEvf : (bool?)null
        });
    }

    /// <summary>
    /// Return every camera the manager currently holds, in enumeration order.
    /// </summary>
    static void HandleListCameras(int id)
    {
        var cameras = new List<object>();
        if (_manager?.ConnectedDevices != null) {
            // Reads the manager's list directly, without EnsureCamera, so nothing is reconnected
            // and dead wrappers are still listed.
            for (int i = 0; i < _manager.ConnectedDevices.Count; i++) {
                var dev = _manager.ConnectedDevices[i];
                // The id falls back from serial to name to "cam" plus the index. For example, a
                // third device with neither becomes "cam2".
                cameras.Add(new { id = dev.SerialNumber ?? dev.DeviceName ?? "cam" + i,
                                  model = dev.DeviceName ?? "Camera" });
            }
        }
        SendResponse(id, true, new { cameras });
    }

    static void HandleGetSetting(int id, JsonElement args)
    {
        // A missing property member throws, and HandleCommand turns that into an error reply.
        var property = args.GetProperty("property").GetString() ?? "";
        var cam = EnsureCamera();
        if (cam == null) { SendError(id, "No camera connected"); return; }

        try
        {
            var (currentValue, options) = ReadProperty(cam, property);
            // Option ids are list positions as strings. For example, options ["100","200"] come
            // out as ids "0" and "1" with those values.
            SendResponse(id, true, new { property, currentValue, options = options.Select((v, i) => new { id = i.ToString(), value = v }).ToArray() });
        }
        catch (Exception ex) { SendError(id, "Failed to read " + property + ": " + ex.Message); }
    }

    static void HandleSetSetting(int id, JsonElement args)
    {
        var property = args.GetProperty("property").GetString() ?? "";
        var value = args.GetProperty("value").GetString() ?? "";
        var cam = EnsureCamera();
        if (cam == null) { SendError(id, "No camera connected"); return; }

        try
        {
            // The value is written as a string, and the reply reads the property back. The host
            // therefore sees what the camera actually kept, which may differ from what was sent.
            WriteProperty(cam, property, value);
            // Read back
            var (currentValue, options) = ReadProperty(cam, property);
            SendResponse(id, true, new { property, currentValue, options = options.Select((v, i) => new { id = i.ToString(), value = v }).ToArray() });
        }
        catch (Exception ex) { SendError(id, "Failed to set " + property + ": " + ex.Message); }
    }

    /// <summary>
    /// Fire the shutter through EDSDK. skipAutofocus presses the shutter fully
    /// without AF; otherwise TakePicture. A busy camera gets one retry; a failed
    /// autofocus releases the shutter button and settles.
    /// </summary>
    static uint FireShutter(IntPtr nativeHandle, bool skipAutofocus)
    {
        // The returned code is always that of the shot command. The error from the button release
        // is only logged.
        if (skipAutofocus)
        {
            uint err = EDSDK.EdsSendCommand(nativeHandle, EDSDK.CameraCommand_PressShutterButton, (int)EDSDK.ShutterButton_Completely_NonAF);
            Log($"[capture] PressShutterButton(Completely_NonAF) err=0x{err:X8}");
            if (err == EDSDK.EDS_ERR_DEVICE_BUSY)
            {
                // Ten 50 ms pumped sleeps give the camera about half a second before the single
                // retry.
                for (int i = 0; i < 10; i++) {
                    PumpWin32Messages();
                    Thread.Sleep(50);
                }
                err = EDSDK.EdsSendCommand(nativeHandle, EDSDK.CameraCommand_PressShutterButton, (int)EDSDK.ShutterButton_Completely_NonAF);
                Log($"[capture] PressShutterButton(Completely_NonAF) retry err=0x{err:X8}");
            }
            // OFF is sent even if the press failed, so the button never stays logically held.
            uint offErr = EDSDK.EdsSendCommand(nativeHandle, EDSDK.CameraCommand_PressShutterButton, (int)EDSDK.ShutterButton_OFF);
            Log($"[capture] PressShutterButton(OFF) err=0x{offErr:X8}");
            return err;
        }

        uint takeErr = EDSDK.EdsSendCommand(nativeHandle, EDSDK.CameraCommand_TakePicture, 0);
        Log($"[capture] TakePicture err=0x{takeErr:X8}");
        if (takeErr == EDSDK.EDS_ERR_DEVICE_BUSY)
        {
            for (int i = 0; i < 10; i++) {
                PumpWin32Messages();
                Thread.Sleep(50);
            }
            takeErr = EDSDK.EdsSendCommand(nativeHandle, EDSDK.CameraCommand_TakePicture, 0);
            Log($"[capture] TakePicture retry err=0x{takeErr:X8}");
        }
        // After a failed autofocus the half-pressed button is released, and the camera gets 700 ms
        // of pumped settling before the next command. AF_NG is still returned, so the caller
        // reports the failure.
        if (takeErr == EDSDK.EDS_ERR_TAKE_PICTURE_AF_NG)
        {
            uint offErr = EDSDK.EdsSendCommand(nativeHandle, EDSDK.CameraCommand_PressShutterButton, (int)EDSDK.ShutterButton_OFF);
            Log($"[capture] AF failed — PressShutterButton(OFF) err=0x{offErr:X8}, settling {AfFailSettleMs}ms");
            var settleDeadline = DateTime.UtcNow.AddMilliseconds(AfFailSettleMs);
            while (DateTime.UtcNow < settleDeadline) {
                PumpWin32Messages();
                Thread.Sleep(50);
            }
        }
        return takeErr;
    }

    /// <summary>
    /// Switch the body to SaveTo=Host and announce host capacity so it will
    /// transfer captures directly. Returns true when both writes succeeded.
    /// </summary>
    static bool ApplySaveToHost(IntPtr nativeHandle)
    {
        uint host = EDSDK.SaveTo_Host;
        // A failure here is only logged. Capacity is still set, and the result is returned as a
        // single bool.
        uint saveErr = EDSDK.EdsSetPropertyData(nativeHandle, EDSDK.PropID_SaveTo, 0, 4, ref host);
        Log($"[capture] SaveTo=Host err=0x{saveErr:X8}");
        var capacity = new EDSDK.EdsCapacity {
            NumberOfFreeClusters = int.MaxValue,
            BytesPerSector = 4096,
            Reset = 1,
        };
        uint capErr = EDSDK.EdsSetCapacity(nativeHandle, capacity);
        Log($"[capture] EdsSetCapacity err=0x{capErr:X8}");
        // Both writes must return OK for the session to count as host-ready in the fast-shutter
        // bookkeeping.
        return saveErr == EDSDK.EDS_ERR_OK && capErr == EDSDK.EDS_ERR_OK;
    }

    // ─── Fast remote shutter (opt-in) ──────────────────────────────────────
    // Applies SaveTo=Host once for the camera session so later captures can
    // fire straight away. Turning it off, or a failed host transfer, clears it.
    static void HandleSetFastShutter(int id, JsonElement args)
    {
        // Only a JSON true literal turns it on. A missing member, false or the string "true" all
        // turn it off.
        bool enabled = args.TryGetProperty("enabled", out var enVal) && enVal.ValueKind == JsonValueKind.True;
        if (!enabled)
        {
            // Only the bookkeeping is cleared. The body's SaveTo property is not written, so the
            // next card capture resets it to Camera.
            _fastShutterHandle = IntPtr.Zero;
            Log("[fastShutter] off");
            SendResponse(id, true, new { applied = false });
            return;
        }
        var cam = EnsureCamera();
        IntPtr nativeHandle = cam == null ? IntPtr.Zero : GetCameraNativeHandle(cam);
        // It is not applied without an EDSDK handle or on a body judged to lack remote EVF. The
        // reply still succeeds, with applied=false.
        if (nativeHandle == IntPtr.Zero || BodyLacksRemoteEvf(cam))
        {
            string cameraText = cam == null ? "none" : "\"" + cam.DeviceName + "\"";
            Log($"[fastShutter] on — not applied now (camera={cameraText}, edsdk={nativeHandle != IntPtr.Zero})");
            SendResponse(id, true, new { applied = false });
            return;
        }
        bool applied = ApplySaveToHost(nativeHandle);
        // The handle is remembered only after both writes succeeded. HandleCaptureImpl compares
        // against it to skip reapplying SaveTo=Host.
        _fastShutterHandle = applied ? nativeHandle : IntPtr.Zero;
        Log($"[fastShutter] on — SaveTo=Host applied={applied}");
        SendResponse(id, true, new { applied });
    }

    static void HandleCapture(int id, JsonElement args)
    {
        // Frames the capture window for the photoCaptured echo filter in
        // OnPhotoCaptured.
        _handleCaptureInFlight = true;
        // The finally block stamps the completion time even when the capture fails or returns
        // early, so the 15 s echo window starts after every attempt.
        try { HandleCaptureImpl(id, args); }
        finally {
            _handleCaptureInFlight = false;
            _handleCaptureCompletedAtUtc = DateTime.UtcNow;
        }
    }

    static void HandleCaptureImpl(int id, JsonElement args)
    {
        // outputDir and filename are required, and each flag below counts only as a JSON true
        // literal.
        var outputDir = args.GetProperty("outputDir").GetString() ?? "";
        var filename = args.GetProperty("filename").GetString() ?? "";
        bool skipSdCard = args.TryGetProperty("skipSdCard", out var skipSdVal) && skipSdVal.ValueKind == JsonValueKind.True;
        bool skipAutofocus = args.TryGetProperty("skipAutofocus", out var skipAfVal) && skipAfVal.ValueKind == JsonValueKind.True;
        bool fastShutter = args.TryGetProperty("fastShutter", out var fsVal) && fsVal.ValueKind == JsonValueKind.True;

        var cam = EnsureCamera();
        if (cam == null) { SendError(id, "No camera connected"); return; }

        // The output folder is created on demand, including parent folders.
        if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);

        // A zero handle means the wrapper exposes no EDSDK session, which sends the capture down
        // the wrapper-only branch.
        var nativeHandle = GetCameraNativeHandle(cam);
        string destPath = Path.Combine(outputDir, filename);

        // No EDSDK handle: let the library wrapper drive the capture and deliver
        // the image through OnPhotoCaptured.
        if (nativeHandle == IntPtr.Zero) {
            Log("[capture] no EDSDK handle for body \"" + (cam.DeviceName ?? "<unknown>") + "\" — using wrapper-only path");
            bool isNikon = IsNikonBody(cam);
            var captureIssued = DateTime.UtcNow;
            // Liveview is stopped before firing, and the stop time is recorded so the settle below
            // can be measured from it.
            if (_liveviewActive) {
                _liveviewActive = false;
                try { cam.StopLiveView(); }
                catch (Exception ex) { Log("[capture] (wrapper) StopLiveView before capture failed: " + ex.Message); }
                _liveviewStoppedAtUtc = DateTime.UtcNow;
            }

            bool isD300 = cam is CameraControl.Devices.Nikon.NikonD300;
            // Settles for 1000 ms on Nikon wrappers other than NikonD300, and 300 ms otherwise,
            // counted from the last liveview stop. For example, on a Nikon body stopped 200 ms ago
            // it waits about 800 ms more, and if liveview stopped long ago there is no wait.
            int wrapperSettleMs = !isNikon ? 300 : isD300 ? 300 : 1000;
            var wrapperSettleDeadline = _liveviewStoppedAtUtc.AddMilliseconds(wrapperSettleMs);
            while (DateTime.UtcNow < wrapperSettleDeadline) {
                PumpWin32Messages();
                Thread.Sleep(50);
            }

            if (isNikon) {
                // The order matters: reconnect first, because it may replace cam, then make sure
                // liveview is really off, then clear a RAM-held shot, then wait for DeviceReady.
                var reconnected = ReconnectIfNikonConnectionClosed(cam);
                if (reconnected == null) { SendError(id, "Camera session lost"); return; }
                cam = reconnected;
                EnsureNikonLiveviewEnded(cam, 6000);
                ClearNikonImageInRam(cam);
                WaitForNikonReady(cam, 8000);
            }
            Log($"[capture][timing] (wrapper) firing {(DateTime.UtcNow - captureIssued).TotalMilliseconds:F0}ms after capture request, {(DateTime.UtcNow - _liveviewStoppedAtUtc).TotalMilliseconds:F0}ms after liveview stop");

            // The pending state is in place before the shot fires, so an event raised during the
            // capture call already finds its destination.
            _pendingStillCapturedPath = null;
            _pendingStillDestPath = destPath;
            _pendingStillWrapperOnly = true;
            PendingStillEvent.Reset();

            // The retry deadline is fixed once before the first attempt, so busy-type retries on
            // Nikon bodies stop about 8 s after the first shot.
            var nikonBusyDeadline = DateTime.UtcNow.AddSeconds(8);
            for (int attempt = 1; ; attempt++) {
                try { FireWrapperShutter(cam, skipAutofocus, isNikon); break; }
                catch (Exception ex) {
                    bool retry = isNikon && DateTime.UtcNow < nikonBusyDeadline && IsBusyError(ex);
                    Log($"[capture] (wrapper) shot {attempt} threw: {ex.Message}{(retry ? " — retrying" : "")}");
                    // Before each retry the camera's prohibition reasons are logged, it settles
                    // for 700 ms, and DeviceReady is polled.
                    if (retry) {
                        LogNikonProhibition(cam, OperationEnum.Capture);
                        NikonSettleWait(AfFailSettleMs);
                        WaitForNikonReady(cam, 5000);
                        continue;
                    }
                    if (isNikon)
                        LogNikonProhibition(cam, OperationEnum.Capture);
                    // The pending state is cleared before the error reply, so a late event is not
                    // taken as this capture's result.
                    _pendingStillDestPath = null;
                    _pendingStillWrapperOnly = false;
                    SendError(id, "CapturePhoto failed: " + ex.Message);
                    return;
                }
            }
            var waitDeadline = DateTime.UtcNow.AddSeconds(30);
            // PendingStillEvent.Wait(150) returns as soon as OnPhotoCaptured signals. Pumping
            // between waits lets the COM event itself be delivered on this thread.
            while (DateTime.UtcNow < waitDeadline) {
                PumpWin32Messages();
                if (PendingStillEvent.Wait(150)) break;
            }
            var capturedPath = _pendingStillCapturedPath;
            // The pending state is cleared here whatever the outcome, so later events go through
            // the echo filter instead of writing to this path.
            _pendingStillDestPath = null;
            _pendingStillWrapperOnly = false;
            if (capturedPath == null || !File.Exists(capturedPath)) {
                SendError(id, "Capture timed out — camera did not return an image within 30 seconds");
                return;
            }
            Log("[capture] wrapper transferred to: " + capturedPath);
            SendResponse(id, true, new { outputPath = capturedPath });
            return;
        }

        // SaveTo=Host only when requested and the body supports it; otherwise
        // make sure the body saves to its card.
        bool useSaveToHost = skipSdCard && !BodyLacksRemoteEvf(cam);
        if (!useSaveToHost)
        {
            // SaveTo=Camera is forced on every card capture. Clearing the fast-shutter handle
            // makes the next fast capture reapply SaveTo=Host.
            uint camSave = EDSDK.SaveTo_Camera;
            EDSDK.EdsSetPropertyData(nativeHandle, EDSDK.PropID_SaveTo, 0, 4, ref camSave);
            _fastShutterHandle = IntPtr.Zero;
        }

        Log("[capture] target path: " + destPath);
        var captureTimingIssued = DateTime.UtcNow;

        // --- Stop LiveView and let USB settle.
        if (_liveviewActive)
        {
            _liveviewActive = false;
            var stopStart = DateTime.UtcNow;
            try { cam.StopLiveView(); }
            catch (Exception ex) { Log("[capture] StopLiveView before capture failed: " + ex.Message); }
            _liveviewStoppedAtUtc = DateTime.UtcNow;
            Log($"[capture][timing] StopLiveView took {(DateTime.UtcNow - stopStart).TotalMilliseconds:F0}ms");
        }
        // Bodies without remote EVF need a longer settle after liveview stops.
        int noEvfSettleMs = BodyLacksRemoteEvf(cam) ? 800 : 250;
        var noEvfSettleDeadline = _liveviewStoppedAtUtc.AddMilliseconds(noEvfSettleMs);
        if (DateTime.UtcNow < noEvfSettleDeadline) {
            Log($"[capture] settling after liveview stop ({noEvfSettleMs}ms target, body={(BodyLacksRemoteEvf(cam) ? "no-remote-EVF" : "standard")})");
            while (DateTime.UtcNow < noEvfSettleDeadline) {
                PumpWin32Messages();
                Thread.Sleep(50);
            }
        }
        Log($"[capture][timing] stop+settle done at +{(DateTime.UtcNow - captureTimingIssued).TotalMilliseconds:F0}ms");

        // Snapshot current photo files on the card so the new shot can be found.
        // Not needed when the image is delivered to the host.
        var preCaptureFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (!useSaveToHost) {
            var enumStart = DateTime.UtcNow;
            EnumeratePhotoFiles(nativeHandle, preCaptureFiles);
            Log($"[capture][timing] enumerate SD: {(DateTime.UtcNow - enumStart).TotalMilliseconds:F0}ms ({preCaptureFiles.Count} files)");
            Log($"[capture] pre-capture photo count on SD: {preCaptureFiles.Count}");
        }

        // SaveTo=Host: the camera streams the captured image to the host via
        // OnPhotoCaptured instead of saving to the card.
        if (useSaveToHost)
        {
            Log($"[capture] SaveTo=Host path (skipSdCard=true, fastShutter={fastShutter})");
            // Three cases: without fast shutter, SaveTo=Host is applied on every capture; with it
            // and a matching handle, the write is skipped; otherwise it is applied once and
            // remembered on success.
            if (!fastShutter)
                ApplySaveToHost(nativeHandle);
            else if (_fastShutterHandle == nativeHandle)
                Log("[capture] fast shutter: camera already in SaveTo=Host — firing straight away");
            else {
                Log("[capture] fast shutter: SaveTo=Host not applied to this camera session — applying once");
                if (ApplySaveToHost(nativeHandle)) _fastShutterHandle = nativeHandle;
            }
            _pendingStillCapturedPath = null;
            _pendingStillDestPath = destPath;
            PendingStillEvent.Reset();

            // With SaveTo=Host the image arrives through OnPhotoCaptured's EDSDK branch, which
            // downloads to destPath and sets PendingStillEvent.
            uint shutterErr = FireShutter(nativeHandle, skipAutofocus);
            if (shutterErr != EDSDK.EDS_ERR_OK)
            {
                // A failed shot clears the destination so a stray later event is not saved under
                // it.
                _pendingStillDestPath = null;
                SendError(id, "Capture failed: " + DescribeEdsdkError(shutterErr));
                return;
            }

            var deadline = DateTime.UtcNow.AddSeconds(HostTransferTimeoutSeconds);
            while (DateTime.UtcNow < deadline) {
                PumpWin32Messages();
                if (PendingStillEvent.Wait(150)) break;
            }
            var capturedPath = _pendingStillCapturedPath;
            _pendingStillDestPath = null;
            if (capturedPath == null || !File.Exists(capturedPath))
            {
                // Drop fast shutter so the next capture re-applies SaveTo=Host.
                _fastShutterHandle = IntPtr.Zero;
                SendError(id, $"Host transfer timed out — camera did not deliver the image within {HostTransferTimeoutSeconds} seconds");
                return;
            }
            Log("[capture] downloaded to: " + capturedPath);
            SendResponse(id, true, new { outputPath = capturedPath });
            return;
        }

        // On a card capture, a body judged to lack remote EVF, or a request to skip autofocus,
        // fires directly through EDSDK. The remaining bodies fire through the wrapper's
        // CapturePhoto. All three then share the card poll below.
        if (BodyLacksRemoteEvf(cam))
        {
            if (skipSdCard) {
                Log("[capture] skipSdCard=true ignored on \"" + (cam.DeviceName ?? "<unknown>") + "\" — this Rebel-class body's firmware does not honor SaveTo=Host; falling back to SaveTo=Camera + SD pull");
            }
            Log("[capture] no-remote-EVF path: direct EdsSendCommand + SD pull (skipAutofocus=" + skipAutofocus + ")");
            uint shutterErr = FireShutter(nativeHandle, skipAutofocus);
            if (shutterErr != EDSDK.EDS_ERR_OK)
            {
                SendError(id, "Capture failed: " + DescribeEdsdkError(shutterErr));
                return;
            }
        }
        else if (skipAutofocus && nativeHandle != IntPtr.Zero)
        {
            Log("[capture] skipAutofocus=true: bypassing wrapper CapturePhoto for direct EDSDK + SD pull");
            uint shutterErr = FireShutter(nativeHandle, skipAutofocus: true);
            if (shutterErr != EDSDK.EDS_ERR_OK)
            {
                SendError(id, "Capture failed: " + DescribeEdsdkError(shutterErr));
                return;
            }
        }
        else
        {
            if (skipAutofocus) {
                Log("[capture] skipAutofocus=true ignored on \"" + (cam.DeviceName ?? "<unknown>") + "\" — flag is Canon-EDSDK-only");
            }
            try
            {
                cam.CapturePhoto();
            }
            catch (Exception ex)
            {
                SendError(id, "CapturePhoto failed: " + ex.Message);
                return;
            }
        }

        // Wait up to 30 s for a NEW photo file to appear on the SD card.
        // Console output is muted for the poll window so SDK debug writes
        // can't flood stdout.
        IntPtr foundHandle = IntPtr.Zero;
        EDSDK.EdsDirectoryItemInfo foundInfo = default;
        var sdDeadline = DateTime.UtcNow.AddSeconds(30);
        Console.SetOut(TextWriter.Null);
        Console.SetError(TextWriter.Null);
        while (DateTime.UtcNow < sdDeadline)
        {
            PumpWin32Messages();
            Thread.Sleep(150);
            foundHandle = FindNewestPhotoFile(nativeHandle, preCaptureFiles, out foundInfo);
            if (foundHandle != IntPtr.Zero) break;
        }
        Console.SetOut(_realStdout);
        Console.SetError(_realStderr);

        if (foundHandle == IntPtr.Zero)
        {
            SendError(id, "Capture timed out — no new photo file appeared on the SD card within 30 seconds");
            return;
        }

        try
        {
            Log($"[capture] new file on SD: {foundInfo.SzFileName} (size={foundInfo.Size})");
            // The extension is taken from the card file. For example, a requested "shot.png" whose
            // card file ends in .JPG is saved and reported as "shot.JPG".
            var actualDest = DownloadDirectoryItem(foundHandle, foundInfo, destPath);
            if (string.IsNullOrEmpty(actualDest) || !File.Exists(actualDest))
            {
                SendError(id, "Failed to download photo from SD card");
                return;
            }
            Log("[capture] downloaded to: " + actualDest);
            SendResponse(id, true, new { outputPath = actualDest });
        }
        finally
        {
            // The handle found on the card is released on every path, including a failed download.
            EDSDK.EdsRelease(foundHandle);
        }
    }

    // -------- Movie recording / file pull ----------
    /// <summary>
    /// One-time recording setup: SaveTo=Camera, snapshot of existing movie
    /// files, movie mode, liveview warmup and the idle PropID_Record value.
    /// </summary>
    static bool PrepareRecordingInternal(ICameraDevice cam, IntPtr nativeHandle)
    {
        // Repeat calls while prepared do nothing, so startRecording after prepareRecording skips
        // the second setup. The method returns true on every path.
        if (_recordingPrepared)
        {
            Log("[record] already prepared — skipping setup");
            return true;
        }

        // Save-to-camera: the movie is written to the body's SD card.
        uint saveTo = EDSDK.SaveTo_Camera;
        // The write result is only logged. A body that refuses SaveTo=Camera still goes on to the
        // movie-mode and liveview steps.
        uint err = EDSDK.EdsSetPropertyData(nativeHandle, EDSDK.PropID_SaveTo, 0, 4, ref saveTo);
        _fastShutterHandle = IntPtr.Zero;
        Log($"[record] SaveTo=Camera err=0x{err:X8}");

        // Remember movie files already present so the stop pull locates only
        // the new file.
        _moviePreRecordFiles.Clear();
        EnumerateMovieFiles(nativeHandle, _moviePreRecordFiles);
        Log($"[record] pre-record movie file count on camera: {_moviePreRecordFiles.Count}");

        TryEnterMovieMode(nativeHandle);

        // Liveview warmup before engaging the record state.
        try { cam.StartLiveView(); } catch (Exception ex) { Log("[record] cam.StartLiveView threw: " + ex.Message); }
        uint output = EDSDK.EvfOutputDevice_PC;
        uint evfErr = EDSDK.EdsSetPropertyData(nativeHandle, EDSDK.PropID_EvfOutputDevice, 0, 4, ref output);
        Log($"[record] EdsSetPropertyData(EvfOutputDevice=PC) err=0x{evfErr:X8}");

        // For 1.5 s, frames are fetched into Stream.Null. They are counted but not sent, and
        // warmupFrames reports how many arrived.
        int framesBefore = _liveviewFrameCount;
        var deadline = DateTime.UtcNow.AddMilliseconds(1500);
        while (DateTime.UtcNow < deadline)
        {
            PumpWin32Messages();
            FetchLiveviewFrame(Stream.Null);
            Thread.Sleep(40);
        }
        int warmupFrames = _liveviewFrameCount - framesBefore;
        Log($"[record] warmup done: pulled {warmupFrames} liveview frames");

        // From here the main loop streams frames to the host for the whole recording.
        _liveviewActive = true;

        // The baseline is read after the warmup. A read error is not checked, so the baseline is
        // whatever the call left in the out value.
        EDSDK.EdsGetPropertyData(nativeHandle, EDSDK.PropID_Record, 0, 4, out _movieIdleState);
        Log($"[record] idle state (before engage): {_movieIdleState}");

        _recordingPrepared = true;
        return true;
    }

    static void HandlePrepareRecording(int id)
    {
        var cam = EnsureCamera();
        if (cam == null) { SendError(id, "No camera connected"); return; }

        var nativeHandle = GetCameraNativeHandle(cam);
        if (nativeHandle == IntPtr.Zero)
        {
            SendError(id, "Could not obtain EDSDK camera handle — direct movie recording requires native EDSDK access");
            return;
        }

        PrepareRecordingInternal(cam, nativeHandle);
        // Reports "prepared" whenever a handle was found, because the setup sets the flag on every
        // path.
        SendResponse(id, true, new { status = _recordingPrepared ? "prepared" : "failed" });
    }

    /// <summary>
    /// Prepare if needed, then engage recording with Record=4, falling back
    /// to Record=3 when the state doesn't change.
    /// </summary>
    static void HandleStartRecording(int id, JsonElement args)
    {
        var outputDir = args.GetProperty("outputDir").GetString() ?? "";
        var filename = args.GetProperty("filename").GetString() ?? "";
        var cam = EnsureCamera();
        if (cam == null) { SendError(id, "No camera connected"); return; }

        if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);
        // The destination is set before the handle check, so a missing handle still leaves
        // _movieDestPath pointing at the new request.
        _movieDestPath = Path.Combine(outputDir, filename);
        _movieCapturedPath = null;
        MovieTransferEvent.Reset();

        var nativeHandle = GetCameraNativeHandle(cam);
        if (nativeHandle == IntPtr.Zero)
        {
            SendError(id, "Could not obtain EDSDK camera handle — direct movie recording requires native EDSDK access");
            return;
        }

        PrepareRecordingInternal(cam, nativeHandle);
        // For example, with an idle state of 0, writing 4 and reading 4 within 1.5 s counts as
        // engaged. If it still reads 0, Record=3 is tried for another 1.5 s.
        uint recordState = TryEngageRecord(nativeHandle, 4, _movieIdleState);
        if (recordState == _movieIdleState)
        {
            Log($"[record] Record=4 didn't transition (state still {_movieIdleState}); retrying with Record=3");
            recordState = TryEngageRecord(nativeHandle, 3, _movieIdleState);
        }
        if (recordState == _movieIdleState)
        {
            // The failure path undoes the session: frames stop, the next start runs the full setup
            // again, and a software movie switch is turned back off. The EVF output stays on PC.
            _liveviewActive = false;
            _recordingPrepared = false;
            string hint = _movieModeSwitched
                ? "software movie switch engaged, but PropID_Record still refused — try power-cycling the camera"
                : "verify the mode dial is on Movie";
            TryExitMovieMode(nativeHandle);
            SendError(id, $"Recording failed to engage: PropID_Record stayed at {_movieIdleState} after both Record=4 and Record=3. {hint}.");
            return;
        }

        // Whatever state was observed is stored. HandleStopRecording counts any move away from
        // this value as stopped.
        _movieRecordState = recordState;
        _isRecordingMovie = true;
        Log($"[record] recording engaged: {_movieIdleState} → {recordState} → will save to {_movieDestPath}");
        SendResponse(id, true, new { status = "started" });
    }

    /// <summary>
    /// Write PropID_Record and wait up to 1.5 s for it to leave the baseline.
    /// Returns the observed state.
    /// </summary>
    static uint TryEngageRecord(IntPtr handle, uint value, uint baseline)
    {
        // The write error is only logged. Success is judged solely by PropID_Record moving off the
        // baseline.
        uint err = EDSDK.EdsSetPropertyData(handle, EDSDK.PropID_Record, 0, 4, ref value);
        Log($"[record] EdsSetPropertyData(Record={value}) err=0x{err:X8}");
        return WaitForStateChange(handle, baseline, 1500);
    }

    /// <summary>
    /// Switch the body into movie mode with the software movie switch unless
    /// PropID_FixedMovie already reports movie mode.
    /// </summary>
    static void TryEnterMovieMode(IntPtr handle)
    {
        uint current = 0;
        uint getErr = EDSDK.EdsGetPropertyData(handle, EDSDK.PropID_FixedMovie, 0, 4, out current);
        // A body that cannot read PropID_FixedMovie is assumed to rely on its mode dial, and no
        // switch is sent.
        if (getErr != EDSDK.EDS_ERR_OK)
        {
            Log($"[record] PropID_FixedMovie read err=0x{getErr:X8} — body doesn't expose software movie switch; continuing");
            return;
        }
        if (current == 1)
        {
            Log($"[record] PropID_FixedMovie already 1 — body is already in movie mode");
            return;
        }

        uint err = EDSDK.EdsSendCommand(handle, EDSDK.CameraCommand_MovieSelectSwON, 0);
        Log($"[record] EdsSendCommand(MovieSelectSwON) err=0x{err:X8}");
        if (err != EDSDK.EDS_ERR_OK) return;

        // After SwON, the property is polled every 50 ms for up to 2.5 s. If it never reaches 1,
        // the flag stays false, so TryExitMovieMode will not send SwOFF.
        var deadline = DateTime.UtcNow.AddMilliseconds(2500);
        while (DateTime.UtcNow < deadline)
        {
            PumpWin32Messages();
            Thread.Sleep(50);
            EDSDK.EdsGetPropertyData(handle, EDSDK.PropID_FixedMovie, 0, 4, out current);
            if (current == 1)
            {
                _movieModeSwitched = true;
                Log($"[record] movie mode engaged (PropID_FixedMovie=1)");
                return;
            }
        }
        Log($"[record] PropID_FixedMovie never reached 1 after SwON — continuing anyway");
    }

    /// <summary>
    /// Undo the software movie switch if this bridge engaged it.
    /// </summary>
    static void TryExitMovieMode(IntPtr handle)
    {
        if (!_movieModeSwitched) return;
        uint err = EDSDK.EdsSendCommand(handle, EDSDK.CameraCommand_MovieSelectSwOFF, 0);
        Log($"[record] EdsSendCommand(MovieSelectSwOFF) err=0x{err:X8}");
        _movieModeSwitched = false;
    }

    /// <summary>
    /// Write Record=0 until the record state changes (busy is retried, any
    /// other error gives up), restore the EVF output, then pull the new movie
    /// file from the SD card.
    /// </summary>
    static void HandleStopRecording(int id)
    {
        var cam = EnsureCamera();
        if (cam == null) { SendError(id, "No camera connected"); return; }

        var nativeHandle = GetCameraNativeHandle(cam);
        if (nativeHandle == IntPtr.Zero)
        {
            // Without a handle the recording flag is cleared, but _recordingPrepared is left as it
            // was.
            _isRecordingMovie = false;
            SendError(id, "Could not obtain EDSDK camera handle for stop");
            return;
        }

        uint zero = 0;
        uint lastErr = 0;
        bool stateChanged = false;
        // Up to 30 attempts, each pumping for 500 ms before reading the state back. For example,
        // attempt 1 busy with the state still 4 retries, and attempt 2 OK with the state reading 0
        // stops.
        for (int attempts = 1; attempts <= 30; attempts++)
        {
            lastErr = EDSDK.EdsSetPropertyData(nativeHandle, EDSDK.PropID_Record, 0, 4, ref zero);
            // Only OK and busy lead to a state check. Any other write error ends the loop at once
            // with that code.
            if (lastErr == EDSDK.EDS_ERR_OK || lastErr == EDSDK.EDS_ERR_DEVICE_BUSY)
            {
                // Busy or success — pump briefly, then poll state.
                var pollDeadline = DateTime.UtcNow.AddMilliseconds(500);
                while (DateTime.UtcNow < pollDeadline)
                {
                    PumpWin32Messages();
                    FetchLiveviewFrame(Stream.Null);
                    Thread.Sleep(50);
                }
                uint curState = 0;
                EDSDK.EdsGetPropertyData(nativeHandle, EDSDK.PropID_Record, 0, 4, out curState);
                Log($"[record] stop attempt {attempts}: write err=0x{lastErr:X8}, state={curState} (recording state was {_movieRecordState})");
                // The comparison is against the recording state, not the idle baseline, so any
                // other value counts as stopped.
                if (curState == _movieRecordState)
                    continue;
                stateChanged = true;
                Log($"[record] state changed from {_movieRecordState} to {curState} — recording stopped (attempt {attempts})");
                break;
            }
            Log($"[record] stop attempt {attempts}: non-busy error 0x{lastErr:X8} — giving up");
            break;
        }

        // Frames stop, the EVF output goes back to the body's screen, and a software movie switch
        // is undone, whether or not the stop succeeded.
        _liveviewActive = false;
        uint evfTft = EDSDK.EvfOutputDevice_TFT;
        EDSDK.EdsSetPropertyData(nativeHandle, EDSDK.PropID_EvfOutputDevice, 0, 4, ref evfTft);
        TryExitMovieMode(nativeHandle);

        if (!stateChanged)
        {
            _isRecordingMovie = false;
            // The setup was just undone, so the next start must prepare again.
            _recordingPrepared = false;
            SendError(id, "StopRecording failed after ~18s: " + DescribeEdsdkError(lastErr));
            return;
        }

        // Give the camera time to write the file.
        var wdeadline = DateTime.UtcNow.AddMilliseconds(2000);
        while (DateTime.UtcNow < wdeadline)
        {
            PumpWin32Messages();
            Thread.Sleep(50);
        }

        // Pull newest movie file from SD card, but only files that did NOT exist
        // before this recording started.
        var moviePath = PullNewestMovieFromSdCard(nativeHandle, _movieDestPath ?? "", _moviePreRecordFiles);
        // The state is reset before the result is checked, so both success and a failed pull leave
        // the next recording to prepare from scratch.
        _isRecordingMovie = false;
        _recordingPrepared = false;
        _moviePreRecordFiles.Clear();

        if (string.IsNullOrEmpty(moviePath) || !File.Exists(moviePath))
        {
            SendError(id, "Could not retrieve movie file from camera SD card after stop");
            return;
        }
        Log("[record] file pulled from SD: " + moviePath);

        SendResponse(id, true, new { outputPath = moviePath });
    }

    /// <summary>
    /// Invoke the first parameterless public method named in
    /// <paramref name="candidates"/> on the camera wrapper.
    /// </summary>
    static void InvokeCameraMethod(ICameraDevice cam, string[] candidates)
    {
        // Candidates are tried in order. The first public instance method with that name and no
        // parameters is invoked, and the rest are ignored.
        var type = cam.GetType();
        foreach (var name in candidates)
        {
            var m = type.GetMethod(name,
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (m == null) continue;

            var ps = m.GetParameters();
            if (ps.Length != 0) continue;

            // A TargetInvocationException is unwrapped, so the caller's message names the method
            // and the library's real exception.
            try { m.Invoke(cam, null); }
            catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException != null)
            {
                throw new InvalidOperationException(
                    $"{name}() threw {tie.InnerException.GetType().Name}: {tie.InnerException.Message}",
                    tie.InnerException);
            }
            return;
        }
        throw new InvalidOperationException(
            $"None of [{string.Join(", ", candidates)}] exist on {type.FullName} — this camera may not support movie recording via CameraControl.Devices.");
    }

    static void HandleStartLiveview(int id) {
        // A second start while running replies already_running without touching the camera or the
        // counters.
        if (_liveviewActive) {
            Log("startLiveview: already running");
            SendResponse(id, true, new { status = "already_running" });
            return;
        }
        var cam = EnsureCamera();
        if (cam == null) {
            SendError(id, "No camera connected");
            return;
        }

        string wrapperType = cam.GetType().FullName ?? "<unknown>";
        string deviceName = cam.DeviceName ?? "<null>";
        bool isNikon = IsNikonBody(cam);
        Log($"[liveview] start: device=\"{deviceName}\" wrapperType={wrapperType} isNikon={isNikon}");

        // Nikon bodies first get a reconnect if Windows closed the connection, then a RAM-held
        // shot is cleared before liveview is requested.
        if (isNikon) {
            var reconnected = ReconnectIfNikonConnectionClosed(cam);
            if (reconnected == null) { SendError(id, "Camera session lost"); return; }
            cam = reconnected;
            // A shot left in the camera's RAM blocks liveview.
            ClearNikonImageInRam(cam);
        }

        // StartLiveView can be refused with "Device Busy" right after a stop;
        // retry busy refusals.
        int attempts = isNikon ? 2 : 4;
        var startStart = DateTime.UtcNow;
        string? lastStartErr = null;
        for (int attempt = 1; attempt <= attempts; attempt++) {
            try {
                if (isNikon) WaitForNikonReady(cam, 6000);
                cam.StartLiveView();
                if (attempt > 1)
                    Log($"[liveview] StartLiveView succeeded on attempt {attempt}");
                lastStartErr = null;
                break;
            } catch (Exception ex) {
                var msg = ex.Message ?? string.Empty;
                // "Device Busy" counts as busy for every body. Nikon bodies also treat any "busy"
                // text or a NullReferenceException from the wrapper as busy.
                bool isBusy = msg.IndexOf("Device Busy", StringComparison.OrdinalIgnoreCase) >= 0
                    || (isNikon && msg.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0)
                    || (isNikon && ex is NullReferenceException);
                lastStartErr = msg;
                Log($"[liveview] StartLiveView attempt {attempt} threw: {msg}");
                if (isNikon) LogNikonProhibition(cam, OperationEnum.LiveView);
                // A non-busy error, or the last attempt, ends the loop with lastStartErr still
                // set.
                if (!isBusy || attempt == attempts) break;
                if (!isNikon) Thread.Sleep(400);
            }
        }
        bool nikonStartRefused = lastStartErr != null && isNikon;
        Log($"[liveview] start took {(DateTime.UtcNow - startStart).TotalMilliseconds:F0}ms" + (lastStartErr != null ? " (refused)" : ""));

        // A refused non-Nikon start that looks like a dead session drops the wrapper, so the next
        // command triggers a fresh scan.
        if (lastStartErr != null && !isNikon) {
            if (!cam.IsConnected || IsSessionLostError(lastStartErr)) {
                Log("[liveview] camera session lost — not starting liveview");
                DropDevice(cam);
                SendError(id, "Camera session lost");
                return;
            }
            SendError(id, "StartLiveView failed: " + lastStartErr);
            return;
        }

        if (isNikon) {
            // Force the library's liveview flag so GetLiveViewImage doesn't
            // restart liveview on its own.
            bool primeForced = TryForceLibraryFlagTrue(cam, "_haveLiveView") || TryForceLibraryFlagTrue(cam, "HaveLiveView");
            Log($"[liveview] Nikon flag override: forced={primeForced}");

            // Prime cycle; if no frames arrive, restart liveview once.
            bool primed = PrimeNikonLiveview(cam);
            // The single restart is skipped when the Nikon start was refused and for NikonD300
            // wrappers.
            if (!primed && !nikonStartRefused && !(cam is CameraControl.Devices.Nikon.NikonD300)) {
                Log("[liveview] Nikon prime cycle produced no frames — restarting PTP live view");
                try { cam.StopLiveView(); }
                catch (Exception ex) { Log("[liveview] Nikon StopLiveView on retry threw: " + ex.Message); }
                NikonSettleWait(400);
                try { cam.StartLiveView(); }
                catch (Exception ex) { Log("[liveview] Nikon StartLiveView retry threw: " + ex.Message); }
                TryForceLibraryFlagTrue(cam, "_haveLiveView");
                PrimeNikonLiveview(cam);
            }
        }

        // Liveview is marked active even when a Nikon StartLiveView was refused; a refused
        // non-Nikon start was answered with an error above.
        _liveviewActive = true;
        // The counters restart with each liveview session, so the stop log reports this session's
        // totals.
        _liveviewNullCount = 0;
        _liveviewFrameCount = 0;
        _liveviewErrorCount = 0;
        Log("Liveview started — frames will be fetched on STA main thread");
        SendResponse(id, true, new { status = "started" });
    }

    /// <summary>
    /// True when an exception from StartLiveView means the session itself is
    /// gone, not merely busy.
    /// </summary>
    static bool IsSessionLostError(string message)
    {
        // A plain substring test, case-insensitive. For example, "Device Disconnected" counts as
        // lost, while "Device Busy" does not.
        return message.IndexOf("Invalid Handle", StringComparison.OrdinalIgnoreCase) >= 0
            || message.IndexOf("open session", StringComparison.OrdinalIgnoreCase) >= 0
            || message.IndexOf("Disconnected", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Nikon body if the wrapper type name or the device name contains "Nikon".
    /// </summary>
    static bool IsNikonBody(ICameraDevice? cam)
    {
        if (cam == null) return false;
        // The type name is checked before the device name, so a Nikon-typed wrapper counts even
        // when it reports no name.
        if ((cam.GetType().FullName ?? string.Empty)
                .IndexOf("Nikon", StringComparison.OrdinalIgnoreCase) >= 0)
            return true;
        return (cam.DeviceName ?? string.Empty)
            .IndexOf("Nikon", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Detects a Windows-closed WPD connection on a Nikon wrapper and
    /// replaces it with a freshly opened device.
    /// </summary>
    static ICameraDevice? ReconnectIfNikonConnectionClosed(ICameraDevice cam)
    {
        var nk = cam as CameraControl.Devices.Nikon.NikonBase;
        // Non-NikonBase wrappers are returned unchanged without any probe.
        if (nk == null) return cam;
        try {
            // DeviceReady doubles as a liveness probe. Only an exception whose message carries the
            // WPD closed-object code drops the wrapper and rescans.
            nk.ExecuteWithNoData(NikonOpDeviceReady);
            return cam;
        } catch (Exception ex) when ((ex.Message ?? string.Empty).IndexOf(WpdObjectClosed, StringComparison.OrdinalIgnoreCase) >= 0) {
            Log("[reconnect] Windows closed the camera connection — opening a new one");
            DropDevice(cam);
            // May return null when no camera comes back, or a different wrapper object than the
            // one passed in.
            return EnsureCamera();
        } catch {
            // Any other exception leaves the connection alone and returns the same camera.
            return cam;
        }
    }

    /// <summary>
    /// Up to four GetLiveViewImage reads 200 ms apart; true as soon as one
    /// returns data.
    /// </summary>
    static bool PrimeNikonLiveview(ICameraDevice cam)
    {
        // At most four reads, each after 200 ms of pumped settling, so about 800 ms plus read time
        // when no frame arrives.
        for (int attempt = 1; attempt <= 4; attempt++) {
            NikonSettleWait(200);
            try {
                int bytes = cam.GetLiveViewImage()?.ImageData?.Length ?? 0;
                Log($"[liveview] Nikon prime {attempt}: bytes={bytes}");
                if (bytes > 0) return true;
            } catch (Exception ex) {
                Log($"[liveview] Nikon prime {attempt} threw: {ex.Message}");
            }
        }
        return false;
    }

    /// <summary>
    /// Fire through the library wrapper: no-AF capture for Nikon bodies that
    /// support it when skipAutofocus is set, plain CapturePhoto otherwise.
    /// </summary>
    static void FireWrapperShutter(ICameraDevice cam, bool skipAutofocus, bool isNikon) {
        // No-AF capture is used only for Nikon bodies when skipAutofocus is set and the wrapper
        // reports the capability. A NotImplementedException from it falls back to CapturePhoto.
        if (skipAutofocus && isNikon && !cam.GetCapability(CapabilityEnum.CaptureNoAf)) {
            Log($"[capture] {cam.GetType().Name} has no no-AF capture — using normal capture");
        } else if (skipAutofocus && isNikon) {
            try {
                cam.CapturePhotoNoAf();
                return;
            } catch (NotImplementedException) {
                Log($"[capture] no-AF capture not available on {cam.GetType().Name} — using normal capture");
            }
        }
        cam.CapturePhoto();
    }

    /// <summary>
    /// Busy, not-ready and access-denied refusals are worth a retry.
    /// </summary>
    static bool IsBusyError(Exception ex)
    {
        var m = ex.Message ?? string.Empty;
        // For example, "Device not ready" and "Access denied" both count, and a match on any of
        // the three substrings allows a retry.
        return m.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0
            || m.IndexOf("not ready", StringComparison.OrdinalIgnoreCase) >= 0
            || m.IndexOf("Access denied", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Logs the camera's own reasons for prohibiting an operation.
    /// </summary>
    static void LogNikonProhibition(ICameraDevice cam, OperationEnum operation) {
        try {
            var blockList = cam.GetProhibitionCondition(operation);
            Log($"[nikon] {operation} prohibited by camera: {(string.IsNullOrEmpty(blockList) ? "<none reported>" : blockList)}");
        } catch (Exception ex) {
            Log($"[nikon] could not read {operation} prohibition condition: {ex.Message}");
        }
    }

    /// <summary>
    /// Deletes a shot the camera kept in its RAM (capture-in-SDRAM bodies)
    /// when the liveview prohibition flags report an image in RAM.
    /// </summary>
    static void ClearNikonImageInRam(ICameraDevice cam) {
        var nk = cam as CameraControl.Devices.Nikon.NikonBase;
        // Only bodies capturing into camera RAM are checked.
        if (nk == null || !nk.CaptureInSdRam) return;
        try {
            var r = nk.ExecuteReadDataEx(PtpOpGetDevicePropValue, NikonPropLiveViewProhibit);
            // Fewer than 4 bytes is read as no usable prohibit word.
            if (r?.Data == null || r.Data.Length < 4) return; // absent / not ready
            // The first four bytes are read as a little-endian uint, and the delete runs only when
            // the in-RAM bit is set.
            if ((BitConverter.ToUInt32(r.Data, 0) & NikonProhibitImageInRam) == 0) return;
            uint err = nk.ExecuteWithNoData(NikonOpDelImageSdram, 0);
            Log($"[nikon] deleted a shot stuck in the camera's RAM: 0x{err:X}");
        } catch (Exception ex) {
            Log("[nikon] clearing the camera's RAM threw: " + ex.Message);
        }
    }

    /// <summary>
    /// Polls the camera's liveview status and stops liveview again until it
    /// reports off or the timeout expires.
    /// </summary>
    static void EnsureNikonLiveviewEnded(ICameraDevice cam, int timeoutMs) {
        var nk = cam as CameraControl.Devices.Nikon.NikonBase;
        if (nk == null) return;
        var t0 = DateTime.UtcNow;
        var deadline = t0.AddMilliseconds(timeoutMs);
        int stops = 0;
        int pollErrs = 0;
        while (DateTime.UtcNow < deadline) {
            try {
                var r = nk.ExecuteReadDataEx(PtpOpGetDevicePropValue, NikonPropLiveViewStatus);
                // A null result, an error code other than 0 or PtpOk, or empty data is logged once
                // and retried every 200 ms until the deadline.
                if (r == null || (r.ErrorCode != 0 && r.ErrorCode != PtpOk) || r.Data == null || r.Data.Length == 0) {
                    if (pollErrs == 0) Log($"[nikon] liveview status unreadable (0x{r?.ErrorCode ?? 0:X}) — waiting");
                    pollErrs++;
                    NikonSettleWait(200);
                    continue;
                }
                // A first data byte of 0 means liveview is off. Any other value triggers another
                // StopLiveView followed by a 300 ms settle.
                if (r.Data[0] == 0) {
                    if (stops > 0) Log($"[nikon] liveview confirmed off after {stops} extra stop(s), {(DateTime.UtcNow - t0).TotalMilliseconds:F0}ms");
                    return;
                }
            } catch (Exception ex) {
                Log("[nikon] reading liveview status threw: " + ex.Message);
                // An exception ends the wait at once, without the timeout log line.
                return;
            }
            stops++;
            Log($"[nikon] camera still in liveview — stopping again ({stops})");
            try { cam.StopLiveView(); } catch (Exception ex) { Log("[nikon] StopLiveView threw: " + ex.Message); }
            NikonSettleWait(300);
        }
        Log($"[nikon] liveview still on after {timeoutMs}ms");
    }

    /// <summary>
    /// Polls DeviceReady until the camera answers OK, a non-busy code, or the
    /// timeout expires.
    /// </summary>
    static void WaitForNikonReady(ICameraDevice cam, int timeoutMs) {
        var nk = cam as CameraControl.Devices.Nikon.NikonBase;
        if (nk == null) return;
        var t0 = DateTime.UtcNow;
        var deadline = t0.AddMilliseconds(timeoutMs);
        int polls = 0;
        uint last = 0;
        while (DateTime.UtcNow < deadline) {
            polls++;
            try {
                last = nk.ExecuteWithNoData(NikonOpDeviceReady);
            } catch (Exception ex) {
                Log("[nikon] DeviceReady threw: " + ex.Message);
                // An exception ends the wait early, skipping the summary log.
                return;
            }
            // 0 or PtpOk ends the wait as ready. Busy and the second listed code are polled again
            // every 100 ms, and any other code is logged and ends the wait.
            if (last == 0 || last == PtpOk) break;
            if (last == PtpDeviceBusy || last == 0x800700AA) {
                NikonSettleWait(100);
                continue;
            }
            Log($"[nikon] DeviceReady answered 0x{last:X}");
            break;
        }
        Log($"[nikon] ready wait: {(DateTime.UtcNow - t0).TotalMilliseconds:F0}ms, {polls} poll(s), last=0x{last:X}");
    }

    /// <summary>
    /// Bounded wait that still pumps WIN32 messages so COM dispatch on this
    /// STA thread keeps running.
    /// </summary>
    static void NikonSettleWait(int ms) {
        var d = DateTime.UtcNow.AddMilliseconds(ms);
        // Pumps in 15 ms steps, so the wait may overrun the requested time by up to one step plus
        // the pump time.
        while (DateTime.UtcNow < d) {
            PumpWin32Messages();
            Thread.Sleep(15);
        }
    }

    static void HandleStopLiveview(int id)
    {
        _liveviewActive = false;
        // Uses the selected device directly rather than EnsureCamera, so stopping never triggers a
        // reconnect.
        try { _manager?.SelectedCameraDevice?.StopLiveView(); }
        catch (Exception ex) { Log("[liveview] StopLiveView failed: " + ex.Message); }
        // Capture settles are measured from this time. For example, a capture right after this
        // stop still waits out its 250 to 1000 ms settle.
        _liveviewStoppedAtUtc = DateTime.UtcNow;

        Log($"Liveview stopped (frames sent: {_liveviewFrameCount}, null reads: {_liveviewNullCount}, errors: {_liveviewErrorCount})");
        SendResponse(id, true, new { status = "stopped" });
    }

    static void FetchLiveviewFrame(Stream stdout)
    {
        try
        {
            var cam = _manager?.SelectedCameraDevice;
            // A missing or disconnected camera skips the frame silently, without touching any
            // counter.
            if (cam == null || !cam.IsConnected) return;

            var data = cam.GetLiveViewImage();
            if (data?.ImageData == null || data.ImageData.Length == 0) {
                _liveviewNullCount++;
                // Logs the 1st, 10th and 100th consecutive empty reads and every 500th after that,
                // so a stalled stream does not flood the log.
                if (_liveviewNullCount == 1 || _liveviewNullCount == 10 || _liveviewNullCount == 100 || _liveviewNullCount % 500 == 0)
                    Log($"GetLiveViewImage returned null/empty (count: {_liveviewNullCount})");
                return;
            }
            _liveviewNullCount = 0;
            _liveviewFrameCount++;

            // Strip vendor-specific leading bytes before the JPEG SOI marker.
            var frame = ExtractLiveviewJpeg(data);
            if (_liveviewFrameCount <= 3 || _liveviewFrameCount % 100 == 0)
                Log($"Liveview frame #{_liveviewFrameCount}, size={frame.Length}");

            // Each frame goes out as one JSON header line,
            // {"id":0,"event":"liveviewFrame","data":{"length":N}}, followed by exactly N raw JPEG
            // bytes. The host must read those N bytes before looking for the next line.
            var header = $"{{\"id\":0,\"event\":\"liveviewFrame\",\"data\":{{\"length\":{frame.Length}}}}}\n";
            var headerBytes = System.Text.Encoding.UTF8.GetBytes(header);
            // The header and the frame are written and flushed under one lock, so no JSON line can
            // land between them.
            lock (StdoutLock)
            {
                stdout.Write(headerBytes, 0, headerBytes.Length);
                stdout.Write(frame, 0, frame.Length);
                stdout.Flush();
            }
        }
        catch (Exception ex) {
            // Errors are counted and logged for the first three and then every hundredth, and the
            // loop moves on to the next pass.
            _liveviewErrorCount++;
            if (_liveviewErrorCount <= 3 || _liveviewErrorCount % 100 == 0)
                Log($"FetchLiveviewFrame error #{_liveviewErrorCount}: {ex.Message}");
        }
    }

    // Liveview data may carry a vendor header before the JPEG. Use position 0
    // if it starts a JPEG, else ImageDataPosition, else the first FF D8 found.
    static byte[] ExtractLiveviewJpeg(CameraControl.Devices.Classes.LiveViewData data)
    {
        var bytes = data.ImageData!;
        // Returns the index only when an FF D8 pair fits inside the array there, otherwise -1.
        int StartsJpegAt(int i) {
            if (i < 0 || i + 1 >= bytes.Length) return -1;
            return bytes[i] == 0xFF && bytes[i + 1] == 0xD8 ? i : -1;
        }
        int idx = StartsJpegAt(0);
        // The library's ImageDataPosition is tried next. Only if that misses does a linear scan
        // look for the first FF D8 anywhere.
        if (idx < 0) idx = StartsJpegAt(data.ImageDataPosition);
        for (int i = 0; idx < 0 && i + 1 < bytes.Length; i++) idx = StartsJpegAt(i);
        // When the JPEG already starts at 0, or no marker is found, the original array is returned
        // without copying. Otherwise, for example with the marker at offset 8, the bytes from 8
        // onward are returned.
        if (idx <= 0) return bytes;
        var trimmed = new byte[bytes.Length - idx];
        Array.Copy(bytes, idx, trimmed, 0, trimmed.Length);
        return trimmed;
    }

    /// <summary>
    /// May run on a thread other than main and reads the shared fields directly. The branch order
    /// decides ownership: movie, then wrapper-only still, then EDSDK still, then the echo filter,
    /// then the shutter queue.
    /// </summary>
    static void OnPhotoCaptured(object sender, CameraControl.Devices.Classes.PhotoCapturedEventArgs e)
    {
        // Movie path: the movie file is pulled from the SD card by
        // HandleStopRecording; just signal the event.
        if (_isRecordingMovie || IsVideoFile(e.FileName))
        {
            Log("[OnPhotoCaptured] movie event (using SD-card pull instead)");
            MovieTransferEvent.Set();
            return;
        }

        // Read once, so both branches see the same destination even if the capture code clears the
        // field meanwhile.
        var pendingDest = _pendingStillDestPath;

        // ─── Wrapper-only path: let the wrapper transfer the file ──
        if (pendingDest != null && _pendingStillWrapperOnly)
        {
            try {
                var dev = sender as ICameraDevice;
                if (dev != null) {
                    // Found by reflection as TransferFile(object, string). A wrapper without that
                    // overload only logs, and the capture later times out with no path.
                    var m = dev.GetType().GetMethod("TransferFile",
                        new Type[] { typeof(object), typeof(string) });
                    if (m != null) {
                        m.Invoke(dev, new object[] { e.Handle!, pendingDest });
                        if (File.Exists(pendingDest)) {
                            _pendingStillCapturedPath = pendingDest;
                            Log($"[OnPhotoCaptured] wrapper transfer succeeded → {pendingDest}");
                        } else {
                            Log($"[OnPhotoCaptured] wrapper TransferFile returned but {pendingDest} not on disk");
                        }
                    } else {
                        Log($"[OnPhotoCaptured] wrapper has no TransferFile(object,string) — type={dev.GetType().FullName}");
                    }
                } else {
                    Log($"[OnPhotoCaptured] wrapper-only path: sender is not ICameraDevice");
                }
            } catch (Exception ex) {
                Log($"[OnPhotoCaptured] wrapper transfer failed: {ex.Message}");
            } finally {
                // Always signalled, even on failure, so the waiting capture stops at once and
                // reports the missing file instead of waiting out 30 s.
                PendingStillEvent.Set();
            }
            return;
        }

        // ─── Native EDSDK path: download the pushed item ─
        if (pendingDest != null)
        {
            // A boxed handle that cannot be converted gives zero, which is logged and still ends
            // the wait.
            IntPtr fileHandle = ExtractEdsHandle(e.Handle!);
            bool cancelForRawSkip = false;
            try {
                if (fileHandle == IntPtr.Zero) {
                    Log($"[OnPhotoCaptured] could not extract EDSDK handle from {e.Handle?.GetType().FullName ?? "<null>"}");
                } else {
                    uint infoErr = EDSDK.EdsGetDirectoryItemInfo(fileHandle, out var info);
                    if (infoErr != EDSDK.EDS_ERR_OK) {
                        Log($"[OnPhotoCaptured] EdsGetDirectoryItemInfo err=0x{infoErr:X8}");
                    } else if (SkipNonPhotoItem(fileHandle, info, "OnPhotoCaptured")) {
                        // A non-JPEG item is cancelled and the event left unsignalled, so a
                        // RAW+JPEG shot still waits for its JPEG.
                        cancelForRawSkip = true;
                    } else {
                        var captured = DownloadDirectoryItem(fileHandle, info, pendingDest);
                        if (!string.IsNullOrEmpty(captured) && File.Exists(captured)) {
                            _pendingStillCapturedPath = captured;
                            Log($"[OnPhotoCaptured] downloaded to {captured} ({info.Size} bytes)");
                        } else {
                            Log($"[OnPhotoCaptured] DownloadDirectoryItem returned no file");
                        }
                    }
                }
            } catch (Exception ex) {
                Log($"[OnPhotoCaptured] transfer failed: {ex.Message}");
            } finally {
                if (fileHandle != IntPtr.Zero) {
                    try { EDSDK.EdsRelease(fileHandle); } catch { }
                }
                // A skipped non-JPEG item keeps the capture waiting for the JPEG.
                if (!cancelForRawSkip) PendingStillEvent.Set();
            }
            return;
        }

        // ─── No pending wait ──────────────
        // Events during or shortly after an in-app capture are echoes of it.
        if (_handleCaptureInFlight
            || (DateTime.UtcNow - _handleCaptureCompletedAtUtc) < HandleCaptureEchoWindow)
        {
            // A RAM-held echo on a Nikon body is read out to a temp file named to the second, so
            // the unclaimed shot does not keep the camera blocked. Echoes on other bodies are
            // dropped.
            if (sender is CameraControl.Devices.Nikon.NikonBase nikonBase
                && nikonBase.CaptureInSdRam)
            {
                // A shot held in the camera's RAM that no capture is waiting
                // for: read it out so it doesn't block the camera.
                var dest = Path.Combine(Path.GetTempPath(),
                    $"talranix-unclaimed-{DateTime.Now:yyyyMMdd-HHmmss}.jpg");
                try {
                    nikonBase.TransferFile(e.Handle!, dest);
                    Log($"[OnPhotoCaptured] read out a shot its capture gave up on → {dest}");
                } catch (Exception ex) {
                    Log($"[OnPhotoCaptured] reading out an unclaimed shot failed: {ex.Message}");
                }
                return;
            }
            Log($"[OnPhotoCaptured] dropping echo of in-app capture (inFlight={_handleCaptureInFlight}, sinceComplete={(DateTime.UtcNow - _handleCaptureCompletedAtUtc).TotalMilliseconds:F0}ms, file={e.FileName})");
            return;
        }

        // Only events with no pending capture and outside the echo window reach the shutter queue.
        EnqueueShutterCapture(sender, e);
    }

    /// <summary>
    /// Cancel the transfer of a non-photo item (e.g. RAW) and report it as
    /// skipped; photo items and nameless items are not skipped.
    /// </summary>
    static bool SkipNonPhotoItem(IntPtr fileHandle, EDSDK.EdsDirectoryItemInfo info, string logTag)
    {
        // Only a named item whose extension is not .jpg, .jpeg or .png is cancelled. An empty name
        // passes through as if it were a photo.
        if (string.IsNullOrEmpty(info.SzFileName) || IsPhotoFile(info.SzFileName))
            return false;
        uint cancelErr = EDSDK.EdsDownloadCancel(fileHandle);
        Log($"[{logTag}] skipping {info.SzFileName} ({info.Size} bytes) — not a JPEG, the camera is likely set to RAW+JPEG; cancel err=0x{cancelErr:X8}");
        return true;
    }

    /// <summary>
    /// Download a photo taken with the camera's own shutter into a temp folder
    /// and queue it until the host claims it.
    /// </summary>
    static void EnqueueShutterCapture(object sender, PhotoCapturedEventArgs e)
    {
        try {
            var tempDir = Path.Combine(Path.GetTempPath(), "talranix-shutter");
            Directory.CreateDirectory(tempDir);
            // GetFileName strips any directory part of the camera's name, and an empty name
            // becomes "photo.jpg".
            var safeName = string.IsNullOrEmpty(e.FileName) ? "photo.jpg" : Path.GetFileName(e.FileName);
            // The GUID prefix keeps two shots with the same camera file name from overwriting each
            // other in the shared temp folder.
            var destPath = Path.Combine(tempDir, $"shutter_{Guid.NewGuid():N}_{safeName}");

            bool ok = false;
            string? downloaded = null;
            IntPtr fileHandle = ExtractEdsHandle(e.Handle!);
            // A failed direct download hands the still live handle to the fallback, which
            // releases it once the wrapper is done with it.
            bool handleForFallback = false;
            if (fileHandle != IntPtr.Zero) {
                try {
                    uint err = EDSDK.EdsGetDirectoryItemInfo(fileHandle, out var info);
                    if (err == EDSDK.EDS_ERR_OK && SkipNonPhotoItem(fileHandle, info, "OnPhotoCaptured shutter"))
                        return;
                    if (err == EDSDK.EDS_ERR_OK) {
                        downloaded = DownloadDirectoryItem(fileHandle, info, destPath);
                        ok = !string.IsNullOrEmpty(downloaded) && File.Exists(downloaded);
                    } else {
                        Log($"[OnPhotoCaptured shutter] EdsGetDirectoryItemInfo err=0x{err:X8}");
                    }
                    handleForFallback = !ok;
                } finally {
                    if (!handleForFallback) try { EDSDK.EdsRelease(fileHandle); } catch { }
                }
            }
            // When the direct download did not produce a file, the wrapper's TransferFile gets the
            // original event handle and the same temp path.
            if (!ok) {
                // Fall back to the wrapper's TransferFile.
                var dev = sender as ICameraDevice;
                if (dev != null) {
                    try {
                        var m = dev.GetType().GetMethod("TransferFile",
                            new Type[] { typeof(object), typeof(string) });
                        if (m != null) {
                            m.Invoke(dev, new object[] { e.Handle!, destPath });
                            if (File.Exists(destPath)) { downloaded = destPath; ok = true; }
                        }
                    } catch (Exception ex) {
                        Log($"[OnPhotoCaptured shutter] wrapper transfer failed: {ex.Message}");
                    }
                }
                if (handleForFallback) try { EDSDK.EdsRelease(fileHandle); } catch { }
            }
            if (!ok || string.IsNullOrEmpty(downloaded)) {
                Log($"[OnPhotoCaptured shutter] failed to download {e.FileName}");
                return;
            }

            ShutterCapture? evicted = null;
            int captureId;
            // The id and the eviction are decided together under the lock, so each id matches one
            // entry and the list never ends above 50.
            lock (_shutterQueueLock) {
                captureId = _nextShutterId++;
                _shutterCaptures.Add(new ShutterCapture { Id = captureId, FileName = safeName, TempPath = downloaded! });
                if (_shutterCaptures.Count > ShutterCaptureBufferMax) {
                    evicted = _shutterCaptures[0];
                    _shutterCaptures.RemoveAt(0);
                }
            }
            // Delete the evicted temp file outside the lock.
            if (evicted != null) {
                try { if (File.Exists(evicted.TempPath)) File.Delete(evicted.TempPath); } catch { }
            }
            Log($"[OnPhotoCaptured shutter] queued id={captureId} name={safeName} path={downloaded}");
        } catch (Exception ex) {
            Log($"[OnPhotoCaptured shutter] threw: {ex.Message}");
        }
    }

    /// <summary>
    /// List queued shutter captures with id, file name and age.
    /// </summary>
    static void HandleListShutterCaptures(int id)
    {
        // The reply is serialized while the lock is held, so the snapshot matches the queue at one
        // moment. ageMs is measured at reply time.
        lock (_shutterQueueLock) {
            var captures = _shutterCaptures
                .Select(c => new { id = c.Id, fileName = c.FileName, ageMs = (long)(DateTime.UtcNow - c.QueuedAtUtc).TotalMilliseconds })
                .ToArray();
            SendResponse(id, true, new { captures });
        }
    }

    /// <summary>
    /// Remove a queued shutter capture and move its file to the requested
    /// destination, replacing any existing file.
    /// </summary>
    static void HandleTakeShutterCapture(int id, JsonElement args)
    {
        // All three members are required. A non-integer id still throws in GetInt32 and becomes an
        // error reply.
        if (!args.TryGetProperty("id", out var idVal)
            || !args.TryGetProperty("outputDir", out var dirVal)
            || !args.TryGetProperty("filename", out var nameVal)) {
            SendError(id, "takeShutterCapture requires { id, outputDir, filename }");
            return;
        }
        int captureId = idVal.GetInt32();
        string outputDir = dirVal.GetString() ?? string.Empty;
        string filename = nameVal.GetString() ?? string.Empty;

        ShutterCapture? entry = null;
        // The lookup happens under the lock, and the file move outside it. The entry stays listed
        // until the move succeeds.
        lock (_shutterQueueLock) {
            entry = _shutterCaptures.FirstOrDefault(c => c.Id == captureId);
        }
        if (entry == null) {
            SendError(id, $"No shutter capture with id={captureId}");
            return;
        }
        try {
            if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);
            var dest = Path.Combine(outputDir, filename);
            // An existing file at the destination is deleted first, so the move replaces it.
            if (File.Exists(dest)) File.Delete(dest);
            File.Move(entry.TempPath, dest);
            // The entry leaves the queue only once moved, so a failed move can be claimed again.
            lock (_shutterQueueLock) _shutterCaptures.Remove(entry);
            SendResponse(id, true, new { status = "ok", outputPath = dest });
        } catch (Exception ex) {
            SendError(id, "takeShutterCapture failed: " + ex.Message);
        }
    }

    static bool IsVideoFile(string filename)
    {
        if (string.IsNullOrEmpty(filename)) return false;
        var ext = Path.GetExtension(filename).ToLowerInvariant();
        // .avi counts as video here, so such events go to the movie branch, while the card walks
        // for movies use IsMovieFile, which has no .avi.
        return ext == ".mov" || ext == ".mp4" || ext == ".avi" || ext == ".mts" || ext == ".m4v";
    }

    /// <summary>
    /// Convert a boxed handle value to a native IntPtr.
    /// </summary>
    static IntPtr ExtractEdsHandle(object handle)
    {
        if (handle == null) return IntPtr.Zero;
        // A boxed IntPtr is returned as it is. Other numeric boxes are widened through
        // Convert.ToInt64, and anything that fails conversion gives zero.
        if (handle is IntPtr ip) return ip;
        try { return new IntPtr(Convert.ToInt64(handle)); }
        catch { return IntPtr.Zero; }
    }

    /// <summary>
    /// Configure the body: CaptureInSdRam (true only for the D300 family),
    /// SaveTo=Camera, and probe whether the remote-EVF property is available.
    /// </summary>
    static void ConfigureSaveToCamera(ICameraDevice cam)
    {
        try
        {
            // Looked up by name through reflection. Wrappers without a writable CaptureInSdRam are
            // only logged.
            var captureProp = cam.GetType().GetProperty(
                "CaptureInSdRam",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
            if (captureProp != null && captureProp.CanWrite) {
                // Only NikonD300 wrappers capture into camera RAM. Every other wrapper is set to
                // save to the card.
                bool sdRamFlag = cam is CameraControl.Devices.Nikon.NikonD300;
                captureProp.SetValue(cam, sdRamFlag);
                Log(sdRamFlag
                    ? "CaptureInSdRam = true (D300 family: capturing to camera RAM)"
                    : "CaptureInSdRam = false (saving captures to SD card)");
            } else {
                Log("CaptureInSdRam not writable on " + cam.GetType().Name);
            }
        } catch (Exception ex) {
            Log("Failed to clear CaptureInSdRam: " + ex.Message);
        }
        try
        {
            var nativeHandle = GetCameraNativeHandle(cam);
            if (nativeHandle != IntPtr.Zero)
            {
                uint saveTo = EDSDK.SaveTo_Camera;
                uint saveToErr = EDSDK.EdsSetPropertyData(nativeHandle, EDSDK.PropID_SaveTo, 0, 4, ref saveTo);
                // Each SaveTo=Camera write clears the fast-shutter handle, so any later fast
                // capture must reapply SaveTo=Host.
                _fastShutterHandle = IntPtr.Zero;
                Log($"[config] SaveTo=Camera err=0x{saveToErr:X8}");

                // Get-only probe of property 0x501: a body that answers it has
                // remote EVF.
                uint evfOut;
                uint evfGet = EDSDK.EdsGetPropertyData(nativeHandle, 0x501, 0, 4, out evfOut);
                // Only a successful read counts as remote EVF. Any error code marks the body as
                // lacking it, which BodyLacksRemoteEvf then honors.
                _bodyHasRemoteEvf = (evfGet == EDSDK.EDS_ERR_OK);
                _bodyEvfProbed = true;
                Log($"[config] EVF probe (PropID 0x501) err=0x{evfGet:X8}, hasRemoteEvf={_bodyHasRemoteEvf}, deviceName=\"{cam.DeviceName ?? "<null>"}\"");
            } else {
                Log("[config] could not obtain native handle — SaveTo not set authoritatively");
            }
        } catch (Exception ex) {
            Log("Failed to set SaveTo=Camera: " + ex.Message);
        }
    }

    static (string currentValue, List<string> options) ReadProperty(ICameraDevice cam, string property)
    {
        // Matching ignores case, so "ISO" and "iso" both read ISO. An unknown name returns an
        // empty value and no options, not an error.
        switch (property.ToLowerInvariant())
        {
            case "iso":               return ReadPV(cam.IsoNumber);
            case "aperture":          return ReadPV(cam.FNumber);
            case "shutterspeed":      return ReadPV(cam.ShutterSpeed);
            case "exposurecompensation": return ReadPV(cam.ExposureCompensation);
            case "whitebalance":      return ReadPV(cam.WhiteBalance);
            default:                  return ("", new List<string>());
        }
    }

    static (string, List<string>) ReadPV(CameraControl.Devices.Classes.PropertyValue<long>? pv)
    {
        // A property the wrapper does not expose reads as empty.
        if (pv == null) return ("", new List<string>());
        string current = pv.Value.ToString();
        var options = new List<string>();
        // An exception while listing values keeps the options gathered so far and still returns
        // the current value.
        try { foreach (var v in pv.Values) options.Add(v.ToString()); } catch { }
        return (current, options);
    }

    static void WriteProperty(ICameraDevice cam, string property, string value)
    {
        // Unknown names throw, which HandleSetSetting reports as "Failed to set …".
        switch (property.ToLowerInvariant())
        {
            case "iso":               cam.IsoNumber.Value = value; break;
            case "aperture":          cam.FNumber.Value = value; break;
            case "shutterspeed":      cam.ShutterSpeed.Value = value; break;
            case "exposurecompensation": cam.ExposureCompensation.Value = value; break;
            case "whitebalance":      cam.WhiteBalance.Value = value; break;
            default: throw new ArgumentException("Unknown property: " + property);
        }
    }

    static void Shutdown()
    {
        // Best effort: every step is wrapped so shutdown continues past a failing device. Running
        // it again from the watchdog or the main loop repeats harmless calls.
        _liveviewActive = false;
        _running = false;
        try {
            var cam = _manager?.SelectedCameraDevice;
            if (cam != null) {
                cam.PhotoCaptured -= OnPhotoCaptured;
                try { cam.StopLiveView(); } catch { }
            }
        } catch { }
        try {
            if (_manager?.ConnectedDevices != null) {
                // A snapshot is closed one device at a time, then CloseAll releases whatever the
                // manager still holds.
                foreach (var dev in _manager.ConnectedDevices.ToArray()) {
                    try { dev.Close(); } catch { }
                }
            }
        } catch { }
        try { _manager?.CloseAll(); } catch { }
    }

    /// <summary>
    /// Exit when the parent process named in TALRANIX_PARENT_PID goes away.
    /// </summary>
    static void StartParentWatchdog()
    {
        var pidText = Environment.GetEnvironmentVariable("TALRANIX_PARENT_PID");
        // No watchdog runs when the variable is absent or not an integer.
        if (string.IsNullOrEmpty(pidText) || !int.TryParse(pidText, out int parentPid)) return;
        System.Diagnostics.Process parent;
        // A parent that is already gone makes GetProcessById throw, and the process exits at once.
        try { parent = System.Diagnostics.Process.GetProcessById(parentPid); }
        catch {
            Environment.Exit(0);
            return;
        }
        // A background thread blocks on the parent. When the parent exits it runs Shutdown and
        // exits with code 0, even if a command is in progress on the main thread.
        new Thread(() => {
            try { parent.WaitForExit(); } catch { }
            try { Shutdown(); } catch { }
            Environment.Exit(0);
        }) { IsBackground = true, Name = "ParentWatchdog" }.Start();
    }

    /// <summary>
    /// Holds DateTime.MinValue until the first stop. Settle deadlines counted from it are then far
    /// in the past, so a capture with no earlier liveview does not wait.
    /// </summary>
    static DateTime _liveviewStoppedAtUtc = DateTime.MinValue;

    /// <summary>
    /// Whether the body answered the remote-EVF property probe. Assumed true
    /// until ConfigureSaveToCamera has probed it.
    /// </summary>
    static volatile bool _bodyHasRemoteEvf = true;
    /// <summary>
    /// Set once ConfigureSaveToCamera has run the remote-EVF probe.
    /// </summary>
    static volatile bool _bodyEvfProbed = false;

    /// <summary>
    /// Success replies take the form {"id":n,"ok":true,"data":{…}}.
    /// </summary>
    static void SendResponse(int id, bool ok, object data) {
        WriteJsonLine(new { id, ok, data });
    }

    /// <summary>
    /// Error replies take the form {"id":n,"ok":false,"error":"…"}.
    /// </summary>
    static void SendError(int id, string error) {
        WriteJsonLine(new { id, ok = false, error });
    }

    static void SendEvent(string eventName, object data) {
        WriteJsonLine(new { id = 0, @event = eventName, data });
    }

    static void WriteJsonLine(object msg) {
        // Serialized outside the lock. Only the write and the flush are serialized against frame
        // output.
        var json = JsonSerializer.Serialize(msg, JsonOpts);
        lock (StdoutLock) {
            _realStdout.WriteLine(json);
            _realStdout.Flush();
        }
    }

    /// <summary>
    /// Mirrors the Win32 MSG layout, with the point split into two ints. PeekMessage fills it and
    /// dispatch passes it back unchanged.
    /// </summary>
    struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam;
        public nint lParam;
        public uint time;
        public int pt_x, pt_y;
    }

    [DllImport("user32.dll")] static extern bool PeekMessage(out MSG lpMsg, nint hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);
    [DllImport("user32.dll")] static extern bool TranslateMessage(ref MSG lpMsg);
    [DllImport("user32.dll")] static extern nint DispatchMessage(ref MSG lpMsg);

    /// <summary>
    /// Pump the Windows message queue on the calling (STA) thread so COM calls
    /// dispatched through it can complete.
    /// </summary>
    static void PumpWin32Messages()
    {
        // Drains every queued message for this thread and returns when the queue is empty. A COM
        // call waiting on a reply posted here can then finish.
        while (PeekMessage(out var m, IntPtr.Zero, 0, 0, 1 /*PM_REMOVE*/)) {
            TranslateMessage(ref m);
            DispatchMessage(ref m);
        }
    }

    /// <summary>
    /// CameraControl writes debug lines through Console during device-management
    /// calls, which would corrupt the JSON stdout stream. Mute the console for the
    /// call and restore the real writers afterwards.
    /// </summary>
    static void SuppressConsoleForSdk(Action action)
    {
        Console.SetOut(TextWriter.Null);
        Console.SetError(TextWriter.Null);
        // The finally block restores the real writers even when the SDK call throws.
        try { action(); }
        finally
        {
            Console.SetOut(_realStdout);
            Console.SetError(_realStderr);
        }
    }

#region Diagnostics & SDK reflection

    /// <summary>
    /// Every log line is a JSON event on stdout, so logging takes StdoutLock like any reply.
    /// </summary>
    static void Log(string message) {
        SendEvent("log", new { message });
    }

    /// <summary>
    /// Reports which SDK files are present next to the executable.
    /// </summary>
    static void LogSdkInventory()
    {
        try {
            var exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".";
            // Only the files actually present are listed. A section with none found prints "NONE".
            var canon = new[] { "EDSDK.dll", "EdsImage.dll", "Canon.Eos.Framework.dll" }
                .Where(f => File.Exists(Path.Combine(exeDir, f))).ToArray();
            var mods = Directory.GetFiles(exeDir, "Type*.md3")
                .Select(Path.GetFileName).OrderBy(n => n).ToArray();
            var nikon = new[] { "NkdPTP.dll", "NkRoyalmile.dll", "dnssd.dll" }
                .Where(f => File.Exists(Path.Combine(exeDir, f))).ToArray();
            Log("[sdk] dir: " + exeDir);
            Log("[sdk] Canon: " + (canon.Length > 0 ? string.Join(", ", canon) : "NONE"));
            Log($"[sdk] Nikon modules ({mods.Length}): " + (mods.Length > 0 ? string.Join(", ", mods) : "NONE"));
            Log("[sdk] Nikon support: " + (nikon.Length > 0 ? string.Join(", ", nikon) : "NONE"));
        } catch (Exception ex) {
            Log("[sdk] Inventory failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Collects movie-file keys on the camera's SD cards into
    /// <paramref name="outNames"/>.
    /// </summary>
    static void EnumerateMovieFiles(IntPtr cameraHandle, HashSet<string> outNames)
    {
        // The camera's direct children are treated as volumes, and each is walked under a key
        // prefix of vol plus its index.
        if (EDSDK.EdsGetChildCount(cameraHandle, out uint volumeCount) != EDSDK.EDS_ERR_OK) return;
        for (int vi = 0; vi < (int)volumeCount; vi++) {
            if (EDSDK.EdsGetChildAtIndex(cameraHandle, vi, out var volume) != EDSDK.EDS_ERR_OK) continue;
            try { WalkFolderCollectNames(volume, $"vol{vi}", outNames); }
            finally { EDSDK.EdsRelease(volume); }
        }
    }

    static string SdItemKey(string parentPath, string name) => parentPath + "/" + name;

    static void WalkFolderCollectNames(IntPtr folder, string folderPath, HashSet<string> outNames)
    {
        if (EDSDK.EdsGetChildCount(folder, out uint childCount) != EDSDK.EDS_ERR_OK) return;
        for (int i = 0; i < (int)childCount; i++) {
            // Every child is released in the finally block, including on the continue paths,
            // because continue inside try still runs finally.
            if (EDSDK.EdsGetChildAtIndex(folder, i, out var child) != EDSDK.EDS_ERR_OK) continue;
            try {
                if (EDSDK.EdsGetDirectoryItemInfo(child, out var info) != EDSDK.EDS_ERR_OK) continue;
                if (info.IsFolder != 0) { WalkFolderCollectNames(child, SdItemKey(folderPath, info.SzFileName), outNames); continue; }
                if (IsMovieFile(info.SzFileName)) outNames.Add(SdItemKey(folderPath, info.SzFileName));
            } finally { EDSDK.EdsRelease(child); }
        }
    }

    static string? PullNewestMovieFromSdCard(IntPtr cameraHandle, string destPath, HashSet<string> excludeNames)
    {
        IntPtr bestHandle = IntPtr.Zero;
        EDSDK.EdsDirectoryItemInfo bestInfo = default;
        uint bestDateTime = 0;
        // Without a volume count there is nothing to walk, and the caller reports the pull as
        // failed.
        if (EDSDK.EdsGetChildCount(cameraHandle, out uint volumeCount) != EDSDK.EDS_ERR_OK) {
            Log("[record] EdsGetChildCount(camera) failed — cannot enumerate volumes");
            return null;
        }
        for (int vi = 0; vi < (int)volumeCount; vi++) {
            if (EDSDK.EdsGetChildAtIndex(cameraHandle, vi, out var volume) != EDSDK.EDS_ERR_OK) continue;
            try { WalkFolderForNewestMovie(volume, $"vol{vi}", excludeNames, ref bestHandle, ref bestInfo, ref bestDateTime); }
            finally { EDSDK.EdsRelease(volume); }
        }
        // No new movie key was found outside the exclusion set.
        if (bestHandle == IntPtr.Zero) { Log("[record] no new movie file found on SD card"); return null; }
        try {
            Log($"[record] new movie file: {bestInfo.SzFileName} (size={bestInfo.Size}, dt=0x{bestInfo.DateTime:X8})");
            // The best handle was kept alive by the walk. It is released here after the download,
            // whatever the outcome.
            return DownloadDirectoryItem(bestHandle, bestInfo, destPath);
        } finally { EDSDK.EdsRelease(bestHandle); }
    }

    static void WalkFolderForNewestMovie(IntPtr folder, string folderPath, HashSet<string> excludeNames,
        ref IntPtr bestHandle, ref EDSDK.EdsDirectoryItemInfo bestInfo, ref uint bestDateTime)
    {
        if (EDSDK.EdsGetChildCount(folder, out uint childCount) != EDSDK.EDS_ERR_OK) return;
        for (int i = 0; i < (int)childCount; i++) {
            if (EDSDK.EdsGetChildAtIndex(folder, i, out var child) != EDSDK.EDS_ERR_OK) continue;
            // keep marks the child as the new best. It is then not released in finally, because
            // bestHandle now owns it.
            bool keep = false;
            try {
                if (EDSDK.EdsGetDirectoryItemInfo(child, out var info) != EDSDK.EDS_ERR_OK) continue;
                if (info.IsFolder != 0) { WalkFolderForNewestMovie(child, SdItemKey(folderPath, info.SzFileName), excludeNames, ref bestHandle, ref bestInfo, ref bestDateTime); continue; }
                if (!IsMovieFile(info.SzFileName)) continue;
                if (excludeNames.Contains(SdItemKey(folderPath, info.SzFileName))) continue;
                // With >=, the later-visited of equal timestamps wins. For example, two new files
                // both with DateTime 5 leave the second as best, and the first is released.
                if (info.DateTime >= bestDateTime) {
                    if (bestHandle != IntPtr.Zero) EDSDK.EdsRelease(bestHandle);
                    bestHandle = child; bestInfo = info; bestDateTime = info.DateTime; keep = true;
                }
            } finally { if (!keep) EDSDK.EdsRelease(child); }
        }
    }

    /// <summary>
    /// Download an EDSDK directory item to <paramref name="destPath"/>, using the
    /// item's own file extension.
    /// </summary>
    static string? DownloadDirectoryItem(IntPtr itemHandle, EDSDK.EdsDirectoryItemInfo info, string destPath)
    {
        var ext = Path.GetExtension(info.SzFileName);
        // The card file's extension replaces the requested one, and a card name without an
        // extension leaves the path as given.
        if (!string.IsNullOrEmpty(ext)) destPath = Path.ChangeExtension(destPath, ext);
        var destDir = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir)) Directory.CreateDirectory(destDir);
        IntPtr stream = IntPtr.Zero;
        try {
            uint ret = EDSDK.EdsCreateFileStream(destPath, EDSDK.FileCreateDisposition_CreateAlways, EDSDK.Access_ReadWrite, out stream);
            // The log tag reads "[record]" for still downloads too, since both paths share this
            // method.
            if (ret != EDSDK.EDS_ERR_OK) { Log($"[record] EdsCreateFileStream failed: 0x{ret:X8}"); return null; }
            ret = EDSDK.EdsDownload(itemHandle, info.Size, stream);
            if (ret != EDSDK.EDS_ERR_OK) { Log($"[record] EdsDownload failed: 0x{ret:X8}"); return null; }
            ret = EDSDK.EdsDownloadComplete(itemHandle);
            if (ret != EDSDK.EDS_ERR_OK) { Log($"[record] EdsDownloadComplete failed: 0x{ret:X8}"); return null; }
            return destPath;
        } finally {
            // Only the stream is released here. The item handle stays owned by the caller.
            if (stream != IntPtr.Zero) EDSDK.EdsRelease(stream);
        }
    }

    static bool IsMovieFile(string filename)
    {
        if (string.IsNullOrEmpty(filename)) return false;
        var ext = Path.GetExtension(filename).ToLowerInvariant();
        // .avi is left out here, so movie snapshots and pulls only see the four listed extensions.
        return ext == ".mp4" || ext == ".mov" || ext == ".mts" || ext == ".m4v";
    }

    static bool IsPhotoFile(string filename)
    {
        if (string.IsNullOrEmpty(filename)) return false;
        var ext = Path.GetExtension(filename).ToLowerInvariant();
        // Used both for card snapshots and for skipping RAW items on push, so only these three
        // extensions count as stills.
        return ext == ".jpg" || ext == ".jpeg" || ext == ".png";
    }

    /// <summary>
    /// Collects photo-file keys (.jpg/.jpeg/.png) on the camera's SD cards into
    /// <paramref name="outNames"/>.
    /// </summary>
    static void EnumeratePhotoFiles(IntPtr cameraHandle, HashSet<string> outNames)
    {
        if (EDSDK.EdsGetChildCount(cameraHandle, out uint volumeCount) != EDSDK.EDS_ERR_OK) return;
        for (int vi = 0; vi < (int)volumeCount; vi++) {
            if (EDSDK.EdsGetChildAtIndex(cameraHandle, vi, out var volume) != EDSDK.EDS_ERR_OK) continue;
            try { WalkFolderCollectPhotoNames(volume, $"vol{vi}", outNames); }
            finally { EDSDK.EdsRelease(volume); }
        }
    }

    static void WalkFolderCollectPhotoNames(IntPtr folder, string folderPath, HashSet<string> outNames)
    {
        if (EDSDK.EdsGetChildCount(folder, out uint childCount) != EDSDK.EDS_ERR_OK) return;
        for (int i = 0; i < (int)childCount; i++) {
            if (EDSDK.EdsGetChildAtIndex(folder, i, out var child) != EDSDK.EDS_ERR_OK) continue;
            try {
                if (EDSDK.EdsGetDirectoryItemInfo(child, out var info) != EDSDK.EDS_ERR_OK) continue;
                if (info.IsFolder != 0) { WalkFolderCollectPhotoNames(child, SdItemKey(folderPath, info.SzFileName), outNames); continue; }
                if (IsPhotoFile(info.SzFileName)) outNames.Add(SdItemKey(folderPath, info.SzFileName));
            } finally { EDSDK.EdsRelease(child); }
        }
    }

    /// <summary>
    /// Finds the newest photo file on the camera's SD cards that is NOT in
    /// <paramref name="excludeNames"/>. Returns IntPtr.Zero if nothing new appeared.
    /// </summary>
    static IntPtr FindNewestPhotoFile(IntPtr cameraHandle, HashSet<string> excludeNames, out EDSDK.EdsDirectoryItemInfo info)
    {
        IntPtr bestHandle = IntPtr.Zero;
        EDSDK.EdsDirectoryItemInfo bestInfo = default;
        uint bestDateTime = 0;
        // With no volume count, a zero handle and default info are returned, so the caller keeps
        // polling.
        if (EDSDK.EdsGetChildCount(cameraHandle, out uint volumeCount) != EDSDK.EDS_ERR_OK) { info = default; return IntPtr.Zero; }
        for (int vi = 0; vi < (int)volumeCount; vi++) {
            if (EDSDK.EdsGetChildAtIndex(cameraHandle, vi, out var volume) != EDSDK.EDS_ERR_OK) continue;
            try { WalkFolderForNewestPhoto(volume, $"vol{vi}", excludeNames, ref bestHandle, ref bestInfo, ref bestDateTime); }
            finally { EDSDK.EdsRelease(volume); }
        }
        // The caller owns the returned handle and must release it.
        info = bestInfo;
        return bestHandle;
    }

    static void WalkFolderForNewestPhoto(IntPtr folder, string folderPath, HashSet<string> excludeNames,
        ref IntPtr bestHandle, ref EDSDK.EdsDirectoryItemInfo bestInfo, ref uint bestDateTime)
    {
        if (EDSDK.EdsGetChildCount(folder, out uint childCount) != EDSDK.EDS_ERR_OK) return;
        for (int i = 0; i < (int)childCount; i++) {
            if (EDSDK.EdsGetChildAtIndex(folder, i, out var child) != EDSDK.EDS_ERR_OK) continue;
            bool keep = false;
            try {
                if (EDSDK.EdsGetDirectoryItemInfo(child, out var info) != EDSDK.EDS_ERR_OK) continue;
                if (info.IsFolder != 0) { WalkFolderForNewestPhoto(child, SdItemKey(folderPath, info.SzFileName), excludeNames, ref bestHandle, ref bestInfo, ref bestDateTime); continue; }
                if (!IsPhotoFile(info.SzFileName)) continue;
                if (excludeNames.Contains(SdItemKey(folderPath, info.SzFileName))) continue;
                // Same rule as the movie walk: the newest DateTime wins, and ties go to the
                // later-visited item.
                if (info.DateTime >= bestDateTime) {
                    if (bestHandle != IntPtr.Zero) EDSDK.EdsRelease(bestHandle);
                    bestHandle = child; bestInfo = info; bestDateTime = info.DateTime; keep = true;
                }
            } finally { if (!keep) EDSDK.EdsRelease(child); }
        }
    }

    /// <summary>
    /// Poll PropID_Record until the body reports <paramref name="target"/> or
    /// the timeout expires. Returns the final observed state.
    /// </summary>
    static uint WaitForRecordState(IntPtr handle, uint target, int timeoutMs)
    {
        uint state = 0;
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            // A failed read does not end the wait. The loop polls again every 80 ms until the
            // target or the deadline.
            if (EDSDK.EdsGetPropertyData(handle, EDSDK.PropID_Record, 0, 4, out state) == EDSDK.EDS_ERR_OK
                && state == target)
                return state;
            PumpWin32Messages();
            Thread.Sleep(80);
        }
        return state;
    }

    /// <summary>
    /// Poll PropID_Record until it differs from <paramref name="baseline"/> or
    /// the timeout expires, keeping liveview frames drained. Returns the final
    /// observed state.
    /// </summary>
    static uint WaitForStateChange(IntPtr handle, uint baseline, int timeoutMs)
    {
        // Starts at the baseline, so a timeout with no successful read returns the baseline, and
        // callers read that as no change.
        uint state = baseline;
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            if (EDSDK.EdsGetPropertyData(handle, EDSDK.PropID_Record, 0, 4, out state) == EDSDK.EDS_ERR_OK
                && state != baseline)
                return state;
            PumpWin32Messages();
            // Frames are drained into Stream.Null during the wait, so liveview keeps moving while
            // recording engages.
            FetchLiveviewFrame(Stream.Null);
            Thread.Sleep(80);
        }
        return state;
    }

    /// <summary>
    /// Poll PropID_Record until it matches any of <paramref name="targets"/> or
    /// the timeout expires. Returns the final observed state.
    /// </summary>
    static uint WaitForAnyRecordState(IntPtr handle, uint[] targets, int timeoutMs)
    {
        uint state = 0;
        var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
        while (DateTime.UtcNow < deadline)
        {
            if (EDSDK.EdsGetPropertyData(handle, EDSDK.PropID_Record, 0, 4, out state) == EDSDK.EDS_ERR_OK)
            {
                // Returns on the first target the state matches; the order of targets does not
                // change the result.
                for (int i = 0; i < targets.Length; i++)
                    if (state == targets[i])
                        return state;
            }
            PumpWin32Messages();
            Thread.Sleep(80);
        }
        return state;
    }

    /// <summary>
    /// Write Record=4 directly and wait for the body to report it.
    /// </summary>
    static uint TryEngageMSeriesRecording(IntPtr handle)
    {
        uint rec = 4;
        uint err = EDSDK.EdsSetPropertyData(handle, EDSDK.PropID_Record, 0, 4, ref rec);
        Log($"[record] kick: EdsSetPropertyData(Record=4) err=0x{err:X8}");
        // Succeeds only when the body reports exactly 4 within 1.5 s. Otherwise the last value
        // read is returned.
        uint next = WaitForRecordState(handle, 4, 1500);
        if (next == 4)
            Log($"[record] reached recording state after direct Record=4 write.");
        return next;
    }

    /// <summary>
    /// Set a bool field named <paramref name="fieldName"/> to <c>true</c> on the
    /// given object or its ancestor classes. Returns true on success.
    /// </summary>
    static bool TryForceLibraryFlagTrue(object obj, string fieldName)
    {
        if (obj == null) return false;
        var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance;
        // Walks base types because GetField on a derived type does not return private fields
        // declared in its base classes. The first bool field with that name that accepts the write
        // wins.
        for (var t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType) {
            var f = t.GetField(fieldName, flags);
            if (f != null && f.FieldType == typeof(bool)) {
                try { f.SetValue(obj, true); return true; } catch { /* try next ancestor */ }
            }
        }
        return false;
    }

    /// <summary>
    /// Camera's native EDSDK handle, found by reflection on the wrapper or its
    /// inner camera object; IntPtr.Zero when none is found.
    /// </summary>
    static IntPtr GetCameraNativeHandle(ICameraDevice cam)
    {
        var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance;

        string[] nativeNames = { "Handle", "_handle", "EosCameraHandle", "DeviceHandle", "_deviceHandle", "_eosCameraHandle" };
        string[] containerNames = { "Camera", "_camera", "CameraDevice", "_cameraDevice" };

        // Searched in order: named members on the wrapper, then named members on its inner camera
        // object, then any integer-typed field of that inner object. The first nonzero value wins.
        var h = FindHandleOnObject(cam, nativeNames, flags);
        if (h != IntPtr.Zero) return h;

        var camera = FindMemberValue(cam, containerNames, flags);
        if (camera != null) {
            h = FindHandleOnObject(camera, nativeNames, flags);
            if (h != IntPtr.Zero) return h;
            // Last resort: the first nonzero IntPtr, int, uint, long or ulong field in reflection
            // order is taken as the handle.
            h = ScanForNativeHandle(camera, flags);
            if (h != IntPtr.Zero) return h;
        }

        return IntPtr.Zero;
    }

    static IntPtr FindHandleOnObject(object obj, string[] names, System.Reflection.BindingFlags flags)
    {
        if (obj == null) return IntPtr.Zero;
        for (var t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType) {
            foreach (var name in names) {
                // At each type level, from the most derived class upward, each name is tried as a
                // property before a field.
                var prop = t.GetProperty(name, flags);
                if (prop != null && prop.GetIndexParameters().Length == 0) {
                    var val = SafeGet(() => prop.GetValue(obj));
                    var handle = TryConvertToHandle(val);
                    if (handle != IntPtr.Zero) return handle;
                }
                var field = t.GetField(name, flags);
                if (field != null) {
                    var val = SafeGet(() => field.GetValue(obj));
                    var handle = TryConvertToHandle(val);
                    if (handle != IntPtr.Zero) return handle;
                }
            }
        }
        return IntPtr.Zero;
    }

    static object? FindMemberValue(object obj, string[] names, System.Reflection.BindingFlags flags)
    {
        if (obj == null) return null;
        for (var t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType) {
            foreach (var name in names) {
                var prop = t.GetProperty(name, flags);
                if (prop != null && prop.GetIndexParameters().Length == 0) {
                    var val = SafeGet(() => prop.GetValue(obj));
                    // The first non-null value wins, whatever its type.
                    if (val != null) return val;
                }
                var field = t.GetField(name, flags);
                if (field != null) {
                    var val = SafeGet(() => field.GetValue(obj));
                    if (val != null) return val;
                }
            }
        }
        return null;
    }

    static IntPtr ScanForNativeHandle(object obj, System.Reflection.BindingFlags flags)
    {
        if (obj == null) return IntPtr.Zero;
        for (var t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType) {
            var fields = t.GetFields(flags);
            foreach (var f in fields) {
                if (f.FieldType != typeof(IntPtr) && f.FieldType != typeof(uint) && f.FieldType != typeof(int) && f.FieldType != typeof(ulong) && f.FieldType != typeof(long))
                    continue;
                var val = SafeGet(() => f.GetValue(obj));
                var handle = TryConvertToHandle(val);
                if (handle != IntPtr.Zero) return handle;
            }
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Swallows getter exceptions so that reflection over unknown members never ends a search.
    /// </summary>
    static object? SafeGet(Func<object> g) { try { return g(); } catch { return null; } }

    static IntPtr TryConvertToHandle(object? val)
    {
        if (val == null) return IntPtr.Zero;
        // Zero values give IntPtr.Zero, which callers treat as not found, so a member holding 0
        // lets the search continue.
        switch (val)
        {
            case IntPtr ip: return ip;
            case uint u: return new IntPtr((int)u);
            case int i: return new IntPtr(i);
            case ulong ul: return new IntPtr((long)ul);
            case long l: return new IntPtr(l);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// One-time diagnostics: log every field and property of the camera wrapper
    /// and of its inner camera object.
    /// </summary>
    static bool _cameraTypeDumped = false;

    static void DumpCameraTypeOnce(ICameraDevice cam)
    {
        // Runs at most once per process, however many cameras connect.
        if (_cameraTypeDumped) return;
        _cameraTypeDumped = true;

        DumpObject(cam, "cam");
        var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance;
        var camera = FindMemberValue(cam, new[] { "Camera", "_camera" }, flags);
        if (camera != null) {
            Log("[diag] === drilling into wrapped " + camera.GetType().FullName + " ===");
            DumpObject(camera, "cam.Camera");
        }
    }

    static void DumpObject(object obj, string prefix)
    {
        if (obj == null) return;
        var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance;
        // Every field and non-indexed property of every class level is logged, including private
        // ones. Getter failures show as null.
        for (var t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType) {
            foreach (var f in t.GetFields(flags)) {
                object? val = null;
                try { val = f.GetValue(obj); } catch { }
                Log($"[diag] {prefix} field {t.Name}.{f.Name} : {f.FieldType.Name} = {val ?? "null"}");
            }
            foreach (var p in t.GetProperties(flags)) {
                if (p.GetIndexParameters().Length > 0) continue;
                object? val = null;
                try { val = p.GetValue(obj); } catch { }
                Log($"[diag] {prefix} prop  {t.Name}.{p.Name} : {p.PropertyType.Name} = {val ?? "null"}");
            }
        }
    }

    static object? ReadFieldOrProp(object? obj, string name)
    {
        if (obj == null) return null;
        var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic
            | System.Reflection.BindingFlags.Instance;
        for (var t = obj.GetType(); t != null && t != typeof(object); t = t.BaseType) {
            // At each type level a field is preferred over a property of the same name. A property
            // with index parameters is skipped.
            var f = t.GetField(name, flags);
            if (f != null) { return SafeGet(() => f.GetValue(obj)); }
            var p = t.GetProperty(name, flags);
            if (p != null && p.GetIndexParameters().Length == 0) { return SafeGet(() => p.GetValue(obj)); }
        }
        return null;
    }

#endregion
}
