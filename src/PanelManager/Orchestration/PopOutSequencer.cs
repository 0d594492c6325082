using PanelManager.Interop;
using PanelManager.Profiles;
using PanelManager.Sim;

namespace PanelManager.Orchestration;

public sealed record PanelResult(string PanelName, bool Success);

public sealed record PanelStateEventArgs(string PanelName, string State);

/// <summary>
/// Pops the sim's display panels out (right Alt + click on the instrument in a framed cockpit view)
/// and places each pop-out window on its LCD spot, then keeps track of them. Runs on a worker
/// thread: every step waits on the sim.
/// </summary>
public sealed class PopOutSequencer(SimConnectManager sim)
{
    private const uint WM_CLOSE = 0x0010;
    private const int PopOutTimeoutMs = 8000;
    private const double PointToleranceDeg = 1.0;

    private readonly SimConnectManager _sim = sim;
    // Tracked pop-outs by panel name. The panel object carries the current (seat-dependent) target.
    private readonly Dictionary<string, (nint Handle, ProfilePanel Panel)> _tracked = new(StringComparer.OrdinalIgnoreCase);

    public string LcdMonitorName { get; init; } = "";
    public string LcdManufacturerCode { get; init; } = "";
    public ushort LcdProductId { get; init; }
    public int LcdWidth { get; init; }
    public int LcdHeight { get; init; }
    /// <summary>Where the LCD sits on the desktop, once detected.</summary>
    public int LcdOriginX { get; private set; }
    public int LcdOriginY { get; private set; }

    public event EventHandler<string>? Log;
    /// <summary>State is "popping", "placed" or "failed".</summary>
    public event EventHandler<PanelStateEventArgs>? PanelState;

    public bool HasPlacedPanels { get { lock (_tracked) return _tracked.Count > 0; } }

    public bool EnsureLcdDetected()
    {
        var lcd = DisplayDetection.FindDisplay(LcdMonitorName, LcdManufacturerCode, LcdProductId, LcdWidth, LcdHeight);
        if (lcd == null)
        {
            Log?.Invoke(this, $"{LcdMonitorName} display ({LcdWidth}×{LcdHeight}) not detected. Is it connected?");
            return false;
        }
        (LcdOriginX, LcdOriginY) = (lcd.X, lcd.Y);
        return true;
    }

    /// <summary>Closes the sim's pop-outs, then runs the profile.</summary>
    public List<PanelResult> ResetAndRun(AircraftProfile profile, CancellationToken ct)
    {
        ReleaseTrackedPanels();
        var (proc, main) = NativeMethods.FindSimWindow();
        if (proc != null)
        {
            var popOuts = NativeMethods.GetProcessWindows(proc.Id).FindAll(h => h != main);
            foreach (var h in popOuts) NativeMethods.PostMessage(h, WM_CLOSE, 0, 0);
            for (int i = 0; i < 30 && popOuts.Exists(NativeMethods.IsWindow); i++) Thread.Sleep(100);
            Log?.Invoke(this, $"Reset: closed {popOuts.Count} pop-out window(s).");
        }
        return RunProfile(profile, ct);
    }

    /// <summary>
    /// App-rendered panels count as placed without popping; each display panel is popped out and
    /// placed in turn. Cancelling stops before the next panel.
    /// </summary>
    public List<PanelResult> RunProfile(AircraftProfile profile, CancellationToken ct)
    {
        var results = new List<PanelResult>();
        if (!EnsureLcdDetected()) return results;
        foreach (var p in profile.Panels.Where(p => p.IsAppRendered)) results.Add(new PanelResult(p.Name, true));

        var displays = profile.Panels.FindAll(p => !p.IsAppRendered);
        if (displays.Count == 0) return results;
        var (proc, main) = NativeMethods.FindSimWindow();
        if (proc == null || main == IntPtr.Zero)
        {
            Log?.Invoke(this, "Could not locate the MSFS window — is the sim running?");
            foreach (var p in displays) results.Add(new PanelResult(p.Name, false));
            return results;
        }
        foreach (var p in displays)
        {
            if (ct.IsCancellationRequested) break;
            PanelState?.Invoke(this, new PanelStateEventArgs(p.Name, "popping"));
            string? failure = PopOut(profile, p, proc.Id, main, ct);
            if (failure == null) Log?.Invoke(this, $"[OK] {p.Name}");
            else Log?.Invoke(this, $"[FAIL] {p.Name}: {failure}");
            PanelState?.Invoke(this, new PanelStateEventArgs(p.Name, failure == null ? "placed" : "failed"));
            results.Add(new PanelResult(p.Name, failure == null));
        }
        if (ct.IsCancellationRequested) Log?.Invoke(this, "Stopped.");
        return results;
    }

