/*
 * Shows a small always-on-top progress card and keeps it pinned to the bottom-right of a chosen
 * monitor's work area. The caller drives it through setters for status, countdown, hands-off
 * warning and progress, then calls CloseSoon, which starts a timer that closes the window. Every
 * change that can resize the card (load, anchor change, countdown toggle, DPI change) queues
 * Reposition at Render priority, so it reads the updated ActualWidth/ActualHeight. Positioning
 * goes through native calls that need the window handle, so it does nothing until the window has
 * been shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using PanelManager.Interop;

namespace PanelManagerApp;

/// <summary>
/// Live run toast, pinned to the bottom-right corner of the SIM's monitor (not
/// the manager app's). It is click-through and never activates, so set panel
/// entries keep focus on the sim.
/// </summary>
public sealed class RunToast : Window
{
    private readonly TextBlock _title;
    private readonly TextBlock _countdown;
    private readonly TextBlock _handsOff;
    private readonly TextBlock _status;
    private readonly TextBlock _progressText;
    private readonly Border _barFill;
    /// <summary>
    /// Logical (96-DPI) width shared by the track, the fill and the status text's wrap limit, so
    /// the fill width maps directly onto the track.
    /// </summary>
    private const double BarWidth = 280;

    /// <summary>
    /// Ticks once after CloseSoon and closes the window; stopped again in OnClosed.
    /// </summary>
    private readonly DispatcherTimer _closeTimer = new();
    private nint _anchorWnd;   // HWND on the SIM's monitor (0 = use our own)

    public RunToast()
    {
        // WPF only allows AllowsTransparency when WindowStyle is None, so this must be set first.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent; // card draws its own background
        Topmost = true;
        ShowActivated = false;             // never steal focus from the sim
        ShowInTaskbar = false;
        SizeToContent = SizeToContent.WidthAndHeight;

        _title = Text("PLACING PANELS", "#54637A", 10, bold: true);
        _countdown = Text("", "#53A9F7", 64, bold: true);
        _countdown.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
        _countdown.Margin = new Thickness(0, 2, 0, 0);
        _countdown.Visibility = Visibility.Collapsed;

        _handsOff = Text(
            "⚠ HANDS OFF — don't touch mouse or keyboard · Esc stops",
            "#E9B84C", 12, bold: true);
        _handsOff.Margin = new Thickness(0, 5, 0, 0);
        _handsOff.Visibility = Visibility.Collapsed; // shown during the settle wait

        _status = Text("", "#D8E2EE", 12);
        _status.MaxWidth = BarWidth; // wraps long status lines instead of stretching the toast
        _status.TextWrapping = TextWrapping.Wrap;
        _status.Margin = new Thickness(0, 5, 0, 0);

        _barFill = new Border { Background = Hex("#3D6EA5"), CornerRadius = new CornerRadius(3) };
        _barFill.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
        _barFill.Width = 0;

        var bar = new Border
        {
            Background = Hex("#1B222C"), CornerRadius = new CornerRadius(3),
            Height = 6, Width = BarWidth, Margin = new Thickness(0, 9, 0, 0),
            Child = _barFill,
        };

        _progressText = Text("", "#7C8CA1", 11);
        _progressText.FontFamily = new FontFamily("Consolas");
        _progressText.Margin = new Thickness(0, 5, 0, 0);

        var card = new Border
        {
            Background = Hex("#0D1118"),
            BorderBrush = Hex("#3D6EA5"),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 12, 16, 12),
        };
        var stack = new StackPanel();
        stack.Children.Add(_title);
        stack.Children.Add(_countdown);
        stack.Children.Add(_handsOff);
        stack.Children.Add(_status);
        stack.Children.Add(bar);
        stack.Children.Add(_progressText);
        card.Child = stack;
        Content = card;

        // The window's size is only known once it's laid out — reposition then.
        Loaded += (_, _) => Reposition();
        // SourceInitialized is the first point where the native handle exists, so the native
        // overlay style is applied here.
        SourceInitialized += (_, _) => NativeMethods.MakeClickThroughOverlay(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        _closeTimer.Tick += (_, _) => Close();
    }

    public void SetStatusText(string text) => _status.Text = text;

    /// <summary>Pin bottom-right to the monitor the SIM window is on.</summary>
    public void AnchorTo(nint windowOnTargetMonitor)
    {
        _anchorWnd = windowOnTargetMonitor;
        // If the window has not been shown yet, Reposition finds no handle and returns; the Loaded
        // handler places it later using the stored anchor.
        Dispatcher.BeginInvoke(new Action(Reposition), DispatcherPriority.Render);
    }

    /// <summary>
    /// Converts the card's size from WPF units to physical pixels at this window's DPI and moves
    /// the top-left corner so the card sits an 18-unit margin inside the work area's bottom-right
    /// corner.
    /// </summary>
    private void Reposition()
    {
        var hwnd = new System.Windows.Interop.WindowInteropHelper(this).Handle;
        // No handle before the window is shown, so there is nothing to move yet.
        if (hwnd == IntPtr.Zero)
            return;
        var anchor = _anchorWnd != IntPtr.Zero ? _anchorWnd : hwnd;
        // If the work area cannot be read, the window stays where it is.
        if (!NativeMethods.GetWorkAreaOfWindowMonitor(anchor, out var wa))
            return;

        double dpi = NativeMethods.GetDpiForWindow(hwnd);
        if (dpi <= 0)
            dpi = 96;
        // E.g. at 144 DPI a 312-wide card becomes 468 px and the margin 27 px, so x = wa.Right −
        // 495.
        int wPx = (int)Math.Round(ActualWidth * dpi / 96.0);
        int hPx = (int)Math.Round(ActualHeight * dpi / 96.0);
        int marginPx = (int)Math.Round(18 * dpi / 96.0);
        // SWP_NOSIZE makes the 0, 0 size arguments ignored; only the position changes, without
        // activating or re-stacking the window.
        NativeMethods.SetWindowPos(hwnd, IntPtr.Zero,
            wa.Right - wPx - marginPx, wa.Bottom - hPx - marginPx,
            0, 0, NativeMethods.SWP_NOSIZE | NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_NOZORDER);
    }

    /// <summary>A DPI change alters the toast's pixel size, so re-pin it. Async
    /// so it runs after the new size is reflected in ActualWidth/ActualHeight.</summary>
    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        Dispatcher.BeginInvoke(new Action(Reposition), DispatcherPriority.Render);
    }

    public void SetCountdown(int secondsLeft)
    {
        // Zero or negative switches back to the normal title and hides the big number.
        if (secondsLeft > 0)
        {
            _title.Text = "STARTING IN";
            _countdown.Text = secondsLeft.ToString();
            _countdown.Visibility = Visibility.Visible;
        }
        else
        {
            _title.Text = "PLACING PANELS";
            _countdown.Visibility = Visibility.Collapsed;
        }
        // The countdown grows the card vertically — keep it pinned.
        Dispatcher.BeginInvoke(new Action(Reposition), DispatcherPriority.Render);
    }

    public void SetHandsOff(bool on) =>
        _handsOff.Visibility = on ? Visibility.Visible : Visibility.Collapsed;

    public void SetProgressFraction(double fraction, string caption)
    {
        _progressText.Text = caption;
        // Fraction is clamped to 0..1 before scaling: 0.5 gives 140, while 1.3 gives the full 280
        // and −0.2 gives 0.
        _barFill.Width = BarWidth * Math.Max(0, Math.Min(1, fraction));
    }

    /// <summary>Run finished: celebrate briefly, then disappear.</summary>
    public void CloseSoon(int lingerMs = 4000)
    {
        // The status, progress text and bar fill keep their last values; only the title, colours
        // and hands-off line change.
        _title.Text = "DONE";
        _handsOff.Visibility = Visibility.Collapsed;
        _title.Foreground = Hex("#3BCB81");
        _barFill.Background = Hex("#2F8F63");
        _closeTimer.Interval = TimeSpan.FromMilliseconds(lingerMs);
        _closeTimer.Start();
    }

    protected override void OnClosed(EventArgs e)
    {
        // Stops the timer so it cannot tick and call Close on a window that is already closed.
        _closeTimer.Stop();
        base.OnClosed(e);
    }

    private static TextBlock Text(string text, string hex, double size, bool bold = false) =>
        new()
        {
            Text = text,
            Foreground = Hex(hex),
            FontSize = size,
            FontWeight = bold ? FontWeights.Bold : FontWeights.Normal,
        };

    /// <summary>
    /// Parses a "#RRGGBB" string with BrushConverter and casts the result to a SolidColorBrush.
    /// </summary>
    private static SolidColorBrush Hex(string hex) =>
        (SolidColorBrush)new BrushConverter().ConvertFromString(hex)!;
}
