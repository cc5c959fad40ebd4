/*
 * Sends GET or JSON POST requests through the given HttpClient and returns the response body as
 * bytes. It fails on a non-success status, when the body exceeds the byte limit, or when the
 * optional timeout or the caller's token cancels.
 */
using System.Text;

namespace Toolbox.Core;

public sealed class NetworkClient(HttpClient http)
{
    public Task<byte[]> Get(Uri uri, CancellationToken cancel, long limit, TimeSpan? timeout = null) =>
        Send(new(HttpMethod.Get, uri), cancel, limit, timeout);

    public Task<byte[]> Post(Uri uri, string json, CancellationToken cancel, long limit, TimeSpan? timeout = null) =>
        Send(new(HttpMethod.Post, uri) { Content = new StringContent(json, Encoding.UTF8, "application/json") }, cancel, limit, timeout);

    private async Task<byte[]> Send(HttpRequestMessage request, CancellationToken cancel, long limit, TimeSpan? timeout)
    {
        // A linked source lets the timeout cancel this request without cancelling the caller's
        // token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancel);
        if (timeout is { } after) linked.CancelAfter(after);
        // Reading only the headers first lets the limit be enforced while the body streams in,
        // rather than after it is all buffered.
        using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, linked.Token);
        response.EnsureSuccessStatusCode();
        await using var body = await response.Content.ReadAsStreamAsync(linked.Token);
        using var content = new MemoryStream();
        var buffer = new byte[81920];
        for (int read; (read = await body.ReadAsync(buffer, linked.Token)) > 0;)
        {
            // Checked before writing, so a body of exactly the limit passes while one byte more
            // throws.
            if (content.Length + read > limit) throw new InvalidDataException("The response is too large.");
            content.Write(buffer, 0, read);
        }
        return content.ToArray();
    }
}
