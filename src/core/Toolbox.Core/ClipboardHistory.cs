using System.Text.RegularExpressions;

namespace Toolbox.Core;

public sealed record ClipboardHistoryEntry(string Id, DateTime CapturedAtUtc, string ContentKind, string Preview, string PayloadBase64, bool ContainsSensitiveData, bool Pinned);

public sealed partial class ClipboardHistory(string path)
{
    private List<ClipboardHistoryEntry> entries = File.Exists(path) ? [.. LocalJson.Read<ClipboardHistoryEntry[]>(path)] : [];

    public void Add(string contentKind, string text, string payloadBase64)
    {
        var sensitive = Sensitive().IsMatch(text);
        var first = text.ReplaceLineEndings("\n").Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0) ?? "";
        var preview = sensitive ? $"Sensitive text hidden ({text.Length} characters)" : first.Length > 80 ? first[..80] + "…" : first;
        entries.Insert(0, new(Guid.NewGuid().ToString("N"), DateTime.UtcNow, contentKind, preview, payloadBase64, sensitive, false));
        var expired = entries.Where(entry => !entry.Pinned).Skip(100).ToList();
        entries.RemoveAll(expired.Contains);
        Save();
    }

    public IEnumerable<ClipboardHistoryEntry> Search(string query) => entries.Where(entry => entry.Preview.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(entry => entry.Pinned).ThenByDescending(entry => entry.CapturedAtUtc);

    public void Pin(string id, bool pinned)
    {
        entries = [.. entries.Select(entry => entry.Id == id ? entry with { Pinned = pinned } : entry)];
        Save();
    }

    public void Delete(string id)
    {
        entries.RemoveAll(entry => entry.Id == id);
        Save();
    }

    public void Clear()
    {
        entries.Clear();
        Save();
    }

    private void Save() => LocalJson.Write(path, entries);

    [GeneratedRegex(@"-----BEGIN [A-Z ]*PRIVATE KEY-----|\b\d(?:[ -]?\d){12,18}\b|\b(?:password|secret|token|api[ _-]?key)\s*[:=]", RegexOptions.IgnoreCase)]
    private static partial Regex Sensitive();
}
