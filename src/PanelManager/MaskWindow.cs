using PanelManager.Interop;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace PanelManager;

/// <summary>
/// A frameless, topmost black window placed over the LCD rectangle. A window region punches
/// out a hole for every panel tile, so only the area around the tiles stays covered.
/// Placement and region are re-asserted periodically.
/// </summary>
public sealed class MaskWindow : Window
{
    private readonly DispatcherTimer _reassert;
    private int _x, _y, _w, _h;                 // LCD rect
    private nint _hWnd = IntPtr.Zero;
    private List<(int X, int Y, int W, int H, bool Press)> _holes = [];

    public MaskWindow()
    {
        WindowStyle = WindowStyle.None;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Background = Brushes.Black;

        _reassert = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        _reassert.Tick += (_, _) => AssertPlacement();
    }

    /// <summary>Cover the LCD with the mask window and carve out a hole for each panel tile.</summary>
    /// <param name="lcdX">Left edge of the LCD rect.</param>
    public void Cover(int lcdX, int lcdY, int lcdWidth, int lcdHeight,
                      IEnumerable<(int X, int Y, int W, int H, bool Press)> panelTiles)
    {
        (_x, _y, _w, _h) = (lcdX, lcdY, lcdWidth, lcdHeight);
        // Copies the tiles into a new list, so later changes to the caller's sequence don't alter
        // the holes the timer keeps re-applying.
        _holes = [.. panelTiles];

        // The handle is created and made click-through only once; later calls reuse it and just
        // update the rect and holes.
        if (_hWnd == IntPtr.Zero)
        {
            _hWnd = new WindowInteropHelper(this).EnsureHandle();
            NativeMethods.MakeClickThroughOverlay(_hWnd);
        }

        if (!IsVisible) Show();
        AssertPlacement();

        // Carve the region: the mask covers the LCD except for the hole rects.
        NativeMethods.ApplyMaskRegion(_hWnd, lcdWidth: _w, lcdHeight: _h, _holes);

        _reassert.Start();
    }

    public void Uncover()
    {
        // The timer stops first so a pending tick can't call SetWindowPos with SWP_SHOWWINDOW and
        // re-show the window after Hide.
        _reassert.Stop();
        if (IsVisible) Hide();
    }

    private void AssertPlacement()
    {
        // The timer can only tick after Cover has created the handle, but this guards against any
        // placement before that.
        if (_hWnd == IntPtr.Zero) return;

        // Passing HWND_TOPMOST each tick pushes the window back above any other topmost window,
        // such as the simulator, that has risen over it since the last tick.
        NativeMethods.SetWindowPos(_hWnd, NativeMethods.HWND_TOPMOST,
                                   _x, _y, _w, _h, NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
        // Re-apply region in case Windows trimmed it across DWM/monitor events.
        NativeMethods.ApplyMaskRegion(_hWnd, lcdWidth: _w, lcdHeight: _h, _holes);
    }
}
