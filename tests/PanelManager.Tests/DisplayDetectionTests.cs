/*
 * Checks that DisplayDetection reads a display's hardware id and EDID monitor name, and that the
 * 2560×720 LCD matches by either one but never at another resolution.
 */
using System.Text;
using PanelManager.Interop;

namespace PanelManager.Tests;

public sealed class DisplayDetectionTests
{
    /// <summary>
    /// The 18-byte descriptors start at 72 and 90, with their tag bytes at 75 and 93. The 13-byte
    /// name starts at 95, ended by a newline and padded with spaces.
    /// </summary>
    private static byte[] EdidNamed(string name)
    {
        var edid = new byte[128];
        // Second descriptor (byte 72): a serial-number block, then the monitor-name block at 90.
        edid[75] = 0xFF;
        edid[93] = 0xFC;
        Encoding.ASCII.GetBytes((name + "\n").PadRight(13)).CopyTo(edid, 95);
        return edid;
    }

    private static bool IsTheLcd(DisplayInfo d) => DisplayDetection.Matches(d, "Type-C", "RTK", 8817, 2560, 720);

    [Fact]
    public void The_lcd_is_found_by_hardware_id_or_edid_name_at_its_resolution_only()
    {
        // "RTK2271" splits into manufacturer RTK and product 0x2271, which is the 8817 that
        // IsTheLcd expects.
        var byId = DisplayDetection.Identify(@"\\.\DISPLAY2", "RTK2271", null, 2560, 0, 2560, 720);
        Assert.Equal(("RTK", (ushort)0x2271, ""), (byId.ManufacturerCode, byId.ProductId, byId.MonitorName));
        Assert.True(IsTheLcd(byId));

        var byName = DisplayDetection.Identify(@"\\.\DISPLAY3", "XYZ0001", EdidNamed("Type-C"), -2560, 0, 2560, 720);
        Assert.Equal("Type-C", byName.MonitorName);
        Assert.True(IsTheLcd(byName));

        Assert.False(IsTheLcd(DisplayDetection.Identify(@"\\.\DISPLAY2", "RTK2271", EdidNamed("Type-C"), 0, 0, 1920, 1080)));
        Assert.False(IsTheLcd(DisplayDetection.Identify(@"\\.\DISPLAY1", "DEL41A8", EdidNamed("DELL U2720Q"), 0, 0, 2560, 720)));
        Assert.Equal(@"\\.\DISPLAY3 'Type-C' XYZ0001 2560×720 at (-2560,0)", byName.ToString());
    }
}
