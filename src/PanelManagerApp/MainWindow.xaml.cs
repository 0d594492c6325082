using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PanelManager;
using PanelManager.Interop;
using PanelManager.Orchestration;
using PanelManager.Profiles;
using PanelManager.Sim;

namespace PanelManagerApp;

public partial class MainWindow : Window
{
    /// <summary>
    /// The same identity is passed to both the detection poll and the sequencer; they must agree or
    /// placement and the LCD annunciator disagree.
    /// </summary>
    private const string LcdName = "Type-C";
    private const string LcdManufacturer = "RTK";
    private const ushort LcdProductId = 8817;
    private const int LcdWidth = 2560;
    private const int LcdHeight = 720;

    private readonly SimConnectManager _sim = new();
    private readonly PopOutSequencer _sequencer;
    /// <summary>
    /// Drives reconnection, LCD detection and button state.
    /// </summary>
    private readonly DispatcherTimer _poll = new() { Interval = TimeSpan.FromSeconds(2) };

    private AircraftProfile? _currentProfile;
    private bool _lcdDetected;
    private bool _busy;

    private readonly Brush _good = MakeBrush("#33D17A");
    private readonly Brush _idle = MakeBrush("#5A6472");
    private readonly Brush _accent = MakeBrush("#3B9EFF");
    private readonly Brush _screenOn = MakeBrush("#0B2E1C");
    private readonly Brush _screenTextOn = MakeBrush("#33D17A");
    private readonly Brush _screenOff = MakeBrush("#12161C");

    // Dev mode OFF for release. Flip to true for the calibration / diagnostics drawer.
    private const bool DevMode = false;
    private DispatcherTimer? _calTimer;
    private int _calSecondsLeft;
    private BitmapSource? _lcdImgColor;
    private BitmapSource? _lcdImgGray;

    // Selected seat: false = Captain, true = First Officer.
    private bool _firstOfficer;

    // A prompt shown for an available update — held so it can be dismissed programmatically.
    private PromptWindow? _updatePromptWin;

    // Bezel confirmation — profiles for aircraft with a known overlay wait for the user to
    // confirm the overlay is on before the panels are placed.
    private readonly HashSet<string> _overlayConfirmed = new(StringComparer.OrdinalIgnoreCase);
    private PromptWindow? _overlayPromptWin;

    // Flight-ready grace: wait 8 s after the ready event before the run starts.
    private const int FlightReadyGraceMs = 8000;
    private DateTime _flightReadyAt;

    // Set when pop-outs already exist at flight ready, so the automatic run resets them first.
    private bool _autoRunNeedsReset;

    private CancellationTokenSource? _cts;

    // Esc cancels the grace countdown or an in-flight run (registered while one is waiting).
    private const int AbortHotkeyId = 0xB007;
    private bool _abortHotkeyArmed;
    private volatile bool _countdownAbort;

    // Run progress: total panels, completed count, time estimation.
    private DateTime _runStarted;
    private int _runTotal;
    private int _runDone;
    private DateTime _panelStartedAt;
    private bool _panelInProgress;
    /// <summary>
    /// Seed estimate in seconds for the first panel of a run, before any timing has been measured.
    /// </summary>
    private double _avgPanelSeconds = 14;
    private int _measuredPanels;

    // Window controls and the run progress popout.
    private bool _pinned;
    private RunToast? _toast;
    private bool _restorePinAfterRun;
    // Minimised while the app drives the sim's mouse and camera, restored when the run ends.
    private WindowState _preRunWindowState;
    private readonly Dictionary<string, (Border Card, TextBlock Title, TextBlock State)> _tiles = new(StringComparer.OrdinalIgnoreCase);
    private readonly MaskWindow _mask = new();
    private readonly List<GaugeWindow> _gauges = new();
    private readonly List<ImageWindow> _imageWins = new();
    private readonly HashSet<string> _imagesShown = new(StringComparer.OrdinalIgnoreCase);
    private readonly DispatcherTimer _runClock = new() { Interval = TimeSpan.FromMilliseconds(250) };

    private double _lastTasCal = double.MinValue;

    // --- X-Plane adapter ---
    private readonly XPlaneAdapter _xplane = new();

    // Latest X-Plane frame, written by the adapter thread and consumed by the UI thread's
    // per-render-frame smoother — instruments animate between X-Plane's frames.
    private readonly object _xpDataLock = new();
    private SimConnectManager.FlightData _xpLatest;
    private volatile bool _xpHasData;
    private SimConnectManager.FlightData _xpSmooth;
    private bool _xpSmoothValid;
    private long _xpLastFrameTicks;
    private bool _xpAnyData;

    private int _fpsCount;
    private long _fpsWindowStart;
    private TimeSpan _xpLastRenderingTime;

    // Pop-out capture: which window handles of X-Plane's process have been seen during the
    // current capture, and which panels have been captured.
    private readonly HashSet<string> _xpCaptured = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<string> _xpCommandsFired = new(StringComparer.OrdinalIgnoreCase);
    private readonly HashSet<nint> _xpSeenWindows = new();
    private DispatcherTimer? _xpWatch;

    public MainWindow()
    {
        InitializeComponent();
        // Gauge and image windows, the mask, the prompts and the toast are separate top-level
        // windows; they are closed with the main window, or they would keep the app running.
        Closed += (_, _) =>
        {
            foreach (var g in _gauges) g.Close();
            foreach (var w in _imageWins) w.Close();
            _mask.Close();
            HideOverlayPrompt();
            _updatePromptWin?.Close();
            _toast?.Close();
        };
        LoadProfiles();
        _ = CheckProfileUpdatesAsync();
        LoadBrandLogo();
        LoadLcdImage();
        if (!DevMode) DevPanel.Visibility = Visibility.Collapsed;

        // NOTE: do NOT set MinWidth here. Loaded reads the measured ActualHeight.
        MinHeight = 0;
        // Height is sized to the content once. Loaded then fixes that height as the minimum and
        // switches to manual sizing, so the user can resize but not make the window shorter than
        // its content.
        SizeToContent = SizeToContent.Height;   // measure once for the minimum height
        Loaded += (_, _) =>
        {
            MinHeight = ActualHeight;           // measured min height
            SizeToContent = SizeToContent.Manual;
        };

        _sequencer = new PopOutSequencer(_sim)
        {
            LcdMonitorName = LcdName,
            LcdManufacturerCode = LcdManufacturer,
            LcdProductId = LcdProductId,
            LcdWidth = LcdWidth,
            LcdHeight = LcdHeight,
        };

        _sim.Connected += (_, _) => OnUi(UpdateSimStatus);
        _sim.Disconnected += (_, _) => OnUi(UpdateSimStatus);
        _sim.AircraftChanged += (_, e) => OnUi(() => OnAircraftChanged(e.Title));
        _sim.FlightReady += (_, _) => OnUi(OnFlightReady);
        _sim.FlightEnded += (_, _) => OnUi(() => SetStatus("Flight ended."));
        _sim.CameraViewChanged += (_, v) => OnUi(() =>
        {
            CamLiveText.Text = $"cam: {v.type}/{v.index}";
            DevLog($"[cam] view changed -> type={v.type} index={v.index}");
        });
        _sim.CameraPitchYawChanged += (_, py) => OnUi(() => CamLiveText.Text = $"cam p={py.pitch:F1} y={py.yaw:F1}");
        _sim.Log += (_, msg) => OnUi(() => OnEngineLog(msg));
        // Data flow moved to the render-frame smoother; the handler stays for future consumers.
        _sim.FlightDataChanged += (_, _) => { };
        _sequencer.Log += (_, msg) => OnUi(() => OnEngineLog(msg));
        TouchClickAssist.Log += msg => OnUi(() => DevTrace(msg));
        _sequencer.PanelState += (_, e) => OnUi(() => SetTileState(e.PanelName, e.State));

        _xplane.Log += (_, m) => OnUi(() => DevTrace(m));
        _xplane.Connected += (_, _) => OnUi(UpdateSimStatus);
        _xplane.Disconnected += (_, _) => OnUi(UpdateSimStatus);
        _xplane.AircraftChanged += (_, e) => OnUi(() => OnXPlaneAircraft(e.Icao, e.Model));
        // Runs ON the adapter thread — just park the newest frame; the UI thread's render
        // loop smoothes it (see XpSmoothFrame).
        _xplane.FlightDataUpdated += (_, d) =>
        {
            // SimConnect, when also connected, always wins the instruments.
            if (_sim.IsConnected) return;
            // Mapping runs on the adapter thread. Only the finished struct is published, under the
            // lock.
            var fd = MapXPlaneData(d);
            lock (_xpDataLock) { _xpLatest = fd; _xpHasData = true; }
        };
        // One sample per render frame; a repeated rendering time is skipped.
        CompositionTarget.Rendering += (_, e) =>
        {
            if (e is RenderingEventArgs re)
            {
                // Rendering can fire more than once for the same composition frame. Comparing
                // RenderingTime keeps the smoother to one step per frame, which keeps dt
                // meaningful.
                if (re.RenderingTime == _xpLastRenderingTime) return; // duplicate render
                _xpLastRenderingTime = re.RenderingTime;
            }
            XpSmoothFrame();
        };
        // Started only after all adapter handlers are attached, so no early event is missed.
        _xplane.Start();

        _poll.Tick += (_, _) => Poll();
        _poll.Start();
        _runClock.Tick += (_, _) => UpdateRunProgressText();

        ShowTab(PanelsTab);
        UpdateSeatSegments();
        VersionText.Text = $"LanteRio Display Unit Manager " +
                           $"v{System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "1.0.0"}" +
                           $" · profile library v{ProfileStore.Version}";
        RefreshGaugesTab();
        // The first poll runs now so the annunciators are right before the timer's first 2 s tick.
        Poll();
    }

    // --- Header + profile store ---

