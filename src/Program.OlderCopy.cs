/*
 * Runs as a child process that drives a tethered camera for a host program. It reads one JSON
 * command per line from stdin and writes JSON replies, log and capture events, and binary live
 * view frames to stdout. Startup connects through CameraControl.Devices, swapping to a Nikon-typed
 * wrapper where possible. The STA main loop then dequeues one command, pulls a live view frame and
 * pumps Win32 messages, which is how SDK callbacks such as OnPhotoCaptured arrive. Stills go
 * wrapper-only, via SaveTo=Host with shared pending-still fields, or via an SD-card pull; movies
 * are pulled from the card after stop.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading;
using CameraControl.Devices;
using CameraControl.Devices.Classes;
using CameraControl.Devices.Nikon;

namespace DradeLix
{
    /// <summary>
    /// All state is static and shared between the main loop, the stdin reader, the watchdog thread
    /// and SDK callbacks delivered through the message pump, which is why several fields are
    /// volatile and two of them carry their own locks.
    /// </summary>
    class Program
    {
        /// <summary>
        /// Camel-case names and omitted nulls make up the wire format the host parses.
        /// </summary>
        private static readonly JsonSerializerOptions JsonOpts = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };

        /// <summary>
        /// Guards every write to stdout, both JSON lines from WriteJsonLine and the
        /// header-plus-JPEG pairs from FetchLiveviewFrame, so a text line can never split a frame
        /// on the wire.
        /// </summary>
        private static readonly object StdoutLock = new();
        /// <summary>
        /// Filled by the StdinReader thread and drained by the main loop; both sides lock on the
        /// queue object itself.
        /// </summary>
        private static readonly Queue<string> _commandQueue = new();
        /// <summary>
        /// Cleared when stdin ends and by Shutdown; the main loop reads it once per pass, so the
        /// process stops within one poll interval.
        /// </summary>
        private static volatile bool _running = true;
        /// <summary>
        /// Set once in Main before any redirection; SuppressConsoleForSdk and the SD poll swap
        /// Console.Out for TextWriter.Null and restore this writer afterwards, and WriteJsonLine
        /// writes here directly so replies are never silenced.
        /// </summary>
        private static TextWriter _realStdout = null!;
        /// <summary>
        /// The stderr counterpart, restored by the same places that restore _realStdout.
        /// </summary>
        private static TextWriter _realStderr = null!;

        /// <summary>
        /// Stays null if the constructor in InitCamera throws, in which case EnsureCamera returns
        /// null and every camera command replies "No camera connected".
        /// </summary>
        private static CameraDeviceManager? _manager;
        /// <summary>
        /// Reset when a recording starts and set by OnPhotoCaptured for each movie-type event.
        /// </summary>
        private static readonly ManualResetEventSlim MovieTransferEvent = new(false);
        /// <summary>
        /// Destination for the movie pulled from the SD card after stop; its extension is replaced
        /// by the camera file's extension when downloaded.
        /// </summary>
        private static volatile string? _movieDestPath;
        private static volatile string? _movieCapturedPath;
        /// <summary>
        /// While true, OnPhotoCaptured routes every event to the movie branch instead of the still
        /// or shutter-queue branches.
        /// </summary>
        private static volatile bool _isRecordingMovie;
        /// <summary>
        /// The Record value read when recording engaged; stop is detected when the property moves
        /// away from this value.
        /// </summary>
        private static volatile uint _movieRecordState;
        /// <summary>
        /// Record value read after warmup in PrepareRecordingInternal; engagement is any change
        /// away from it.
        /// </summary>
        private static volatile uint _movieIdleState;
        /// <summary>
        /// Makes PrepareRecordingInternal idempotent; cleared after every stop and after a failed
        /// start so the next start runs the full setup again.
        /// </summary>
        private static volatile bool _recordingPrepared;
        /// <summary>
        /// True only when TryEnterMovieMode confirmed a software switch, so TryExitMovieMode never
        /// flips a body that was put in movie mode by its dial.
        /// </summary>
        private static volatile bool _movieModeSwitched;
        /// <summary>
        /// Main loop fetches and sends frames only while this is set; capture paths clear it before
        /// stopping live view so no frame is pulled mid-stop.
        /// </summary>
        private static volatile bool _liveviewActive;
        /// <summary>
        /// Set once ConfigureSaveToCamera has run the EVF property probe on an EDSDK handle.
        /// </summary>
        private static volatile bool _bodyEvfProbed;
        /// <summary>
        /// Case-insensitive keys built by SdItemKey for every movie on the card before recording,
        /// so the pull after stop can pick only a file that was not there before.
        /// </summary>
        private static readonly HashSet<string> _moviePreRecordFiles = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// DateTime.MinValue means live view was never stopped, so the settle check before an SD or
        /// host capture passes at once.
        /// </summary>
        private static DateTime _liveviewStoppedAtUtc = DateTime.MinValue;
        /// <summary>
        /// Defaults to true so that before a probe a body is treated as capable unless its name
        /// matches a marker in _noRemoteEvfBodyMarkers.
        /// </summary>
        private static volatile bool _bodyHasRemoteEvf = true;
        /// <summary>
        /// Non-null only while a host-transfer or wrapper-only still is being awaited;
        /// OnPhotoCaptured uses it to decide the event belongs to that capture.
        /// </summary>
        private static volatile string? _pendingStillDestPath;
        /// <summary>
        /// Written by OnPhotoCaptured with the path actually saved, which can differ in extension
        /// from _pendingStillDestPath.
        /// </summary>
        private static volatile string? _pendingStillCapturedPath;
        /// <summary>
        /// Selects the wrapper TransferFile branch in OnPhotoCaptured instead of a direct EDSDK
        /// download.
        /// </summary>
        private static volatile bool _pendingStillWrapperOnly;
        /// <summary>
        /// Signalled by OnPhotoCaptured when a pending still is finished, whether or not the
        /// transfer worked; the capture loop waits on it in 150 ms slices.
        /// </summary>
        private static readonly ManualResetEventSlim PendingStillEvent = new(false);
        /// <summary>
        /// True for the whole of HandleCapture; because the SD-pull path arms no pending path, this
        /// flag is what stops its own capture event being queued as a physical shutter press.
        /// </summary>
        private static volatile bool _handleCaptureInFlight;
        private static DateTime _handleCaptureCompletedAtUtc = DateTime.MinValue;
        /// <summary>
        /// Length of the echo-suppression window measured from the end of the last HandleCapture.
        /// </summary>
        private static readonly TimeSpan HandleCaptureEchoWindow = TimeSpan.FromSeconds(15);
        /// <summary>
        /// Remembers which EDSDK handle already has SaveTo=Host applied for fast-shutter captures;
        /// zero means none, and every SaveTo=Camera write resets it.
        /// </summary>
        private static nint _fastShutterHandle = IntPtr.Zero;
        /// <summary>
        /// Settle time after an autofocus failure in FireShutter, during which messages keep being
        /// pumped.
        /// </summary>
        private const int AfFailSettleMs = 700;
        /// <summary>
        /// Shared timeout for the wrapper transfer wait, the host-transfer wait and the SD-card
        /// poll.
        /// </summary>
        private const int HostTransferTimeoutSeconds = 30;
        /// <summary>
        /// Keeps the reconnect log to one line per outage; EnsureCamera clears it after a
        /// successful reconnect.
        /// </summary>
        private static bool _cameraLossLogged;
        /// <summary>
        /// Substrings matched case-insensitively against DeviceName by BodyLacksRemoteEvf; a match
        /// forces the SD-pull capture path and the longer 800 ms settle.
        /// </summary>
        private static readonly string[] _noRemoteEvfBodyMarkers = new[]
        {
            "2000D", "1300D", "4000D", "Rebel T6", "Rebel T7", "Kiss X80", "Kiss X90"
        };
        /// <summary>
        /// Upper bound on unclaimed shutter-button photos held in _shutterCaptures.
        /// </summary>
        private const int ShutterCaptureBufferMax = 50;
        /// <summary>
        /// Guards _shutterCaptures and _nextShutterId for enqueue, list, take and eviction.
        /// </summary>
        private static readonly object _shutterQueueLock = new();
        private static readonly List<ShutterCapture> _shutterCaptures = new();
        /// <summary>
        /// Starts at 1 and is incremented under _shutterQueueLock for every queued photo.
        /// </summary>
        private static int _nextShutterId = 1;
        /// <summary>
        /// Consecutive empty live view reads; reset by the next good frame and used to throttle
        /// logging.
        /// </summary>
        private static int _liveviewNullCount;
        /// <summary>
        /// Frames fetched since the last startLiveview, including frames drained to Stream.Null
        /// during recording warmup and stop.
        /// </summary>
        private static int _liveviewFrameCount;
        /// <summary>
        /// Failed frame fetches since the last startLiveview; the first three and every 100th are
        /// logged.
        /// </summary>
        private static int _liveviewErrorCount;
        /// <summary>
        /// Makes DumpCameraTypeOnce log only once per process.
        /// </summary>
        private static bool _cameraTypeDumped;

        /// <summary>
        /// Entry point. A "--probe-wpd" argument runs only the probe and exits with its result;
        /// otherwise the real writers are saved, the watchdog and camera started, and commands are
        /// served until _running clears, after which Shutdown runs.
        /// </summary>
        [STAThread]
        static void Main()
        {
            // UTF-8 on both pipes keeps non-ASCII file names and messages intact in the JSON
            // lines.
            Console.OutputEncoding = Encoding.UTF8;
            Console.InputEncoding = Encoding.UTF8;
            var bridgeArgs = Environment.GetCommandLineArgs();
            // Index 0 of GetCommandLineArgs is the program itself, so the scan for the probe flag
            // starts at 1.
            for (int pi = 1; pi < bridgeArgs.Length; pi++)
            {
                if (string.Equals(bridgeArgs[pi], "--probe-wpd", StringComparison.OrdinalIgnoreCase))
                {
                    Environment.Exit(WpdLiveviewProbe.Run());
                    return;
                }
            }

            // Saved before InitCamera, because InitCamera's SuppressConsoleForSdk swaps Console
            // writers and restores exactly these.
            _realStdout = Console.Out;
            _realStderr = Console.Error;
            // Started before camera init so a host that dies during a slow connect still takes
            // this process down.
            StartParentWatchdog();

            // Runs synchronously before stdin is read; commands the host sends meanwhile wait in
            // the pipe and are queued once the reader starts.
            InitCamera();

            // stdin is read on a background thread and queued so the main STA thread stays free to
            // pump Win32 messages and poll live view; the SDK callbacks are delivered through that
            // message pump.
            var stdinThread = new Thread(() =>
            {
                try
                {
                    string? line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        // Blank lines are dropped here so they never reach the JSON parser or
                        // produce a parse-error log.
                        if (string.IsNullOrWhiteSpace(line)) continue;
                        // Locked because the main loop dequeues from the same queue concurrently.
                        lock (_commandQueue) { _commandQueue.Enqueue(line); }
                    }
                }
                catch { }
                // End of stdin (host closed the pipe) or a read failure ends the main loop and
                // triggers Shutdown.
                _running = false;
            })
            { IsBackground = true, Name = "StdinReader" };
            // Background thread, so it never keeps the process alive after Main returns or Exit is
            // called.
            stdinThread.Start();

            // Raw stdout stream used only for live view frames; text replies go through
            // _realStdout. Both share StdoutLock.
            var stdout = Console.OpenStandardOutput();

            // Main loop: at most one command per pass, then one live view frame, then a message
            // pump. Poll interval is 30 ms while live view runs and 50 ms otherwise, so a burst of
            // commands drains at one per pass.
            while (_running)
            {
                string? line = null;
                lock (_commandQueue)
                {
                    if (_commandQueue.Count > 0)
                        line = _commandQueue.Dequeue();
                }

                if (line != null)
                {
                    try
                    {
                        // Example: {"id":5,"cmd":"detect"} yields id 5, cmd "detect" and an
                        // undefined args; handlers that need args then throw and HandleCommand
                        // replies with an error for id 5.
                        using var doc = JsonDocument.Parse(line);
                        var root = doc.RootElement;
                        // "id" and "cmd" are required; a line missing either, or one that is not
                        // JSON, is only logged and gets no reply, so the host must time out on it.
                        var id = root.GetProperty("id").GetInt32();
                        var cmd = root.GetProperty("cmd").GetString() ?? "";
                        // When "args" is absent, args stays a default JsonElement and any
                        // GetProperty or TryGetProperty on it throws, which HandleCommand turns
                        // into an error reply.
                        root.TryGetProperty("args", out var args);
                        // Handlers run on this thread, so a long capture or recording stop blocks
                        // later commands and frames until it returns; their own waits call
                        // PumpWin32Messages so SDK events still arrive.
                        HandleCommand(id, cmd, args);
                    }
                    catch (Exception ex)
                    {
                        // Covers both malformed JSON and a missing id or cmd; the JsonDocument is
                        // still disposed by its using declaration.
                        Log($"Parse error: {ex.Message}");
                    }
                }

                // Live view frames are pulled on this same thread because camera calls have to
                // come from the thread that pumps messages.
                if (_liveviewActive)
                {
                    FetchLiveviewFrame(stdout);
                }

                PumpWin32Messages();
                Thread.Sleep(_liveviewActive ? 30 : 50);
            }

            // Reached when stdin closes or Shutdown cleared _running; the shutdown command exits
            // directly and never gets here.
            Shutdown();
        }

        /// <summary>
        /// Connects once at startup, swaps to a Nikon wrapper when one fits, subscribes
        /// OnPhotoCaptured, forces saving to the card and announces the camera with a
        /// cameraConnected event; every failure is only logged.
        /// </summary>
        private static void InitCamera()
        {
            try
            {
                // Logged first so missing SDK files show up even when the manager constructor
                // below throws.
                LogSdkInventory();
                _manager = new CameraDeviceManager(null);
                // Each option is set in its own try so a property the library rejects does not
                // abort initialisation.
                try { _manager.UseExperimentalDrivers = true; } catch { }
                try { _manager.DisableNativeDrivers = false; } catch { }
                // Done before ConnectToCamera so the added model names are in the table when
                // devices are enumerated.
                RegisterExtraNikonModels(_manager);

                // Wrapped so SDK writes to Console cannot inject text into the JSON stdout stream.
                SuppressConsoleForSdk(() => _manager.ConnectToCamera());
                var cam = _manager.SelectedCameraDevice;
                // A null camera passes through PreferNikonWrapperIfAvailable unchanged and lands
                // in the "No camera" branch.
                cam = PreferNikonWrapperIfAvailable(cam);
                if (cam != null && cam.IsConnected)
                {
                    // Subscribed once here; EnsureCamera unsubscribes before resubscribing so a
                    // reconnect does not double it.
                    cam.PhotoCaptured += OnPhotoCaptured;
                    ConfigureSaveToCamera(cam);
                    // camId falls back to "cam0" when there is no serial number, while
                    // HandleListCameras falls back to DeviceName first, so the two can report
                    // different ids for the same body.
                    SendEvent("cameraConnected", new { camId = cam.SerialNumber ?? "cam0", label = cam.DeviceName ?? "Camera" });
                    Log($"Camera connected: {cam.DeviceName} (wrapper={cam.GetType().FullName})");
                }
                else
                {
                    Log("No camera detected on startup");
                }
            }
            catch (Exception ex)
            {
                Log($"Init error: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the selected camera only while it is both connected and still listed. Otherwise
        /// it reconnects and takes the first listed device. The loss is logged once per outage, and
        /// the flag is cleared on success.
        /// </summary>
        private static ICameraDevice? EnsureCamera()
        {
            if (_manager == null) return null;
            var cam = _manager.SelectedCameraDevice;
            // All three checks must pass; a device still flagged connected but dropped from
            // ConnectedDevices also triggers a reconnect.
            if (cam != null && cam.IsConnected && _manager.ConnectedDevices.Contains(cam))
                return cam;

            if (!_cameraLossLogged)
            {
                // Example: a selected device whose IsConnected is false logs "IsConnected=false";
                // the third reason is only reached when it is connected but not listed.
                var reason = cam == null ? "no selected device"
                    : !cam.IsConnected ? "IsConnected=false"
                    : "not in ConnectedDevices";
                Log($"[reconnect] selected camera unusable ({reason}) — reconnecting");
                _cameraLossLogged = true;
            }
            try
            {
                // Kept only so the reconnect log can say whether the library returned the same
                // object.
                var probed = cam;
                SuppressConsoleForSdk(() => _manager.ConnectToCamera());
                // With no devices listed after connecting, the method falls through to null and
                // leaves _cameraLossLogged set, so repeated commands during the outage log nothing
                // more.
                if (_manager.ConnectedDevices.Count > 0)
                {
                    cam = _manager.ConnectedDevices[0];
                    _manager.SelectedCameraDevice = cam;
                    cam = PreferNikonWrapperIfAvailable(cam);
                    // Unsubscribing first keeps the handler from being attached twice when
                    // reconnect hands back the same object.
                    cam.PhotoCaptured -= OnPhotoCaptured;
                    cam.PhotoCaptured += OnPhotoCaptured;
                    // Reapplied on every reconnect: it rewrites SaveTo, clears the fast-shutter
                    // handle and reruns the EVF probe for the possibly new session.
                    ConfigureSaveToCamera(cam);
                    Log($"[reconnect] camera reconnected: {cam.DeviceName} (wrapper={cam.GetType().FullName}, sameObject={ReferenceEquals(probed, cam)}, devices={_manager.ConnectedDevices.Count})");
                    _cameraLossLogged = false;
                    return cam;
                }
            }
            catch (Exception ex)
            {
                Log($"Reconnect failed: {ex.Message}");
            }
            return null;
        }

        /// <summary>
        /// Maps the Z 30 names onto an existing Nikon driver class. The library's private model
        /// table is filled through reflection first if it is still empty.
        /// </summary>
        private static void RegisterExtraNikonModels(CameraDeviceManager manager)
        {
            try
            {
                // DeviceClass is static and filled lazily by the library; the private populate
                // method is invoked by reflection only when it is still null or empty, and the
                // null-conditional Invoke skips silently if that method is absent.
                if (CameraDeviceManager.DeviceClass == null || CameraDeviceManager.DeviceClass.Count == 0)
                {
                    typeof(CameraDeviceManager)
                        .GetMethod("PopulateDeviceClass", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                        ?.Invoke(manager, null);
                }
                var deviceClass = CameraDeviceManager.DeviceClass;
                if (deviceClass == null)
                {
                    Log("[wrapper] Nikon model list unavailable — Z 30 stays on WIA");
                    return;
                }
                foreach (var model in new[] { "Z 30", "Z30" })
                {
                    // Indexer assignment adds or overwrites, so running this twice is harmless;
                    // both spellings are mapped so either form of the model name resolves to the
                    // same driver class.
                    deviceClass[model] = typeof(NikonD600Base);
                }
            }
            catch (Exception ex)
            {
                Log($"[wrapper] registering extra Nikon models failed: {ex.Message}");
            }
        }

        /// <summary>
        /// When a Nikon-looking body came up through the generic WIA driver, switches to a
        /// Nikon-typed device for the same camera if one is listed. Any other device is returned
        /// unchanged.
        /// </summary>
        private static ICameraDevice PreferNikonWrapperIfAvailable(ICameraDevice cam)
        {
            // Null camera, or no device list yet, returns the input unchanged.
            if (cam == null || _manager?.ConnectedDevices == null) return cam;
            // Only devices whose runtime type name contains "Wia" are treated as a generic-driver
            // fallback; anything else is already specific.
            if ((cam.GetType().FullName ?? "").IndexOf("Wia", StringComparison.OrdinalIgnoreCase) < 0) return cam;

            var name = cam.DeviceName ?? "";
            bool looksNikon = name.IndexOf("Nikon", StringComparison.OrdinalIgnoreCase) >= 0
                || Regex.IsMatch(name, @"\b(D[0-9]{3,4}|Z\s?[0-9]+|Coolpix)\b", RegexOptions.IgnoreCase);
            if (!looksNikon) return cam;

            ICameraDevice? nikonWrapper = null;
            var seen = new List<string>();
            // The first Nikon-typed device other than cam wins; seen holds only the devices
            // scanned up to that point, for the log line.
            foreach (var device in _manager.ConnectedDevices)
            {
                if (device == null) continue;
                var typeName = device.GetType().FullName ?? "";
                seen.Add($"{typeName} name=\"{device.DeviceName ?? "<null>"}\"");
                if (!ReferenceEquals(device, cam) && typeName.IndexOf("Nikon", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    nikonWrapper = device;
                    break;
                }
            }
            Log($"[wrapper] WIA fallback for Nikon body \"{name}\" — connected devices: [{string.Join(", ", seen)}]");

            if (nikonWrapper != null)
            {
                // If the manager rejects the swap, the original WIA device is kept so the caller
                // still has a working camera.
                try { _manager.SelectedCameraDevice = nikonWrapper; }
                catch (Exception ex)
                {
                    Log($"[wrapper] swap to Nikon wrapper threw: {ex.Message}");
                    return cam;
                }
                Log($"[wrapper] swapped WIA → {nikonWrapper.GetType().FullName} for live view support");
                return nikonWrapper;
            }

            Log($"[wrapper] no Nikon-typed wrapper enumerated — live view will remain unavailable (\"{name}\" is likely missing from the library's Nikon model list; see RegisterExtraNikonModels)");
            return cam;
        }

        /// <summary>
        /// Dispatches by exact, case-sensitive cmd name; an exception from any handler becomes an
        /// error reply for the same id instead of ending the main loop.
        /// </summary>
        private static void HandleCommand(int id, string cmd, JsonElement args)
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
                        // The reply is written and flushed before teardown so the host sees "ok";
                        // Environment.Exit then ends the process without returning to the loop.
                        SendResponse(id, true, new { status = "ok" });
                        Shutdown();
                        Environment.Exit(0);
                        break;
                    default:
                        // Example: cmd "Detect" does not match "detect" and gets "Unknown command:
                        // Detect".
                        SendError(id, $"Unknown command: {cmd}");
                        break;
                }
            }
            catch (Exception ex)
            {
                SendError(id, ex.Message);
            }
        }

        /// <summary>
        /// Runs EnsureCamera, so detect can also reconnect; ok is true either way and status
        /// carries 200 or 404.
        /// </summary>
        private static void HandleDetect(int id)
        {
            var cam = EnsureCamera();
            SendResponse(id, true, new { status = cam != null ? 200 : 404 });
        }

        /// <summary>
        /// Reports camera and live view state; bodyHasRemoteEvf stays null until the EDSDK probe
        /// has run. With JsonOpts dropping nulls, a no-camera reply carries only cameraDetected,
        /// liveViewActive, liveViewFrameCount and bodyEvfProbed.
        /// </summary>
        private static void HandleGetCapabilities(int id)
        {
            var cam = EnsureCamera();

            if (cam == null)
            {
                SendResponse(id, true, new
                {
                    cameraDetected = false,
                    deviceName = (string?)null,
                    liveViewActive = false,
                    liveViewFrameCount = 0,
                    bodyEvfProbed = false,
                    bodyHasRemoteEvf = (bool?)null
                });
                return;
            }

            SendResponse(id, true, new
            {
                cameraDetected = true,
                deviceName = cam.DeviceName ?? "",
                liveViewActive = _liveviewActive,
                liveViewFrameCount = _liveviewFrameCount,
                bodyEvfProbed = _bodyEvfProbed,
                bodyHasRemoteEvf = _bodyEvfProbed ? (bool?)_bodyHasRemoteEvf : null
            });
        }

        /// <summary>
        /// Lists the manager's current devices without attempting a reconnect; with no manager the
        /// reply is an empty cameras array. camId falls back from serial number to device name to
        /// "cam" plus the index.
        /// </summary>
        private static void HandleListCameras(int id)
        {
            var cameras = new List<object>();
            if (_manager?.ConnectedDevices != null)
            {
                for (int i = 0; i < _manager.ConnectedDevices.Count; i++)
                {
                    var cam = _manager.ConnectedDevices[i];
                    cameras.Add(new
                    {
                        camId = cam.SerialNumber ?? cam.DeviceName ?? $"cam{i}",
                        label = cam.DeviceName ?? "Camera"
                    });
                }
            }
            SendResponse(id, true, new { cameras });
        }

        /// <summary>
        /// Requires args.property; an unknown property name is not an error here and reads as an
        /// empty value with an empty list.
        /// </summary>
        private static void HandleGetSetting(int id, JsonElement args)
        {
            var prop = args.GetProperty("property").GetString() ?? "";
            var cam = EnsureCamera();
            if (cam == null) { SendError(id, "No camera connected"); return; }
            try
            {
                var (value, available) = ReadProperty(cam, prop);
                // Available values are labelled by position; for example ["100","200"] becomes
                // [{id:"0",label:"100"},{id:"1",label:"200"}].
                SendResponse(id, true, new
                {
                    property = prop,
                    value = value,
                    available = available.Select((v, i) => new { id = i.ToString(), label = v }).ToArray()
                });
            }
            catch (Exception ex) { SendError(id, $"Failed to read {prop}: {ex.Message}"); }
        }

        /// <summary>
        /// Writes the string value, then reads the property back so the reply shows what the camera
        /// actually holds. Missing "property" or "value" throws before any camera call and
        /// HandleCommand reports it.
        /// </summary>
        private static void HandleSetSetting(int id, JsonElement args)
        {
            var prop = args.GetProperty("property").GetString() ?? "";
            var value = args.GetProperty("value").GetString() ?? "";
            var cam = EnsureCamera();
            if (cam == null) { SendError(id, "No camera connected"); return; }
            try
            {
                WriteProperty(cam, prop, value);
                // The read-back uses ReadProperty, so the returned value can differ from the one
                // requested if the camera adjusted or ignored it.
                var (newVal, available) = ReadProperty(cam, prop);
                SendResponse(id, true, new
                {
                    property = prop,
                    value = newVal,
                    available = available.Select((v, i) => new { id = i.ToString(), label = v }).ToArray()
                });
            }
            catch (Exception ex) { SendError(id, $"Failed to set {prop}: {ex.Message}"); }
        }

        /// <summary>
        /// The probe result, when present, can only add a positive: a failed probe marks the body
        /// as lacking remote EVF, and the name list catches bodies whose probe passed or never ran.
        /// An empty name never matches.
        /// </summary>
        private static bool BodyLacksRemoteEvf(ICameraDevice cam)
        {
            if (_bodyEvfProbed && !_bodyHasRemoteEvf)
                return true;

            var name = cam?.DeviceName ?? "";
            if (string.IsNullOrEmpty(name)) return false;
            foreach (var marker in _noRemoteEvfBodyMarkers)
            {
                if (name.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// Formats an EDSDK result as eight hex digits plus a user hint for the codes listed here;
        /// anything else gets a generic text. Example: EDS_ERR_DEVICE_BUSY (0x81) becomes
        /// "0x00000081 (camera busy — ...)".
        /// </summary>
        private static string DescribeEdsdkError(uint err)
        {
            switch (err)
            {
                case EDSDK.EDS_ERR_TAKE_PICTURE_AF_NG:
                    return $"0x{err:X8} (autofocus failed — ensure the subject is in focus, lens AF is on, and there is enough light)";
                case 0x00008D03:
                    return $"0x{err:X8} (mirror-up failed — switch the camera out of mirror-lockup mode)";
                case 0x00008D04:
                    return $"0x{err:X8} (sensor cleaning in progress — wait for the camera to finish, then try again)";
                case 0x00008D05:
                    return $"0x{err:X8} (silent shutter mode rejected the command — disable silent shooting on the camera)";
                case 0x00008D06:
                    return $"0x{err:X8} (no SD card detected — insert a writable SD card in the camera)";
                case 0x00008D07:
                    return $"0x{err:X8} (SD card error — check the card: not write-locked (switch on the side), not full, and formatted in-camera (FAT32 for cards ≤32GB). Try a different known-good card if it persists)";
                case 0x00008D08:
                    return $"0x{err:X8} (SD card is write-protected — slide the lock switch on the side of the card off)";
                case 0x00008D0A:
                    return $"0x{err:X8} (flash not yet charged — wait a few seconds and retry, or turn the flash off)";
                case 0x00008D0B:
                    return $"0x{err:X8} (no lens attached — mount a lens and verify the contacts are clean)";
                case 0x00008D0D:
                    return $"0x{err:X8} (the camera blocked the shutter in Live View — switch the mode dial to a still-photo mode (P/Av/Tv/M), not Movie)";
                case EDSDK.EDS_ERR_DEVICE_BUSY:
                    return $"0x{err:X8} (camera busy — another command is still in flight; retry shortly)";
                case 0x000000A2:
                    return $"0x{err:X8} (camera disconnected — check the USB cable / hub and reconnect the camera)";
                case 0x000000A6:
                    return $"0x{err:X8} (USB bus error — try a different USB port (prefer a direct port, not a hub) and a known-good cable)";
                case 0x00002003:
                    return $"0x{err:X8} (camera refused the shutter — check the mode dial is on P/Av/Tv/M (not Auto/Scene/Movie), lens AF can lock (or enable \"Take photo without autofocus\" in DSLR settings), battery is above ~20%, and the SD card isn't write-locked)";
                default:
                    return $"0x{err:X8} (unrecognized EDSDK error code — see Canon EDSDK reference for 0x{err:X8})";
            }
        }

        /// <summary>
        /// Fires one still. Non-AF presses the shutter fully and always releases it, even if the
        /// press failed. Otherwise TakePicture is used. Each path retries once after about 500 ms
        /// (10 × 50 ms) of message pumping when the camera reports busy.
        /// </summary>
        private static uint FireShutter(nint nativeHandle, bool skipAutofocus)
        {
            if (skipAutofocus)
            {
                // The non-AF constant fits in an int, so the cast does not change its value.
                uint err = EDSDK.EdsSendCommand(nativeHandle, EDSDK.CameraCommand_PressShutterButton, (int)EDSDK.ShutterButton_Completely_NonAF);
                Log($"[capture] PressShutterButton(Completely_NonAF) err=0x{err:X8}");
                if (err == EDSDK.EDS_ERR_DEVICE_BUSY)
                {
                    for (int retry = 0; retry < 10; retry++) { PumpWin32Messages(); Thread.Sleep(50); }
                    err = EDSDK.EdsSendCommand(nativeHandle, EDSDK.CameraCommand_PressShutterButton, (int)EDSDK.ShutterButton_Completely_NonAF);
                    Log($"[capture] PressShutterButton(Completely_NonAF) retry err=0x{err:X8}");
                }
                // The release is sent even after a failed press so the button is never left held;
                // its result is only logged.
                var offErr = EDSDK.EdsSendCommand(nativeHandle, EDSDK.CameraCommand_PressShutterButton, (int)EDSDK.ShutterButton_OFF);
                Log($"[capture] PressShutterButton(OFF) err=0x{offErr:X8}");
                // The caller sees the press result, not the release result.
                return err;
            }

            // TakePicture takes no parameter, so 0 is passed.
            var takeErr = EDSDK.EdsSendCommand(nativeHandle, EDSDK.CameraCommand_TakePicture, 0);
            Log($"[capture] TakePicture err=0x{takeErr:X8}");
            if (takeErr == EDSDK.EDS_ERR_DEVICE_BUSY)
            {
                for (int retry = 0; retry < 10; retry++) { PumpWin32Messages(); Thread.Sleep(50); }
                takeErr = EDSDK.EdsSendCommand(nativeHandle, EDSDK.CameraCommand_TakePicture, 0);
                Log($"[capture] TakePicture retry err=0x{takeErr:X8}");
            }
            // After an autofocus failure the button is released and the body gets AfFailSettleMs
            // (700 ms) to recover, so an immediate retry is less likely to be refused.
            if (takeErr == EDSDK.EDS_ERR_TAKE_PICTURE_AF_NG)
            {
                var offErr = EDSDK.EdsSendCommand(nativeHandle, EDSDK.CameraCommand_PressShutterButton, (int)EDSDK.ShutterButton_OFF);
                Log($"[capture] AF failed — PressShutterButton(OFF) err=0x{offErr:X8}, settling {AfFailSettleMs}ms");
                var deadline = DateTime.UtcNow.AddMilliseconds(AfFailSettleMs);
                while (DateTime.UtcNow < deadline)
                {
                    PumpWin32Messages();
                    Thread.Sleep(50);
                }
            }
            return takeErr;
        }

        /// <summary>
        /// Sends captures to the PC. EdsSetCapacity reports free space to the camera, which some
        /// bodies need before they will shoot to host; its values are fixed constants. Returns true
        /// only when both calls succeed.
        /// </summary>
        private static bool ApplySaveToHost(nint nativeHandle)
        {
            uint saveTo = EDSDK.SaveTo_Host;
            // Size 4 matches the uint passed by reference.
            uint saveErr = EDSDK.EdsSetPropertyData(nativeHandle, EDSDK.PropID_SaveTo, 0, 4, ref saveTo);
            Log($"[capture] SaveTo=Host err=0x{saveErr:X8}");
            var cap = new EDSDK.EdsCapacity
            {
                NumberOfFreeClusters = int.MaxValue,
                BytesPerSector = 0x1000,
                Reset = 0x1
            };
            // The struct is passed by value, so its layout has to match the native one field for
            // field.
            uint capErr = EDSDK.EdsSetCapacity(nativeHandle, cap);
            Log($"[capture] EdsSetCapacity err=0x{capErr:X8}");
            return saveErr == EDSDK.EDS_ERR_OK && capErr == EDSDK.EDS_ERR_OK;
        }

        /// <summary>
        /// Pre-arms SaveTo=Host so later fastShutter captures skip the setup. The reply's "enabled"
        /// reports whether it was actually applied, not what was requested.
        /// </summary>
        private static void HandleSetFastShutter(int id, JsonElement args)
        {
            // Only a JSON true enables; a missing field, false, or the string "true" all disable.
            bool enabled = args.TryGetProperty("enabled", out var enabledEl)
                && enabledEl.ValueKind == JsonValueKind.True;
            if (!enabled)
            {
                // Disabling only forgets the handle; the camera stays in SaveTo=Host until a
                // capture on the SD path writes SaveTo=Camera.
                _fastShutterHandle = IntPtr.Zero;
                Log("[fastShutter] off");
                SendResponse(id, true, new { enabled = false });
                return;
            }

            var cam = EnsureCamera();
            nint nativeHandle = cam == null ? IntPtr.Zero : GetCameraNativeHandle(cam);
            // When the handle is zero the || short-circuits, so cam! is only dereferenced for a
            // non-null camera.
            if (nativeHandle == IntPtr.Zero || BodyLacksRemoteEvf(cam!))
            {
                Log($"[fastShutter] on — not applied now (camera={(cam == null ? "none" : "\"" + cam.DeviceName + "\"")}, edsdk={nativeHandle != IntPtr.Zero})");
                SendResponse(id, true, new { enabled = false });
                return;
            }

            bool applied = ApplySaveToHost(nativeHandle);
            // The remembered handle is tied to the camera session. After a reconnect the handle
            // differs, which forces a reapply in HandleCaptureImpl.
            _fastShutterHandle = applied ? nativeHandle : IntPtr.Zero;
            Log($"[fastShutter] on — SaveTo=Host applied={applied}");
            SendResponse(id, true, new { enabled = applied });
        }

        /// <summary>
        /// The in-flight flag and completion time are read on the event path to drop echoes. They
        /// are set in finally so even a failed capture opens the echo window.
        /// </summary>
        private static void HandleCapture(int id, JsonElement args)
        {
            // Set before the capture starts so events that arrive during its message pumping are
            // recognised as its own.
            _handleCaptureInFlight = true;
            try
            {
                HandleCaptureImpl(id, args);
            }
            finally
            {
                _handleCaptureInFlight = false;
                _handleCaptureCompletedAtUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Takes one still and replies with the saved path. Without an EDSDK handle it uses the
        /// wrapper and waits for OnPhotoCaptured. With one, it either sets SaveTo=Host and waits
        /// for the event download, or fires and polls the SD card for a file absent from a pre-shot
        /// snapshot.
        /// </summary>
        private static void HandleCaptureImpl(int id, JsonElement args)
        {
            // outputDir and filename are required; a missing one throws here, before any camera
            // work, and HandleCommand replies with the error.
            var outputDir = args.GetProperty("outputDir").GetString() ?? "";
            var filename = args.GetProperty("filename").GetString() ?? "";
            bool skipSdCard = args.TryGetProperty("skipSdCard", out var skipEl)
                && skipEl.ValueKind == JsonValueKind.True;
            // skipAutofocus, like the other flags, is true only for a JSON true value.
            bool skipAutofocus = args.TryGetProperty("skipAutofocus", out var skipAfEl)
                && skipAfEl.ValueKind == JsonValueKind.True;
            bool fastShutter = args.TryGetProperty("fastShutter", out var fastEl)
                && fastEl.ValueKind == JsonValueKind.True;
            var cam = EnsureCamera();
            if (cam == null) { SendError(id, "No camera connected"); return; }
            // CreateDirectory builds any missing parent folders too.
            if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);

            nint nativeHandle = GetCameraNativeHandle(cam);
            if (nativeHandle == IntPtr.Zero)
            {
                Log($"[capture] no EDSDK handle for body \"{cam.DeviceName ?? "<unknown>"}\" — using wrapper-only path");
                // Decides the Nikon-only options below: longer settles, the no-AF capture call and
                // retries on busy errors.
                bool isNikon = IsNikonBody(cam);
                // Live view is stopped before a wrapper capture. The settle is 1000 ms for Nikon
                // and 300 ms otherwise, with messages pumped while waiting.
                if (_liveviewActive)
                {
                    _liveviewActive = false;
                    try { cam.StopLiveView(); }
                    catch (Exception ex) { Log($"[capture] (wrapper) StopLiveView before capture failed: {ex.Message}"); }
                    _liveviewStoppedAtUtc = DateTime.UtcNow;
                    // Example: live view stopped at time t on a Nikon body means the shot fires no
                    // earlier than t+1000 ms.
                    var settleDeadline = _liveviewStoppedAtUtc.AddMilliseconds(isNikon ? 1000 : 300);
                    while (DateTime.UtcNow < settleDeadline) { PumpWin32Messages(); Thread.Sleep(50); }
                }
                // Cleared before arming so a path left by an earlier capture cannot be mistaken
                // for this one's result.
                _pendingStillCapturedPath = null;
                _pendingStillDestPath = Path.Combine(outputDir, filename);
                // Makes OnPhotoCaptured use the wrapper's TransferFile instead of a direct EDSDK
                // download.
                _pendingStillWrapperOnly = true;
                // Reset before firing because the event can be set during the fire call's own
                // pumping.
                PendingStillEvent.Reset();
                // At most two attempts, and only Nikon busy or not-ready errors are retried, after
                // a 1.5 s settle. Any other exception ends the capture with an error.
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    try
                    {
                        FireWrapperShutter(cam, skipAutofocus, isNikon);
                    }
                    catch (Exception fireEx)
                    {
                        // Example: a Nikon body throwing "Device Busy" on attempt 1 waits 1.5 s
                        // and tries once more; a second busy error, or any non-Nikon error, fails
                        // the capture.
                        bool retry = isNikon && attempt < 2 && IsBusyError(fireEx);
                        Log($"[capture] (wrapper) shot {attempt} threw: {fireEx.Message}{(retry ? " — retrying" : "")}");
                        if (retry) { NikonSettleWait(1500); continue; }
                        // On failure the body's reason for refusing is logged before the pending
                        // state is cleared.
                        if (isNikon) LogNikonProhibition(cam, OperationEnum.Capture);
                        _pendingStillDestPath = null;
                        _pendingStillWrapperOnly = false;
                        SendError(id, $"CapturePhoto failed: {fireEx.Message}");
                        return;
                    }
                    // Reached only when the fire call did not throw.
                    break;
                }
                var wrapDeadline = DateTime.UtcNow.AddSeconds(HostTransferTimeoutSeconds);
                while (DateTime.UtcNow < wrapDeadline)
                {
                    PumpWin32Messages();
                    // The wait is sliced into 150 ms pieces so messages keep being pumped;
                    // OnPhotoCaptured is delivered through that pump and sets the event.
                    if (PendingStillEvent.Wait(150)) break;
                }
                // Read before the fields are cleared; the event is also set after a failed
                // transfer, which leaves this null and yields the timeout error below.
                var savedWrap = _pendingStillCapturedPath;
                // Clearing these makes later events fall through to the echo filter or the shutter
                // queue.
                _pendingStillDestPath = null;
                _pendingStillWrapperOnly = false;
                if (savedWrap == null || !File.Exists(savedWrap))
                {
                    SendError(id, "Capture timed out — camera did not return an image within 30 seconds");
                    return;
                }
                Log($"[capture] wrapper transferred to: {savedWrap}");
                SendResponse(id, true, new { path = savedWrap });
                return;
            }

            // The host-transfer path is used only when it is asked for and the body is not one
            // that ignores SaveTo=Host; such bodies always fall back to SaveTo=Camera plus an SD
            // pull.
            bool useHostPath = skipSdCard && !BodyLacksRemoteEvf(cam);
            if (!useHostPath)
            {
                // Forcing SaveTo=Camera drops any fast-shutter host state, so _fastShutterHandle
                // is cleared to make the next fast capture reapply it.
                uint saveToCamera = EDSDK.SaveTo_Camera;
                EDSDK.EdsSetPropertyData(nativeHandle, EDSDK.PropID_SaveTo, 0, 4, ref saveToCamera);
                _fastShutterHandle = IntPtr.Zero;
            }
            // Used as the target of whichever path runs; the saved file may end up with the camera
            // file's extension instead.
            var destPath = Path.Combine(outputDir, filename);
            Log($"[capture] target path: {destPath}");
            var captureStart = DateTime.UtcNow;

            if (_liveviewActive)
            {
                // Cleared before stopping so the main loop does not fetch a frame while live view
                // is being torn down.
                _liveviewActive = false;
                var stopStart = DateTime.UtcNow;
                try { cam.StopLiveView(); }
                catch (Exception ex) { Log($"[capture] StopLiveView before capture failed: {ex.Message}"); }
                _liveviewStoppedAtUtc = DateTime.UtcNow;
                Log($"[capture][timing] StopLiveView took {(DateTime.UtcNow - stopStart).TotalMilliseconds:F0}ms");
            }
            // Minimum gap between stopping live view and firing the shutter: 800 ms on bodies
            // without remote EVF, 250 ms otherwise. It is measured from the last stop, so a stop
            // made long ago costs no wait.
            int settleMs = BodyLacksRemoteEvf(cam) ? 800 : 250;
            // Example: stopped at t on a standard body gives minTime t+250 ms; if live view was
            // stopped 5 s ago the check below is already past and nothing waits.
            var minTime = _liveviewStoppedAtUtc.AddMilliseconds(settleMs);
            if (DateTime.UtcNow < minTime)
            {
                Log($"[capture] settling after liveview stop ({settleMs}ms target, body={(BodyLacksRemoteEvf(cam) ? "no-remote-EVF" : "standard")})");
                while (DateTime.UtcNow < minTime) { PumpWin32Messages(); Thread.Sleep(50); }
            }
            Log($"[capture][timing] stop+settle done at +{(DateTime.UtcNow - captureStart).TotalMilliseconds:F0}ms");

            // The SD contents are snapshotted before the shot so the new file can be found by
            // exclusion afterwards. Keys hold the folder path, so identical names in different
            // folders stay distinct.
            var existingFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!useHostPath)
            {
                var enumStart = DateTime.UtcNow;
                EnumeratePhotoFiles(nativeHandle, existingFiles);
                Log($"[capture][timing] enumerate SD: {(DateTime.UtcNow - enumStart).TotalMilliseconds:F0}ms ({existingFiles.Count} files)");
                Log($"[capture] pre-capture photo count on SD: {existingFiles.Count}");
            }

            if (useHostPath)
            {
                Log($"[capture] SaveTo=Host path (skipSdCard=true, fastShutter={fastShutter})");
                // Without fastShutter, SaveTo=Host is reapplied on every shot. With it, the
                // setting is applied once and _fastShutterHandle remembers which camera handle
                // already has it.
                if (!fastShutter)
                {
                    // Applied each time because the camera's SaveTo may have been changed since
                    // the last shot.
                    ApplySaveToHost(nativeHandle);
                }
                else if (_fastShutterHandle == nativeHandle)
                {
                    Log("[capture] fast shutter: camera already in SaveTo=Host — firing straight away");
                }
                else
                {
                    Log("[capture] fast shutter: SaveTo=Host not applied to this camera session — applying once");
                    if (ApplySaveToHost(nativeHandle))
                        _fastShutterHandle = nativeHandle;
                }
                // Pending state has to be armed before the shutter fires, because the transfer
                // event can arrive during FireShutter's message pumping.
                _pendingStillCapturedPath = null;
                // Armed with the requested path; OnPhotoCaptured's download may change the
                // extension to the camera file's.
                _pendingStillDestPath = destPath;
                PendingStillEvent.Reset();
                // Any non-zero EDSDK result counts as a failure, which includes a second
                // DEVICE_BUSY after the retry.
                uint shutterErr = FireShutter(nativeHandle, skipAutofocus);
                if (shutterErr != EDSDK.EDS_ERR_OK)
                {
                    // Cleared so a late event after the failure is not downloaded as part of this
                    // capture.
                    _pendingStillDestPath = null;
                    SendError(id, $"Capture failed: {DescribeEdsdkError(shutterErr)}");
                    return;
                }
                var hostDeadline = DateTime.UtcNow.AddSeconds(HostTransferTimeoutSeconds);
                while (DateTime.UtcNow < hostDeadline)
                {
                    PumpWin32Messages();
                    if (PendingStillEvent.Wait(150)) break;
                }
                // Read before clearing the destination, so an event after this point cannot change
                // the result.
                var saved = _pendingStillCapturedPath;
                _pendingStillDestPath = null;
                if (saved == null || !File.Exists(saved))
                {
                    // After a host-transfer timeout the camera's SaveTo state is uncertain, so the
                    // next fast shot is made to reapply it.
                    _fastShutterHandle = IntPtr.Zero;
                    SendError(id, $"Host transfer timed out — camera did not deliver the image within {HostTransferTimeoutSeconds} seconds");
                    return;
                }
                Log($"[capture] downloaded to: {saved}");
                SendResponse(id, true, new { path = saved });
                return;
            }

            // Three ways to fire on the SD path: bodies without remote EVF use FireShutter
            // honouring skipAutofocus, others with skipAutofocus use a non-AF press, and the rest
            // use the wrapper's CapturePhoto.
            if (BodyLacksRemoteEvf(cam))
            {
                if (skipSdCard)
                    Log($"[capture] skipSdCard=true ignored on \"{cam.DeviceName ?? "<unknown>"}\" — this Rebel-class body's firmware does not honor SaveTo=Host; falling back to SaveTo=Camera + SD pull");
                Log($"[capture] no-remote-EVF path: direct EdsSendCommand + SD pull (skipAutofocus={skipAutofocus})");
                uint directErr = FireShutter(nativeHandle, skipAutofocus);
                if (directErr != EDSDK.EDS_ERR_OK)
                {
                    SendError(id, $"Capture failed: {DescribeEdsdkError(directErr)}");
                    return;
                }
            }
            else if (skipAutofocus && nativeHandle != IntPtr.Zero)
            {
                Log("[capture] skipAutofocus=true: bypassing wrapper CapturePhoto for direct EDSDK + SD pull");
                uint noAfErr = FireShutter(nativeHandle, true);
                if (noAfErr != EDSDK.EDS_ERR_OK)
                {
                    SendError(id, $"Capture failed: {DescribeEdsdkError(noAfErr)}");
                    return;
                }
            }
            else
            {
                if (skipAutofocus)
                    Log($"[capture] skipAutofocus=true ignored on \"{cam.DeviceName ?? "<unknown>"}\" — flag is Canon-EDSDK-only");
                // Wrapper errors stop the capture here; its result is still found by the SD poll
                // below, not by the event.
                try { cam.CapturePhoto(); }
                catch (Exception ex) { SendError(id, $"CapturePhoto failed: {ex.Message}"); return; }
            }

            // The SD pull loop polls every 150 ms until a file not in the snapshot appears, for up
            // to HostTransferTimeoutSeconds (30 s).
            nint newFileHandle = IntPtr.Zero;
            EDSDK.EdsDirectoryItemInfo newFileInfo = default;
            var deadline = DateTime.UtcNow.AddSeconds(HostTransferTimeoutSeconds);
            Console.SetOut(TextWriter.Null);
            Console.SetError(TextWriter.Null);
            while (DateTime.UtcNow < deadline)
            {
                PumpWin32Messages();
                Thread.Sleep(150);
                // Each poll walks the whole card again and returns an owned handle only when a
                // file outside the snapshot exists; handles of items that lose are released inside
                // the walk.
                newFileHandle = FindNewestPhotoFile(nativeHandle, existingFiles, out newFileInfo);
                if (newFileHandle != IntPtr.Zero) break;
            }
            Console.SetOut(_realStdout);
            Console.SetError(_realStderr);
            if (newFileHandle == IntPtr.Zero)
            {
                SendError(id, "Capture timed out — no new photo file appeared on the SD card within 30 seconds");
                return;
            }

            try
            {
                // SzFileName is the camera-side name, not the destination name.
                Log($"[capture] new file on SD: {newFileInfo.SzFileName} (size={newFileInfo.Size})");
                // DownloadDirectoryItem replaces the requested extension with the camera file's
                // extension, so the returned path can differ from destPath.
                string? saved = DownloadDirectoryItem(newFileHandle, newFileInfo, destPath);
                // A missing file after a reported success is treated the same as a download
                // failure.
                if (string.IsNullOrEmpty(saved) || !File.Exists(saved))
                {
                    SendError(id, "Failed to download photo from SD card");
                    return;
                }
                Log($"[capture] downloaded to: {saved}");
                SendResponse(id, true, new { path = saved });
            }
            finally
            {
                // The handle from FindNewestPhotoFile is owned here and released whether or not
                // the download worked.
                EDSDK.EdsRelease(newFileHandle);
            }
        }

        /// <summary>
        /// Idempotent setup for movie recording. The order matters: SaveTo=Camera, then a snapshot
        /// of existing movies, then movie mode, then live view to the PC, then about 1.5 s of frame
        /// warmup, and only then a read of the idle Record state. Later state checks compare
        /// against that idle value.
        /// </summary>
        private static bool PrepareRecordingInternal(ICameraDevice cam, nint nativeHandle)
        {
            // A second call returns at once, so prepareRecording followed by startRecording
            // performs the setup only once.
            if (_recordingPrepared)
            {
                Log("[record] already prepared — skipping setup");
                return true;
            }

            uint saveToCamera = EDSDK.SaveTo_Camera;
            // Movies are recorded to the card because they are pulled from the card after stop.
            uint saveErr = EDSDK.EdsSetPropertyData(nativeHandle, EDSDK.PropID_SaveTo, 0, 4, ref saveToCamera);
            // SaveTo just changed, so a later fast-shutter capture must reapply SaveTo=Host.
            _fastShutterHandle = IntPtr.Zero;
            Log($"[record] SaveTo=Camera err=0x{saveErr:X8}");

            // Cleared and refilled so the snapshot reflects the card at this moment.
            _moviePreRecordFiles.Clear();
            EnumerateMovieFiles(nativeHandle, _moviePreRecordFiles);
            Log($"[record] pre-record movie file count on camera: {_moviePreRecordFiles.Count}");

            TryEnterMovieMode(nativeHandle);

            // A wrapper failure here is only logged; the EDSDK output switch below is still
            // attempted.
            try { cam.StartLiveView(); }
            catch (Exception ex) { Log($"[record] cam.StartLiveView threw: {ex.Message}"); }

            uint evfToPc = EDSDK.EvfOutputDevice_PC;
            uint evfErr = EDSDK.EdsSetPropertyData(nativeHandle, EDSDK.PropID_EvfOutputDevice, 0, 4, ref evfToPc);
            Log($"[record] EdsSetPropertyData(EvfOutputDevice=PC) err=0x{evfErr:X8}");

            // Frame counter baseline, so the log can report how many frames the warmup pulled.
            int framesBefore = _liveviewFrameCount;
            var warmupDeadline = DateTime.UtcNow.AddMilliseconds(1500);
            while (DateTime.UtcNow < warmupDeadline)
            {
                PumpWin32Messages();
                // Frames are drained into Stream.Null so the camera's EVF pipeline runs without
                // sending frames to the host.
                FetchLiveviewFrame(Stream.Null);
                Thread.Sleep(40);
            }
            Log($"[record] warmup done: pulled {_liveviewFrameCount - framesBefore} liveview frames");
            // From here the main loop keeps pulling frames and sending them to the host.
            _liveviewActive = true;

            // Whatever Record reads now becomes the baseline. A read error leaves 0, and
            // engagement is then judged as a change from 0.
            EDSDK.EdsGetPropertyData(nativeHandle, EDSDK.PropID_Record, 0, 4, out uint idleState);
            _movieIdleState = idleState;
            Log($"[record] idle state (before engage): {_movieIdleState}");
            _recordingPrepared = true;
            return true;
        }

        /// <summary>
        /// Lets the host pay the setup cost ahead of startRecording, which then skips it; an
        /// unavailable EDSDK handle is an error because every step uses EDSDK calls.
        /// </summary>
        private static void HandlePrepareRecording(int id)
        {
            var cam = EnsureCamera();
            if (cam == null) { SendError(id, "No camera connected"); return; }
            nint nativeHandle = GetCameraNativeHandle(cam);
            if (nativeHandle == IntPtr.Zero)
            {
                SendError(id, "Could not obtain EDSDK camera handle — direct movie recording requires native EDSDK access");
                return;
            }
            PrepareRecordingInternal(cam, nativeHandle);
            SendResponse(id, true, new { status = _recordingPrepared ? "prepared" : "failed" });
        }

        /// <summary>
        /// Starts movie recording on an EDSDK body: sets the destination, prepares if needed, then
        /// writes Record=4 and, if nothing changes, Record=3, judging success by any change from
        /// the idle value.
        /// </summary>
        private static void HandleStartRecording(int id, JsonElement args)
        {
            var outputDir = args.GetProperty("outputDir").GetString() ?? "";
            var filename = args.GetProperty("filename").GetString() ?? "";
            var cam = EnsureCamera();
            if (cam == null) { SendError(id, "No camera connected"); return; }
            if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);

            // The destination is set before the handle check, so a failure leaves it set; the next
            // start overwrites it.
            _movieDestPath = Path.Combine(outputDir, filename);
            _movieCapturedPath = null;
            // Reset so the set done by a movie event belongs to this recording.
            MovieTransferEvent.Reset();

            nint nativeHandle = GetCameraNativeHandle(cam);
            if (nativeHandle == IntPtr.Zero)
            {
                SendError(id, "Could not obtain EDSDK camera handle — direct movie recording requires native EDSDK access");
                return;
            }

            // Sets _movieIdleState, which both engage attempts below compare against.
            PrepareRecordingInternal(cam, nativeHandle);

            // Record=4 is tried first and Record=3 second. Engagement means any change away from
            // the idle value within 1.5 s, not one particular state.
            uint state = TryEngageRecord(nativeHandle, 4, _movieIdleState);
            // Example: idle 0, Record=4 written, state reads 4 within 1.5 s, so recording counts
            // as engaged with _movieRecordState 4.
            if (state == _movieIdleState)
            {
                Log($"[record] Record=4 didn't transition (state still {_movieIdleState}); retrying with Record=3");
                state = TryEngageRecord(nativeHandle, 3, _movieIdleState);
            }
            if (state == _movieIdleState)
            {
                // On failure the prepared state is reset so the next attempt runs the full setup
                // again, and a software movie switch is undone.
                _liveviewActive = false;
                _recordingPrepared = false;
                var hint = _movieModeSwitched
                    ? "software movie switch engaged, but PropID_Record still refused — try power-cycling the camera"
                    : "verify the mode dial is on Movie";
                TryExitMovieMode(nativeHandle);
                SendError(id, $"Recording failed to engage: PropID_Record stayed at {_movieIdleState} after both Record=4 and Record=3. {hint}.");
                return;
            }

            // Stored so HandleStopRecording can detect the change away from this value.
            _movieRecordState = state;
            // From now on OnPhotoCaptured treats every event as a movie event.
            _isRecordingMovie = true;
            Log($"[record] recording engaged: {_movieIdleState} → {state} → will save to {_movieDestPath}");
            SendResponse(id, true, new { status = "started" });
        }

        /// <summary>
        /// Writes the requested Record value, logs the write result without acting on it, and
        /// returns what WaitForStateChange saw within 1.5 s.
        /// </summary>
        private static uint TryEngageRecord(nint handle, uint value, uint baseline)
        {
            uint err = EDSDK.EdsSetPropertyData(handle, EDSDK.PropID_Record, 0, 4, ref value);
            Log($"[record] EdsSetPropertyData(Record={value}) err=0x{err:X8}");
            return WaitForStateChange(handle, baseline, 1500);
        }

        /// <summary>
        /// Uses the software movie switch only when the body exposes the property.
        /// _movieModeSwitched is set only when the switch is confirmed within 2.5 s, so
        /// TryExitMovieMode reverses only a switch made here.
        /// </summary>
        private static void TryEnterMovieMode(nint handle)
        {
            uint current = 0;
            // A read error is taken to mean the body has no software movie switch.
            uint getErr = EDSDK.EdsGetPropertyData(handle, EDSDK.PropID_FixedMovie, 0, 4, out current);
            if (getErr != EDSDK.EDS_ERR_OK)
            {
                Log($"[record] PropID_FixedMovie read err=0x{getErr:X8} — body doesn't expose software movie switch; continuing");
                return;
            }
            if (current == 1)
            {
                Log("[record] PropID_FixedMovie already 1 — body is already in movie mode");
                return;
            }

            uint switchErr = EDSDK.EdsSendCommand(handle, EDSDK.CameraCommand_MovieSelectSwON, 0);
            Log($"[record] EdsSendCommand(MovieSelectSwON) err=0x{switchErr:X8}");
            // A refused switch command leaves _movieModeSwitched false.
            if (switchErr != EDSDK.EDS_ERR_OK) return;

            var deadline = DateTime.UtcNow.AddMilliseconds(2500);
            while (DateTime.UtcNow < deadline)
            {
                PumpWin32Messages();
                Thread.Sleep(50);
                // Read errors during polling are ignored; only a reading of 1 ends the wait early.
                EDSDK.EdsGetPropertyData(handle, EDSDK.PropID_FixedMovie, 0, 4, out current);
                if (current == 1)
                {
                    _movieModeSwitched = true;
                    Log("[record] movie mode engaged (PropID_FixedMovie=1)");
                    return;
                }
            }
            Log("[record] PropID_FixedMovie never reached 1 after SwON — continuing anyway");
        }

        /// <summary>
        /// Sends the switch-off only when TryEnterMovieMode set the flag, and clears the flag
        /// whatever the send returns.
        /// </summary>
        private static void TryExitMovieMode(nint handle)
        {
            if (!_movieModeSwitched) return;
            uint err = EDSDK.EdsSendCommand(handle, EDSDK.CameraCommand_MovieSelectSwOFF, 0);
            Log($"[record] EdsSendCommand(MovieSelectSwOFF) err=0x{err:X8}");
            _movieModeSwitched = false;
        }

        /// <summary>
        /// Stops recording through EDSDK with retries, returns live view output to the camera
        /// screen, waits for the file to be written and pulls the newest movie not in the
        /// pre-record snapshot to the start destination.
        /// </summary>
        private static void HandleStopRecording(int id)
        {
            var cam = EnsureCamera();
            if (cam == null) { SendError(id, "No camera connected"); return; }
            nint nativeHandle = GetCameraNativeHandle(cam);
            if (nativeHandle == IntPtr.Zero)
            {
                // Without a native handle the recording cannot be stopped from here, so the flag
                // is cleared to stop later events being taken as movie events.
                _isRecordingMovie = false;
                SendError(id, "Could not obtain EDSDK camera handle for stop");
                return;
            }

            // 0 is the value written to end recording.
            uint stopValue = 0;
            uint writeErr = 0;
            bool stopped = false;
            // Stop retries for up to 30 attempts of about 0.6 s each (write, a 500 ms settle, then
            // a read), roughly 18 s, which is the figure in the error text. Only OK and BUSY keep
            // the loop going; any other error ends it at once.
            for (int attempt = 1; attempt <= 30; attempt++)
            {
                writeErr = EDSDK.EdsSetPropertyData(nativeHandle, EDSDK.PropID_Record, 0, 4, ref stopValue);
                if (writeErr != EDSDK.EDS_ERR_OK && writeErr != EDSDK.EDS_ERR_DEVICE_BUSY)
                {
                    Log($"[record] stop attempt {attempt}: non-busy error 0x{writeErr:X8} — giving up");
                    break;
                }

                var settleDeadline = DateTime.UtcNow.AddMilliseconds(500);
                while (DateTime.UtcNow < settleDeadline)
                {
                    PumpWin32Messages();
                    // Frames are drained to Stream.Null during the settle so the camera's live
                    // view pipeline keeps moving while nothing reaches the host.
                    FetchLiveviewFrame(Stream.Null);
                    Thread.Sleep(50);
                }

                uint state = 0;
                // A read error here leaves state at whatever the call wrote, and the comparison
                // below uses that value.
                EDSDK.EdsGetPropertyData(nativeHandle, EDSDK.PropID_Record, 0, 4, out state);
                Log($"[record] stop attempt {attempt}: write err=0x{writeErr:X8}, state={state} (recording state was {_movieRecordState})");
                // Stop is judged by leaving the recorded "recording" value, not by returning to
                // idle.
                if (state == _movieRecordState) continue;

                stopped = true;
                Log($"[record] state changed from {_movieRecordState} to {state} — recording stopped (attempt {attempt})");
                break;
            }

            // Live view output goes back to the camera screen and movie mode is exited even when
            // stop failed, so the body is not left in PC EVF.
            _liveviewActive = false;
            uint evfToTft = EDSDK.EvfOutputDevice_TFT;
            // The result of this write is not checked.
            EDSDK.EdsSetPropertyData(nativeHandle, EDSDK.PropID_EvfOutputDevice, 0, 4, ref evfToTft);
            TryExitMovieMode(nativeHandle);

            if (!stopped)
            {
                _isRecordingMovie = false;
                // The setup was just undone, so the next start must prepare again.
                _recordingPrepared = false;
                SendError(id, $"StopRecording failed after ~18s: {DescribeEdsdkError(writeErr)}");
                return;
            }

            // Two seconds of pumping lets the camera finish writing the file before the SD card is
            // walked.
            var writeDeadline = DateTime.UtcNow.AddMilliseconds(2000);
            // During this wait messages keep being pumped, so camera events that arrive are
            // handled.
            while (DateTime.UtcNow < writeDeadline) { PumpWin32Messages(); Thread.Sleep(50); }

            // The newest movie not in the pre-record snapshot is pulled; the snapshot is cleared
            // only after the pull.
            var pulled = PullNewestMovieFromSdCard(nativeHandle, _movieDestPath!, _moviePreRecordFiles);
            _isRecordingMovie = false;
            _recordingPrepared = false;
            _moviePreRecordFiles.Clear();
            if (string.IsNullOrEmpty(pulled) || !File.Exists(pulled))
            {
                SendError(id, "Could not retrieve movie file from camera SD card after stop");
                return;
            }
            Log($"[record] file pulled from SD: {pulled}");
            SendResponse(id, true, new { path = pulled });
        }

        /// <summary>
        /// Invokes the first public, parameterless instance method found among the candidate names,
        /// in order. A failure inside it is rethrown with the method name and inner message, and
        /// none found throws with the candidate list.
        /// </summary>
        private static void InvokeCameraMethod(ICameraDevice cam, string[] candidates)
        {
            var t = cam.GetType();
            foreach (var name in candidates)
            {
                var m = t.GetMethod(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                if (m != null && m.GetParameters().Length == 0)
                {
                    try { m.Invoke(cam, null); }
                    catch (System.Reflection.TargetInvocationException tie) when (tie.InnerException != null)
                    {
                        throw new InvalidOperationException(name + "() threw " + tie.InnerException.GetType().Name + ": " + tie.InnerException.Message, tie.InnerException);
                    }
                    return;
                }
            }
            throw new InvalidOperationException("None of [" + string.Join(", ", candidates) + "] exist on " + t.FullName + " — this camera may not support movie recording via CameraControl.Devices.");
        }

        /// <summary>
        /// Starts wrapper live view; Nikon bodies also get the library flag forced and a priming
        /// step. On success the counters reset and frames flow from the main loop.
        /// </summary>
        private static void HandleStartLiveview(int id)
        {
            // Returns before any camera check, so a repeated start is answered even if the camera
            // has since gone.
            if (_liveviewActive)
            {
                Log("startLiveview: already running");
                SendResponse(id, true, new { status = "already_running" });
                return;
            }
            var cam = EnsureCamera();
            if (cam == null) { SendError(id, "No camera connected"); return; }

            var wrapperType = cam.GetType().FullName ?? "<unknown>";
            var deviceName = cam.DeviceName ?? "<null>";
            bool isNikon = IsNikonBody(cam);
            Log($"[liveview] start: device=\"{deviceName}\" wrapperType={wrapperType} isNikon={isNikon}");

            // Non-Nikon bodies get up to 4 start attempts, 400 ms apart, but only on a "Device
            // Busy" message. Nikon gets a single try followed by the flag override and priming
            // below.
            int attempts = isNikon ? 1 : 4;
            // Set only when a Nikon start threw, which blocks the restart cycle below.
            bool vendorCallIssued = false;
            string? startError = null;
            for (int attempt = 1; attempt <= attempts; attempt++)
            {
                try
                {
                    cam.StartLiveView();
                    // Cleared on success so an earlier busy error is not reported.
                    startError = null;
                    if (attempt > 1) Log($"[liveview] StartLiveView succeeded on attempt {attempt}");
                }
                catch (Exception ex)
                {
                    string message = ex.Message ?? string.Empty;
                    startError = message;
                    bool busy = message.IndexOf("Device Busy", StringComparison.OrdinalIgnoreCase) >= 0;
                    Log($"[liveview] StartLiveView attempt {attempt} threw: {message}");
                    if (isNikon)
                    {
                        vendorCallIssued = true;
                        LogNikonProhibition(cam, OperationEnum.LiveView);
                    }
                    // Example: a non-Nikon "Device Busy" on attempts 1 to 3 waits 400 ms each; a
                    // busy error on attempt 4, or any other message, stops trying.
                    if (busy && attempt < attempts)
                    {
                        Thread.Sleep(400);
                        continue;
                    }
                    break;
                }
                // Reached after a successful start and ends the retry loop.
                break;
            }

            // A refused non-Nikon start is reported to the host; liveview stays off.
            if (startError != null && !isNikon)
            {
                SendError(id, $"StartLiveView failed: {startError}");
                return;
            }

            if (isNikon)
            {
                // The wrapper's private live view flag is forced to true through reflection, under
                // either field name, so GetLiveViewImage does not bail out early on bodies it does
                // not recognise.
                bool setFlag = TryForceLibraryFlagTrue(cam, "_haveLiveView") || TryForceLibraryFlagTrue(cam, "HaveLiveView");
                Log($"[liveview] Nikon flag override: forced={setFlag}");
                // The restart cycle runs only when priming produced no frame and the first start
                // did not throw, to avoid a second vendor call after a refusal the prohibition log
                // already reported.
                if (!PrimeNikonLiveview(cam) && !vendorCallIssued)
                {
                    Log("[liveview] Nikon prime cycle produced no frames — restarting PTP live view");
                    try { cam.StopLiveView(); }
                    catch (Exception ex) { Log($"[liveview] Nikon StopLiveView on retry threw: {ex.Message}"); }
                    NikonSettleWait(400);
                    try { cam.StartLiveView(); }
                    catch (Exception ex) { Log($"[liveview] Nikon StartLiveView retry threw: {ex.Message}"); }
                    TryForceLibraryFlagTrue(cam, "_haveLiveView");
                    PrimeNikonLiveview(cam);
                }
            }

            // Set even for a Nikon body whose start threw, so the main loop keeps trying to read
            // frames.
            _liveviewActive = true;
            // Counters restart so liveViewFrameCount in getCapabilities counts frames since this
            // start.
            _liveviewNullCount = 0;
            _liveviewFrameCount = 0;
            _liveviewErrorCount = 0;
            Log($"Liveview started — frames will be fetched on STA main thread");
            SendResponse(id, true, new { status = "started" });
        }

        /// <summary>
        /// True when either the wrapper's type name or the device name contains "Nikon",
        /// case-insensitively; a null camera is false.
        /// </summary>
        private static bool IsNikonBody(ICameraDevice cam)
        {
            if (cam == null) return false;
            string typeName = cam.GetType().FullName ?? string.Empty;
            if (typeName.IndexOf("Nikon", StringComparison.OrdinalIgnoreCase) >= 0) return true;
            string device = cam.DeviceName ?? string.Empty;
            return device.IndexOf("Nikon", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Up to 4 frame reads 200 ms apart, about 800 ms in total. Returns true on the first
        /// non-empty frame.
        /// </summary>
        private static bool PrimeNikonLiveview(ICameraDevice cam)
        {
            for (int i = 1; i <= 4; i++)
            {
                // The wait comes before each read, so the first frame is read about 200 ms after
                // the call.
                NikonSettleWait(200);
                try
                {
                    int bytes;
                    var reply = cam.GetLiveViewImage();
                    bytes = reply?.ImageData?.Length ?? 0;
                    Log($"[liveview] Nikon prime {i}: bytes={bytes}");
                    if (bytes > 0)
                        return true;
                }
                catch (Exception ex)
                {
                    Log($"[liveview] Nikon prime {i} threw: {ex.Message}");
                }
            }
            return false;
        }

        /// <summary>
        /// Uses the no-AF capture only for Nikon bodies that ask for it, and falls back to a normal
        /// capture when the wrapper does not implement it; any other exception reaches the caller.
        /// </summary>
        private static void FireWrapperShutter(ICameraDevice cam, bool skipAutofocus, bool isNikon)
        {
            if (skipAutofocus && isNikon)
            {
                try
                {
                    cam.CapturePhotoNoAf();
                    return;
                }
                catch (NotImplementedException)
                {
                    Log($"[capture] no-AF capture not available on {cam.GetType().Name} — using normal capture");
                }
            }
            cam.CapturePhoto();
        }

        /// <summary>
        /// Case-insensitive match on "busy" or "not ready" anywhere in the message; for example
        /// "Device Busy" and "Camera not ready" both count.
        /// </summary>
        private static bool IsBusyError(Exception ex)
        {
            string m = ex.Message ?? string.Empty;
            return m.IndexOf("busy", StringComparison.OrdinalIgnoreCase) >= 0
                || m.IndexOf("not ready", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static void LogNikonProhibition(ICameraDevice cam, OperationEnum operation)
        {
            try
            {
                string condition = cam.GetProhibitionCondition(operation);
                Log($"[nikon] {operation} prohibited by camera: {(string.IsNullOrEmpty(condition) ? "<none reported>" : condition)}");
            }
            catch (Exception ex)
            {
                Log($"[nikon] could not read {operation} prohibition condition: {ex.Message}");
            }
        }

        /// <summary>
        /// Waits the given time while pumping messages every 15 ms, so a 200 ms wait gives roughly
        /// 13 pump passes.
        /// </summary>
        private static void NikonSettleWait(int ms)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(ms);
            while (DateTime.UtcNow < deadline) { PumpWin32Messages(); Thread.Sleep(15); }
        }

        /// <summary>
        /// Stops without EnsureCamera and always replies "stopped", even without a camera or when
        /// StopLiveView throws. The stop time is recorded so the next capture's settle is measured
        /// from it.
        /// </summary>
        private static void HandleStopLiveview(int id)
        {
            _liveviewActive = false;
            _liveviewStoppedAtUtc = DateTime.UtcNow;
            try { _manager?.SelectedCameraDevice?.StopLiveView(); }
            catch { }
            Log($"Liveview stopped (frames sent: {_liveviewFrameCount}, null reads: {_liveviewNullCount}, errors: {_liveviewErrorCount})");
            SendResponse(id, true, new { status = "stopped" });
        }

        /// <summary>
        /// Reads one live view frame from the selected camera, trims it to the JPEG start and
        /// writes it to the given stream; Stream.Null drains frames without sending them. Every
        /// failure is counted and logged at a throttled rate.
        /// </summary>
        private static void FetchLiveviewFrame(Stream stdout)
        {
            try
            {
                // Uses the selected device directly with no reconnect, so a lost camera just
                // yields no frames.
                var cam = _manager?.SelectedCameraDevice;
                if (cam == null || !cam.IsConnected) return;

                var data = cam.GetLiveViewImage();
                if (data == null || data.ImageData == null || data.ImageData.Length == 0)
                {
                    _liveviewNullCount++;
                    // Log throttle for empty reads: the 1st, 10th, 100th, then every 500th. A good
                    // frame resets the count.
                    if (_liveviewNullCount == 1 || _liveviewNullCount == 10 ||
                        _liveviewNullCount == 100 || _liveviewNullCount % 500 == 0)
                        Log($"GetLiveViewImage returned null/empty (count: {_liveviewNullCount})");
                    return;
                }

                _liveviewNullCount = 0;
                // Counted before extraction, so frames drained to Stream.Null also raise the
                // count.
                _liveviewFrameCount++;

                // Often returns the same array without copying, and only copies when the JPEG
                // starts past offset 0.
                var jpegBytes = ExtractLiveviewJpeg(data);
                if (_liveviewFrameCount <= 3 || _liveviewFrameCount % 100 == 0)
                    Log($"Liveview frame #{_liveviewFrameCount}, size={jpegBytes.Length}");

                // Live view framing: one JSON header line giving the byte length, followed
                // immediately by that many raw JPEG bytes. The host must read exactly "length"
                // bytes after the newline before parsing the next line, so nothing may be written
                // between the two Write calls.
                var header = $"{{\"id\":0,\"event\":\"liveviewFrame\",\"data\":{{\"length\":{jpegBytes.Length}}}}}\n";
                // Example header for a 12345-byte frame:
                // {"id":0,"event":"liveviewFrame","data":{"length":12345}} followed by a newline.
                var headerBytes = Encoding.UTF8.GetBytes(header);

                // Header and payload are written under StdoutLock so a JSON line from
                // WriteJsonLine cannot land inside a frame's binary body.
                lock (StdoutLock)
                {
                    stdout.Write(headerBytes, 0, headerBytes.Length);
                    stdout.Write(jpegBytes, 0, jpegBytes.Length);
                    stdout.Flush();
                }
            }
            catch (Exception ex)
            {
                _liveviewErrorCount++;
                if (_liveviewErrorCount <= 3 || _liveviewErrorCount % 100 == 0)
                    Log($"FetchLiveviewFrame error #{_liveviewErrorCount}: {ex.Message}");
            }
        }

        /// <summary>
        /// Returns the JPEG starting at its SOI marker (FF D8). It checks offset 0, then the
        /// position the library reports, then scans the whole buffer. When no marker is found, or
        /// the data already starts at 0, the buffer is returned unchanged without a copy.
        /// </summary>
        private static byte[] ExtractLiveviewJpeg(LiveViewData data)
        {
            var bytes = data.ImageData;
            // Bounds-checked, so an out-of-range position such as a negative ImageDataPosition
            // returns -1 instead of throwing.
            int StartsJpegAt(int i) =>
                (i >= 0 && i + 1 < bytes.Length && bytes[i] == 0xFF && bytes[i + 1] == 0xD8) ? i : -1;

            int offset = StartsJpegAt(0);
            if (offset < 0) offset = StartsJpegAt(data.ImageDataPosition);
            // The scan runs only while nothing has been found, so it is skipped when either
            // earlier check hit.
            for (int i = 0; offset < 0 && i + 1 < bytes.Length; i++)
                offset = StartsJpegAt(i);

            // Example: bytes 00 00 FF D8 ... give offset 2 and a copy two bytes shorter; offset 0
            // or no marker returns the input array.
            if (offset <= 0) return bytes;
            var result = new byte[bytes.Length - offset];
            Array.Copy(bytes, offset, result, 0, result.Length);
            return result;
        }

        /// <summary>
        /// Routes each capture event, first match wins: movie events, then a pending wrapper-only
        /// still, then a pending EDSDK host-transfer still, then echoes of in-app shots, which are
        /// dropped. Anything left is a physical shutter press and goes to the shutter queue.
        /// </summary>
        private static void OnPhotoCaptured(object? sender, PhotoCapturedEventArgs e)
        {
            // During movie recording every event is routed to the movie path, even a still-looking
            // name; the file itself is pulled from the SD card after stop.
            if (_isRecordingMovie || IsVideoFile(e.FileName))
            {
                Log("[OnPhotoCaptured] movie event (using SD-card pull instead)");
                MovieTransferEvent.Set();
                return;
            }

            // Read once into a local so the checks and the download use the same value even if a
            // capture clears the field meanwhile.
            var pendingDest = _pendingStillDestPath;
            // Wrapper-only capture (no EDSDK handle): the wrapper's own
            // TransferFile(object,string), found by reflection, writes the file. PendingStillEvent
            // is set in finally so the waiting capture loop wakes even on failure.
            if (pendingDest != null && _pendingStillWrapperOnly)
            {
                try
                {
                    var cam = sender as ICameraDevice;
                    if (cam != null)
                    {
                        // Looks for a public TransferFile taking (object, string) on the runtime
                        // type.
                        var tf = cam.GetType().GetMethod("TransferFile", new[] { typeof(object), typeof(string) });
                        if (tf != null)
                        {
                            // The event's raw handle is passed on unchanged; the wrapper decides
                            // how to use it.
                            tf.Invoke(cam, new object?[] { e.Handle, pendingDest });
                            if (File.Exists(pendingDest))
                            {
                                _pendingStillCapturedPath = pendingDest;
                                Log($"[OnPhotoCaptured] wrapper transfer succeeded → {pendingDest}");
                            }
                            else
                            {
                                Log($"[OnPhotoCaptured] wrapper TransferFile returned but {pendingDest} not on disk");
                            }
                        }
                        else
                        {
                            Log($"[OnPhotoCaptured] wrapper has no TransferFile(object,string) — type={cam.GetType().FullName}");
                        }
                    }
                    else
                    {
                        Log("[OnPhotoCaptured] wrapper-only path: sender is not ICameraDevice");
                    }
                }
                catch (Exception ex)
                {
                    Log($"[OnPhotoCaptured] wrapper transfer failed: {ex.Message}");
                }
                finally
                {
                    PendingStillEvent.Set();
                }
                return;
            }

            // EDSDK host-transfer capture: the event handle is downloaded straight to the pending
            // path. The handle is released exactly once in finally.
            if (pendingDest != null)
            {
                // A handle that cannot be converted gives zero and takes the log-only branch
                // below.
                var eventHandle = ExtractEdsHandle(e.Handle);
                bool skipped = false;
                try
                {
                    if (eventHandle != IntPtr.Zero)
                    {
                        // Reads size and name, which the skip check and the download both need.
                        uint infoErr = EDSDK.EdsGetDirectoryItemInfo(eventHandle, out var info);
                        if (infoErr != EDSDK.EDS_ERR_OK)
                        {
                            Log($"[OnPhotoCaptured] EdsGetDirectoryItemInfo err=0x{infoErr:X8}");
                        }
                        else if (SkipNonPhotoItem(eventHandle, info, "OnPhotoCaptured"))
                        {
                            skipped = true;
                        }
                        else
                        {
                            // The saved path can differ from pendingDest in extension.
                            string? saved = DownloadDirectoryItem(eventHandle, info, pendingDest);
                            if (!string.IsNullOrEmpty(saved) && File.Exists(saved))
                            {
                                _pendingStillCapturedPath = saved;
                                Log($"[OnPhotoCaptured] downloaded to {saved} ({info.Size} bytes)");
                            }
                            else
                            {
                                Log($"[OnPhotoCaptured] DownloadDirectoryItem returned no file");
                            }
                        }
                    }
                    else
                    {
                        Log($"[OnPhotoCaptured] could not extract EDSDK handle from {e.Handle?.GetType().FullName ?? "<null>"}");
                    }
                }
                catch (Exception ex)
                {
                    Log($"[OnPhotoCaptured] transfer failed: {ex.Message}");
                }
                finally
                {
                    if (eventHandle != IntPtr.Zero)
                    {
                        try { EDSDK.EdsRelease(eventHandle); } catch { }
                    }
                    // When a non-JPEG item such as a RAW half of RAW+JPEG is skipped, the event is
                    // left unset so the waiter keeps waiting for the JPEG event that follows.
                    if (!skipped)
                        PendingStillEvent.Set();
                }
                return;
            }

            // A shutter-button event arriving while HandleCapture runs, or within
            // HandleCaptureEchoWindow (15 s) after it ends, is treated as the echo of the app's
            // own shot and dropped. Example: a capture that finishes at t=0 suppresses any
            // physical press until t=15 s.
            if (_handleCaptureInFlight
                || DateTime.UtcNow - _handleCaptureCompletedAtUtc < HandleCaptureEchoWindow)
            {
                Log($"[OnPhotoCaptured] dropping echo of in-app capture (inFlight={_handleCaptureInFlight}, sinceComplete={(DateTime.UtcNow - _handleCaptureCompletedAtUtc).TotalMilliseconds:F0}ms, file={e.FileName})");
                return;
            }

            // Reached only with no pending still and outside the echo window.
            EnqueueShutterCapture(sender, e);
        }

        /// <summary>
        /// Returns false for an empty name or a photo extension; otherwise cancels the download and
        /// returns true. Example: "IMG_0001.TIF" is skipped, "IMG_0001.JPG" is not.
        /// </summary>
        private static bool SkipNonPhotoItem(nint fileHandle, EDSDK.EdsDirectoryItemInfo info, string logTag)
        {
            if (string.IsNullOrEmpty(info.SzFileName) || IsPhotoFile(info.SzFileName))
                return false;

            // Cancelling the download tells the camera this item is dealt with. Returning true
            // means the caller must not download it or signal completion for it.
            uint cancelErr = EDSDK.EdsDownloadCancel(fileHandle);
            Log($"[{logTag}] skipping {info.SzFileName} ({info.Size} bytes) — not a JPEG, the camera is likely set to RAW+JPEG; cancel err=0x{cancelErr:X8}");
            return true;
        }

        /// <summary>
        /// Saves a shutter-button photo to a temp folder, first by direct EDSDK download, then
        /// through the wrapper, and adds it to the capped buffer under a new id. Failures are only
        /// logged.
        /// </summary>
        private static void EnqueueShutterCapture(object? sender, PhotoCapturedEventArgs e)
        {
            try
            {
                // CreateDirectory is a no-op when the folder already exists.
                var tempDir = Path.Combine(Path.GetTempPath(), "talranix-shutter");
                Directory.CreateDirectory(tempDir);
                // GetFileName drops any camera-side folder part; a missing name becomes
                // "photo.jpg".
                var origName = string.IsNullOrEmpty(e.FileName) ? "photo.jpg" : Path.GetFileName(e.FileName);
                // The Guid prefix keeps two shots with the same camera file name from overwriting
                // each other in the temp folder.
                var tempPath = Path.Combine(tempDir, $"shutter_{Guid.NewGuid():N}_{origName}");

                bool downloaded = false;
                string? usedPath = null;

                // Shutter-button photos try a direct EDSDK download first and fall back to the
                // wrapper's TransferFile when there is no numeric handle or the download fails.
                var eventHandle = ExtractEdsHandle(e.Handle);
                // A failed direct download hands the still live handle to the fallback, which
                // releases it once the wrapper is done with it.
                bool handleForFallback = false;
                if (eventHandle != IntPtr.Zero)
                {
                    try
                    {
                        // An info failure is logged below and the handle goes to the wrapper
                        // fallback.
                        uint infoErr = EDSDK.EdsGetDirectoryItemInfo(eventHandle, out var info);
                        // A skipped RAW item returns here; the finally block still releases its
                        // handle.
                        if (infoErr == EDSDK.EDS_ERR_OK && SkipNonPhotoItem(eventHandle, info, "OnPhotoCaptured shutter"))
                            return;
                        if (infoErr == EDSDK.EDS_ERR_OK)
                        {
                            // The saved path takes the camera file's extension, so it can differ
                            // from tempPath.
                            usedPath = DownloadDirectoryItem(eventHandle, info, tempPath);
                            downloaded = !string.IsNullOrEmpty(usedPath) && File.Exists(usedPath);
                        }
                        else
                        {
                            Log($"[OnPhotoCaptured shutter] EdsGetDirectoryItemInfo err=0x{infoErr:X8}");
                        }
                        // Set only after the attempt finishes, so an early return above leaves it
                        // false and the finally releases the handle.
                        handleForFallback = !downloaded;
                    }
                    finally
                    {
                        if (!handleForFallback) try { EDSDK.EdsRelease(eventHandle); } catch { }
                    }
                }

                if (!downloaded)
                {
                    // The fallback needs the camera object that raised the event; any other sender
                    // skips it.
                    var cam = sender as ICameraDevice;
                    if (cam != null)
                    {
                        try
                        {
                            var tf = cam.GetType().GetMethod("TransferFile", new[] { typeof(object), typeof(string) });
                            if (tf != null)
                            {
                                // The wrapper writes to tempPath exactly, so success is checked on
                                // that path.
                                tf.Invoke(cam, new object?[] { e.Handle, tempPath });
                                if (File.Exists(tempPath))
                                {
                                    usedPath = tempPath;
                                    downloaded = true;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log($"[OnPhotoCaptured shutter] wrapper transfer failed: {ex.Message}");
                        }
                    }
                    // Runs after the fallback, whether or not it worked, so the handle is released
                    // once.
                    if (handleForFallback) try { EDSDK.EdsRelease(eventHandle); } catch { }
                }

                if (!downloaded || string.IsNullOrEmpty(usedPath))
                {
                    Log($"[OnPhotoCaptured shutter] failed to download {e.FileName}");
                    return;
                }

                ShutterCapture? evicted = null;
                int shutterId;
                lock (_shutterQueueLock)
                {
                    // Ids only ever grow and are never reused within a process, so a stale id from
                    // the host simply fails to match.
                    shutterId = _nextShutterId++;
                    _shutterCaptures.Add(new ShutterCapture
                    {
                        Id = shutterId,
                        FileName = origName,
                        TempPath = usedPath!
                    });
                    // Buffer of captures not yet collected is capped at ShutterCaptureBufferMax
                    // (50). The oldest entry is evicted and its temp file deleted outside the
                    // lock, so the 51st unclaimed shot drops shot #1.
                    if (_shutterCaptures.Count > ShutterCaptureBufferMax)
                    {
                        evicted = _shutterCaptures[0];
                        _shutterCaptures.RemoveAt(0);
                    }
                }

                if (evicted != null)
                {
                    // Errors deleting the evicted temp file are ignored.
                    try { if (File.Exists(evicted.TempPath)) File.Delete(evicted.TempPath); } catch { }
                }

                Log($"[OnPhotoCaptured shutter] queued id={shutterId} name={origName} path={usedPath}");
            }
            catch (Exception ex)
            {
                Log($"[OnPhotoCaptured shutter] threw: {ex.Message}");
            }
        }

        /// <summary>
        /// Lists unclaimed shutter photos oldest first with their ids and camera file names; temp
        /// paths stay private.
        /// </summary>
        private static void HandleListShutterCaptures(int id)
        {
            lock (_shutterQueueLock)
            {
                // The list is built and sent under the lock so it cannot interleave with an
                // enqueue or eviction.
                var list = _shutterCaptures.Select(c => new { id = c.Id, fileName = c.FileName }).ToArray();
                SendResponse(id, true, new { captures = list });
            }
        }

        /// <summary>
        /// Moves one buffered shutter photo to outputDir/filename and removes it from the buffer.
        /// args.id is the capture id, separate from the command id.
        /// </summary>
        private static void HandleTakeShutterCapture(int id, JsonElement args)
        {
            if (!args.TryGetProperty("id", out var idEl)
                || !args.TryGetProperty("outputDir", out var oEl)
                || !args.TryGetProperty("filename", out var fEl))
            {
                SendError(id, "takeShutterCapture requires { id, outputDir, filename }");
                return;
            }
            // A non-integer id throws, and HandleCommand replies with the error.
            int captureId = idEl.GetInt32();
            string outputDir = oEl.GetString() ?? string.Empty;
            string filename = fEl.GetString() ?? string.Empty;

            ShutterCapture? taken = null;
            lock (_shutterQueueLock)
            {
                // Only the lookup is locked; the entry stays in the buffer during the move, so an
                // eviction can still pick it.
                taken = _shutterCaptures.FirstOrDefault(c => c.Id == captureId);
            }
            if (taken == null)
            {
                SendError(id, $"No shutter capture with id={captureId}");
                return;
            }

            try
            {
                if (!Directory.Exists(outputDir)) Directory.CreateDirectory(outputDir);
                // The filename is used as given; unlike camera downloads, the extension is not
                // changed.
                var destPath = Path.Combine(outputDir, filename);
                // An existing destination is replaced, because File.Move will not overwrite a
                // file.
                if (File.Exists(destPath)) File.Delete(destPath);
                File.Move(taken.TempPath, destPath);
                // The entry leaves the buffer only once moved, so a failed move can be claimed
                // again.
                lock (_shutterQueueLock) _shutterCaptures.Remove(taken);
                SendResponse(id, true, new { status = "ok", path = destPath });
            }
            catch (Exception ex)
            {
                SendError(id, $"takeShutterCapture failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Case-insensitive extension check; it includes ".avi", which IsMovieFile does not, so an
        /// .avi event is routed to the movie branch but never chosen by the card pull.
        /// </summary>
        private static bool IsVideoFile(string? filename)
        {
            if (string.IsNullOrEmpty(filename)) return false;
            var ext = Path.GetExtension(filename).ToLowerInvariant();
            return ext == ".mov" || ext == ".mp4" || ext == ".avi" || ext == ".mts" || ext == ".m4v";
        }

        /// <summary>
        /// The event handle may be a native int or another numeric box. Anything that cannot be
        /// converted gives zero, which callers treat as "no EDSDK handle".
        /// </summary>
        private static nint ExtractEdsHandle(object? handle)
        {
            if (handle == null) return IntPtr.Zero;
            if (handle is nint n) return n;
            // Convert.ToInt64 also accepts numeric strings and other numeric boxes; for example a
            // boxed uint 1234 becomes handle 1234.
            try { return new IntPtr(Convert.ToInt64(handle)); }
            catch { return IntPtr.Zero; }
        }

        /// <summary>
        /// Forces captures onto the card through the wrapper's CaptureInSdRam property when it is
        /// writable. On an EDSDK handle it also writes SaveTo=Camera and runs the EVF probe that
        /// sets _bodyHasRemoteEvf and _bodyEvfProbed.
        /// </summary>
        private static void ConfigureSaveToCamera(ICameraDevice cam)
        {
            try
            {
                // Captures are forced onto the SD card, because the SD-pull capture path depends
                // on the file existing there.
                var captureInSdRam = cam.GetType().GetProperty("CaptureInSdRam", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance);
                // Only a public, writable instance property is used; otherwise the camera is left
                // as it was and a note is logged.
                if (captureInSdRam != null && captureInSdRam.CanWrite)
                {
                    captureInSdRam.SetValue(cam, false, null);
                    Log("CaptureInSdRam = false (saving captures to SD card)");
                }
                else
                {
                    Log($"CaptureInSdRam not writable on {cam.GetType().Name}");
                }
            }
            catch (Exception ex)
            {
                Log($"Failed to clear CaptureInSdRam: {ex.Message}");
            }
            try
            {
                // The SaveTo and probe steps run only with an EDSDK handle.
                var handle = GetCameraNativeHandle(cam);
                if (handle != IntPtr.Zero)
                {
                    uint saveToCamera = EDSDK.SaveTo_Camera;
                    uint err = EDSDK.EdsSetPropertyData(handle, EDSDK.PropID_SaveTo, 0, 4, ref saveToCamera);
                    _fastShutterHandle = IntPtr.Zero;
                    Log($"[config] SaveTo=Camera err=0x{err:X8}");
                    // Reading the property marked EVF tells whether the body supports remote live
                    // view; success means it does. The value read is not used.
                    uint probeErr = EDSDK.EdsGetPropertyData(handle, 0x00000501, 0, 4, out uint probeData);
                    // Only the error code matters: any failure marks the body as having no remote
                    // EVF.
                    _bodyHasRemoteEvf = (probeErr == EDSDK.EDS_ERR_OK);
                    _bodyEvfProbed = true;
                    Log($"[config] EVF probe (PropID 0x501) err=0x{probeErr:X8}, hasRemoteEvf={_bodyHasRemoteEvf}, deviceName=\"{cam.DeviceName ?? "<null>"}\"");
                }
                else
                {
                    Log("[config] could not obtain native handle — SaveTo not set authoritatively");
                }
            }
            catch (Exception ex) { Log($"Failed to set SaveTo=Camera: {ex.Message}"); }
        }

        /// <summary>
        /// Maps a case-insensitive property name to a camera value; for example "ShutterSpeed"
        /// becomes "shutterspeed". Unknown names return an empty value and list.
        /// </summary>
        private static (string value, List<string> available) ReadProperty(ICameraDevice cam, string property)
        {
            switch (property.ToLowerInvariant())
            {
                case "iso": return ReadPV(cam.IsoNumber);
                case "aperture": return ReadPV(cam.FNumber);
                case "shutterspeed": return ReadPV(cam.ShutterSpeed);
                case "exposurecompensation": return ReadPV(cam.ExposureCompensation);
                case "whitebalance": return ReadPV(cam.WhiteBalance);
                default: return ("", new List<string>());
            }
        }

        /// <summary>
        /// Turns a property into its current value text and the texts of its allowed values; a null
        /// property gives empty results.
        /// </summary>
        private static (string, List<string>) ReadPV(PropertyValue<long>? pv)
        {
            if (pv == null) return ("", new List<string>());
            var current = pv.Value.ToString();
            var available = new List<string>();
            // A failure while enumerating keeps the values read so far.
            try { foreach (var s in pv.Values) available.Add(s.ToString()); } catch { }
            return (current, available);
        }

        /// <summary>
        /// Assigns the string value to the matching camera property, whose own setter handles it;
        /// an unknown name throws, and HandleSetSetting reports "Failed to set".
        /// </summary>
        private static void WriteProperty(ICameraDevice cam, string property, string value)
        {
            switch (property.ToLowerInvariant())
            {
                case "iso": cam.IsoNumber.Value = value; break;
                case "aperture": cam.FNumber.Value = value; break;
                case "shutterspeed": cam.ShutterSpeed.Value = value; break;
                case "exposurecompensation": cam.ExposureCompensation.Value = value; break;
                case "whitebalance": cam.WhiteBalance.Value = value; break;
                default: throw new ArgumentException($"Unknown property: {property}");
            }
        }

        /// <summary>
        /// Tears down best-effort: every step swallows exceptions so a failing camera cannot block
        /// the exit. It can be called twice, by the shutdown command and by the watchdog.
        /// </summary>
        private static void Shutdown()
        {
            // Flags are cleared first so the main loop stops fetching frames and exits.
            _liveviewActive = false;
            _running = false;
            try
            {
                var cam = _manager?.SelectedCameraDevice;
                if (cam != null)
                {
                    // Unsubscribed before closing so no capture event reaches the handler during
                    // teardown.
                    cam.PhotoCaptured -= OnPhotoCaptured;
                    try { cam.StopLiveView(); } catch { }
                }
            }
            catch { }
            try
            {
                if (_manager?.ConnectedDevices != null)
                    foreach (var cam in _manager.ConnectedDevices.ToArray())
                        try { cam.Close(); } catch { }
            }
            catch { }
            try { _manager?.CloseAll(); } catch { }
        }

        /// <summary>
        /// Exits together with the host. TALRANIX_PARENT_PID names the parent; if that process is
        /// already gone, this process exits at once.
        /// </summary>
        private static void StartParentWatchdog()
        {
            var pidStr = Environment.GetEnvironmentVariable("TALRANIX_PARENT_PID");
            if (string.IsNullOrEmpty(pidStr) || !int.TryParse(pidStr, out int parentPid))
                return;

            System.Diagnostics.Process parent;
            // GetProcessById throws for an unknown pid, so the exit happens before any camera
            // work.
            try { parent = System.Diagnostics.Process.GetProcessById(parentPid); }
            catch { Environment.Exit(0); return; }

            var watchdog = new Thread(() =>
            {
                // Blocks this background thread until the host exits; an exception here also goes
                // straight to shutdown.
                try { parent.WaitForExit(); } catch { }
                try { Shutdown(); } catch { }
                // Exits even if Shutdown threw, so the process never outlives the host.
                Environment.Exit(0);
            })
            { IsBackground = true, Name = "ParentWatchdog" };
            watchdog.Start();
        }

        /// <summary>
        /// Sends {"id":..,"ok":..,"data":..}; a null data is dropped by JsonOpts.
        /// </summary>
        private static void SendResponse(int id, bool ok, object? data)
        {
            WriteJsonLine(new { id, ok, data });
        }

        /// <summary>
        /// Sends {"id":..,"ok":false,"error":".."}; all error replies use this shape.
        /// </summary>
        private static void SendError(int id, string error)
        {
            WriteJsonLine(new { id, ok = false, error });
        }

        /// <summary>
        /// Example: Log("x") goes out as {"id":0,"event":"log","data":{"message":"x"}}.
        /// </summary>
        private static void SendEvent(string eventName, object data)
        {
            // A dictionary is used because "event" is a C# keyword. Events always carry id 0,
            // which replies never use.
            WriteJsonLine(new Dictionary<string, object>
            {
                ["id"] = 0,
                ["event"] = eventName,
                ["data"] = data
            });
        }

        /// <summary>
        /// Serialization happens outside the lock; only the write and flush are locked, so one line
        /// is never interleaved with a frame.
        /// </summary>
        private static void WriteJsonLine(object msg)
        {
            var json = JsonSerializer.Serialize(msg, JsonOpts);
            lock (StdoutLock)
            {
                _realStdout.WriteLine(json);
                _realStdout.Flush();
            }
        }

        /// <summary>
        /// Win32 imports for the message pump; PeekMessage returns false when no message is queued,
        /// which ends the drain loop.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool PeekMessage(out MSG lpMsg, IntPtr hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool TranslateMessage(ref MSG lpMsg);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr DispatchMessage(ref MSG lpMsg);
        /// <summary>
        /// Tells PeekMessage to remove each message it returns, so every one is dispatched once.
        /// </summary>
        private const uint PM_REMOVE = 0x0001;
        /// <summary>
        /// Field order follows the Win32 MSG structure that PeekMessage fills.
        /// </summary>
        private struct MSG { public IntPtr hwnd; public uint message; public IntPtr wParam; public IntPtr lParam; public uint time; public int pt_x; public int pt_y; }

        /// <summary>
        /// Drains every queued Win32 message. EDSDK delivers its events through this pump, so long
        /// waits call it.
        /// </summary>
        private static void PumpWin32Messages()
        {
            while (PeekMessage(out var msg, IntPtr.Zero, 0, 0, PM_REMOVE))
            {
                TranslateMessage(ref msg);
                DispatchMessage(ref msg);
            }
        }

        /// <summary>
        /// Silences Console writes made by the SDK while the action runs and always restores the
        /// real writers, even when it throws.
        /// </summary>
        private static void SuppressConsoleForSdk(Action action)
        {
            Console.SetOut(TextWriter.Null);
            Console.SetError(TextWriter.Null);
            try { action(); }
            finally
            {
                Console.SetOut(_realStdout);
                Console.SetError(_realStderr);
            }
        }

        /// <summary>
        /// Every log line becomes an id-0 event on stdout, so it never shares the stream with
        /// unrelated text.
        /// </summary>
        private static void Log(string message)
        {
            SendEvent("log", new { message });
        }

        /// <summary>
        /// Logs the SDK files found next to the executable: listed Canon DLLs, Nikon "Type*.md3"
        /// modules in name order and Nikon support DLLs, with "NONE" for an empty group.
        /// </summary>
        private static void LogSdkInventory()
        {
            try
            {
                var exeDir = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location) ?? ".";
                var canonFiles = new[] { "EDSDK.dll", "EdsImage.dll", "Canon.Eos.Framework.dll" }
                    .Where(f => File.Exists(Path.Combine(exeDir, f))).ToArray();
                var nikonModules = Directory.GetFiles(exeDir, "Type*.md3")
                    .Select(f => Path.GetFileName(f))
                    .OrderBy(n => n)
                    .ToArray();
                var nikonSupport = new[] { "NkdPTP.dll", "NkRoyalmile.dll", "dnssd.dll" }
                    .Where(f => File.Exists(Path.Combine(exeDir, f))).ToArray();
                Log($"[sdk] dir: {exeDir}");
                Log($"[sdk] Canon: {(canonFiles.Length > 0 ? string.Join(", ", canonFiles) : "NONE")}");
                Log($"[sdk] Nikon modules ({nikonModules.Length}): {(nikonModules.Length > 0 ? string.Join(", ", nikonModules) : "NONE")}");
                Log($"[sdk] Nikon support: {(nikonSupport.Length > 0 ? string.Join(", ", nikonSupport) : "NONE")}");
            }
            catch (Exception ex) { Log($"[sdk] Inventory failed: {ex.Message}"); }
        }

        /// <summary>
        /// Collects the keys of every movie on every card volume into outNames; a failed volume
        /// count collects nothing, and a volume that cannot be opened is skipped.
        /// </summary>
        private static void EnumerateMovieFiles(nint cameraHandle, HashSet<string> outNames)
        {
            uint volErr = EDSDK.EdsGetChildCount(cameraHandle, out uint volCount);
            if (volErr != EDSDK.EDS_ERR_OK) return;

            for (int v = 0; v < (int)volCount; v++)
            {
                uint err = EDSDK.EdsGetChildAtIndex(cameraHandle, v, out nint volHandle);
                if (err != EDSDK.EDS_ERR_OK) continue;
                try { WalkFolderCollectNames(volHandle, $"vol{v}", outNames); }
                finally { EDSDK.EdsRelease(volHandle); }
            }
        }

        /// <summary>
        /// Builds the key for one card item; for example "vol0" and "DCIM" give "vol0/DCIM", and a
        /// file below that gives "vol0/DCIM/100/IMG_0001.MOV".
        /// </summary>
        private static string SdItemKey(string parentPath, string name) => parentPath + "/" + name;

        /// <summary>
        /// Recursively adds the key of each movie file below folder; every child handle, folders
        /// included, is released after it is visited.
        /// </summary>
        private static void WalkFolderCollectNames(nint folder, string folderPath, HashSet<string> outNames)
        {
            // Recursion gate for the stdout handshake: while a capture is polling the SD card,
            // Console output is swapped to TextWriter.Null so SDK chatter cannot corrupt the JSON
            // stream, but Log() writes through _realStdout and still reaches the host. Both
            // writers must be restored on every exit from the poll loop.
            uint err = EDSDK.EdsGetChildCount(folder, out uint count);
            if (err != EDSDK.EDS_ERR_OK) return;

            for (int i = 0; i < (int)count; i++)
            {
                err = EDSDK.EdsGetChildAtIndex(folder, i, out nint childHandle);
                if (err != EDSDK.EDS_ERR_OK) continue;
                try
                {
                    uint infoErr = EDSDK.EdsGetDirectoryItemInfo(childHandle, out var info);
                    // A continue inside try still runs the finally, so the child handle is
                    // released.
                    if (infoErr != EDSDK.EDS_ERR_OK) continue;

                    if (info.IsFolder != 0)
                    {
                        // The recursion uses childHandle before the finally releases it.
                        WalkFolderCollectNames(childHandle, SdItemKey(folderPath, info.SzFileName), outNames);
                        continue;
                    }

                    if (IsMovieFile(info.SzFileName))
                        outNames.Add(SdItemKey(folderPath, info.SzFileName));
                }
                finally
                {
                    EDSDK.EdsRelease(childHandle);
                }
            }
        }

        /// <summary>
        /// Finds the newest movie on any volume whose key is not in excludeNames, downloads it to
        /// destPath with the camera file's extension and releases its handle. Returns null when the
        /// volume count fails, nothing new is found or the download fails.
        /// </summary>
        private static string? PullNewestMovieFromSdCard(nint cameraHandle, string destPath, HashSet<string> excludeNames)
        {
            nint bestHandle = IntPtr.Zero;
            EDSDK.EdsDirectoryItemInfo bestInfo = default;
            uint bestDateTime = 0;

            uint volErr = EDSDK.EdsGetChildCount(cameraHandle, out uint volCount);
            if (volErr != EDSDK.EDS_ERR_OK)
            {
                Log("[record] EdsGetChildCount(camera) failed — cannot enumerate volumes");
                return null;
            }

            for (int v = 0; v < (int)volCount; v++)
            {
                nint volHandle;
                uint err = EDSDK.EdsGetChildAtIndex(cameraHandle, v, out volHandle);
                if (err != EDSDK.EDS_ERR_OK) continue;
                try
                {
                    WalkFolderForNewestMovie(volHandle, $"vol{v}", excludeNames, ref bestHandle, ref bestInfo, ref bestDateTime);
                }
                finally
                {
                    EDSDK.EdsRelease(volHandle);
                }
            }

            if (bestHandle == IntPtr.Zero)
            {
                Log("[record] no new movie file found on SD card");
                return null;
            }

            try
            {
                Log($"[record] new movie file: {bestInfo.SzFileName} (size={bestInfo.Size}, dt=0x{bestInfo.DateTime:X8})");
                return DownloadDirectoryItem(bestHandle, bestInfo, destPath);
            }
            finally
            {
                EDSDK.EdsRelease(bestHandle);
            }
        }

        /// <summary>
        /// Recursively keeps the newest eligible movie in the ref arguments. The kept item's handle
        /// passes to the caller, who releases it or sees it released on replacement.
        /// </summary>
        private static void WalkFolderForNewestMovie(nint folder, string folderPath, HashSet<string> excludeNames,
            ref nint bestHandle, ref EDSDK.EdsDirectoryItemInfo bestInfo, ref uint bestDateTime)
        {
            uint err = EDSDK.EdsGetChildCount(folder, out uint count);
            if (err != EDSDK.EDS_ERR_OK) return;

            for (int i = 0; i < (int)count; i++)
            {
                err = EDSDK.EdsGetChildAtIndex(folder, i, out nint childHandle);
                if (err != EDSDK.EDS_ERR_OK) continue;

                // Ownership: a handle kept as the current best is released by the caller or a
                // later replacement, never here.
                bool handleConsumed = false;
                try
                {
                    uint infoErr = EDSDK.EdsGetDirectoryItemInfo(childHandle, out var info);
                    if (infoErr != EDSDK.EDS_ERR_OK) continue;

                    if (info.IsFolder != 0)
                    {
                        // Recursion works with the folder handle; the folder itself is never kept
                        // as best, so it is released in the finally.
                        WalkFolderForNewestMovie(childHandle, SdItemKey(folderPath, info.SzFileName), excludeNames, ref bestHandle, ref bestInfo, ref bestDateTime);
                        continue;
                    }

                    // Ties on DateTime go to the item seen later (>=), because DateTime resolution
                    // can be coarser than two captures. The handle of the previous best is
                    // released before it is replaced.
                    if (IsMovieFile(info.SzFileName)
                        && !excludeNames.Contains(SdItemKey(folderPath, info.SzFileName))
                        && info.DateTime >= bestDateTime)
                    {
                        if (bestHandle != IntPtr.Zero)
                            EDSDK.EdsRelease(bestHandle);
                        bestHandle = childHandle;
                        bestInfo = info;
                        bestDateTime = info.DateTime;
                        handleConsumed = true;
                    }
                }
                finally
                {
                    if (!handleConsumed)
                        EDSDK.EdsRelease(childHandle);
                }
            }
        }

        /// <summary>
        /// The destination takes the camera file's extension and is created or overwritten. Returns
        /// null when creating, downloading or completing the download fails, and the stream is
        /// always released.
        /// </summary>
        private static string? DownloadDirectoryItem(nint itemHandle, EDSDK.EdsDirectoryItemInfo info, string destPath)
        {
            // Example: destPath "out/clip.mp4" with camera file "MVI_0001.MOV" becomes
            // "out/clip.MOV"; a camera name without an extension keeps destPath.
            var ext = Path.GetExtension(info.SzFileName);
            if (!string.IsNullOrEmpty(ext))
                destPath = Path.ChangeExtension(destPath, ext);

            var destDir = Path.GetDirectoryName(destPath);
            if (!string.IsNullOrEmpty(destDir) && !Directory.Exists(destDir))
                Directory.CreateDirectory(destDir);

            nint streamHandle = IntPtr.Zero;
            try
            {
                // CreateAlways replaces an existing file at the destination.
                uint err = EDSDK.EdsCreateFileStream(destPath, EDSDK.FileCreateDisposition_CreateAlways, EDSDK.Access_ReadWrite, out streamHandle);
                if (err != EDSDK.EDS_ERR_OK) { Log($"[record] EdsCreateFileStream failed: 0x{err:X8}"); return null; }

                // The whole item is read in one call using the size from its info.
                err = EDSDK.EdsDownload(itemHandle, info.Size, streamHandle);
                if (err != EDSDK.EDS_ERR_OK) { Log($"[record] EdsDownload failed: 0x{err:X8}"); return null; }

                // Reached only after a successful download; a failure here also returns null even
                // though the file was written.
                err = EDSDK.EdsDownloadComplete(itemHandle);
                if (err != EDSDK.EDS_ERR_OK) { Log($"[record] EdsDownloadComplete failed: 0x{err:X8}"); return null; }

                return destPath;
            }
            finally
            {
                if (streamHandle != IntPtr.Zero) EDSDK.EdsRelease(streamHandle);
            }
        }

        /// <summary>
        /// Movie extensions checked case-insensitively; a null or empty name is not a movie.
        /// </summary>
        private static bool IsMovieFile(string? filename)
        {
            if (string.IsNullOrEmpty(filename)) return false;
            var ext = Path.GetExtension(filename).ToLowerInvariant();
            return ext == ".mp4" || ext == ".mov" || ext == ".mts" || ext == ".m4v";
        }

        /// <summary>
        /// Photo extensions checked case-insensitively; a RAW extension is not a photo, which is
        /// what SkipNonPhotoItem relies on.
        /// </summary>
        private static bool IsPhotoFile(string? filename)
        {
            if (string.IsNullOrEmpty(filename)) return false;
            var ext = Path.GetExtension(filename).ToLowerInvariant();
            return ext == ".jpg" || ext == ".jpeg" || ext == ".png";
        }

        /// <summary>
        /// Same walk as EnumerateMovieFiles but for photo files, giving the pre-shot snapshot the
        /// SD-pull capture excludes.
        /// </summary>
        private static void EnumeratePhotoFiles(nint cameraHandle, HashSet<string> outNames)
        {
            uint volErr = EDSDK.EdsGetChildCount(cameraHandle, out uint volCount);
            if (volErr != EDSDK.EDS_ERR_OK) return;

            for (int v = 0; v < (int)volCount; v++)
            {
                uint err = EDSDK.EdsGetChildAtIndex(cameraHandle, v, out nint volHandle);
                if (err != EDSDK.EDS_ERR_OK) continue;
                try { WalkFolderCollectPhotoNames(volHandle, $"vol{v}", outNames); }
                finally { EDSDK.EdsRelease(volHandle); }
            }
        }

        /// <summary>
        /// Recursively adds the key of each photo below folder, releasing each child handle after
        /// use.
        /// </summary>
        private static void WalkFolderCollectPhotoNames(nint folder, string folderPath, HashSet<string> outNames)
        {
            uint err = EDSDK.EdsGetChildCount(folder, out uint count);
            if (err != EDSDK.EDS_ERR_OK) return;

            for (int i = 0; i < (int)count; i++)
            {
                err = EDSDK.EdsGetChildAtIndex(folder, i, out nint childHandle);
                if (err != EDSDK.EDS_ERR_OK) continue;
                try
                {
                    uint infoErr = EDSDK.EdsGetDirectoryItemInfo(childHandle, out var info);
                    if (infoErr != EDSDK.EDS_ERR_OK) continue;

                    if (info.IsFolder != 0)
                    {
                        WalkFolderCollectPhotoNames(childHandle, SdItemKey(folderPath, info.SzFileName), outNames);
                        continue;
                    }

                    if (IsPhotoFile(info.SzFileName))
                        outNames.Add(SdItemKey(folderPath, info.SzFileName));
                }
                finally
                {
                    EDSDK.EdsRelease(childHandle);
                }
            }
        }

        /// <summary>
        /// Returns the handle of the newest photo not in excludeNames, plus its info, and the
        /// caller must release it; zero with default info means nothing new or a failed volume
        /// count.
        /// </summary>
        private static nint FindNewestPhotoFile(nint cameraHandle, HashSet<string> excludeNames, out EDSDK.EdsDirectoryItemInfo info)
        {
            nint bestHandle = IntPtr.Zero;
            EDSDK.EdsDirectoryItemInfo bestInfo = default;
            uint bestDateTime = 0;

            uint volErr = EDSDK.EdsGetChildCount(cameraHandle, out uint volCount);
            if (volErr != EDSDK.EDS_ERR_OK) { info = default; return IntPtr.Zero; }

            for (int v = 0; v < (int)volCount; v++)
            {
                nint volHandle;
                uint err = EDSDK.EdsGetChildAtIndex(cameraHandle, v, out volHandle);
                if (err != EDSDK.EDS_ERR_OK) continue;
                try
                {
                    WalkFolderForNewestPhoto(volHandle, $"vol{v}", excludeNames, ref bestHandle, ref bestInfo, ref bestDateTime);
                }
                finally
                {
                    EDSDK.EdsRelease(volHandle);
                }
            }

            info = bestInfo;
            return bestHandle;
        }

        /// <summary>
        /// Same ownership rules as WalkFolderForNewestMovie, applied to photos; a DateTime tie goes
        /// to the item seen later because of &gt;=.
        /// </summary>
        private static void WalkFolderForNewestPhoto(nint folder, string folderPath, HashSet<string> excludeNames,
            ref nint bestHandle, ref EDSDK.EdsDirectoryItemInfo bestInfo, ref uint bestDateTime)
        {
            uint err = EDSDK.EdsGetChildCount(folder, out uint count);
            if (err != EDSDK.EDS_ERR_OK) return;

            for (int i = 0; i < (int)count; i++)
            {
                err = EDSDK.EdsGetChildAtIndex(folder, i, out nint childHandle);
                if (err != EDSDK.EDS_ERR_OK) continue;

                bool handleConsumed = false;
                try
                {
                    uint infoErr = EDSDK.EdsGetDirectoryItemInfo(childHandle, out var info);
                    if (infoErr != EDSDK.EDS_ERR_OK) continue;

                    if (info.IsFolder != 0)
                    {
                        WalkFolderForNewestPhoto(childHandle, SdItemKey(folderPath, info.SzFileName), excludeNames, ref bestHandle, ref bestInfo, ref bestDateTime);
                        continue;
                    }

                    if (IsPhotoFile(info.SzFileName)
                        && !excludeNames.Contains(SdItemKey(folderPath, info.SzFileName))
                        && info.DateTime >= bestDateTime)
                    {
                        if (bestHandle != IntPtr.Zero)
                            EDSDK.EdsRelease(bestHandle);
                        bestHandle = childHandle;
                        bestInfo = info;
                        bestDateTime = info.DateTime;
                        handleConsumed = true;
                    }
                }
                finally
                {
                    if (!handleConsumed)
                        EDSDK.EdsRelease(childHandle);
                }
            }
        }

        /// <summary>
        /// Polls Record every 80 ms until it reads exactly target or the time runs out, and returns
        /// the last value read; read errors are never taken as a match.
        /// </summary>
        private static uint WaitForRecordState(nint handle, uint target, int timeoutMs)
        {
            uint liveState = 0;
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                uint err = EDSDK.EdsGetPropertyData(handle, EDSDK.PropID_Record, 0, 4, out liveState);
                if (err == EDSDK.EDS_ERR_OK && liveState == target)
                    return liveState;
                PumpWin32Messages();
                Thread.Sleep(80);
            }
            return liveState;
        }

        /// <summary>
        /// Polls Record every 80 ms, pumping messages and draining a live view frame each pass,
        /// until a successful read differs from baseline. Returns that value, or the last one read
        /// on timeout.
        /// </summary>
        private static uint WaitForStateChange(nint handle, uint baseline, int timeoutMs)
        {
            uint liveState = baseline;
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                uint err = EDSDK.EdsGetPropertyData(handle, EDSDK.PropID_Record, 0, 4, out liveState);
                if (err == EDSDK.EDS_ERR_OK && liveState != baseline)
                    return liveState;
                PumpWin32Messages();
                FetchLiveviewFrame(Stream.Null);
                Thread.Sleep(80);
            }
            return liveState;
        }

        /// <summary>
        /// Like WaitForRecordState but succeeds on any value in targets; an empty array never
        /// matches and runs to the timeout.
        /// </summary>
        private static uint WaitForAnyRecordState(nint handle, uint[] targets, int timeoutMs)
        {
            uint liveState = 0;
            var deadline = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (DateTime.UtcNow < deadline)
            {
                uint err = EDSDK.EdsGetPropertyData(handle, EDSDK.PropID_Record, 0, 4, out liveState);
                if (err == EDSDK.EDS_ERR_OK)
                {
                    for (int i = 0; i < targets.Length; i++)
                        if (liveState == targets[i]) return liveState;
                }
                PumpWin32Messages();
                Thread.Sleep(80);
            }
            return liveState;
        }

        /// <summary>
        /// Writes Record=4 and waits up to 1.5 s for the property to read 4, returning the last
        /// state seen.
        /// </summary>
        private static uint TryEngageMSeriesRecording(nint handle)
        {
            uint rec = 4;
            uint err = EDSDK.EdsSetPropertyData(handle, EDSDK.PropID_Record, 0, 4, ref rec);
            Log($"[record] kick: EdsSetPropertyData(Record=4) err=0x{err:X8}");
            uint liveState = WaitForRecordState(handle, 4u, 1500);
            if (liveState == 4u)
            {
                Log("[record] reached recording state after direct Record=4 write.");
            }
            return liveState;
        }

        /// <summary>
        /// Sets the first bool field with this name, public or private, found walking from the
        /// runtime type up its base types. Returns false for a null object, no such field or a
        /// failed set.
        /// </summary>
        private static bool TryForceLibraryFlagTrue(object? obj, string fieldName)
        {
            if (obj == null) return false;
            var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            Type? t = obj.GetType();
            while (t != null && t != typeof(object))
            {
                var field = t.GetField(fieldName, flags);
                if (field != null && field.FieldType == typeof(bool))
                {
                    try { field.SetValue(obj, true); return true; }
                    catch { }
                }
                t = t.BaseType;
            }
            return false;
        }

        /// <summary>
        /// Looks up the EDSDK camera handle by reflection: named members on the wrapper, then on a
        /// nested camera object, then any integer-typed field of that nested object. Zero means the
        /// wrapper path without EDSDK.
        /// </summary>
        private static nint GetCameraNativeHandle(ICameraDevice cam)
        {
            var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            string[] names = {
                "Handle", "_handle",
                "EosCameraHandle",
                "DeviceHandle", "_deviceHandle",
                "_eosCameraHandle"
            };

            nint camHandle = FindHandleOnObject(cam, names, flags);
            if (camHandle != IntPtr.Zero) return camHandle;

            string[] nestedNames = { "Camera", "_camera", "CameraDevice", "_cameraDevice" };
            object? nested = FindMemberValue(cam, nestedNames, flags);
            if (nested != null)
            {
                nint nestedHandle = FindHandleOnObject(nested, names, flags);
                if (nestedHandle != IntPtr.Zero) return nestedHandle;

                nint scanned = ScanForNativeHandle(nested, flags);
                if (scanned != IntPtr.Zero) return scanned;
            }

            return IntPtr.Zero;
        }

        /// <summary>
        /// Walks from the runtime type up through its base types; at each level the names are tried
        /// in order, a non-indexed property before a field, and the first value that converts to a
        /// non-zero handle wins.
        /// </summary>
        private static nint FindHandleOnObject(object obj, string[] names, System.Reflection.BindingFlags flags)
        {
            if (obj == null) return IntPtr.Zero;
            Type? t = obj.GetType();
            while (t != null && t != typeof(object))
            {
                foreach (var name in names)
                {
                    var prop = t.GetProperty(name, flags);
                    if (prop != null && prop.GetIndexParameters().Length == 0)
                    {
                        nint r = TryConvertToHandle(SafeGet(() => prop.GetValue(obj)));
                        if (r != IntPtr.Zero) return r;
                    }
                    var field = t.GetField(name, flags);
                    if (field != null)
                    {
                        nint r = TryConvertToHandle(SafeGet(() => field.GetValue(obj)));
                        if (r != IntPtr.Zero) return r;
                    }
                }
                t = t.BaseType;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Same walk and order as FindHandleOnObject but returns the first non-null member value of
        /// any type.
        /// </summary>
        private static object? FindMemberValue(object obj, string[] names, System.Reflection.BindingFlags flags)
        {
            if (obj == null) return null;
            Type? t = obj.GetType();
            while (t != null && t != typeof(object))
            {
                foreach (var name in names)
                {
                    var prop = t.GetProperty(name, flags);
                    if (prop != null && prop.GetIndexParameters().Length == 0)
                    {
                        object? r = SafeGet(() => prop.GetValue(obj));
                        if (r != null) return r;
                    }
                    var field = t.GetField(name, flags);
                    if (field != null)
                    {
                        object? r = SafeGet(() => field.GetValue(obj));
                        if (r != null) return r;
                    }
                }
                t = t.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Last-resort search that returns the first non-zero field of type nint, int, uint, long
        /// or ulong on the object or its bases, in the order reflection lists them.
        /// </summary>
        private static nint ScanForNativeHandle(object obj, System.Reflection.BindingFlags flags)
        {
            if (obj == null) return IntPtr.Zero;
            Type? t = obj.GetType();
            while (t != null && t != typeof(object))
            {
                var fields = t.GetFields(flags);
                for (int i = 0; i < fields.Length; i++)
                {
                    var f = fields[i];
                    if (f.FieldType != typeof(nint) && f.FieldType != typeof(uint)
                        && f.FieldType != typeof(int) && f.FieldType != typeof(ulong)
                        && f.FieldType != typeof(long))
                        continue;
                    nint r = TryConvertToHandle(SafeGet(() => f.GetValue(obj)));
                    if (r != IntPtr.Zero) return r;
                }
                t = t.BaseType;
            }
            return IntPtr.Zero;
        }

        /// <summary>
        /// Runs a getter and turns any exception into null, so one bad member does not stop a
        /// reflection scan.
        /// </summary>
        private static object? SafeGet(Func<object?> g)
        {
            try { return g(); } catch { return null; }
        }

        /// <summary>
        /// Accepts the native int and the four integer types; anything else is zero. Example: a
        /// uint of 0xFFFFFFFF wraps to -1 and becomes a non-zero handle.
        /// </summary>
        private static nint TryConvertToHandle(object? val)
        {
            if (val == null) return IntPtr.Zero;
            if (val is nint n) return n;
            // Cast through int so a uint above int.MaxValue wraps instead of throwing.
            if (val is uint u) return new IntPtr((int)u);
            if (val is int i) return new IntPtr(i);
            if (val is ulong ul) return new IntPtr((long)ul);
            if (val is long l) return new IntPtr(l);
            return IntPtr.Zero;
        }

        /// <summary>
        /// Logs every field and property of the camera, and of a nested "Camera" or "_camera"
        /// object if present, once per process.
        /// </summary>
        private static void DumpCameraTypeOnce(ICameraDevice cam)
        {
            if (_cameraTypeDumped) return;
            _cameraTypeDumped = true;
            DumpObject(cam, "cam");

            var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var nested = FindMemberValue(cam, new[] { "Camera", "_camera" }, flags);
            if (nested != null)
            {
                Log($"[diag] === drilling into wrapped {nested.GetType().FullName} ===");
                DumpObject(nested, "cam.Camera");
            }
        }

        /// <summary>
        /// Logs each field and non-indexed property at each level of the type hierarchy; values
        /// that throw are shown as "null".
        /// </summary>
        private static void DumpObject(object obj, string prefix)
        {
            if (obj == null) return;
            var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            var t = obj.GetType();
            while (t != null && t != typeof(object))
            {
                foreach (var f in t.GetFields(flags))
                {
                    object? val = null;
                    try { val = f.GetValue(obj); } catch { }
                    Log($"[diag] {prefix} field {t.Name}.{f.Name} : {f.FieldType.Name} = {val?.ToString() ?? "null"}");
                }
                foreach (var p in t.GetProperties(flags))
                {
                    if (p.GetIndexParameters().Length != 0) continue;
                    object? val = null;
                    try { val = p.GetValue(obj); } catch { }
                    Log($"[diag] {prefix} prop  {t.Name}.{p.Name} : {p.PropertyType.Name} = {val?.ToString() ?? "null"}");
                }
                t = t.BaseType;
            }
        }

        /// <summary>
        /// Returns the value of the first field or non-indexed property with this name, checking
        /// the field first at each level; finding the member ends the search even if its value is
        /// null.
        /// </summary>
        private static object? ReadFieldOrProp(object? obj, string name)
        {
            if (obj == null) return null;
            var flags = System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance;
            Type? t = obj.GetType();
            while (t != null && t != typeof(object))
            {
                var f = t.GetField(name, flags);
                if (f != null) return SafeGet(() => f.GetValue(obj));
                var p = t.GetProperty(name, flags);
                if (p != null && p.GetIndexParameters().Length == 0) return SafeGet(() => p.GetValue(obj));
                t = t.BaseType;
            }
            return null;
        }

        /// <summary>
        /// One buffered shutter photo: its id, the camera file name reported to the host, and the
        /// temp file it was saved to.
        /// </summary>
        private sealed class ShutterCapture
        {
            public int Id;
            public string FileName = string.Empty;
            public string TempPath = string.Empty;
        }

        /// <summary>
        /// P/Invoke bindings and constants for the EDSDK calls used by the capture, recording and
        /// card-walk code.
        /// </summary>
        private static class EDSDK
        {
            /// <summary>
            /// Loaded by name, so the DLL must be findable at run time; LogSdkInventory reports
            /// whether it sits next to the executable.
            /// </summary>
            private const string DLL = "EDSDK.dll";

            /// <summary>
            /// Result codes the code branches on; every EDSDK call here returns such a code.
            /// </summary>
            public const uint EDS_ERR_OK = 0;
            public const uint EDS_ERR_DEVICE_BUSY = 0x81;
            public const uint EDS_ERR_TAKE_PICTURE_AF_NG = 0x8D01;

            /// <summary>
            /// Property ids read and written through EdsGetPropertyData and EdsSetPropertyData with
            /// a 4-byte size.
            /// </summary>
            public const uint PropID_Record = 0x510;
            public const uint PropID_FixedMovie = 0x01000422;
            public const uint PropID_EvfOutputDevice = 0x500;
            public const uint PropID_SaveTo = 0xB;

            /// <summary>
            /// Values written to PropID_SaveTo.
            /// </summary>
            public const uint SaveTo_Camera = 1;
            public const uint SaveTo_Host = 2;
            public const uint SaveTo_Both = 3;

            /// <summary>
            /// Values written to PropID_EvfOutputDevice: TFT after stop, PC during recording.
            /// </summary>
            public const uint EvfOutputDevice_TFT = 1;
            public const uint EvfOutputDevice_PC = 2;

            /// <summary>
            /// Arguments for EdsCreateFileStream in DownloadDirectoryItem.
            /// </summary>
            public const uint FileCreateDisposition_CreateAlways = 1;
            public const uint Access_Read = 0;
            public const uint Access_ReadWrite = 2;

            /// <summary>
            /// Command ids sent through EdsSendCommand.
            /// </summary>
            public const uint CameraCommand_TakePicture = 0x0;
            public const uint CameraCommand_PressShutterButton = 0x4;
            public const uint CameraCommand_DoEvfAf = 0x102;
            public const uint CameraCommand_MovieSelectSwON = 0x107;
            public const uint CameraCommand_MovieSelectSwOFF = 0x108;

            public const uint EvfAf_OFF = 0;
            public const uint EvfAf_ON = 1;

            /// <summary>
            /// Parameters for the press-shutter command; the NonAF variants fire without autofocus.
            /// </summary>
            public const uint ShutterButton_OFF = 0x0;
            public const uint ShutterButton_Halfway = 0x1;
            public const uint ShutterButton_Completely = 0x3;
            public const uint ShutterButton_Halfway_NonAF = 0x10001;
            public const uint ShutterButton_Completely_NonAF = 0x10003;

            /// <summary>
            /// Number of children of a camera, volume or folder handle, used by every card walk.
            /// </summary>
            [DllImport(DLL)]
            public static extern uint EdsGetChildCount(nint inRef, out uint outCount);

            /// <summary>
            /// Returns a child handle the caller must release with EdsRelease.
            /// </summary>
            [DllImport(DLL)]
            public static extern uint EdsGetChildAtIndex(nint inRef, int inIndex, out nint outRef);

            /// <summary>
            /// Ansi charset is needed for the fixed-size name buffer in EdsDirectoryItemInfo.
            /// </summary>
            [DllImport(DLL, CharSet = CharSet.Ansi)]
            public static extern uint EdsGetDirectoryItemInfo(nint inRef, out EdsDirectoryItemInfo outInfo);

            /// <summary>
            /// Reads inReadSize bytes of the item into the given stream.
            /// </summary>
            [DllImport(DLL)]
            public static extern uint EdsDownload(nint inRef, ulong inReadSize, nint outStream);

            [DllImport(DLL)]
            public static extern uint EdsDownloadComplete(nint inRef);

            [DllImport(DLL)]
            public static extern uint EdsDownloadCancel(nint inRef);

            /// <summary>
            /// The file name is marshalled as an ANSI string.
            /// </summary>
            [DllImport(DLL, CharSet = CharSet.Ansi)]
            public static extern uint EdsCreateFileStream(string inFileName, uint inCreateDisposition, uint inDesiredAccess, out nint outStream);

            /// <summary>
            /// Releases any EDSDK reference: camera children, items and streams.
            /// </summary>
            [DllImport(DLL)]
            public static extern uint EdsRelease(nint inRef);

            /// <summary>
            /// Reads a 4-byte property value into outData.
            /// </summary>
            [DllImport(DLL)]
            public static extern uint EdsGetPropertyData(nint inRef, uint inPropertyID, int inParam, int inPropertySize, out uint outData);

            /// <summary>
            /// Writes a 4-byte property value taken by reference.
            /// </summary>
            [DllImport(DLL)]
            public static extern uint EdsSetPropertyData(nint inRef, uint inPropertyID, int inParam, int inPropertySize, ref uint inData);

            /// <summary>
            /// Sends a camera command with one integer parameter.
            /// </summary>
            [DllImport(DLL)]
            public static extern uint EdsSendCommand(nint inRef, uint inCommand, int inParam);

            /// <summary>
            /// Passes the capacity struct by value.
            /// </summary>
            [DllImport(DLL)]
            public static extern uint EdsSetCapacity(nint inRef, EdsCapacity inCapacity);

            /// <summary>
            /// Field order and 32-bit sizes must match the native struct passed by value.
            /// </summary>
            public struct EdsCapacity
            {
                public int NumberOfFreeClusters;
                public int BytesPerSector;
                public int Reset;
            }

            /// <summary>
            /// Layout must match the native item-info struct: a fixed 256-byte ANSI name and
            /// Pack=4.
            /// </summary>
            [StructLayout(LayoutKind.Sequential, Pack = 4)]
            public struct EdsDirectoryItemInfo
            {
                /// <summary>
                /// 64-bit size, passed straight to EdsDownload.
                /// </summary>
                public ulong Size;
                public int IsFolder;
                public uint GroupID;
                public uint Option;
                /// <summary>
                /// Marshalled as a 256-byte ANSI buffer, matching the Ansi charset on
                /// EdsGetDirectoryItemInfo.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
                public string SzFileName;
                public uint Format;
                /// <summary>
                /// Raw timestamp compared as an unsigned integer when choosing the newest file.
                /// </summary>
                public uint DateTime;
            }
        }
    }
}