    // Null on success, else why it failed.
    private string? PopOut(AircraftProfile profile, ProfilePanel panel, int pid, nint main, CancellationToken ct)
    {
        FrameCamera(profile);
        if (!NativeMethods.EnsureForeground(main, 2000)) return "the sim window would not come to the front";
        var before = new HashSet<nint>(NativeMethods.GetProcessWindows(pid));
        var (x, y) = SourcePoint(main, panel.SourceXPercent, panel.SourceYPercent);
        MouseInput.RightAltClick(x, y);

        var deadline = Environment.TickCount64 + PopOutTimeoutMs;
        while (Environment.TickCount64 < deadline)
        {
            if (ct.WaitHandle.WaitOne(200)) return "stopped";
            var popped = NativeMethods.GetProcessWindows(pid).Find(h => h != main && !before.Contains(h));
            if (popped == IntPtr.Zero) continue;
            // Give the new window a moment to take its own size before it is moved.
            Thread.Sleep(300);
            if (!Place(popped, panel)) return "the pop-out window could not be moved onto the LCD";
            lock (_tracked) _tracked[panel.Name] = (popped, panel);
            return null;
        }
        return $"no pop-out window appeared within {PopOutTimeoutMs / 1000} s";
    }

    private void FrameCamera(AircraftProfile profile)
    {
        // Reset first, with pauses so each camera change applies before the next.
        _sim.RequestCameraReset();
        Thread.Sleep(600);
        if (profile.CameraFraming is not { } f) return;
        _sim.SetCameraFraming(f.ZoomPercent, f.HeightPercent);
        Thread.Sleep(400);
        if (f.PitchDegrees is not null || f.YawDegrees is not null) PointCamera(f.PitchDegrees ?? 0, f.YawDegrees ?? 0);
    }

    // A point given in fractions of the sim's client area, in screen pixels.
    private static (int X, int Y) SourcePoint(nint main, double fx, double fy)
    {
        NativeMethods.GetClientRect(main, out var rc);
        var origin = new NativeMethods.POINT();
        NativeMethods.ClientToScreen(main, ref origin);
        return (origin.X + (int)Math.Round(fx * rc.Right), origin.Y + (int)Math.Round(fy * rc.Bottom));
    }

