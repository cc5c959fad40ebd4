/*
 * Compares two texts line by line with a longest-common-subsequence alignment and sorts the
 * differences into removed, added and changed lines. A changed pair is a removed line matched with
 * an added line from the same run of differences. Its two sides are then aligned again by tokens
 * to mark which spans changed. Report lays the three lists out as plain text under the count
 * summary, with 1-based line numbers.
 */
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public sealed record TextSpan(string Text, bool Changed);

public sealed record TextLine(int Number, string Text, TextSpan[]? Spans = null);

public sealed class TextComparison
{
    public List<(TextLine Before, TextLine After)> Changed { get; } = [];
    public List<TextLine> Removed { get; } = [];
    public List<TextLine> Added { get; } = [];
    public string Summary => $"{Added.Count} added · {Removed.Count} removed · {Changed.Count} changed";

    public static TextComparison Compare(string before, string after)
    {
        var result = new TextComparison();
        var (left, right) = (Lines(before), Lines(after));
        List<int> removed = [], added = [];
        // The appended (0, 0) acts as a final matched step, so a run of removals or additions at
        // the end is still flushed.
        foreach (var (i, j) in Align(left, right).Append((0, 0)))
        {
            if (i < 0) { added.Add(j); continue; }
            if (j < 0) { removed.Add(i); continue; }
            // Pairs the k-th removal with the k-th addition of the run; with 2 removals and 3
            // additions this gives 2 changed lines and 1 added line.
            for (var k = 0; k < Math.Max(removed.Count, added.Count); k++)
                if (k >= added.Count) result.Removed.Add(new(removed[k] + 1, left[removed[k]]));
                else if (k >= removed.Count) result.Added.Add(new(added[k] + 1, right[added[k]]));
                else
                {
                    var (a, b) = (Tokens(left[removed[k]]), Tokens(right[added[k]]));
                    var steps = Align(a, b);
                    // On each side, a token counts as changed when it has no partner on the other
                    // side.
                    result.Changed.Add((new(removed[k] + 1, left[removed[k]], Spans(steps.Where(s => s.Left >= 0).Select(s => (a[s.Left], s.Right < 0)))),
                        new(added[k] + 1, right[added[k]], Spans(steps.Where(s => s.Right >= 0).Select(s => (b[s.Right], s.Left < 0))))));
                }
            removed.Clear(); added.Clear();
        }
        return result;
    }

    public string Report() => string.Join(Environment.NewLine, [Summary, "", "Changed", .. Changed.SelectMany(pair => new[] { Side("Before", pair.Before), Side("After", pair.After) }),
        "", "Removed", .. Removed.Select(line => Side("Before", line)), "", "Added", .. Added.Select(line => Side("After", line)), ""]);

    private static string Side(string side, TextLine line) => $"{side} {line.Number}: {line.Text}";

    private static string[] Lines(string text) => text.ReplaceLineEndings("\n").Split('\n');

    /// <summary>
    /// Tokens are word runs, whitespace runs or any other single character.
    /// </summary>
    private static string[] Tokens(string text) => [.. Regex.Matches(text, @"\w+|\s+|.").Select(match => match.Value)];

    /// <summary>
    /// Merges neighbouring tokens that share a flag: "a" (same), " " (same), "b" (changed) become
    /// "a " (same) and "b" (changed).
    /// </summary>
    private static TextSpan[] Spans(IEnumerable<(string Text, bool Changed)> tokens) => [.. tokens.Aggregate(new List<TextSpan>(), (spans, token) =>
    {
        if (spans.Count > 0 && spans[^1].Changed == token.Changed) spans[^1] = spans[^1] with { Text = spans[^1].Text + token.Text };
        else spans.Add(new(token.Text, token.Changed));
        return spans;
    })];

    private static List<(int Left, int Right)> Align(string[] a, string[] b)
    {
        // common[i, j] holds the LCS length of a[i..] and b[j..]; the extra last row and column
        // stay zero.
        var common = new int[a.Length + 1, b.Length + 1];
        for (var i = a.Length - 1; i >= 0; i--)
            for (var j = b.Length - 1; j >= 0; j--)
                common[i, j] = a[i] == b[j] ? common[i + 1, j + 1] + 1 : Math.Max(common[i + 1, j], common[i, j + 1]);
        var steps = new List<(int, int)>();
        // On a tie the walk takes the removal first, so within a run removals come before
        // additions.
        for (int i = 0, j = 0; i < a.Length || j < b.Length;)
            if (i < a.Length && j < b.Length && a[i] == b[j]) steps.Add((i++, j++));
            else if (j == b.Length || i < a.Length && common[i + 1, j] >= common[i, j + 1]) steps.Add((i++, -1));
            else steps.Add((-1, j++));
        return steps;
    }
}
