/*
 * Recognizes text with the Windows OCR engine in the user's profile languages, either from an
 * image file or from a screen region picked with the system snipping tool. The region path clears
 * the clipboard, launches the snip, polls until a bitmap appears and then decodes it. Both paths
 * join the recognized lines with the platform newline. Dispose cancels a pending wait.
 */
using System.Diagnostics;
using System.IO;
using Windows.ApplicationModel.DataTransfer;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage.Streams;

namespace Cynofen.Toolbox;

internal sealed class OcrService : IDisposable
{
    /// <summary>
    /// Construction throws when no profile language has an OCR recognizer.
    /// </summary>
    private readonly OcrEngine engine = OcrEngine.TryCreateFromUserProfileLanguages()
        ?? throw new InvalidOperationException("Windows has no text recognition language installed.");
    private readonly CancellationTokenSource cancel = new();

    public async Task<string> RecognizeFile(string path)
    {
        using var stream = File.OpenRead(path).AsRandomAccessStream();
        return await Recognize(stream);
    }

    public async Task<string> RecognizeRegion()
    {
        // Clearing first keeps an older bitmap from being taken as the new selection.
        Clipboard.Clear();
        Process.Start(new ProcessStartInfo("ms-screenclip:") { UseShellExecute = true });
        // Polls every 250 ms; 120,000 ms is two minutes, or 480 polls.
        for (var waited = 0; !Clipboard.GetContent().Contains(StandardDataFormats.Bitmap); waited += 250)
        {
            if (waited >= 120_000) throw new TimeoutException("No screen region was selected within two minutes.");
            await Task.Delay(250, cancel.Token);
        }
        using var stream = await (await Clipboard.GetContent().GetBitmapAsync()).OpenReadAsync();
        return await Recognize(stream);
    }

    private async Task<string> Recognize(IRandomAccessStream stream)
    {
        // The bitmap is converted to premultiplied Bgra8 before recognition.
        using var bitmap = await (await BitmapDecoder.CreateAsync(stream)).GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied);
        return string.Join(Environment.NewLine, (await engine.RecognizeAsync(bitmap)).Lines.Select(line => line.Text));
    }

    /// <summary>
    /// Cancelling makes a pending Task.Delay in RecognizeRegion throw a cancellation exception.
    /// </summary>
    public void Dispose() => cancel.Cancel();
}