    // Moves the window onto LCD origin + the panel's target; the sim may resize a window after a
    // move, so it is stamped again until it holds.
    private bool Place(nint hWnd, ProfilePanel panel)
    {
        int x = LcdOriginX + panel.TargetX, y = LcdOriginY + panel.TargetY;
        for (int attempt = 0; attempt < 5; attempt++)
        {
            NativeMethods.SetWindowPos(hWnd, NativeMethods.HWND_TOPMOST, x, y, panel.TargetWidth, panel.TargetHeight,
                NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
            Thread.Sleep(150);
            if (IsAt(hWnd, panel)) return true;
        }
        return false;
    }

    private bool IsAt(nint hWnd, ProfilePanel panel) =>
        NativeMethods.GetWindowRect(hWnd, out var r) &&
        r.Left == LcdOriginX + panel.TargetX && r.Top == LcdOriginY + panel.TargetY &&
        r.Right - r.Left == panel.TargetWidth && r.Bottom - r.Top == panel.TargetHeight;

    /// <summary>
    /// Turns the cockpit camera with freelook drags until LastPitchYaw settles on the target. The
    /// degrees a pixel turns are learned from each drag, as they depend on the sim's settings.
    /// </summary>
    public bool PointCamera(double pitch, double yaw)
    {
        var (_, main) = NativeMethods.FindSimWindow();
        if (main == IntPtr.Zero || !NativeMethods.EnsureForeground(main, 2000)) return false;
        var (cx, cy) = SourcePoint(main, 0.5, 0.5);
        MouseInput.MoveTo(cx, cy);

        double degPerPxX = 0.1, degPerPxY = 0.1;
        for (int attempt = 0; attempt < 10; attempt++)
        {
            var now = _sim.LastPitchYaw;
            double errPitch = pitch - now.pitch, errYaw = Wrap(yaw - now.yaw);
            if (Math.Abs(errPitch) < PointToleranceDeg && Math.Abs(errYaw) < PointToleranceDeg) return true;
            int dx = (int)Math.Clamp(errYaw / degPerPxX, -600, 600);
            int dy = (int)Math.Clamp(errPitch / degPerPxY, -600, 600);
            MouseInput.FreelookDrag(dx, dy, 10, 10);
            Thread.Sleep(300);
            var after = _sim.LastPitchYaw;
            degPerPxX = Learn(degPerPxX, Wrap(after.yaw - now.yaw), dx);
            degPerPxY = Learn(degPerPxY, after.pitch - now.pitch, dy);
        }
        var last = _sim.LastPitchYaw;
        return Math.Abs(pitch - last.pitch) < PointToleranceDeg && Math.Abs(Wrap(yaw - last.yaw)) < PointToleranceDeg;
    }

    // A drag that barely moved the camera teaches nothing; otherwise its response (sign included) is the new gain.
    private static double Learn(double gain, double movedDeg, int px) =>
        Math.Abs(px) < 5 || Math.Abs(movedDeg) < 0.05 ? gain : Math.Clamp(Math.Abs(movedDeg / px), 0.005, 2) * Math.Sign(movedDeg / px);

    private static double Wrap(double deg) => ((deg % 360) + 540) % 360 - 180;

    /// <summary>Moves the cursor over each display panel's source point in turn, without clicking.</summary>
    public void TraceClickPoints(AircraftProfile profile, CancellationToken ct)
    {
        var (_, main) = NativeMethods.FindSimWindow();
        if (main == IntPtr.Zero) { Log?.Invoke(this, "Could not locate the MSFS window — is the sim running?"); return; }
        FrameCamera(profile);
        NativeMethods.EnsureForeground(main, 2000);
        foreach (var p in profile.Panels.Where(p => !p.IsAppRendered))
        {
            var (x, y) = SourcePoint(main, p.SourceXPercent, p.SourceYPercent);
            MouseInput.MoveTo(x, y);
            Log?.Invoke(this, $"[trace] {p.Name}: ({x},{y}) from {p.SourceXPercent:F4}, {p.SourceYPercent:F4}");
            if (ct.WaitHandle.WaitOne(1500)) { Log?.Invoke(this, "Stopped."); return; }
        }
    }

    /// <summary>The sim's windows other than its main one.</summary>
    public int CountExistingPopOuts()
    {
        var (proc, main) = NativeMethods.FindSimWindow();
        return proc == null ? 0 : NativeMethods.GetProcessWindows(proc.Id).Count(h => h != main);
    }

    /// <summary>
    /// When every display panel already has a sim pop-out at its LCD spot, tracks those and returns
    /// them; null when the profile has no display panels or any is missing.
    /// </summary>
    public List<PanelResult>? TryAdoptExistingPanels(AircraftProfile profile)
    {
        var displays = profile.Panels.FindAll(p => !p.IsAppRendered);
        if (displays.Count == 0) return null;
        var (proc, main) = NativeMethods.FindSimWindow();
        if (proc == null || !EnsureLcdDetected()) return null;
        var windows = NativeMethods.GetProcessWindows(proc.Id).FindAll(h => h != main);
        var found = new List<(nint Handle, ProfilePanel Panel)>();
        foreach (var p in displays)
        {
            nint h = windows.Find(w => IsAt(w, p) && !found.Exists(f => f.Handle == w));
            if (h == IntPtr.Zero) return null;
            found.Add((h, p));
        }
        lock (_tracked) foreach (var f in found) _tracked[f.Panel.Name] = f;
        foreach (var f in found) PanelState?.Invoke(this, new PanelStateEventArgs(f.Panel.Name, "placed"));
        Log?.Invoke(this, $"Adopted {found.Count} panel(s) already in place, skipping the pop-out run.");
        return found.ConvertAll(f => new PanelResult(f.Panel.Name, true));
    }

    /// <summary>After a seat swap: moves each tracked pop-out to its panel's current target.</summary>
    public void RepositionPlacedPanels()
    {
        List<(nint Handle, ProfilePanel Panel)> tracked;
        lock (_tracked) tracked = [.. _tracked.Values];
        int moved = tracked.Count(t => Place(t.Handle, t.Panel));
        Log?.Invoke(this, $"Seat swap: moved {moved} of {tracked.Count} panel(s).");
    }

    public void ReleaseTrackedPanels()
    {
        lock (_tracked) _tracked.Clear();
    }

    /// <summary>Forgets tracked panels whose window is gone, and names them.</summary>
    public List<string> ReapDeadTrackedWindows()
    {
        lock (_tracked)
        {
            var dead = _tracked.Where(kv => !NativeMethods.IsWindow(kv.Value.Handle)).Select(kv => kv.Key).ToList();
            foreach (var name in dead) _tracked.Remove(name);
            return dead;
        }
    }

    /// <summary>X-Plane capture: moves the given window onto the panel's spot and tracks it.</summary>
    public bool AdoptWindowForPanel(nint hWnd, ProfilePanel panel)
    {
        if (!Place(hWnd, panel)) return false;
        lock (_tracked) _tracked[panel.Name] = (hWnd, panel);
        Log?.Invoke(this, $"[OK] {panel.Name}");
        PanelState?.Invoke(this, new PanelStateEventArgs(panel.Name, "placed"));
        return true;
    }
}
