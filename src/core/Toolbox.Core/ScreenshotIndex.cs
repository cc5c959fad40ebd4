/*
 * Scores a screenshot against a query. Each distinct lowercase word of two or more letters or
 * digits adds 3 if the file name contains it and 2 if the text does, so "red car" against car.png
 * with text "red car" scores 2 + 3 + 2 = 7.
 */
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public static class ScreenshotIndex
{
    public static int Score(string query, string text, string file) => Regex.Matches(query.ToLowerInvariant(), @"[\p{L}\p{Nd}]{2,}").Select(match => match.Value).Distinct()
        .Sum(word => (Path.GetFileName(file).Contains(word, StringComparison.OrdinalIgnoreCase) ? 3 : 0) + (text.Contains(word, StringComparison.OrdinalIgnoreCase) ? 2 : 0));
}
