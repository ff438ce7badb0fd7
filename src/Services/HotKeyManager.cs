using System.Runtime.InteropServices;
using System.Windows.Input;
using System.Windows.Threading;
using Lanvatro.Helpers;

namespace Lanvatro.Services;

/// <summary>
/// Global hotkey through a low-level keyboard hook rather than RegisterHotKey, because hold mode
/// needs the key's release as well as its press.
/// </summary>
public class HotKeyManager : IDisposable
{
    private const int DoubleTapWindowMs = 400;

    /// <summary>
    /// Kept in a field: the hook only holds a native pointer to it, so a delegate that lived only
    /// in Install would be collected and the next keystroke would crash the process.
    /// </summary>
    private readonly NativeInterop.LowLevelKeyboardProc _proc;
    private nint _hook;
    private Dispatcher? _dispatcher;

    private ModifierKeys _modifiers;
    private Key _key = Key.None;
    private string _mode = "hold";

    // Auto-repeat sends more key-downs while the key is held; only the first one counts.
    private bool _keyDown;
    // Whether the current press matched, so only a matched press reports its release.
    private bool _pressActive;
    private long _lastTapTicks;

    public event Action? HotKeyPressed;
    public event Action? HotKeyReleased;

    public HotKeyManager()
    {
        _proc = HookCallback;
    }

    /// <summary>
    /// Must run on a thread with a message loop (the UI thread): the hook is called on the thread
    /// that installed it.
    /// </summary>
    public void Install()
    {
        if (_hook != IntPtr.Zero) return;
        _dispatcher = Dispatcher.CurrentDispatcher;
        _hook = NativeInterop.SetWindowsHookEx(NativeInterop.WH_KEYBOARD_LL, _proc,
            NativeInterop.GetModuleHandle(null), 0);
    }

    public void Uninstall()
    {
        if (_hook == IntPtr.Zero) return;
        NativeInterop.UnhookWindowsHookEx(_hook);
        _hook = IntPtr.Zero;
        _keyDown = false;
        _pressActive = false;
    }

    /// <summary>
    /// mode is "hold", "toggle" or "double_tap"; only double_tap changes how presses are counted.
    /// </summary>
    public void SetHotKey(ModifierKeys mods, Key key, string mode)
    {
        _modifiers = mods;
        _key = key;
        _mode = mode;
        _keyDown = false;
        _pressActive = false;
        _lastTapTicks = 0;
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0 && _key != Key.None)
        {
            var info = Marshal.PtrToStructure<NativeInterop.KBDLLHOOKSTRUCT>(lParam);
            // Keystrokes from SendInput are skipped, so the Ctrl+V that PasteManager sends cannot
            // count as a tap of a Ctrl hotkey.
            if ((info.flags & NativeInterop.LLKHF_INJECTED) == 0)
            {
                var key = KeyInterop.KeyFromVirtualKey((int)info.vkCode);
                var msg = (int)wParam;
                var wasActive = _pressActive;
                if (msg is NativeInterop.WM_KEYDOWN or NativeInterop.WM_SYSKEYDOWN)
                    OnKeyDown(key);
                else if (msg is NativeInterop.WM_KEYUP or NativeInterop.WM_SYSKEYUP)
                    OnKeyUp(key);
                // The down, repeats and up of a matched press stay out of the focused window. A
                // modifier hotkey passes, so Ctrl and Shift still work in other apps.
                if (key == _key && (wasActive || _pressActive) && ModifierOf(_key) == ModifierKeys.None)
                    return 1;
            }
        }
        return NativeInterop.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    private void OnKeyDown(Key key)
    {
        if (key != _key)
        {
            // Any other key between two taps breaks the double tap, so Ctrl+C then Ctrl+V does
            // not count as a double Ctrl.
            _lastTapTicks = 0;
            return;
        }
        if (_keyDown) return;
        _keyDown = true;

        if (CurrentModifiers() != _modifiers) return;

        if (_mode == "double_tap")
        {
            var now = Environment.TickCount64;
            if (_lastTapTicks == 0 || now - _lastTapTicks > DoubleTapWindowMs)
            {
                // First tap: remember it and wait for the second.
                _lastTapTicks = now;
                return;
            }
            _lastTapTicks = 0;
        }

        _pressActive = true;
        Raise(HotKeyPressed);
    }

    private void OnKeyUp(Key key)
    {
        if (key != _key) return;
        _keyDown = false;
        if (!_pressActive) return;
        _pressActive = false;
        Raise(HotKeyReleased);
    }

    /// <summary>
    /// Windows drops a hook that takes too long to return, so handlers run after the callback
    /// instead of inside it. The dispatcher queue keeps presses and releases in order.
    /// </summary>
    private void Raise(Action? handler)
    {
        if (handler is null) return;
        _dispatcher!.InvokeAsync(handler);
    }

    /// <summary>
    /// Modifiers held right now, system-wide. When the hotkey is itself a modifier key, its own
    /// flag is left out, so e.g. LeftCtrl with no modifiers still matches while Ctrl is down.
    /// </summary>
    private ModifierKeys CurrentModifiers()
    {
        var mods = ModifierKeys.None;
        if (IsDown(NativeInterop.VK_CONTROL)) mods |= ModifierKeys.Control;
        if (IsDown(NativeInterop.VK_SHIFT)) mods |= ModifierKeys.Shift;
        if (IsDown(NativeInterop.VK_MENU)) mods |= ModifierKeys.Alt;
        if (IsDown(NativeInterop.VK_LWIN) || IsDown(NativeInterop.VK_RWIN)) mods |= ModifierKeys.Windows;

        mods &= ~ModifierOf(_key);
        return mods;
    }

    private static ModifierKeys ModifierOf(Key key) => key switch
    {
        Key.LeftCtrl or Key.RightCtrl => ModifierKeys.Control,
        Key.LeftShift or Key.RightShift => ModifierKeys.Shift,
        Key.LeftAlt or Key.RightAlt => ModifierKeys.Alt,
        Key.LWin or Key.RWin => ModifierKeys.Windows,
        _ => ModifierKeys.None
    };

    private static bool IsDown(int vk) => (NativeInterop.GetAsyncKeyState(vk) & 0x8000) != 0;

    public void Dispose()
    {
        Uninstall();
    }
}