    // Logo pack: square mark goes in the top-left tile; a wide wordmark is shown large in its place.
    private void LoadBrandLogo()
    {
        try
        {
            var path = Path.Combine(AppContext.BaseDirectory, "Assets", "branding", "logo.png");
            if (!File.Exists(path)) return;
            var bmp = new BitmapImage();
            // OnLoad reads the file completely at EndInit, so the file is not held open. Freezing
            // makes the bitmap shareable and immutable.
            bmp.BeginInit(); bmp.CacheOption = BitmapCacheOption.OnLoad;
            bmp.UriSource = new Uri(path); bmp.EndInit(); bmp.Freeze();
            // An aspect ratio above 1.6 counts as a wordmark: 400×200 (2.0) replaces the tile,
            // while 200×200 goes inside it.
            if (bmp.PixelHeight > 0 && (double)bmp.PixelWidth / bmp.PixelHeight > 1.6)
            {
                LogoWideImage.Source = bmp;
                LogoWideImage.Visibility = Visibility.Visible;
                LogoTile.Visibility = Visibility.Collapsed;
            }
            else
            {
                LogoImage.Source = bmp;
                LogoImage.Visibility = Visibility.Visible;
                LogoFallbackText.Visibility = Visibility.Collapsed;
            }
        }
        catch { /* keep the text fallback */ }
    }

