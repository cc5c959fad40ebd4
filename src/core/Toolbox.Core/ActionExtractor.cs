using System.Globalization;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public sealed record ActionItem(string Task, string? Owner, string? Due, string SourceQuote);

public static class ActionExtractor
{
    public static IEnumerable<ActionItem> Extract(string notes)
    {
        foreach (var line in notes.ReplaceLineEndings("\n").Split('\n'))
        {
            if (Regex.Match(line, @"^\s*(?:[-*]|\d+\.)?\s*(?:(?:todo|action)[:\s]|\[ \])(?<task>.*)$", RegexOptions.IgnoreCase) is not { Success: true } match) continue;
            string? owner = null, due = null;
            var task = Regex.Replace(match.Groups["task"].Value, @"\b(owner|due)=(\S+)", field =>
            {
                if (field.Groups[1].Value.Equals("owner", StringComparison.OrdinalIgnoreCase)) owner = field.Groups[2].Value;
                else if (RealDate(field.Groups[2].Value) is { } date) due = date;
                else return field.Value;
                return "";
            }, RegexOptions.IgnoreCase);
            task = Regex.Replace(task, @"\s+", " ").Trim();
            // A line whose text is empty once its fields are removed yields no item.
            if (task.Length > 0) yield return new(task, owner, due, line.Trim());
        }
    }

    public static string Markdown(IEnumerable<ActionItem> actions) => "# Actions\n\n" + string.Concat(actions.Select(action =>
        $"- [ ] {action.Task}{(action.Owner is null ? "" : " — owner: " + action.Owner)}{(action.Due is null ? "" : " — due: " + action.Due)}\n  > {action.SourceQuote}\n"));

    /// <summary>
    /// Exact format with the invariant culture, so null, "2024-2-1" or an impossible day all give
    /// null.
    /// </summary>
    internal static string? RealDate(string? value) =>
        DateOnly.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _) ? value : null;
}
