using System.Runtime.InteropServices;

namespace PanelManager.Interop;

/// <summary>Synthetic mouse and keyboard input through SendInput, for driving the sim.</summary>
public static class MouseInput
{
    /// <summary>dwExtraInfo on everything sent here, so our own hook can tell it apart.</summary>
    internal const nint Signature = 0x504D4931;

    private const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
    private const uint MOUSEEVENTF_MOVE = 0x0001, MOUSEEVENTF_LEFTDOWN = 0x0002, MOUSEEVENTF_LEFTUP = 0x0004,
                       MOUSEEVENTF_RIGHTDOWN = 0x0008, MOUSEEVENTF_RIGHTUP = 0x0010;
    private const uint KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002;
    private const ushort VK_RMENU = 0xA5;
    private const ushort AltScanCode = 0x38;   // with the extended flag: right Alt, for games that read scan codes

    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEINPUT { public int dx, dy; public uint mouseData, dwFlags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Sequential)]
    private struct KEYBDINPUT { public ushort wVk, wScan; public uint dwFlags, time; public nint dwExtraInfo; }

    [StructLayout(LayoutKind.Explicit)]
    private struct InputUnion { [FieldOffset(0)] public MOUSEINPUT mi; [FieldOffset(0)] public KEYBDINPUT ki; }

    [StructLayout(LayoutKind.Sequential)]
    private struct INPUT { public uint type; public InputUnion u; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool SetCursorPos(int X, int Y);

    /// <summary>
    /// The sim's freelook is a drag with the right button held: press, move dx, dy in relative
    /// steps, release.
    /// </summary>
    public static void FreelookDrag(int dx, int dy, int steps, int stepDelayMs)
    {
        steps = Math.Max(1, steps);
        Mouse(MOUSEEVENTF_RIGHTDOWN);
        Thread.Sleep(stepDelayMs);
        int sentX = 0, sentY = 0;
        for (int i = 1; i <= steps; i++)
        {
            // Whole-pixel steps that add up to exactly dx, dy.
            int x = dx * i / steps, y = dy * i / steps;
            Mouse(MOUSEEVENTF_MOVE, x - sentX, y - sentY);
            (sentX, sentY) = (x, y);
            Thread.Sleep(stepDelayMs);
        }
        Mouse(MOUSEEVENTF_RIGHTUP);
    }

    /// <summary>Puts the cursor on a screen point, in physical pixels.</summary>
    public static void MoveTo(int x, int y) => SetCursorPos(x, y);

    /// <summary>The sim's pop-out gesture: right Alt held while the left button clicks the instrument.</summary>
    public static void RightAltClick(int x, int y)
    {
        MoveTo(x, y);
        Thread.Sleep(80);
        RightAlt(KEYEVENTF_EXTENDEDKEY);
        Thread.Sleep(80);
        Click();
        Thread.Sleep(80);
        RightAlt(KEYEVENTF_EXTENDEDKEY | KEYEVENTF_KEYUP);
    }

    /// <summary>A left click at the cursor with the button held long enough for a game to see it.</summary>
    internal static void Click()
    {
        Mouse(MOUSEEVENTF_LEFTDOWN);
        Thread.Sleep(60);
        Mouse(MOUSEEVENTF_LEFTUP);
    }

    private static void Mouse(uint flags, int dx = 0, int dy = 0) =>
        Send(new INPUT { type = INPUT_MOUSE, u = new InputUnion { mi = new MOUSEINPUT { dx = dx, dy = dy, dwFlags = flags, dwExtraInfo = Signature } } });

    private static void RightAlt(uint flags) =>
        Send(new INPUT { type = INPUT_KEYBOARD, u = new InputUnion { ki = new KEYBDINPUT { wVk = VK_RMENU, wScan = AltScanCode, dwFlags = flags, dwExtraInfo = Signature } } });

    private static void Send(INPUT input) => SendInput(1, [input], Marshal.SizeOf<INPUT>());
}
