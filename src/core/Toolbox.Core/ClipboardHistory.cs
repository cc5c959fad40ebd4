/*
 * Keeps a capped clipboard history in one JSON file, loaded once when the object is built. Save
 * rewrites the whole file after every change and replaces the in-memory list. New entries go
 * first. Text that looks like a private key, a 13 to 19 digit number, or a password, secret, token
 * or api key assignment gets a hidden preview and the sensitive flag.
 */
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public sealed record ClipboardHistoryEntry(string Id, DateTime CapturedAtUtc, string ContentKind, string Preview, string PayloadBase64, bool ContainsSensitiveData, bool Pinned);

public sealed class ClipboardHistory(string path)
{
    /// <summary>
    /// An unreadable or null file makes construction throw.
    /// </summary>
    private List<ClipboardHistoryEntry> entries = File.Exists(path) ? [.. LocalJson.Read<ClipboardHistoryEntry[]>(path)] : [];

    public void Add(string contentKind, string text, string payloadBase64)
    {
        var sensitive = Regex.IsMatch(text, @"-----BEGIN [A-Z ]*PRIVATE KEY-----|\b\d(?:[ -]?\d){12,18}\b|\b(?:password|secret|token|api[ _-]?key)\s*[:=]", RegexOptions.IgnoreCase);
        // The preview comes from the first non-blank trimmed line, cut to 80 characters plus an
        // ellipsis.
        var first = text.ReplaceLineEndings("\n").Split('\n').Select(line => line.Trim()).FirstOrDefault(line => line.Length > 0) ?? "";
        var preview = sensitive ? $"Sensitive text hidden ({text.Length} characters)" : first.Length > 80 ? first[..80] + "…" : first;
        // The counter only advances for unpinned entries in newest-first order, so the newest 100
        // unpinned entries survive and pinned ones are never dropped.
        var unpinned = 0;
        Save(entries.Prepend(new(Guid.NewGuid().ToString("N"), DateTime.UtcNow, contentKind, preview, payloadBase64, sensitive, false))
            .Where(entry => entry.Pinned || ++unpinned <= 100));
    }

    /// <summary>
    /// Only the preview is searched, so sensitive entries match just their "Sensitive text hidden"
    /// wording.
    /// </summary>
    public IEnumerable<ClipboardHistoryEntry> Search(string query) => entries.Where(entry => entry.Preview.Contains(query.Trim(), StringComparison.OrdinalIgnoreCase))
        .OrderByDescending(entry => entry.Pinned).ThenByDescending(entry => entry.CapturedAtUtc);

    public void Pin(string id, bool pinned) => Save(entries.Select(entry => entry.Id == id ? entry with { Pinned = pinned } : entry));

    public void Delete(string id) => Save(entries.Where(entry => entry.Id != id));

    public void Clear() => Save([]);

    private void Save(IEnumerable<ClipboardHistoryEntry> kept) => LocalJson.Write(path, entries = [.. kept]);
}
