/*
 * Declares the Win32 functions, constants and structs for putting Unicode text on the clipboard,
 * injecting keystrokes with SendInput and installing a global low-level keyboard hook. Struct
 * layouts must match the native ones field for field, because both SendInput and the hook pass
 * them as raw memory.
 */
using System.Runtime.InteropServices;

namespace Lanvatro.Helpers;

/// <summary>
/// user32/kernel32 declarations for the clipboard, synthetic input and the low-level keyboard
/// hook.
/// </summary>
public static class NativeInterop
{
    // ── Clipboard ───────────────────────────────────────────────────────────

    public const uint CF_UNICODETEXT = 13;
    /// <summary>
    /// Clipboard text goes in a movable global block: GlobalAlloc it, GlobalLock it to get a
    /// pointer, copy the null-terminated UTF-16 text, GlobalUnlock it, then hand the handle to
    /// SetClipboardData between OpenClipboard and CloseClipboard.
    /// </summary>
    public const uint GMEM_MOVEABLE = 0x0002;

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool OpenClipboard(nint hWndNewOwner);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool EmptyClipboard();

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool CloseClipboard();

    /// <summary>
    /// Once this succeeds, the system owns hMem and the caller must not free it; only on a zero
    /// result does the block still need GlobalFree.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetClipboardData(uint uFormat, nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalAlloc(uint uFlags, nuint dwBytes);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalLock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GlobalUnlock(nint hMem);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern nint GlobalFree(nint hMem);

    // ── Windows ─────────────────────────────────────────────────────────────

    [DllImport("user32.dll")]
    public static extern nint GetForegroundWindow();

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool SetForegroundWindow(nint hWnd);

    // ── Synthetic input ─────────────────────────────────────────────────────

    public const uint INPUT_KEYBOARD = 1;
    public const uint KEYEVENTF_KEYUP = 0x0002;
    public const uint KEYEVENTF_UNICODE = 0x0004;
    public const ushort VK_CONTROL = 0x11;
    public const ushort VK_V = 0x56;

    /// <summary>
    /// cbSize must equal Marshal.SizeOf&lt;INPUT&gt;(); the return value is the number of events
    /// actually inserted, and zero means none were.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);

    [StructLayout(LayoutKind.Sequential)]
    public struct INPUT
    {
        public uint type;
        public InputUnion union;
    }

    /// <summary>
    /// MOUSEINPUT is the largest member, so it sets the union's size: without it INPUT is 32
    /// bytes on x64 instead of 40, and SendInput rejects every call because cbSize is wrong.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public struct InputUnion
    {
        [FieldOffset(0)] public MOUSEINPUT mi;
        [FieldOffset(0)] public KEYBDINPUT ki;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct MOUSEINPUT
    {
        public int dx;
        public int dy;
        public uint mouseData;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct KEYBDINPUT
    {
        /// <summary>
        /// With KEYEVENTF_UNICODE, wVk stays zero and wScan carries one UTF-16 code unit;
        /// KEYEVENTF_KEYUP marks the matching release.
        /// </summary>
        public ushort wVk;
        public ushort wScan;
        public uint dwFlags;
        public uint time;
        public nint dwExtraInfo;
    }

    // ── Low-level keyboard hook ─────────────────────────────────────────────

    public const int WH_KEYBOARD_LL = 13;
    public const int WM_KEYDOWN = 0x0100;
    public const int WM_KEYUP = 0x0101;
    public const int WM_SYSKEYDOWN = 0x0104;
    public const int WM_SYSKEYUP = 0x0105;
    /// <summary>Set in KBDLLHOOKSTRUCT.flags for events that came from SendInput.</summary>
    public const uint LLKHF_INJECTED = 0x10;

    public const int VK_SHIFT = 0x10;
    public const int VK_MENU = 0x12;
    public const int VK_LWIN = 0x5B;
    public const int VK_RWIN = 0x5C;

    /// <summary>
    /// Returning a nonzero value from the callback keeps the keystroke from reaching other hooks
    /// and windows; otherwise it should return CallNextHookEx.
    /// </summary>
    public delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    /// <summary>
    /// Read from the callback's lParam with Marshal.PtrToStructure; flags carries LLKHF_INJECTED
    /// for synthetic keys.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct KBDLLHOOKSTRUCT
    {
        public uint vkCode;
        public uint scanCode;
        public uint flags;
        public uint time;
        public nint dwExtraInfo;
    }

    /// <summary>
    /// With WH_KEYBOARD_LL and thread id 0, the hook sees keystrokes for the whole desktop; a zero
    /// handle means it was not installed.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    public static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

    [DllImport("user32.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool UnhookWindowsHookEx(nint hhk);

    [DllImport("user32.dll")]
    public static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

    /// <summary>
    /// A null name returns the handle of the process's own executable, which is what
    /// SetWindowsHookEx takes as hMod.
    /// </summary>
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern nint GetModuleHandle(string? lpModuleName);

    /// <summary>The high bit of the result is set while the key is down.</summary>
    [DllImport("user32.dll")]
    public static extern short GetAsyncKeyState(int vKey);
}
