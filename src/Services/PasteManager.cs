/*
 * Puts transcribed text into the window that was in front when CaptureTargetWindow ran. PasteText
 * then either places the text on the clipboard through raw Win32 clipboard calls, brings the
 * captured window back and injects Ctrl+V, or types the text one character at a time, depending on
 * the method string. The captured window is used for one paste only, because restoring it clears
 * the handle.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using Lanvatro.Helpers;

namespace Lanvatro.Services;

public class PasteManager
{
    private const int ClipboardRetryCount = 10;
    private const int ClipboardRetryDelayMs = 100;
    /// <summary>
    /// Zero means no window has been captured, and RestoreTargetWindow then leaves focus where it
    /// is.
    /// </summary>
    private nint _targetWindow = IntPtr.Zero;

    public void CaptureTargetWindow()
    {
        _targetWindow = NativeInterop.GetForegroundWindow();
    }

    /// <summary>
    /// Unknown method strings fall back to clipboard plus Ctrl+V. clipboard_only never touches
    /// focus, so a captured window stays captured for a later paste.
    /// </summary>
    public void PasteText(string text, string method)
    {
        switch (method)
        {
            case "auto": // legacy fallback — forward to clipboard_paste
            case "clipboard_paste":
                SetClipboardText(text);
                RestoreTargetWindow();
                // The 50 ms pause gives the restored window time to take focus, because SendInput
                // delivers keys to whichever window has focus.
                Thread.Sleep(50);
                SimulateCtrlV();
                break;
            case "clipboard_only":
                SetClipboardText(text);
                break;
            case "character_input":
                RestoreTargetWindow();
                Thread.Sleep(50);
                SendCharacters(text);
                break;
            default:
                SetClipboardText(text);
                RestoreTargetWindow();
                Thread.Sleep(50);
                SimulateCtrlV();
                break;
        }
    }

    private static void SetClipboardText(string text)
    {
        // Clipboard must be accessed from STA thread — marshal to UI thread
        var dispatcher = Application.Current?.Dispatcher;
        // With no running WPF application the text is not placed on the clipboard at all.
        if (dispatcher is null) return;
        dispatcher.Invoke(() => TrySetClipboardWithRetry(text));
    }

    /// <summary>
    /// Clipboard one-liners silently ignore OpenClipboard failures, which loses
    /// the whole paste if another process briefly holds the clipboard. Retry up
    /// to 10 times × 100 ms (~1s) before giving up.
    /// </summary>
    private static bool TrySetClipboardWithRetry(string text)
    {
        for (int attempt = 0; attempt < ClipboardRetryCount; attempt++)
        {
            if (TrySetClipboardOnce(text)) return true;
            Thread.Sleep(ClipboardRetryDelayMs);
        }
        return false;
    }

    private static bool TrySetClipboardOnce(string text)
    {
        // OpenClipboard fails while another process holds the clipboard, and returning false lets
        // the retry loop try again.
        if (!NativeInterop.OpenClipboard(IntPtr.Zero)) return false;
        nint hGlobal = IntPtr.Zero;
        try
        {
            NativeInterop.EmptyClipboard();
            // For example, "hi" needs (2 + 1) * 2 = 6 bytes: two UTF-16 code units plus a two-byte
            // null.
            var bytes = (text.Length + 1) * 2; // UTF-16 + null terminator
            hGlobal = NativeInterop.GlobalAlloc(NativeInterop.GMEM_MOVEABLE, (nuint)bytes);
            if (hGlobal == IntPtr.Zero) return false;
            var ptr = NativeInterop.GlobalLock(hGlobal);
            if (ptr == IntPtr.Zero) return false;
            try
            {
                // Appending '\0' before encoding gives exactly the byte count allocated above, so
                // the copy fills the block.
                var encoded = Encoding.Unicode.GetBytes(text + '\0');
                Marshal.Copy(encoded, 0, ptr, encoded.Length);
            }
            finally
            {
                NativeInterop.GlobalUnlock(hGlobal);
            }
            if (NativeInterop.SetClipboardData(NativeInterop.CF_UNICODETEXT, hGlobal) == IntPtr.Zero)
                return false;
            // OS owns the handle after SetClipboardData succeeds; do not free it.
            hGlobal = IntPtr.Zero;
            return true;
        }
        finally
        {
            // Frees the block only if SetClipboardData did not take it; CloseClipboard runs on
            // every path after a successful open.
            if (hGlobal != IntPtr.Zero) NativeInterop.GlobalFree(hGlobal);
            NativeInterop.CloseClipboard();
        }
    }

    private void RestoreTargetWindow()
    {
        if (_targetWindow == IntPtr.Zero) return;
        NativeInterop.SetForegroundWindow(_targetWindow);
        // Cleared so that a later paste without a new capture leaves focus alone.
        _targetWindow = IntPtr.Zero;
    }

    private static void SimulateCtrlV()
    {
        // All four events go to SendInput in one call, so they are injected together as one
        // sequence.
        var inputs = new NativeInterop.INPUT[4];
        int size = Marshal.SizeOf<NativeInterop.INPUT>();

        // Ctrl down
        inputs[0].type = NativeInterop.INPUT_KEYBOARD;
        inputs[0].union.ki.wVk = NativeInterop.VK_CONTROL;

        // V down
        inputs[1].type = NativeInterop.INPUT_KEYBOARD;
        inputs[1].union.ki.wVk = NativeInterop.VK_V;

        // V up
        inputs[2].type = NativeInterop.INPUT_KEYBOARD;
        inputs[2].union.ki.wVk = NativeInterop.VK_V;
        inputs[2].union.ki.dwFlags = NativeInterop.KEYEVENTF_KEYUP;

        // Ctrl up
        inputs[3].type = NativeInterop.INPUT_KEYBOARD;
        inputs[3].union.ki.wVk = NativeInterop.VK_CONTROL;
        inputs[3].union.ki.dwFlags = NativeInterop.KEYEVENTF_KEYUP;

        NativeInterop.SendInput(4, inputs, size);
    }

    private static void SendCharacters(string text)
    {
        foreach (var ch in text)
        {
            var inputs = new NativeInterop.INPUT[2];
            int size = Marshal.SizeOf<NativeInterop.INPUT>();

            inputs[0].type = NativeInterop.INPUT_KEYBOARD;
            // With KEYEVENTF_UNICODE and wVk left at zero, each UTF-16 code unit is sent as a
            // character, so text outside the keyboard layout can be typed; a surrogate pair goes
            // out as two separate units.
            inputs[0].union.ki.wScan = ch;
            inputs[0].union.ki.dwFlags = NativeInterop.KEYEVENTF_UNICODE;

            inputs[1].type = NativeInterop.INPUT_KEYBOARD;
            inputs[1].union.ki.wScan = ch;
            inputs[1].union.ki.dwFlags = NativeInterop.KEYEVENTF_UNICODE | NativeInterop.KEYEVENTF_KEYUP;

            NativeInterop.SendInput(2, inputs, size);
        }
    }
}
