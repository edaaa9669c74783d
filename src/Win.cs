/*
 * Wraps the user32 and dwmapi calls the helper needs to find, measure, move and type into other
 * windows. The structs mirror the native layouts, with keyboard and mouse data overlaid in one
 * union so that an Input array can be passed to SendInput. Bounds reconciles the two ways Windows
 * reports a window rectangle, and Key and Press build and send synthetic keystrokes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Text;

internal static class Win {
    public const uint EVENT_SYSTEM_FOREGROUND = 0x0003;
    public const uint EVENT_SYSTEM_MINIMIZESTART = 0x0016;
    public const uint EVENT_SYSTEM_MINIMIZEEND = 0x0017;
    public const uint EVENT_OBJECT_DESTROY = 0x8001;
    public const uint EVENT_OBJECT_HIDE = 0x8003;
    public const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
    public const int SW_MINIMIZE = 6;
    public const int SW_RESTORE = 9;

    [StructLayout(LayoutKind.Sequential)]
    public struct Rect {
        public int left, top, right, bottom;
        public Rectangle Value =>
            Rectangle.FromLTRB(left, top, right, bottom);
    }
    public delegate bool EnumProc(IntPtr h, IntPtr l);
    public delegate void EventProc(IntPtr hook, uint ev, IntPtr window,
        int obj, int child, uint thread, uint time);

    public struct Input { public uint type; public Union u; }
    /// <summary>
    /// Both members share offset 0, so the union takes the size of the larger one and Input has one
    /// fixed size for either kind of event.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct Union {
        [FieldOffset(0)] public Keyboard key;
        [FieldOffset(0)] public Mouse mouse;
    }
    public struct Keyboard {
        public ushort vk, scan; public uint flags, time;
        public UIntPtr extra;
    }
    public struct Mouse {
        public int x, y; public uint data, flags, time;
        public UIntPtr extra;
    }

    [DllImport("user32.dll")]
    public static extern IntPtr GetForegroundWindow();

    [DllImport("user32.dll")]
    public static extern bool IsWindow(IntPtr h);

    [DllImport("user32.dll")]
    public static extern bool IsWindowVisible(IntPtr h);

    [DllImport("user32.dll")]
    public static extern bool IsIconic(IntPtr h);

    [DllImport("user32.dll")]
    public static extern bool GetWindowRect(IntPtr h, out Rect r);

    [DllImport("dwmapi.dll")]
    public static extern int DwmGetWindowAttribute(
        IntPtr h, int attr, out Rect r, int size);

    [DllImport("user32.dll")]
    static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);

    [DllImport("user32.dll")]
    public static extern bool SetForegroundWindow(IntPtr h);

    [DllImport("user32.dll")]
    public static extern bool ShowWindow(IntPtr h, int cmd);

    [DllImport("user32.dll")]
    public static extern bool SetWindowPos(
        IntPtr h, IntPtr after, int x, int y, int w, int height, uint flags);

    [DllImport("user32.dll")]
    public static extern uint GetWindowThreadProcessId(
        IntPtr h, out uint process);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetWindowText(
        IntPtr h, StringBuilder text, int n);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern int GetClassName(
        IntPtr h, StringBuilder text, int n);

    [DllImport("user32.dll")]
    public static extern bool EnumWindows(
        EnumProc callback, IntPtr l);

    [DllImport("user32.dll")]
    public static extern IntPtr SetWinEventHook(
        uint min, uint max, IntPtr module, EventProc callback,
        uint process, uint thread, uint flags);

    [DllImport("user32.dll")]
    public static extern bool UnhookWinEvent(IntPtr h);

    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int key);

    [DllImport("user32.dll")]
    static extern bool ReleaseCapture();

    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    static extern IntPtr SendPointer(IntPtr h, int msg, IntPtr w, IntPtr l);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    public static extern IntPtr SendMessage(
        IntPtr h, int msg, IntPtr w, string text);

    [DllImport("user32.dll")]
    public static extern uint SendInput(
        uint n, Input[] input, int size);

    public static void DragWindow(IntPtr h) {
        // Capture is released before the message is sent, so the mouse is no longer held by the
        // current control.
        ReleaseCapture();
        SendPointer(h, 0xA1, new IntPtr(2), IntPtr.Zero);
    }

    /// <summary>
    /// Builds one keyboard event for a virtual-key code. Passing up sets flag 2 for a release, and
    /// otherwise the flag is 0 for a press, so a full keystroke needs a down Input and an up Input.
    /// </summary>
    public static Input Key(ushort key, bool up) {
        return new Input {
            type = 1,
            u = new Union { key = new Keyboard {
                vk = key, flags = up ? 2U : 0U
            } }
        };
    }

    /// <summary>
    /// Returns true only when SendInput reports that every event was inserted. A partial send
    /// yields false.
    /// </summary>
    public static bool Press(params Input[] input) {
        return SendInput((uint)input.Length, input,
            Marshal.SizeOf(typeof(Input))) == input.Length;
    }

    /// <summary>
    /// The visible top-level windows in the order EnumWindows reports them.
    /// </summary>
    public static List<IntPtr> VisibleWindows() {
        var windows = new List<IntPtr>();
        EnumWindows(delegate (IntPtr h, IntPtr l) {
            if (IsWindowVisible(h)) windows.Add(h);
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    public static string Title(IntPtr h) {
        // Titles longer than the 512-character buffer come back cut short.
        var text = new StringBuilder(512);
        GetWindowText(h, text, text.Capacity);
        return text.ToString();
    }

    /// <summary>
    /// Starts from GetWindowRect. When the DWM call succeeds, it maps that call's rectangle into
    /// the same coordinate space as the GetWindowRect result.
    /// </summary>
    public static Rectangle Bounds(IntPtr h) {
        Rect expected;
        GetWindowRect(h, out expected);
        try {
            Rect actual;
            var hr = DwmGetWindowAttribute(
                h, 9, out actual, Marshal.SizeOf(typeof(Rect)));
            if (hr == 0) {
                var converted = expected;
                // The rectangle is read again under another DPI awareness context. If the switch
                // fails, converted stays equal to expected, so both scales are 1 and the DWM
                // rectangle is returned unchanged.
                var previous = SetThreadDpiAwarenessContext(new IntPtr(-3));
                if (previous != IntPtr.Zero) {
                    try { GetWindowRect(h, out converted); }
                    finally { SetThreadDpiAwarenessContext(previous); }
                }
                // Each scale is the ratio of the two measured sizes. For example, an expected
                // width of 800 and a converted width of 1000 give sx 0.8, so a DWM left edge 10
                // pixels right of converted.left lands 8 pixels right of expected.left. Math.Max
                // keeps a zero-width rectangle from dividing by zero.
                var sx = (double)(expected.right - expected.left) /
                    Math.Max(1, converted.right - converted.left);
                var sy = (double)(expected.bottom - expected.top) /
                    Math.Max(1, converted.bottom - converted.top);
                return Rectangle.FromLTRB(
                    expected.left + (int)Math.Round((actual.left -
                        converted.left) * sx),
                    expected.top + (int)Math.Round((actual.top -
                        converted.top) * sy),
                    expected.left + (int)Math.Round((actual.right -
                        converted.left) * sx),
                    expected.top + (int)Math.Round((actual.bottom -
                        converted.top) * sy));
            }
        } catch (DllNotFoundException) {
        } catch (EntryPointNotFoundException) {
        }
        // Reached when the DWM call fails or when dwmapi or the DPI-context function is missing,
        // so the plain GetWindowRect result is used.
        return expected.Value;
    }
}
