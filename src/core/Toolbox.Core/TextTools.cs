/*
 * Normalizes pasted text. It removes zero-width characters, turns non-breaking, figure and narrow
 * spaces and tabs into plain spaces, and straightens curly quotes. It then collapses repeated
 * spaces, trims each line and keeps at most one blank line between paragraphs.
 */
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public static class TextTools
{
    public static string Clean(string text)
    {
        text = Regex.Replace(text, "[\u200B-\u200D\u2060\uFEFF]", "");
        text = Regex.Replace(text, "[\u00A0\u2007\u202F\t]", " ");
        text = Regex.Replace(Regex.Replace(text, "[\u2018\u2019]", "'"), "[\u201C\u201D]", "\"");
        var lines = text.ReplaceLineEndings("\n").Split('\n').Select(line => Regex.Replace(line, " {2,}", " ").Trim());
        // Three or more newlines become two, leaving one blank line; the result ends up with the
        // platform line ending.
        return Regex.Replace(string.Join("\n", lines), "\n{3,}", "\n\n").Trim().ReplaceLineEndings();
    }

    /// <summary>
    /// Only a zero-length string becomes null; whitespace stays, which is why callers trim first.
    /// </summary>
    public static string? NullIfEmpty(this string value) => value.Length == 0 ? null : value;
}
