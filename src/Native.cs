/*
 * Win32 declarations for installing a low-level keyboard hook, sending synthetic key events,
 * querying the foreground window, its thread and focus, and setting process DPI awareness and
 * working-set size. Two helpers read a window's class name and title into fixed-size buffers and
 * return them as strings.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace ZenreRel {
  /// <summary>Win32 の P/Invoke。</summary>
  internal static class Native {
    public const int WH_KEYBOARD_LL = 13, WM_KEYDOWN = 0x0100, WM_SYSKEYDOWN = 0x0104, WM_KEYUP = 0x0101, WM_SYSKEYUP = 0x0105;
    public const int VK_TAB = 0x09, VK_SPACE = 0x20, VK_SHIFT = 0x10, VK_LSHIFT = 0xA0, VK_RSHIFT = 0xA1;
    public const int KEYEVENTF_EXTENDEDKEY = 0x0001, KEYEVENTF_KEYUP = 0x0002;

    /// <summary>
    /// A delegate handed to SetWindowsHookEx must stay referenced by managed code while the hook is
    /// installed, or the garbage collector may free it while Windows still calls it.
    /// </summary>
    public delegate IntPtr HookProc(int code, IntPtr w, IntPtr l);

    [DllImport("user32.dll")] public static extern IntPtr SetWindowsHookEx(int id, HookProc f, IntPtr mod, uint tid);
    [DllImport("user32.dll")] public static extern IntPtr CallNextHookEx(IntPtr h, int code, IntPtr w, IntPtr l);
    [DllImport("kernel32.dll")] public static extern IntPtr GetModuleHandle(string n);

    [DllImport("user32.dll")] public static extern IntPtr GetForegroundWindow();
    /// <summary>
    /// The high bit of the result (a negative short) means the key is down at the moment of the
    /// call.
    /// </summary>
    [DllImport("user32.dll")] public static extern short GetAsyncKeyState(int vk);
    [DllImport("user32.dll")] public static extern void keybd_event(byte vk, byte scan, int flags, UIntPtr extra);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetClassName(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern int GetWindowText(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] public static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int l, t, r, b; }

    /// <summary>
    /// Field order and sequential layout mirror the native structure, and cbSize must be set to its
    /// marshalled size before calling GetGUIThreadInfo.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GUITHREADINFO {
      public int cbSize, flags;
      public IntPtr hwndActive, hwndFocus, hwndCapture, hwndMenuOwner, hwndMoveSize, hwndCaret;
      public RECT rcCaret;
    }
    [DllImport("user32.dll")] public static extern bool GetGUIThreadInfo(uint tid, ref GUITHREADINFO gi);

    [DllImport("user32.dll")] public static extern bool SetProcessDpiAwarenessContext(IntPtr v);
    [DllImport("kernel32.dll")] public static extern bool SetProcessWorkingSetSize(IntPtr p, IntPtr min, IntPtr max);

    /// <summary>
    /// Names longer than the buffer come back cut short, and the return value is ignored, so a
    /// failed call cannot be told apart from an empty name.
    /// </summary>
    public static string Cls(IntPtr h) { var b = new StringBuilder(256); GetClassName(h, b, 256); return b.ToString(); }
    public static string Title(IntPtr h) { var b = new StringBuilder(512); GetWindowText(h, b, 512); return b.ToString(); }
  }
}
