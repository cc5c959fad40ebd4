/*
 * Asks a chat-completions server on this machine for JSON answers and turns them into typed
 * results. ModelSettings.Ask posts a single user prompt that requests a json_object reply, takes
 * choices[0].message.content and deserializes that string. ModelRanking uses it to reorder
 * screenshot matches and insists the order is a permutation of the match numbers. ModelActions
 * uses it to list actions and passes them through the same date check as the regular-expression
 * extractor, plus a verbatim-quote check.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Toolbox.Core;

public sealed record ModelSettings(Uri Endpoint, string Model)
{
    internal async Task<T> Ask<T>(NetworkClient network, string prompt)
    {
        // Checked before any request, so a non-loopback endpoint never receives the prompt.
        if (!Endpoint.IsLoopback) throw new InvalidOperationException("The local model must run on this computer.");
        var request = JsonSerializer.Serialize(new
        {
            model = Model,
            messages = new[] { new { role = "user", content = prompt } },
            response_format = new { type = "json_object" },
            stream = false,
        });
        // The reply may be at most 4 << 20 = 4,194,304 bytes and must arrive within three minutes;
        // no caller token is passed.
        var answer = await network.Post(new(Endpoint.AbsoluteUri.TrimEnd('/') + "/chat/completions"), request, default, 4 << 20, TimeSpan.FromMinutes(3));
        var content = JsonNode.Parse(answer)?["choices"]?[0]?["message"]?["content"]?.GetValue<string>();
        // A missing content field and content that deserializes to null both end in the same
        // exception.
        return (content is null ? default : JsonSerializer.Deserialize<T>(content, LocalJson.Options)) ?? throw new InvalidDataException("The local model sent no answer.");
    }
}

public sealed record ModelRankingResult(int[] Order, IReadOnlyDictionary<int, string> Reasons);

public sealed class ModelRanking(ModelSettings settings, NetworkClient network)
{
    public async Task<ModelRankingResult> Rank(string query, IReadOnlyList<(string Path, string Text, int Score)> matches)
    {
        // Matches are numbered from 1 in the prompt, and the model's indexes use that numbering.
        var answer = await settings.Ask<Answer>(network, $"Rank every screenshot once by how well it matches “{query}”, best first, as JSON " +
            "{\"ranking\":[{\"index\":n,\"reason\":\"…\"}]}.\n\n" +
            string.Join("\n\n", matches.Select((match, index) => $"{index + 1}. {Path.GetFileName(match.Path)}\n{match.Text}")));
        var order = answer.Ranking.Select(rank => rank.Index).ToArray();
        // The sorted indexes must equal 1..Count exactly: with three matches [2, 3, 1] passes, but
        // [1, 1, 3] or [1, 2] throws.
        if (!order.Order().SequenceEqual(Enumerable.Range(1, matches.Count)))
            throw new InvalidDataException("The local model didn’t rank each match once.");
        // Reasons are keyed by 1-based position in the ranking, not by match number, and empty
        // reasons are left out.
        return new(order, answer.Ranking.Index().Where(rank => rank.Item.Reason is { Length: > 0 }).ToDictionary(rank => rank.Index + 1, rank => rank.Item.Reason!));
    }

    private sealed record Answer(Ranked[] Ranking);

    private sealed record Ranked(int Index, string? Reason);
}

public sealed record ModelActionsResult(ActionItem[] Actions);

public sealed class ModelActions(ModelSettings settings, NetworkClient network)
{
    public async Task<ModelActionsResult> Extract(string notes)
    {
        var answer = await settings.Ask<Answer>(network, "List the actions in these notes as JSON " +
            "{\"actions\":[{\"task\":\"…\",\"owner\":\"…\",\"due\":\"YYYY-MM-DD\",\"quote\":\"its exact source line\"}]}.\n\n" + notes);
        // Blank tasks are dropped and a blank owner becomes null. A quote is kept only if it
        // occurs verbatim in the notes, otherwise it becomes an empty string.
        return new([.. answer.Actions.Where(action => !string.IsNullOrWhiteSpace(action.Task)).Select(action => new ActionItem(action.Task!.Trim(),
            action.Owner?.Trim().NullIfEmpty(), ActionExtractor.RealDate(action.Due), action.Quote?.Trim() is { Length: > 0 } quote && notes.Contains(quote) ? quote : ""))]);
    }

    private sealed record Answer(Suggested[] Actions);

    private sealed record Suggested(string? Task, string? Owner, string? Due, string? Quote);
}
