using System.Text.RegularExpressions;

namespace Toolbox.Core;

public static partial class ScreenshotIndex
{
    public static int Score(string query, string text, string file) => Word().Matches(query.ToLowerInvariant()).Select(match => match.Value).Distinct()
        .Sum(word => (Path.GetFileName(file).Contains(word, StringComparison.OrdinalIgnoreCase) ? 3 : 0) + (text.Contains(word, StringComparison.OrdinalIgnoreCase) ? 2 : 0));

    [GeneratedRegex(@"[\p{L}\p{Nd}]{2,}")]
    private static partial Regex Word();
}
