using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Cynofen.Toolbox;

internal static class ClipboardMonitor
{
    private static string? last;

    public static void Start(HwndSource source, Action<string> captured)
    {
        NativeDesktop.AddClipboardFormatListener(source.Handle);
        source.AddHook((nint window, int message, nint wParam, nint lParam, ref bool handled) =>
        {
            string? text = null;
            try { if (message == NativeDesktop.WmClipboardUpdate && Clipboard.ContainsText()) text = Clipboard.GetText(); }
            catch (ExternalException) { }
            // Text written through SetText, or text already captured, matches last and is skipped,
            // so the app's own clipboard writes are not captured back as history.
            if (text is not null && text != last) captured(last = text);
            return 0;
        });
    }

    public static void SetText(string text) => Clipboard.SetText(last = text);
}
