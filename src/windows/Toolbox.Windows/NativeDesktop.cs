/*
 * Declares the user32 calls and message constants the desktop app uses to register global hotkeys
 * on F8 and F9 and to receive a message whenever the clipboard changes.
 */
using System.Runtime.InteropServices;

namespace Cynofen.Toolbox;

internal static class NativeDesktop
{
    public const uint VkF8 = 0x77, VkF9 = 0x78;
    /// <summary>
    /// WmHotkey arrives for a registered hotkey; WmClipboardUpdate arrives after
    /// AddClipboardFormatListener has been called for the window.
    /// </summary>
    public const int WmHotkey = 0x0312, WmClipboardUpdate = 0x031D;

    [DllImport("user32.dll")]
    public static extern bool RegisterHotKey(nint window, int id, uint modifiers, uint key);

    [DllImport("user32.dll")]
    public static extern bool UnregisterHotKey(nint window, int id);

    [DllImport("user32.dll")]
    public static extern bool AddClipboardFormatListener(nint window);
}