    private void LoadProfiles()
    {
        try
        {
            ProfileStore.Load();
            ProfilesLoadedText.Text = $"{ProfileStore.Count} profiles" +
                (ProfileStore.UserProfileCount > 0 ? $" ({ProfileStore.UserProfileCount} user)" : "");
            SetStatus($"Loaded {ProfileStore.Count} aircraft profiles (library v{ProfileStore.Version}).");
            DevLog("[profiles] source: " + ProfileStore.SourceDescription);
            if (ProfileStore.UserProfileError != null) DevLog("[profiles] " + ProfileStore.UserProfileError);
        }
        catch (Exception ex)
        {
            ProfilesLoadedText.Text = "profiles error";
            SetStatus("Profile load failed: " + ex.Message);
            MessageBox.Show(ex.Message, "Could not load profiles.json", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private async Task CheckProfileUpdatesAsync(bool startupDelay = true, bool interactive = false)
    {
        // At startup, let the window settle before checking for a newer profile library.
        if (startupDelay) await Task.Delay(3000);
        // Null covers both no update and an unreachable server, which is why the interactive
        // message names both.
        var info = await ProfileUpdater.CheckAsync(msg => OnUi(() => DevLog(msg)));
        if (info == null)
        {
            if (interactive) OnUi(() => SetStatus($"Profiles are up to date (library v{ProfileStore.Version}) — or the check could not reach the server."));
            return;
        }
        OnUi(() =>
        {
            DevLog($"[update] profiles v{info.Version} available (local v{ProfileStore.Version})");
            // Only one update prompt is kept; a newer check replaces an old one.
            _updatePromptWin?.Close();                // never stack stale prompt windows
            var notes = (string.IsNullOrWhiteSpace(info.Notes)
                ? "An updated aircraft profile library is available."
                : info.Notes) + "\n\nYour own profiles.user.json is never modified by updates.";
            var prompt = new PromptWindow("PROFILE UPDATE", $"Aircraft profiles v{info.Version} available", notes,
                "Update now", "Later");
            prompt.Confirmed += async (_, _) => { _updatePromptWin = null; await ApplyProfileUpdateAsync(info); };
            prompt.Dismissed += (_, _) => _updatePromptWin = null;
            _updatePromptWin = prompt;
            prompt.Show();
        });
    }

    private async Task ApplyProfileUpdateAsync(ProfileUpdater.UpdateInfo info)
    {
        SetStatus("Updating profiles…");
        try
        {
            await ProfileUpdater.ApplyAsync(info);
            // Reloaded from disk so the running store matches the installed file, then the current
            // aircraft is re-matched against it.
            LoadProfiles();   // installed file is the freshest copy
            if (_sim.IsConnected && !string.IsNullOrEmpty(_sim.CurrentAircraftTitle))
                OnAircraftChanged(_sim.CurrentAircraftTitle);
            SetStatus($"Profiles updated to v{ProfileStore.Version}.");
        }
        catch (Exception ex)
        {
            SetStatus("Profile update failed — keeping current profiles.");
            DevLog("[update] " + ex.Message);
        }
    }

    private void ReloadButton_Click(object sender, RoutedEventArgs e)
    {
        LoadProfiles();
        if (_sim.IsConnected && !string.IsNullOrEmpty(_sim.CurrentAircraftTitle))
            OnAircraftChanged(_sim.CurrentAircraftTitle);
    }

    // ---- LCD screen rendering ----

    private void LoadLcdImage()
    {
        try
        {
            var color = new BitmapImage(new Uri("pack://application:,,,/Assets/lcd.png", UriKind.Absolute));
            // The grey copy is derived once from the colour image and shown dimmed while no
            // display is detected.
            var gray = new FormatConvertedBitmap(color, PixelFormats.Gray8, null, 0);
            _lcdImgColor = color;
            _lcdImgGray = gray;
            LcdImage.Visibility = Visibility.Visible;
            LcdSilhouette.Visibility = Visibility.Collapsed;
            LcdImage.Source = _lcdImgGray;       // neutral preview until the display is detected
            LcdImage.Opacity = 0.35;
        }
        catch
        {
            _lcdImgColor = null;
            _lcdImgGray = null;
            LcdImage.Visibility = Visibility.Collapsed;
            LcdSilhouette.Visibility = Visibility.Visible; // widescreen glyph fallback
        }
    }

    // ---- Calibration helper (dev) ----

    private void CalibrateButton_Click(object sender, RoutedEventArgs e)
    {
        // Only one countdown at a time; the button stays disabled until the capture.
        if (_calTimer != null) return;  // one already running
        _calSecondsLeft = 4;
        CalibrateButton.IsEnabled = false;
        SetStatus($"Calibrating — hover the panel in the sim... {_calSecondsLeft}");
        _calTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _calTimer.Tick += (_, _) =>
        {
            _calSecondsLeft--;
            if (_calSecondsLeft > 0) { SetStatus($"Calibrating — hover the panel in the sim... {_calSecondsLeft}"); return; }
            _calTimer!.Stop();
            _calTimer = null;
            CalibrateButton.IsEnabled = true;
            CaptureCalibration();
        };
        _calTimer.Start();
    }

    private void CaptureCalibration()
    {
        var (_, hWnd) = NativeMethods.FindSimWindow();
        if (hWnd == IntPtr.Zero) { DevLog("[cal] MSFS window not found"); SetStatus("Calibration failed — sim window not found."); return; }
        NativeMethods.GetCursorPos(out var p);
        NativeMethods.GetClientRect(hWnd, out var rc);
        var origin = new NativeMethods.POINT { X = 0, Y = 0 };
        NativeMethods.ClientToScreen(hWnd, ref origin);
        // Fractions of the sim's client area. A cursor at (960, 540) in a 1920×1080 client area
        // gives 0.5, 0.5. A zero-sized client area gives Infinity or NaN, which the 0..1 check
        // below rejects.
        double sx = (double)(p.X - origin.X) / rc.Right;
        double sy = (double)(p.Y - origin.Y) / rc.Bottom;
        var snippet = $"\"sourceXPercent\": {sx:F4},{Environment.NewLine}\"sourceYPercent\": {sy:F4},";
        DevLog($"[cal] cursor=({p.X},{p.Y}) clientOrigin=({origin.X},{origin.Y}) " +
               $"clientSize=({rc.Right}x{rc.Bottom})");
        DevLog(snippet);
        bool valid = sx >= 0 && sx <= 1 && sy >= 0 && sy <= 1;
        if (!valid) DevLog("[cal] WARNING: outside 0..1 — cursor was not over the sim window.");
        try
        {
            // The clipboard can be held by another process and throw; the values stay in the log
            // either way.
            System.Windows.Clipboard.SetText(snippet);
            SetStatus(valid ? $"Captured {sx:F4}, {sy:F4} — copied to clipboard."
                            : "Captured OUT-OF-BOUNDS values — hover the sim window and retry.");
        }
        catch { SetStatus($"Captured {sx:F4}, {sy:F4} (clipboard unavailable)."); }
    }

    private void LogTasCalibration()
    {
        DevLog($"[tascal] AIRSPEED TRUE CALIBRATE ANGLE = {_lastTasCal:F2} deg");
    }

    private void DisplaysButton_Click(object sender, RoutedEventArgs e)
    {
        DevLog("[disp] Connected displays:");
        try { foreach (var d in DisplayDetection.GetAllDisplays()) DevLog($"[disp]   {d}"); }
        catch (Exception ex) { DevLog("[disp] error: " + ex.Message); }
    }

    private void WindowsButton_Click(object sender, RoutedEventArgs e)
    {
        var (proc, main) = NativeMethods.FindSimWindow();
        if (proc == null) { DevLog("[diag] MSFS process not found"); return; }
        DevLog($"[diag] process: {proc.ProcessName} (pid {proc.Id}), chosen hWnd: 0x{main:X}");

        DevLog("[diag] --- ALL top-level windows (including invisible) ---");
        foreach (var h in NativeMethods.GetProcessWindowsAll(proc.Id))
            DevLog("[diag] " + NativeMethods.DescribeWindow(h) + (h == main ? "  <== MAIN" : ""));

        DevLog("[diag] --- CHILD windows of the sim main window ---");
        int childCount = 0;
        foreach (var c in NativeMethods.GetChildWindows(main))
        { DevLog("[diag]   child " + NativeMethods.DescribeWindow(c)); childCount++; }
        if (childCount == 0) DevLog("[diag]   (none)");
    }

    private void TraceButton_Click(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        if (_currentProfile == null) { DevLog("[trace] no matching profile loaded"); return; }
        var profile = _currentProfile;
        _busy = true;
        UpdateResetEnabled();
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        StopButton.IsEnabled = true;
        StopButton.Visibility = Visibility.Visible;
        // Trace work runs off the UI thread; the finally block restores the controls even if
        // tracing throws.
        Task.Run(() =>
        {
            try { _sequencer.TraceClickPoints(profile, ct); }
            finally
            {
                _busy = false;
                OnUi(() =>
                {
                    DisarmAbortHotkey();
                    StopButton.Visibility = Visibility.Collapsed;
                    UpdateResetEnabled();
                });
            }
        });
    }

    private void ApplyFramingButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_sim.IsConnected) { DevLog("[cam] not connected"); return; }
        var parts = FramingBox.Text.Split(',');
        // Missing or unparsable fields become null and fall back to defaults below.
        double? Num(int i) => i < parts.Length && double.TryParse(parts[i].Trim(), out var d) ? d : null;
        double? zoom = Num(0), height = Num(1), pitch = Num(2), yaw = Num(3);
        // Reset first so repeated tests don't stack, then frame, then (optionally) point.
        Task.Run(() =>
        {
            // Reset first, with pauses between steps so each camera change can apply before the
            // next.
            _sim.RequestCameraReset();
            Thread.Sleep(600);
            _sim.SetCameraFraming(zoom, height);
            Thread.Sleep(400);
            bool pointed = true;
            if (pitch is not null || yaw is not null)
                pointed = _sequencer.PointCamera(pitch ?? 0, yaw ?? 0);
            OnUi(() => DevLog(
                $"[cam] framing applied: z={zoom} h={height} p={pitch} y={yaw}" +
                (pointed ? "" : "  (POINTING DID NOT SETTLE)") + Environment.NewLine +
                $"\"cameraFraming\": {{ \"zoomPercent\": {zoom ?? 50}, \"heightPercent\": {height ?? 50}, " +
                $"\"pitchDegrees\": {pitch ?? 0}, \"yawDegrees\": {yaw ?? 0} }},"));
        });
    }

    private void EyepointTestButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_sim.IsConnected) { DevLog("[eyepoint] not connected"); return; }
        Task.Run(() =>
        {
            var (_, hWnd) = NativeMethods.FindSimWindow();
            // Eyepoint keys go to the focused window, so the sim is brought to the front first.
            if (hWnd != IntPtr.Zero) NativeMethods.EnsureForeground(hWnd, 2000);
            Thread.Sleep(200);
            _sim.ResetEyepoint();
            Thread.Sleep(500);
            _sim.NudgeEyepoint(SimConnectManager.EyepointDirection.Forward, 10);
            _sim.NudgeEyepoint(SimConnectManager.EyepointDirection.Left, 10);
            OnUi(() => DevLog("[eyepoint] reset, then FORWARD x10 + LEFT x10 sent — " +
                              "did the view move forward and left?"));
        });
    }

    private void DragTestButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_sim.IsConnected) { DevLog("[drag] not connected"); return; }
        Task.Run(() =>
        {
            var (_, hWnd) = NativeMethods.FindSimWindow();
            if (hWnd == IntPtr.Zero) { OnUi(() => DevLog("[drag] sim window not found")); return; }
            NativeMethods.EnsureForeground(hWnd, 2000);
            Thread.Sleep(200);
            var before = _sim.LastPitchYaw;
            MouseInput.FreelookDrag(300, 300, 10, 15);
            Thread.Sleep(500);
            var after = _sim.LastPitchYaw;
            OnUi(() => DevLog($"[drag] pitch/yaw before=({before.pitch:F1},{before.yaw:F1}) " +
                              $"after=({after.pitch:F1},{after.yaw:F1}) — " +
                              $"did the VIEW visibly rotate, and did the numbers change?"));
        });
    }

    private void ResetViewButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_sim.IsConnected) { DevLog("[cam] not connected"); return; }
        _sim.RequestCameraReset();
        DevLog("[cam] CAMERA REQUEST ACTION=1 sent — did the cockpit view reset?");
    }

    private void SetCameraButton_Click(object sender, RoutedEventArgs e)
    {
        if (!_sim.IsConnected) { DevLog("[cam] not connected"); return; }
        if (!int.TryParse(CamTypeBox.Text, out var type) || !int.TryParse(CamIndexBox.Text, out var index))
        { DevLog("[cam] type/index must be integers"); return; }
        _sim.SetCameraView(type, index);
        DevLog($"[cam] set -> type={type} index={index}");
    }

    // --- Dev output ---

    private void DevLog(string line)
    {
        DevOutput.AppendText(line + Environment.NewLine);
        DevOutput.ScrollToEnd();
    }

    private void DevTrace(string line)
    {
        // No-op in the release UI (DevOutput is collapsed) — avoids flooding the TextBox.
        return;
    }

    // --- Polling / status ---

    private void Poll()
    {
        // Reconnection is attempted from the poll, so a sim started after the app is picked up
        // within about 2 s.
        if (!_sim.IsConnected) _sim.TryConnect();
        RefreshLcd();
        UpdateSimStatus();
        UpdateResetEnabled();
    }

    private void RefreshLcd()
    {
        DisplayInfo? found = null;
        try
        {
            found = DisplayDetection.FindDisplay(LcdName, LcdManufacturer, LcdProductId,
                LcdWidth, LcdHeight);
        }
        catch { /* ignore; treat as not found */ }

        bool live = found != null;
        // Only touch the UI when the detection state actually changes — and repaint the
        // whole LCD screen so the preview, the placeholder and the silhouette never go out of sync.
        if (live == _lcdDetected) return;
        _lcdDetected = live;
        if (live)
        {
            if (_lcdImgColor != null) { LcdImage.Source = _lcdImgColor; LcdImage.Opacity = 1.0; }
            LcdBezel.BorderBrush = _accent;
            LcdScreen.Background = _screenOn;
            LcdScreenText.Text = "ON";
            LcdScreenText.Foreground = _screenTextOn;
            LcdDot.Fill = _good;
            // found is non-null whenever live is true.
            LcdText.Text = $"{found!.Width}×{found.Height}";
            LcdText.Foreground = _good;
        }
        else
        {
            if (_lcdImgGray != null) { LcdImage.Source = _lcdImgGray; LcdImage.Opacity = 0.35; }
            LcdBezel.BorderBrush = _idle;
            LcdScreen.Background = _screenOff;
            LcdScreenText.Text = "OFF";
            LcdScreenText.Foreground = _idle;
            LcdDot.Fill = _idle;
            LcdText.Text = "Not detected";
            LcdText.Foreground = _idle;
        }
    }

    private void UpdateSimStatus()
    {
        if (_sim.IsConnected)
        {
            SimDot.Fill = _good;
            SimText.Text = _sim.Variant switch
            {
                SimVariant.Fs2020 => "MSFS 2020",
                SimVariant.Fs2024 => "MSFS 2024",
                _ => "Connected"
            };
        }
        else if (_xplane.IsConnected)
        {
            SimDot.Fill = _good;
            // Version 12000 and above is shown as 12, any other positive value as 11, and 0 gives
            // the generic label.
            SimText.Text = _xplane.XPlaneVersion >= 12000 ? "X-Plane 12" :
                           _xplane.XPlaneVersion > 0 ? "X-Plane 11" : "X-Plane";
        }
        else
        {
            // Neither sim connected: everything tied to the aircraft is reset, including the
            // profile, the overlay prompt and the tiles.
            SimDot.Fill = _idle;
            SimText.Text = "Not connected";
            AircraftDot.Fill = _idle;
            AircraftText.Text = "No aircraft loaded";
            ProfileText.Text = "";
            _currentProfile = null;
            HideOverlayPrompt();
            SeatPanel.Visibility = Visibility.Collapsed;
            RefreshPanelTiles();
            UpdateOverlayAnnunciator();
            RefreshGaugesTab();
        }
        UpdateResetEnabled();
    }

    private void OnAircraftChanged(string title) =>
        ApplyAircraft(title, _sim.CurrentAtcModel, _sim.Variant == SimVariant.Fs2024 ? "fs2024" : "fs2020");

    // Shared by SimConnect and the plugin connections: set the annunciator, profile-match
    // with matcher diagnostics, and refresh the tiles.
    private void ApplyAircraft(string title, string modelCode, string simTag)
    {
        // Closed first, so a confirmation cannot apply to an aircraft other than the one it was
        // shown for.
        HideOverlayPrompt();   // a prompt outliving the aircraft is a wrong-overlay hazard
        AircraftText.Text = title;
        AircraftDot.Fill = _good;
        var previous = _currentProfile;
        _currentProfile = ProfileStore.FindForAircraft(title, modelCode, simTag, out var side);
        // A different aircraft's panels and gauges shouldn't linger — and it needs confirming too.
        if (previous != null && (_currentProfile == null || ProfileKey(_currentProfile) != ProfileKey(previous)))
        {
            ClearGaugesAndMask();
            // … and the X-Plane capture belongs to the previous aircraft too.
            StopXPlaneCapture();
        }
        if (_currentProfile == null)
        {
            DevLog($"[match] no profile matched. Looking for: title='{title}' " +
                   $"model='{modelCode}' sim='{simTag}'");
            foreach (var p in ProfileStore.All)
                DevLog($"[match]   candidate '{p.ProfileName}' sim='{p.Sim ?? "any"}' " +
                       $"titlePrefixes=[{string.Join(", ", p.TitlePrefixes ?? Array.Empty<string>())}] " +
                       $"atcModels=[{string.Join(", ", p.AtcModels ?? Array.Empty<string>())}]");
        }
        ProfileText.Text = _currentProfile != null ? "Profile: " + _currentProfile.ProfileName + (side != null ? " (" + side + ")" : "") : "Aircraft not currently supported";
        if (_currentProfile == null)
            SetStatus($"‘{title}’ isn't supported yet — look out for updates: new aircraft are added regularly.");
        // Re-applied on every match so a newly loaded profile honours the seat already chosen.
        _currentProfile?.ApplySeat(_firstOfficer);
        SeatPanel.Visibility = _currentProfile?.SupportsSeatSwap == true ? Visibility.Visible : Visibility.Collapsed;
        // Custom profiles shouldn't throw: warn about swap pairs that aren't
        // pairs or that name a panel that doesn't exist.
        if (_currentProfile?.SupportsSeatSwap == true)
        {
            foreach (var pair in _currentProfile.FirstOfficerSwaps!)
            {
                if (pair == null || pair.Length != 2)
                {
                    var msg = $"Profile '{_currentProfile.ProfileName}': " +
                        $"a firstOfficerSwaps entry has {(pair?.Length ?? 0)} name(s) — each entry " +
                        $"must be a PAIR of two panel names, e.g. [\"PFD\", \"ND\"]. It will not swap.";
                    DevLog("[profiles] " + msg);
                    SetStatus(msg);
                    continue;
                }
                foreach (var name in pair)
                    if (!_currentProfile.Panels.Exists(pp => string.Equals(pp.Name, name, StringComparison.OrdinalIgnoreCase)))
                    {
                        var msg = $"Profile '{_currentProfile.ProfileName}': " +
                            $"firstOfficerSwaps names panel '{name}' which does not exist " +
                            $"— that pair will not swap. Fix the name in the profile.";
                        DevLog("[profiles] " + msg);
                        SetStatus(msg);
                    }
            }
        }
        UpdateSeatSegments();
        RefreshPanelTiles(keepStates: false);
        UpdateOverlayAnnunciator();
        RefreshGaugesTab();
        UpdateResetEnabled();
    }

    private void SeatCaptButton_Click(object sender, RoutedEventArgs e) => SetSeat(false);
    private void SeatFoButton_Click(object sender, RoutedEventArgs e) => SetSeat(true);

    private void SetSeat(bool firstOfficer)
    {
        // Re-selecting the current seat only repaints the buttons.
        if (_firstOfficer == firstOfficer) { UpdateSeatSegments(); return; }
        _firstOfficer = firstOfficer;
        UpdateSeatSegments();
        var p = _currentProfile;
        // ApplySeat returning false means the layout did not change, so nothing is moved.
        if (p == null || !p.ApplySeat(_firstOfficer)) return;
        // Panels already on the display move to the other seat in one shot.
        if (_sequencer.HasPlacedPanels || _gauges.Count > 0)
        {
            _sequencer.RepositionPlacedPanels();
            UpdateGaugesAndMask(p);
        }
        RefreshPanelTiles(keepStates: true);
        SetStatus(_firstOfficer ? "First Officer layout." : "Captain layout.");
    }

    private void UpdateSeatSegments()
    {
        var accent = Hex("#53A9F7");
        var onAccent = Hex("#0B2A45");
        var muted = Hex("#54637A");
        SeatCaptButton.Background = _firstOfficer ? Brushes.Transparent : accent;
        SeatCaptButton.Foreground = _firstOfficer ? muted : onAccent;
        SeatFoButton.Background = _firstOfficer ? accent : Brushes.Transparent;
        SeatFoButton.Foreground = _firstOfficer ? onAccent : muted;
    }

    private static string ProfileKey(AircraftProfile p) => p.Sim + "|" + p.ProfileName;

    // --- Flight-ready grace + bezel confirmation ---

    // Runs on every ready event: panels that are already placed are adopted without a re-pop;
    // otherwise the overlay prompt or the grace countdown leads into the run.
    private async void OnFlightReady()
    {
        SetStatus("Flight ready.");
        if (_currentProfile == null)
        {
            SetStatus($"‘{_sim.CurrentAircraftTitle}’ isn't supported yet — look out for updates: new aircraft are added regularly.");
            return;
        }
        _flightReadyAt = DateTime.UtcNow;
        var profile = _currentProfile;
        // A non-null result means the sequencer took over pop-outs already on the display. That
        // counts as the bezel being confirmed and skips the whole run.
        if (_sequencer.TryAdoptExistingPanels(profile) != null)
        {
            _overlayConfirmed.Add(ProfileKey(profile));
            UpdateOverlayAnnunciator();
            UpdateGaugesAndMask(profile);
            var (proc, hWnd) = NativeMethods.FindSimWindow();
            if (proc != null && hWnd != IntPtr.Zero)
                TouchClickAssist.Enable(proc.Id, hWnd);
            SetStatus("Adopted already-placed panels — no re-pop needed.");
            return;
        }

        // Pop-outs existing at ready time are recorded now, so the automatic run after the prompt
        // or grace wait clears them first.
        _autoRunNeedsReset = _sequencer.CountExistingPopOuts() > 0;
        if (profile.ConfirmOverlay && !_overlayConfirmed.Contains(ProfileKey(profile)))
        {
            ShowOverlayPrompt(profile);   // the "place panels" button continues the run
            return;
        }
        // Cancelled by Esc: nothing runs until the user presses Reset.
        if (!await CountdownAsync(FlightReadyGraceMs)) return;
        // The grace wait may end early because a run started or the aircraft changed; neither
        // should start a second run.
        if (_busy || _currentProfile == null) return;   // run started elsewhere, or cancelled
        RunSequence(reset: _autoRunNeedsReset);
    }

    private void ShowOverlayPrompt(AircraftProfile profile)
    {
        _overlayPromptWin?.Close();
        var msg = profile.OverlayName != null
            ? $"Mount the ‘{profile.OverlayName}’ overlay on the display, then confirm to place the panels."
            : "Mount the overlay that matches this aircraft on the display, then confirm to place the panels.";
        if (!IsXPlaneActive &&
            profile.Panels.Exists(p => !p.IsAppRendered))
            msg += "\n\n⚠ IMPORTANT: after you confirm, the app will control the camera and mouse " +
                   "to pop the displays out. Please do NOT touch your mouse or keyboard until " +
                   "all panels are placed.";
        var win = new PromptWindow("CONFIRM OVERLAY", profile.ProfileName, msg,
                                   "Overlay installed — place panels", "Not now");
        win.Confirmed += (_, _) => OnOverlayConfirmed();
        win.Dismissed += (_, _) => OnOverlayDismissed();
        _overlayPromptWin = win;
        win.Show();
        UpdateOverlayAnnunciator();
        SetStatus("Waiting for overlay confirmation…");
    }

    private void HideOverlayPrompt()
    {
        if (_overlayPromptWin == null) return;
        var w = _overlayPromptWin;
        _overlayPromptWin = null;
        w.Close(); // cleared first, so OnOverlayDismissed ignores this close
    }

    // The bezel is in — place the panels once whatever is left of the grace wait has passed.
    private async void OnOverlayConfirmed()
    {
        _overlayPromptWin = null;
        if (_currentProfile == null) return;
        _overlayConfirmed.Add(ProfileKey(_currentProfile));
        UpdateOverlayAnnunciator();
        // Grace is measured from the ready event, not from the confirm click. Confirming 3 s after
        // ready waits the remaining 5 s; confirming after 8 s or more runs at once.
        int remaining = FlightReadyGraceMs - (int)(DateTime.UtcNow - _flightReadyAt).TotalMilliseconds;
        if (remaining > 0)
        {
            // A false result means Esc cancelled the countdown; the status and toast are already
            // updated by CountdownCoreAsync.
            if (!await CountdownAsync(remaining)) return;  // cancelled
            // Re-checked after the wait, because a manual reset or an aircraft change may have
            // happened meanwhile.
            if (_busy || _currentProfile == null) return;
        }
        RunSequence(reset: _autoRunNeedsReset);
    }

    private void OnOverlayDismissed()
    {
        if (_overlayPromptWin == null) return;            // HideOverlayPrompt closed us
        _overlayPromptWin = null;
        SetStatus("Panels not placed — press Reset Panels when ready.");
    }

    // --- Run sequence ---

    private void ResetButton_Click(object sender, RoutedEventArgs e) => RunSequence(reset: true);

    private void StopButton_Click(object sender, RoutedEventArgs e)
    {
        _cts?.Cancel();
        StopButton.IsEnabled = false;
        SetStatus("Stopping...");
    }

    // Esc mid-run cancels the token; Esc mid-countdown flips a flag the countdown loop polls.
    // The hotkey only exists while a grace or run is in progress.
    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The hook is installed once the HWND exists, since WM_HOTKEY is delivered to this
        // window's message loop.
        HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(WndProcHook);
    }

    private nint WndProcHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        const int WM_HOTKEY = 0x0312;
        // Esc acts as a run stop while _busy is set; otherwise it only sets the flag the countdown
        // loop polls between ticks.
        if (msg == WM_HOTKEY && wParam.ToInt32() == AbortHotkeyId)
        {
            if (_busy)
            {
                _cts?.Cancel();
                SetStatus("Stopping (Esc pressed)...");
            }
            else
                _countdownAbort = true;
            // Marked handled so the hotkey message is not passed on to default processing.
            handled = true;
        }
        return IntPtr.Zero;
    }

    private void ArmAbortHotkey()
    {
        if (_abortHotkeyArmed) return;
        var h = new WindowInteropHelper(this).Handle;
        // Before the window has a handle, nothing is registered and _abortHotkeyArmed stays false,
        // so a later call can still arm it.
        if (h == IntPtr.Zero) return;
        // A global hotkey with no modifiers takes Esc from every application while it is
        // registered. That is why it is armed only around a countdown or a run, and released
        // afterwards.
        _abortHotkeyArmed = NativeMethods.RegisterHotKey(h, AbortHotkeyId, 0, 0x1B); // no modifiers
        if (!_abortHotkeyArmed) DevLog("[abort] could not register Esc hotkey (another app owns it?)");
    }

    private void DisarmAbortHotkey()
    {
        if (!_abortHotkeyArmed) return;
        NativeMethods.UnregisterHotKey(new WindowInteropHelper(this).Handle, AbortHotkeyId);
        _abortHotkeyArmed = false;
    }

    private void UpdateGaugesAndMask(AircraftProfile profile)
    {
        // Always cleared first, so repeated calls (seat swap, each X-Plane capture) never stack
        // duplicate windows.
        ClearGaugesAndMask();
        foreach (var p in profile.Panels)
        {
            if (p.GaugeType is not { } gt) continue;
            // This list must match the one used for mask holes below; a type missing from one
            // would be drawn under the mask or leave an empty hole.
            if (gt is not ("airspeed" or "attitude" or "altimeter" or "turn" or "heading" or "vsi"))
            { DevLog($"[gauge] '{p.Name}': type '{p.GaugeType}' not implemented yet — skipped"); continue; }
            var gauge = new GaugeWindow(_sim, gt);
            gauge.Place(_sequencer.LcdOriginX + p.TargetX, _sequencer.LcdOriginY + p.TargetY,
                p.TargetWidth, p.TargetHeight);
            _gauges.Add(gauge);
            SetTileState(p.Name, "gauge");
        }
        // Pre-rendered image panels (annunciator grids, file cards): static topmost windows.
        _imagesShown.Clear();
        foreach (var p in profile.Panels)
        {
            // A panel with both an image and a gauge type is drawn as a gauge only.
            if (p.Image == null || p.GaugeType != null) continue;
            // Relative image paths resolve against the application directory, not the working
            // directory.
            var path = Path.IsPathRooted(p.Image) ? p.Image : Path.Combine(AppContext.BaseDirectory, p.Image);
            try
            {
                var iw = new ImageWindow(path, p.ImageStretch);
                iw.Place(_sequencer.LcdOriginX + p.TargetX, _sequencer.LcdOriginY + p.TargetY,
                         p.TargetWidth, p.TargetHeight);
                _imageWins.Add(iw);
                _imagesShown.Add(p.Name);
                SetTileState(p.Name, "gauge");
            }
            catch (Exception ex) { DevLog($"[image] '{p.Name}': could not load '{path}' — {ex.Message}"); }
        }
        // The mask covers the LCD except the holes: analog gauges, shown images and placed
        // displays. While X-Plane capture runs, displays not yet captured stay covered.
        var holes = new List<(int, int, int, int, bool)>();
        foreach (var p in profile.Panels)
        {
            var gt = p.GaugeType;
            // The flag marks gauge holes as distinct from display and image holes.
            if (gt is "airspeed" or "attitude" or "altimeter" or "turn" or "heading" or "vsi")
                holes.Add((p.TargetX, p.TargetY, p.TargetWidth, p.TargetHeight, true));
            else if (p.Image != null)
            { if (_imagesShown.Contains(p.Name)) holes.Add((p.TargetX, p.TargetY, p.TargetWidth, p.TargetHeight, false)); }
            else if (p.GaugeType == null &&
                     (!IsXPlaneActive || _xpCaptured.Contains(p.Name)))
                holes.Add((p.TargetX, p.TargetY, p.TargetWidth, p.TargetHeight, false));
        }
        // The mask always spans the full LCD size from the constants, offset to where the
        // sequencer found the display.
        _mask.Cover(_sequencer.LcdOriginX, _sequencer.LcdOriginY, LcdWidth, LcdHeight, holes);
    }

    private void ClearGaugesAndMask()
    {
        foreach (var g in _gauges) g.Close();
        _gauges.Clear();
        foreach (var w in _imageWins) w.Close();
        _imageWins.Clear();
        _imagesShown.Clear();
        _mask.Uncover();
        // Touch assist is tied to placed panels, so any teardown also disarms it.
        TouchClickAssist.Disable();
        TouchAssistText.Text = "Touch assist: off — arms after panels are placed.";
    }

    private void RunSequence(bool reset)
    {
        // One run at a time, and only with a matched profile. Both automatic and manual paths end
        // here.
        if (_busy || _currentProfile == null) return;
        var profile = _currentProfile;
        // The confirm click that got us here is this aircraft's bezel confirmation.
        _overlayConfirmed.Add(ProfileKey(profile));
        HideOverlayPrompt();
        UpdateOverlayAnnunciator();

        // The X-Plane path sets no _busy flag, arms no hotkey and does no mouse work. It starts
        // the window-capture watcher and returns.
        if (IsXPlaneActive)
        {
            if (reset)
            {
                // Release our tracked pop-outs, drop gauges/mask, and tell the plugin to
                // cycle — otherwise stale windows of unknown identity linger.
                _sequencer.ReleaseTrackedPanels();
                _xpCaptured.Clear();
                ClearGaugesAndMask();
                if (profile.Panels.Exists(pp => !pp.IsAppRendered))
                    _xplane.SendPluginCycle("XTextureExtractor");
            }
            RunXPlaneCapture(profile);
            return;
        }

        _busy = true;
        UpdateResetEnabled();
        ArmAbortHotkey();
        SetStatus(reset ? "Resetting panels..." : "Popping panels...");
        if (reset) ClearGaugesAndMask();
        BuildPanelTiles(profile, "queued");
        StartRunProgress(profile);
        ShowRunToast();
        // Saved before minimising so the finally block can put back exactly the state the user
        // had, also after a gauge-only run, which never minimises.
        _preRunWindowState = WindowState;
        // Only panels the sim must pop out need the mouse and camera. Gauge-only profiles keep the
        // window as it is.
        if (profile.Panels.Exists(pp => !pp.IsAppRendered))
        {
            SetStatus("Placing panels — please do NOT touch the mouse or keyboard until this finishes.");
            // Hands-off banner on the run toast.
            _toast?.SetHandsOff(true);
            // Hands-off: lower the window and drop Topmost so it can't block the sim's popout
            // menus. It stays minimised for the whole run; it is restored, and Topmost restored,
            // in the finally below once the run ends.
            _restorePinAfterRun = _pinned;
            _pinned = false;
            Topmost = false;
            WindowState = WindowState.Minimized;
        }
        _cts = new CancellationTokenSource();
        var ct = _cts.Token;
        StopButton.IsEnabled = true;
        StopButton.Visibility = Visibility.Visible;

        Task.Run(() =>
        {
            try
            {
                // Runs on a worker thread: the sequencer blocks while it drives the sim and must
                // not hold up the UI thread.
                var results = reset
                    ? _sequencer.ResetAndRun(profile, ct)
                    : _sequencer.RunProfile(profile, ct);
                int ok = results.FindAll(r => r.Success).Count;
                OnUi(() =>
                {
                    // Gauge windows come alive once their panel's been placed, so they jump in
                    // as soon as the run finishes instead of waiting for the next reset.
                    if (ok > 0) UpdateGaugesAndMask(profile);
                    // Arm touch assist only once panels are placed.
                    if (ok > 0)
                    {
                        var (p, h) = NativeMethods.FindSimWindow();
                        if (p != null && h != IntPtr.Zero) TouchClickAssist.Enable(p.Id, h);
                        TouchAssistText.Text = TouchClickAssist.IsEnabled
                            ? "Touch assist: armed — single taps on panels are completed automatically."
                            : "Touch assist: off — arms after panels are placed.";
                    }
                    FinishRunProgress();
                    // The token, not the result count, decides whether the run reads as stopped or
                    // done.
                    SetStatus(ct.IsCancellationRequested
                        ? $"Stopped — {ok} panel(s) were placed before stopping."
                        : $"Done — {ok}/{results.Count} panels placed.");
                });
            }
            catch (Exception ex)
            {
                // The finally block below still runs after an error, so the window, the hotkey and
                // the Stop button are restored either way.
                OnUi(() => { FinishRunProgress(); SetStatus("Error: " + ex.Message); });
            }
            finally
            {
                // Cleared on the worker thread before the UI continuation runs, so by the time
                // UpdateResetEnabled executes the button can re-enable.
                _busy = false;
                OnUi(() =>
                {
                    DisarmAbortHotkey();
                    StopButton.Visibility = Visibility.Collapsed;
                    UpdateResetEnabled();
                    // Bring the window back now the run is done (no-op if already Normal), then
                    // restore Topmost if it was on before the run lowered it for hands-off.
                    WindowState = _preRunWindowState;
                    if (_restorePinAfterRun)
                    {
                        _restorePinAfterRun = false;
                        _pinned = true;
                        Topmost = true;
                    }
                });
            }
        });
    }

    private void UpdateResetEnabled() =>
        ResetButton.IsEnabled = !_busy && (_sim.IsConnected || IsXPlaneActive) && _lcdDetected && _currentProfile != null;

    private void SetStatus(string msg)
    {
        StatusLine.Text = msg;
        _toast?.SetStatusText(msg);     // keep the popout's status line in sync
    }

    // Friendly status mapping. Technical chatter stays out of the prominent line; FriendlyStatus
    // returns null for anything that isn't a user-facing milestone. First match wins.
    private void OnEngineLog(string msg)
    {
        DevTrace(msg); // raw engine diagnostics go to the developer drawer only
        string? friendly = FriendlyStatus(msg);
        if (friendly != null) SetStatus(friendly);
    }

    private static string? FriendlyStatus(string msg)
    {
        // First match wins, so the order matters. Messages are sliced by prefix length: "[OK] PFD"
        // gives "PFD placed.", and "[FAIL] ND: timeout" gives "ND didn't place…" with the reason
        // after the colon dropped.
        if (msg.StartsWith("Connected to")) return "Connected to the simulator.";
        if (msg == "Sim closed.") return "Simulator closed.";
        if (msg == "Flight ready.") return "Flight ready.";
        if (msg.StartsWith("Flight ended")) return "Flight ended.";
        if (msg.StartsWith("Aircraft:")) return msg; // aircraft changed
        if (msg.Contains("not detected. Is it connected?"))
            return "LanteRio display not detected — check its video cable, then press Reset panels.";
        if (msg.StartsWith("[OK]")) return msg[4..].Trim() + " placed.";
        if (msg.StartsWith("[FAIL]")) return msg[6..].Trim().Split(':')[0] + " didn't place — it will be retried on Reset.";
        if (msg == "Stopped.") return "Stopped.";
        if (msg.StartsWith("Reset:") && msg.Contains("closed")) return "Panels reset.";
        if (msg.StartsWith("Adopted") && msg.Contains("skipping")) return "Your panels were already in place — nothing to redo.";
        if (msg.StartsWith("Seat swap:")) return "Panels rearranged for the selected seat.";
        if (msg.StartsWith("Could not locate the MSFS window")) return "Can't find the simulator window — is the sim running?";
        return null;
    }

    /// <summary>
    /// Posts asynchronously, so handlers on sim and adapter threads never block. Actions run in the
    /// order they were posted.
    /// </summary>
    private void OnUi(Action action) => Dispatcher.BeginInvoke(action);

    private static Brush Hex(string hex) => (Brush)new BrushConverter().ConvertFromString(hex)!;
    private static SolidColorBrush MakeBrush(string hex) => (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;

    // --- Window controls ---

    private void PinButton_Click(object sender, RoutedEventArgs e)
    {
        _pinned = !_pinned;
        Topmost = _pinned;
        PinButton.Background = _pinned ? Hex("#53A9F7") : Brushes.Transparent;
        PinButton.Foreground = _pinned ? Hex("#0B2A45") : Hex("#54637A");
        SetStatus(_pinned ? "Window pinned on top of the sim." : "Window unpinned.");
    }

    // Grace countdown on the run toast. False when Esc cancelled it; it ends early (true) when a
    // run started elsewhere or the aircraft went away, which the caller checks. X-Plane skips it.
    private async Task<bool> CountdownAsync(int waitMs)
    {
        // X-Plane has no grace wait, so callers proceed at once.
        if (IsXPlaneActive) return true;
        return await CountdownCoreAsync(waitMs);
    }

    private async Task<bool> CountdownCoreAsync(int waitMs)
    {
        ShowRunToast();
        // Cleared before arming, so an Esc pressed during an earlier countdown cannot cancel this
        // one.
        _countdownAbort = false;
        ArmAbortHotkey();
        try
        {
            // Rounded up so the visible count starts at a whole second. A waitMs of 0 or less
            // makes secs 0, so the loop is skipped and the method returns true at once.
            int secs = (int)Math.Ceiling(waitMs / 1000.0);
            for (int t = secs; t > 0; t--)
            {
                _toast?.SetCountdown(t);
                SetStatus($"Placing panels in {t}… (Esc cancels)");
                // The last tick sleeps only the remainder, so the total equals waitMs exactly. For
                // 2500 ms, secs = 3 and the delays are 1000, 1000, then 500. For 8000 ms there are
                // eight 1000 ms ticks.
                await Task.Delay(t == 1 ? waitMs - (secs - 1) * 1000 : 1000);
                if (_countdownAbort)
                {
                    SetStatus("Auto-placement cancelled — press Reset panels when ready.");
                    _toast?.SetCountdown(0);
                    _toast?.CloseSoon(1500);
                    return false;
                }
                // Leaves early with true; the callers recheck _busy and _currentProfile and do
                // nothing further.
                if (_busy || _currentProfile == null) break;
            }
            _toast?.SetCountdown(0);
            return true;
        }
        finally
        {
            // If a run began during the wait it owns the hotkey now (arming is idempotent through
            // _abortHotkeyArmed), so only an idle ending releases it.
            if (!_busy) DisarmAbortHotkey();   // a run that started keeps the hotkey
        }
    }

    // --- X-Plane adapter ---

    // Per-render-frame ease: airspeed / attitude / altitude chase X-Plane's values with a
    // first-order lag; big jumps snap. SimConnect, when connected, always wins.
    private void XpSmoothFrame()
    {
        if (_sim.IsConnected) return;              // SimConnect in use — leave it alone
        // _xpHasData is volatile and read here without the lock only as a cheap early exit. The
        // authoritative read happens under _xpDataLock below.
        if (!_xpHasData && !_xpAnyData) return;    // X-Plane-only, no data yet
        // X-Plane went away: forget the smoothed state.
        if (!_xplane.IsConnected) { _xpAnyData = false; _xpSmoothValid = false; return; }
        SimConnectManager.FlightData latest;
        bool fresh;
        // Take the frame and clear the fresh flag in one locked step, so a frame the adapter
        // thread writes in between is not marked consumed without being read.
        lock (_xpDataLock) { latest = _xpLatest; fresh = _xpHasData; _xpHasData = false; }
        _xpAnyData = true;
        // Nothing new arrived AND the display already sits on the data: this frame adds nothing.
        if (!fresh && _xpSmoothValid &&
            Math.Abs(latest.AltitudeFeet - _xpSmooth.AltitudeFeet) < 0.5 &&
            Math.Abs(latest.AirspeedKnots - _xpSmooth.AirspeedKnots) < 0.05 &&
            Math.Abs(latest.PitchDegrees - _xpSmooth.PitchDegrees) < 0.01 &&
            Math.Abs(latest.BankDegrees - _xpSmooth.BankDegrees) < 0.01 &&
            Math.Abs(latest.VerticalSpeedFpm - _xpSmooth.VerticalSpeedFpm) < 1)
            return;
        var now = DateTime.UtcNow.Ticks;
        // Seconds since the last eased frame, clamped to 0..0.1 so a stall, or the very first
        // frame (when _xpLastFrameTicks is still 0), cannot produce a huge step. The clock is
        // advanced even on the snap path below, so easing after a snap starts from a real
        // interval.
        double dt = Math.Clamp((now - _xpLastFrameTicks) / (double)TimeSpan.TicksPerSecond, 0, 0.1);
        _xpLastFrameTicks = now;
        // Jumps over 2000 ft or 80 kt, or no smoothed state yet, are applied at once. Easing them
        // would sweep the needles visibly across the dial for a second or so.
        if (!_xpSmoothValid ||
            Math.Abs(latest.AltitudeFeet - _xpSmooth.AltitudeFeet) > 2000 ||
            Math.Abs(latest.AirspeedKnots - _xpSmooth.AirspeedKnots) > 80)
        { _xpSmooth = latest; _xpSmoothValid = true; _sim.InjectExternalFlightData(_xpSmooth); return; }

        // Frame-rate independent ease: k = 1 - e^(-14·dt), a time constant of 1/14 s ≈ 71 ms. At
        // 60 fps dt ≈ 0.0167 s and k ≈ 0.21. At the 0.1 s clamp k ≈ 0.75. With dt = 0, k = 0 and
        // nothing moves.
        double k = 1 - Math.Exp(-14 * dt);          // ~70 ms time constant
        _xpSmooth.AirspeedKnots += (latest.AirspeedKnots - _xpSmooth.AirspeedKnots) * k;
        _xpSmooth.PitchDegrees += (latest.PitchDegrees - _xpSmooth.PitchDegrees) * k;
        _xpSmooth.BankDegrees += (latest.BankDegrees - _xpSmooth.BankDegrees) * k;
        _xpSmooth.AltitudeFeet += (latest.AltitudeFeet - _xpSmooth.AltitudeFeet) * k;
        // Turn rate and ball are copied unsmoothed.
        _xpSmooth.TurnRate = latest.TurnRate;       // follow as is
        _xpSmooth.TurnBall = latest.TurnBall;       // follow as is
        _xpSmooth.VerticalSpeedFpm += (latest.VerticalSpeedFpm - _xpSmooth.VerticalSpeedFpm) * k;
        // Baro is eased too, so a knob change glides instead of jumping.
        _xpSmooth.KohlsmanInHg += (latest.KohlsmanInHg - _xpSmooth.KohlsmanInHg) * k; // no teleport
        _xpSmooth.AttitudeBarsPosition += (latest.AttitudeBarsPosition - _xpSmooth.AttitudeBarsPosition) * k;
        _xpSmooth.HeadingDegrees = EaseAngle(_xpSmooth.HeadingDegrees, latest.HeadingDegrees, k);
        // NaN marks a heading bug with no knob data. Easing toward or from NaN would leave NaN in
        // the smoothed state for good, so any change in availability snaps instead.
        _xpSmooth.HeadingBugDegrees = double.IsNaN(latest.HeadingBugDegrees) ||
                                      double.IsNaN(_xpSmooth.HeadingBugDegrees)
            ? latest.HeadingBugDegrees                  // availability change — snap
            : EaseAngle(_xpSmooth.HeadingBugDegrees, latest.HeadingBugDegrees, k);
        _sim.InjectExternalFlightData(_xpSmooth);
    }

    private static double EaseAngle(double from, double to, double k)
    {
        // Signed shortest turn between two headings. From 350 to 10 gives ((10 - 350 + 540) % 360)
        // - 180 = 20, so the needle turns 20° through north rather than 340° backwards. The +540
        // keeps the left operand of % positive while both angles stay in 0..360, because C# %
        // keeps the sign of the dividend.
        double d = ((to - from + 540) % 360) - 180;   // signed shortest path
        // Adding 360 before the modulo keeps the result in 0..360 when the step crosses north
        // going down. From 5 with d = -20 and k = 0.5 gives -5 + 360 = 355.
        return (from + d * k + 360) % 360;
    }

    /// <summary>
    /// SimConnect takes precedence: X-Plane counts as active only while SimConnect is down.
    /// </summary>
    private bool IsXPlaneActive => !_sim.IsConnected && _xplane.IsConnected;

    // New X-Plane aircraft: match its profile, then start the capture run.
    private void OnXPlaneAircraft(string icao, string name)
    {
        if (_sim.IsConnected) return;              // SimConnect wins when both are up
        ApplyAircraft(name, icao, _xplane.ProfileSimTag);
        XPlaneAutoRun();
    }

    // X-Plane equivalent of MSFS OnFlightReady + OnOverlayConfirmed, run once per
    // aircraft change: confirm-overlay profiles pause on the bezel prompt; everything else goes
    // straight into the capture run. X-Plane has no grace wait.
    private void XPlaneAutoRun()
    {
        var profile = _currentProfile;
        if (profile == null) return;
        // X-Plane runs never reset first; capture adopts windows as they appear.
        _autoRunNeedsReset = false;
        if (profile.ConfirmOverlay && !_overlayConfirmed.Contains(ProfileKey(profile)))
        {
            // Recorded so OnOverlayConfirmed's remaining-grace arithmetic has a real start time,
            // even though X-Plane skips the countdown.
            _flightReadyAt = DateTime.UtcNow;
            ShowOverlayPrompt(profile);   // "place panels" continues via RunSequence → capture
            return;
        }
        RunXPlaneCapture(profile);
    }

    private void RunXPlaneCapture(AircraftProfile profile)
    {
        if (!_sequencer.EnsureLcdDetected())
        {
            SetStatus("LCD not detected — connect the display and press Reset.");
            return;
        }
        BuildPanelTiles(profile, "queued");
        // Masked state: gauges keep drawing (they read live data), display spots stay covered
        // until captured.
        UpdateGaugesAndMask(profile);
        // Gauges and images are already live from the mask update above; only sim-displayed panels
        // need capturing.
        int displays = profile.Panels.Count(pp => !pp.IsAppRendered);
        if (displays == 0)
        {
            SetStatus("Gauges live from X-Plane.");
            _toast?.CloseSoon(4000);
            return;
        }
        ShowRunToast();
        // Plugin-managed only if every display has a pop command; a single manual one switches to
        // the manual instructions.
        bool pluginManaged = profile.Panels.Where(pp => !pp.IsAppRendered)
            .All(pp => !string.IsNullOrWhiteSpace(pp.PopCommand));
        string popHint = profile.XpInstructions ?? (pluginManaged
            ? "This aircraft's displays open automatically — capturing them as they appear."
            : "Open this aircraft's displays in X-Plane:\n" +
              "• XTextureExtractor aircraft (737 etc.): Plugins ▸ XTextureExtractor, then click " +
              "each window's pop-out button so it becomes its own window.\n" +
              "• Aircraft with built-in pop-outs (ToLiss etc.): pop out each display, then click " +
              "the little window icon in its TOP-RIGHT corner so it becomes a separate window.\n" +
              "A display still inside X-Plane can't be placed — the moment it's its own window, " +
              "it snaps onto the LanteRio display.");
        SetStatus($"Waiting for {displays} display window(s). {popHint}");
        _toast?.SetStatusText(popHint);
        _toast?.SetProgressFraction(0, $"0/{displays} captured");
        // Fire each uncaptured display's pop command once.
        foreach (var p in profile.Panels)
        {
            if (p.IsAppRendered || string.IsNullOrWhiteSpace(p.PopCommand)) continue;
            if (_xpCaptured.Contains(p.Name)) continue;
            // Each command fires once per capture session; StopXPlaneCapture clears the record
            // when the aircraft changes.
            if (_xpCommandsFired.Contains(p.Name)) continue;
            _xpCommandsFired.Add(p.Name);
            string cmd = p.PopCommand.Trim();
            if (cmd.StartsWith("dref:", StringComparison.OrdinalIgnoreCase))
            {
                // dref:path=value sets a dataref instead of running a command.
                int eq = cmd.LastIndexOf('=');
                // LastIndexOf lets the path itself contain '='. eq > 5 ensures a non-empty path
                // after "dref:". The value is parsed with the invariant culture, so "0.5" works
                // under any locale.
                if (eq > 5 && double.TryParse(cmd[(eq + 1)..], System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double dv))
                    _xplane.SendDataref(cmd[5..eq].Trim(), dv);
                else
                    DevLog($"[xplane] '{p.Name}': bad dref popCommand syntax (expected dref:path=value): {cmd}");
            }
            else _xplane.SendCommand(cmd);
            DevLog($"[xplane] fired pop command for '{p.Name}': {cmd}");
        }
        // Seen windows are tracked only for logging, so each new window is logged once per
        // capture.
        _xpSeenWindows.Clear();
        _xpWatch ??= new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        // Removing the handler before adding it keeps a single subscription however many times
        // capture restarts.
        _xpWatch.Tick -= XpWatchTick;
        _xpWatch.Tick += XpWatchTick;
        _xpWatch.Start();
    }

    private void StopXPlaneCapture()
    {
        _xpWatch?.Stop();
        _xpCaptured.Clear();
        _xpCommandsFired.Clear();
    }

    // Every second: a window of X-Plane's process whose title contains a panel's windowTitle
    // is adopted for that panel and snapped onto its LCD spot.
    private void XpWatchTick(object? sender, EventArgs e)
    {
        var profile = _currentProfile;
        if (!IsXPlaneActive || profile == null) { _xpWatch?.Stop(); return; }
        bool changed = false;

        // Window death — a tracked pop-out was closed. Forget it as captured and cover its spot
        // again so the counter reflects reality.
        foreach (var panel in _sequencer.ReapDeadTrackedWindows())
        {
            _xpCaptured.Remove(panel);
            SetTileState(panel, "queued");     // loud "not placed" on the manager tile
            changed = true;
        }

        var (proc, main) = FindXPlaneProcess();
        // Disposed when the tick ends, so a new Process a second doesn't hold its handle until
        // collected.
        using var xplaneProcess = proc;
        if (proc != null)
        {
            foreach (var h in NativeMethods.GetProcessWindows(proc.Id))
            {
                if (h == main || _xpSeenWindows.Contains(h)) continue;
                _xpSeenWindows.Add(h);
                DevLog($"[xplane] window seen: '{NativeMethods.GetTitle(h)}' " +
                       $"(class {NativeMethods.GetClass(h)}, 0x{h:X})");
            }
            // Match each uncaptured panel's windowTitle against all windows; the first match
            // is adopted.
            foreach (var m in profile.Panels)
            {
                if (m.IsAppRendered || _xpCaptured.Contains(m.Name)) continue;
                if (string.IsNullOrWhiteSpace(m.WindowTitle))
                { DevLog($"[xplane] '{m.Name}' has no windowTitle in the profile — cannot capture it."); continue; }
                foreach (var h in NativeMethods.GetProcessWindows(proc.Id))
                {
                    if (h == main) continue;
                    string t = NativeMethods.GetTitle(h);
                    // Empty titles never match; the comparison is a case-insensitive substring.
                    if (t.Length == 0 || !t.Contains(m.WindowTitle, StringComparison.OrdinalIgnoreCase)) continue;
                    // If the first matching window can't be adopted, try again next tick.
                    if (!_sequencer.AdoptWindowForPanel(h, m)) break;
                    _xpCaptured.Add(m.Name);
                    changed = true;
                    break;
                }
            }
        }
        if (changed)
        {
            UpdateGaugesAndMask(profile);            // uncover the captured spot
            int total = profile.Panels.Count(pp => !pp.IsAppRendered);
            // Captured count can equal or exceed total only once every display panel is placed;
            // the toast then closes.
            SetStatus(_xpCaptured.Count >= total
                ? "All displays captured and placed."
                : $"{_xpCaptured.Count} of {total} displays captured — open the rest in X-Plane.");
            _toast?.SetProgressFraction(total > 0 ? (double)_xpCaptured.Count / total : 1,
                $"{_xpCaptured.Count}/{total} captured");
            if (_xpCaptured.Count >= total) _toast?.CloseSoon(4000);
        }
    }

    private static (Process? Proc, nint Handle) FindXPlaneProcess()
    {
        // Only the first X-Plane process is used. Its largest window by area is taken as the main
        // window, and MainWindowHandle is kept when no rectangle can be read.
        foreach (var proc in Process.GetProcessesByName("X-Plane"))
        {
            var candidates = NativeMethods.GetProcessWindows(proc.Id);
            var h = proc.MainWindowHandle;
            long area = 0;
            foreach (var c in candidates)
            {
                if (!NativeMethods.GetWindowRect(c, out var r)) continue;
                // Computed in long so large multi-monitor rectangles cannot overflow int.
                long a = (long)(r.Right - r.Left) * (r.Bottom - r.Top);
                if (a > area) { area = a; h = c; }
            }
            return (proc, h);
        }
        return (null, IntPtr.Zero);
    }

    /// <summary>
    /// Converts an X-Plane sample into the SimConnect-shaped record the gauges read. Signs and
    /// units are turned into the SimConnect convention here, so the gauge code never has to branch
    /// on the source.
    /// </summary>
    private static SimConnectManager.FlightData MapXPlaneData(XPlaneFlightData d) => new()
    {
        AirspeedKnots = d.AirspeedKnots,
        PitchDegrees = -d.PitchDegrees,                // X-Plane +up ⇒ ours +down
        BankDegrees = -d.BankDegrees,                  // sign flipped to the SimConnect convention
        AltitudeFeet = d.AltitudeFeet,
        TurnRate = d.TurnRateDegPerSec * 3.0 / 20.0 * Math.PI / 180.0,
        TurnBall = -d.SlipDegrees * 36.0,
        HeadingDegrees = d.HeadingDegrees,
        VerticalSpeedFpm = d.VerticalSpeedFpm,
        // Knobs stay at their defaults unless X-Plane supplied the real cockpit settings —
        // never fabricate them, and hide the bug until real data arrives.
        HeadingBugDegrees = d.HasKnobData ? d.HeadingBugDegrees : double.NaN,
        KohlsmanInHg = d.HasKnobData && d.BaroInHg > 20 ? d.BaroInHg : 29.92,
        AttitudeBarsPosition = d.HasKnobData ? Math.Clamp(d.HorizonAdjustDegrees / 10.0, -1.0, 1.0) : 0.0,
    };

    protected override void OnClosed(EventArgs e)
    {
        // Capture and the adapter stop before the windows and the SimConnect session are torn
        // down, so no late callback touches closed UI.
        StopXPlaneCapture();
        _xplane.Stop();
        _toast?.Close();
        HideOverlayPrompt();
        _updatePromptWin?.Close();
        TouchClickAssist.Disable();
        _poll.Stop();
        _calTimer?.Stop();
        _sim.Dispose();
        base.OnClosed(e);
    }

    // --- Progress popout ---

    // A fresh run toast anchored to the sim window (MSFS first, then X-Plane).
    private void ShowRunToast()
    {
        _toast?.Close();
        _toast = new RunToast();
        // Close() on the old toast raises its Closed handler before the new one is assigned, so
        // that handler cannot null out the new toast.
        _toast.Closed += (_, _) => _toast = null;
        _toast.Show();
        var (_, anchor) = NativeMethods.FindSimWindow();
        // MSFS is checked first; X-Plane's largest window is the fallback anchor.
        if (anchor == IntPtr.Zero) anchor = FindXPlaneProcess().Handle;
        if (anchor != IntPtr.Zero) _toast.AnchorTo(anchor);
    }

    private void Tab_Click(object sender, RoutedEventArgs e) =>
        ShowTab(sender == TabGaugesButton ? GaugesTab
              : sender == TabSettingsButton ? SettingsTab : PanelsTab);

    private void ShowTab(UIElement tab)
    {
        PanelsTab.Visibility = tab == PanelsTab ? Visibility.Visible : Visibility.Collapsed;
        GaugesTab.Visibility = tab == GaugesTab ? Visibility.Visible : Visibility.Collapsed;
        SettingsTab.Visibility = tab == SettingsTab ? Visibility.Visible : Visibility.Collapsed;
        StyleTab(TabPanelsButton, tab == PanelsTab);
        StyleTab(TabGaugesButton, tab == GaugesTab);
        StyleTab(TabSettingsButton, tab == SettingsTab);
    }

    private static void StyleTab(Button b, bool active)
    {
        b.Background = active ? Hex("#1D4E7C") : Brushes.Transparent;
        b.Foreground = active ? Hex("#EAF2FB") : Hex("#54637A");
    }

    private async void CheckUpdatesButton_Click(object sender, RoutedEventArgs e)
    {
        SetStatus("Checking for profile updates…");
        await CheckProfileUpdatesAsync(startupDelay: false, interactive: true);
    }

    // Panel tiles: one card per profile panel, up to four per row (five or six panels go 3 per row).
    private void RefreshPanelTiles(bool keepStates = false)
    {
        var p = _currentProfile;
        // No profile (unsupported aircraft): the static LCD artwork returns
        // and the tiles are dropped — a stale previous aircraft's tile states would mislead.
        if (p == null)
        {
            _tiles.Clear();
            PanelTilesGrid.Children.Clear();
            PanelTilesGrid.Visibility = Visibility.Collapsed;
            // Only show the artwork if it actually loaded — otherwise the silhouette.
            bool haveArt = LcdImage.Source != null;
            LcdImage.Visibility = haveArt ? Visibility.Visible : Visibility.Collapsed;
            LcdSilhouette.Visibility = haveArt ? Visibility.Collapsed : Visibility.Visible;
            return;
        }
        // Tile states are copied out before BuildPanelTiles clears _tiles. Names that no longer
        // exist in the rebuilt set are dropped by SetTileState's lookup.
        var carry = keepStates
            ? _tiles.ToDictionary(kv => kv.Key, kv => (string)kv.Value.State.Tag!, StringComparer.OrdinalIgnoreCase)
            : null;
        BuildPanelTiles(p, "ready");
        if (carry != null) foreach (var kv in carry) SetTileState(kv.Key, kv.Value);
    }

    private void BuildPanelTiles(AircraftProfile profile, string initialState)
    {
        _tiles.Clear();
        PanelTilesGrid.Children.Clear();
        int n = profile.Panels.Count;
        // Column count: 0 panels gives 1 column, 1–4 panels give one row of n, 5–6 give 3, and 7
        // or more give 4 (9 panels make rows of 4, 4 and 1).
        PanelTilesGrid.Columns = n <= 4 ? Math.Max(n, 1) : (n <= 6 ? 3 : 4);
        PanelTilesGrid.Rows = 0; // 0 = no fixed count, so the grid FILLS the panel height
                                 // instead of leaving a dark void when N isn't a multiple of columns

        foreach (var p in profile.Panels)
        {
            var title = new TextBlock
            {
                Text = p.Name,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            var state = new TextBlock
            {
                FontSize = 9,
                FontFamily = new FontFamily("Consolas"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                Margin = new Thickness(0, 3, 0, 0),
            };
            // Cards fill the uniform cells. MinHeight only guards against collapse when the
            // window is forced smaller than the grid's natural size.
            var card = new Border
            {
                CornerRadius = new CornerRadius(5),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(4),
                MinHeight = 84,
                Child = new StackPanel
                {
                    VerticalAlignment = System.Windows.VerticalAlignment.Center,
                    Children = { title, state },
                },
            };
            PanelTilesGrid.Children.Add(card);
            _tiles[p.Name] = (card, title, state);
            SetTileState(p.Name, initialState);
        }
        LcdImage.Visibility = Visibility.Collapsed;
        LcdSilhouette.Visibility = Visibility.Collapsed;
        PanelTilesGrid.Visibility = Visibility.Visible;
    }

    private void SetTileState(string panelName, string state)
    {
        // Events for panels that have no tile, for example from a previous profile, are ignored.
        if (!_tiles.TryGetValue(panelName, out var ui)) return;
        ui.State.Tag = state;
        switch (state)
        {
            case "popping":
                // "popping" starts the timer that NotePanelComplete and SmoothedRunFraction use
                // for the panel in flight.
                _panelStartedAt = DateTime.UtcNow;
                _panelInProgress = true;
                ui.Card.Background = Hex("#0F1826");
                ui.Card.BorderBrush = Hex("#E9B84C");
                ui.Title.Foreground = Hex("#6E88A8");
                ui.State.Text = "POPPING…";
                ui.State.Foreground = Hex("#E9B84C");
                break;
            case "placed":
                ui.Card.Background = Hex("#0A1929");
                ui.Card.BorderBrush = Hex("#3F7CC0");
                ui.Title.Foreground = Hex("#8CC1F3");
                ui.State.Text = "PLACED";
                ui.State.Foreground = Hex("#3BCB81");
                // Counted only during a run, because RefreshPanelTiles(keepStates) replays
                // "placed" and "failed" states outside runs and would otherwise inflate _runDone.
                if (_busy) { NotePanelComplete(); UpdateRunProgressText(); } // run-scoped only
                break;
            case "failed":
                ui.Card.Background = Hex("#190D0F");
                ui.Card.BorderBrush = Hex("#E24B4A");
                ui.Title.Foreground = Hex("#C58787");
                ui.State.Text = "FAILED";
                ui.State.Foreground = Hex("#E24B4A");
                if (_busy) { NotePanelComplete(); UpdateRunProgressText(); } // run-scoped only
                break;
            case "gauge":
                ui.Card.Background = Hex("#0A2018");
                ui.Card.BorderBrush = Hex("#2F8F63");
                ui.Title.Foreground = Hex("#7FE0B4");
                ui.State.Text = "RENDERED";
                ui.State.Foreground = Hex("#3BCB81");
                break;
            default: // "ready" / "queued"
                ui.Card.Background = Hex("#0C1119");
                ui.Card.BorderBrush = Hex("#232E3D");
                ui.Title.Foreground = state == "queued" ? Hex("#4A5A70") : Hex("#6E88A8");
                ui.State.Text = state == "queued" ? "QUEUED" : "READY";
                ui.State.Foreground = Hex("#54637A");
                break;
        }
    }

    private void NotePanelComplete()
    {
        _runDone++;
        if (_panelInProgress)
        {
            double took = (DateTime.UtcNow - _panelStartedAt).TotalSeconds;
            // Panels that complete in a second or less are counted as done but left out of the
            // average.
            if (took > 1) // ignore ~0 s instant completions (they carry no real timing info)
            {
                // A running mean of measured panel times. The first measured panel replaces the 14
                // s seed. For example, 20 s then 10 s gives averages of 20 and then (20·1 + 10) /
                // 2 = 15.
                _avgPanelSeconds = _measuredPanels == 0
                    ? took
                    : (_avgPanelSeconds * _measuredPanels + took) / (_measuredPanels + 1);
                _measuredPanels++;
            }
        }
        _panelInProgress = false;
    }

    // Fraction = completed panels + partial progress on the one in flight. Partial progress is
    // capped at 95% — it is only elapsed-time estimation, never a completion signal.
    private double SmoothedRunFraction()
    {
        if (_runTotal <= 0) return 0;
        double partial = 0;
        // The in-flight share is elapsed time over the average, for example 6 s / 15 s = 0.4,
        // capped at 0.95 so an over-long panel never shows as finished. With 4 panels, 1 done and
        // 0.4 partial, the result is 1.4 / 4 = 35%.
        if (_panelInProgress && _avgPanelSeconds > 0.1)
            partial = Math.Min(0.95, (DateTime.UtcNow - _panelStartedAt).TotalSeconds / _avgPanelSeconds);
        // _runDone is capped at _runTotal and the result at 1.0, because both placed and failed
        // events count and may exceed the number of panels that needed popping.
        return Math.Min(1.0, (Math.Min(_runDone, _runTotal) + partial) / _runTotal);
    }

    private void StartRunProgress(AircraftProfile profile)
    {
        // App-rendered panels are never popped, so they are not part of the run total.
        _runTotal = profile.Panels.FindAll(p => !p.IsAppRendered).Count;
        _runDone = 0;
        _panelInProgress = false;
        _measuredPanels = 0;
        _avgPanelSeconds = 14;        // fresh per-run estimate
        _runStarted = DateTime.UtcNow;
        ProgressRow.Visibility = _runTotal > 0 ? Visibility.Visible : Visibility.Collapsed;
        UpdateRunProgressText();
        // The 250 ms clock only animates the estimate between real completion events.
        if (_runTotal > 0) _runClock.Start();
    }

    private void FinishRunProgress()
    {
        _runClock.Stop();
        _panelInProgress = false;
        UpdateRunProgressText();
        _toast?.CloseSoon(4000);
    }

    private void UpdateRunProgressText()
    {
        if (_runTotal <= 0) return;
        var elapsed = DateTime.UtcNow - _runStarted;
        double fraction = SmoothedRunFraction();

        int pct = (int)Math.Round(100 * fraction);
        RunProgressText.Text = pct + "%" + "  \u00b7  " + _runDone + "/" + _runTotal + " \u00b7 " + elapsed.ToString(@"mm\:ss");
        _toast?.SetProgressFraction(fraction, RunProgressText.Text);
        var barTrack = (FrameworkElement)RunProgressFill.Parent;   // the bar's track
        // Before the track has been laid out, its ActualWidth is 0 and the bar simply stays empty.
        RunProgressFill.Width = Math.Max(0, barTrack.ActualWidth * fraction);
    }
    // --- Gauges tab ---

    private void RefreshGaugesTab()
    {
        var sb = new StringBuilder();
        var p = _currentProfile;
        if (p == null)
        {
            sb.Append("When you fly an aircraft with analog instruments, LanteRio draws its " +
                      "gauges here — live from the sim.");
        }
        else
        {
            var analog = p.Panels.FindAll(x => x.GaugeType != null);
            if (analog.Count == 0)
                sb.Append($"{p.ProfileName}: this aircraft uses the sim's own display windows — " +
                          $"no drawn gauges needed.");
            else
            {
                sb.AppendLine($"{p.ProfileName} — {analog.Count} instrument(s) drawn by LanteRio:");
                foreach (var g in analog)
                    sb.AppendLine($"  • {g.Name}");
                sb.Append("Their knobs (baro, heading bug, attitude trim) follow the knobs in the " +
                          "sim cockpit.");
            }
        }
        // TrimEnd drops the newline left by AppendLine.
        GaugesInfoText.Text = sb.ToString().TrimEnd();
    }

    // --- Annunciator ---

    private void UpdateOverlayAnnunciator()
    {
        var p = _currentProfile;
        if (p == null) { OverlayDot.Fill = _idle; OverlayText.Text = "—"; return; }
        // Profiles without a bezel requirement always read as ready.
        if (!p.ConfirmOverlay || _overlayConfirmed.Contains(ProfileKey(p)))
        {
            OverlayDot.Fill = _good;
            OverlayText.Text = p.OverlayName ?? "Ready";
        }
        else
        {
            // Amber only while the prompt is actually open; dismissed reads as not confirmed.
            OverlayDot.Fill = _overlayPromptWin != null ? Hex("#E9B84C") : _idle;
            OverlayText.Text = _overlayPromptWin != null ? "Confirm bezel" : "Not confirmed";
        }
    }
}
