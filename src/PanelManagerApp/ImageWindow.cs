using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using PanelManager.Interop;

namespace PanelManagerApp;

/// <summary>
/// A borderless, transparent, topmost window showing one image panel on the LCD. The constructor
/// throws when the image can't be loaded.
/// </summary>
public sealed class ImageWindow : Window
{
    private nint _hWnd = IntPtr.Zero;
    private int _x, _y, _w, _h;

    public ImageWindow(string path, string? stretch)
    {
        var bmp = new BitmapImage();
        bmp.BeginInit();
        bmp.UriSource = new Uri(path, UriKind.Absolute);
        // OnLoad reads the file in EndInit, so a missing or bad image throws here.
        bmp.CacheOption = BitmapCacheOption.OnLoad;
        bmp.EndInit();
        bmp.Freeze();

        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        ShowActivated = false;
        Topmost = true;
        Background = Brushes.Transparent;
        Content = new Image
        {
            Source = bmp,
            Stretch = Enum.TryParse<Stretch>(stretch, ignoreCase: true, out var s) ? s : Stretch.Uniform,
        };
    }

    /// <summary>Physical pixels, passed straight to SetWindowPos like GaugeWindow.Place.</summary>
    public void Place(int x, int y, int width, int height)
    {
        (_x, _y, _w, _h) = (x, y, width, height);
        if (_hWnd == IntPtr.Zero) _hWnd = new WindowInteropHelper(this).EnsureHandle();
        if (!IsVisible) Show();
        StampPlacement();
        // WPF may re-apply its own size after layout; stamp again once loaded.
        Dispatcher.BeginInvoke(new Action(StampPlacement), DispatcherPriority.Loaded);
    }

    private void StampPlacement()
    {
        if (_hWnd == IntPtr.Zero || _w <= 0) return;
        NativeMethods.SetWindowPos(_hWnd, NativeMethods.HWND_TOPMOST, _x, _y, _w, _h,
            NativeMethods.SWP_NOACTIVATE | NativeMethods.SWP_SHOWWINDOW);
    }

    protected override void OnDpiChanged(DpiScale oldDpi, DpiScale newDpi)
    {
        base.OnDpiChanged(oldDpi, newDpi);
        Dispatcher.BeginInvoke(new Action(StampPlacement), DispatcherPriority.Loaded);
    }
}
