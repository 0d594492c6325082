using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace PanelManager.Interop;

/// <summary>
/// One attached display: where it sits on the desktop, its resolution, and what identifies it
/// (the hardware ID's manufacturer and product codes, e.g. RTK2271, and the EDID monitor name).
/// </summary>
public sealed record DisplayInfo(string DeviceName, string MonitorName, string ManufacturerCode, ushort ProductId,
                                 int X, int Y, int Width, int Height)
{
    public override string ToString() =>
        $"{DeviceName} '{MonitorName}' {ManufacturerCode}{ProductId:X4} {Width}×{Height} at ({X},{Y})";
}

public static class DisplayDetection
{
    private const uint EDD_GET_DEVICE_INTERFACE_NAME = 1;
    private const int DISPLAY_DEVICE_ATTACHED_TO_DESKTOP = 1;
    private const int ENUM_CURRENT_SETTINGS = -1;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public int StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    // DEVMODEW with the display branch of its union (dmPosition, dmDisplayOrientation, dmDisplayFixedOutput).
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields;
        public int dmPositionX, dmPositionY;
        public int dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }

    [DllImport("user32.dll", EntryPoint = "EnumDisplayDevicesW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplayDevices(string? lpDevice, uint iDevNum, ref DISPLAY_DEVICE lpDisplayDevice, uint dwFlags);

    [DllImport("user32.dll", EntryPoint = "EnumDisplaySettingsW", CharSet = CharSet.Unicode)]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool EnumDisplaySettings(string lpszDeviceName, int iModeNum, ref DEVMODE lpDevMode);

    public static DisplayInfo? FindDisplay(string name, string manufacturer, ushort productId, int width, int height) =>
        GetAllDisplays().Find(d => Matches(d, name, manufacturer, productId, width, height));

    /// <summary>The displays attached to the desktop.</summary>
    public static List<DisplayInfo> GetAllDisplays()
    {
        var displays = new List<DisplayInfo>();
        var adapter = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
        for (uint i = 0; EnumDisplayDevices(null, i, ref adapter, 0); i++, adapter.cb = Marshal.SizeOf<DISPLAY_DEVICE>())
        {
            if ((adapter.StateFlags & DISPLAY_DEVICE_ATTACHED_TO_DESKTOP) == 0) continue;
            var mode = new DEVMODE { dmSize = (short)Marshal.SizeOf<DEVMODE>() };
            if (!EnumDisplaySettings(adapter.DeviceName, ENUM_CURRENT_SETTINGS, ref mode)) continue;
            // The monitor's interface name: \\?\DISPLAY#RTK2271#5&1a2b3c&0&UID4352#{guid}
            var monitor = new DISPLAY_DEVICE { cb = Marshal.SizeOf<DISPLAY_DEVICE>() };
            string hardwareId = "", instance = "";
            if (EnumDisplayDevices(adapter.DeviceName, 0, ref monitor, EDD_GET_DEVICE_INTERFACE_NAME))
            {
                var parts = monitor.DeviceID.Split('#');
                if (parts.Length >= 3) (hardwareId, instance) = (parts[1], parts[2]);
            }
            displays.Add(Identify(adapter.DeviceName, hardwareId, ReadEdid(hardwareId, instance),
                mode.dmPositionX, mode.dmPositionY, mode.dmPelsWidth, mode.dmPelsHeight));
        }
        return displays;
    }

    private static byte[]? ReadEdid(string hardwareId, string instance)
    {
        if (hardwareId.Length == 0) return null;
        using var key = Registry.LocalMachine.OpenSubKey(
            $@"SYSTEM\CurrentControlSet\Enum\DISPLAY\{hardwareId}\{instance}\Device Parameters");
        return key?.GetValue("EDID") as byte[];
    }

    /// <summary>
    /// Manufacturer and product from the hardware ID (RTK2271: "RTK", 0x2271), the monitor name from
    /// the EDID's name descriptor (tag 0xFC in one of the four 18-byte descriptors from byte 54).
    /// </summary>
    internal static DisplayInfo Identify(string deviceName, string hardwareId, byte[]? edid, int x, int y, int width, int height)
    {
        string manufacturer = hardwareId.Length >= 7 ? hardwareId[..3] : "";
        ushort product = hardwareId.Length >= 7 &&
            ushort.TryParse(hardwareId[3..7], NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var p) ? p : (ushort)0;
        string name = "";
        for (int d = 54; edid != null && d + 18 <= Math.Min(edid.Length, 126); d += 18)
        {
            if (edid[d] != 0 || edid[d + 1] != 0 || edid[d + 3] != 0xFC) continue;
            name = Encoding.ASCII.GetString(edid, d + 5, 13).Split('\n')[0].Trim();
            break;
        }
        return new DisplayInfo(deviceName, name, manufacturer, product, x, y, width, height);
    }

    /// <summary>The resolution must match, and either the hardware ID's codes or the EDID name.</summary>
    internal static bool Matches(DisplayInfo d, string name, string manufacturer, ushort productId, int width, int height) =>
        d.Width == width && d.Height == height &&
        ((d.ProductId == productId && string.Equals(d.ManufacturerCode, manufacturer, StringComparison.OrdinalIgnoreCase)) ||
         (d.MonitorName.Length > 0 && string.Equals(d.MonitorName, name, StringComparison.OrdinalIgnoreCase)));
}
