using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class Responder : IDisposable
{
    private readonly HttpListener listener = new();

    public Responder(Dictionary<string, string> routes)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = new($"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/");
        probe.Stop();
        listener.Prefixes.Add(Address.AbsoluteUri);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (await listener.GetContextAsync() is var context)
            {
                Requests.Add(await new StreamReader(context.Request.InputStream).ReadToEndAsync());
                context.Response.StatusCode = routes.TryGetValue(context.Request.Url!.AbsolutePath, out var body) ? 200 : 404;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body ?? ""));
                context.Response.Close();
            }
        });
    }

    public Uri Address { get; }
    public List<string> Requests { get; } = [];

    public static string Completion(object answer) =>
        JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = JsonSerializer.Serialize(answer) } } } });

    public void Dispose() => listener.Close();
}

public class NetworkTests
{
    private static readonly NetworkClient Network = new(new HttpClient());

    private static ModelSettings Model(Responder server) => new(new(server.Address, "v1"), "small");

    [Fact]
    public async Task ModelRankingReturnsTheModelsOrderAndRefusesAnIncompleteOne()
    {
        (string, string, int)[] matches = [("/a.png", "alpha", 2), ("/b.png", "beta", 3)];
        using var server = new Responder(new() { ["/v1/chat/completions"] = Responder.Completion(new { ranking = new object[] { new { index = 2, reason = "names beta" }, new { index = 1 } } }) });
        var result = await new ModelRanking(Model(server), Network).Rank("beta", matches);
        Assert.Equal([2, 1], result.Order);
        Assert.Equal("names beta", Assert.Single(result.Reasons, reason => reason.Key == 1).Value);
        using var request = JsonDocument.Parse(server.Requests.Single());
        Assert.Equal("small", request.RootElement.GetProperty("model").GetString());
        Assert.Equal("json_object", request.RootElement.GetProperty("response_format").GetProperty("type").GetString());
        using var repeating = new Responder(new() { ["/v1/chat/completions"] = Responder.Completion(new { ranking = new[] { new { index = 2 }, new { index = 2 } } }) });
        await Assert.ThrowsAsync<InvalidDataException>(() => new ModelRanking(Model(repeating), Network).Rank("beta", matches));
    }

    [Fact]
    public async Task ModelActionsKeepOnlyQuotesTheNotesHold()
    {
        using var server = new Responder(new() { ["/v1/chat/completions"] = Responder.Completion(new { actions = new object[] {
            new { task = " Send draft ", owner = " ", due = "2026-12-24", quote = "Mia sends the draft" },
            new { task = "Invent", owner = "Leo", due = "soon", quote = "never said" },
            new { task = "", quote = "Mia sends the draft" } } }) });
        var result = await new ModelActions(Model(server), Network).Extract("Notes: Mia sends the draft by Christmas.");
        Assert.Equal([new("Send draft", null, "2026-12-24", "Mia sends the draft"), new("Invent", "Leo", null, "")], result.Actions);
        var remote = new ModelSettings(new("http://models.example.com/v1"), "small");
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ModelActions(remote, Network).Extract("notes"));
    }

    [Fact]
    public async Task NetworkRefusesBodiesOverTheLimitAndFailedStatuses()
    {
        using var server = new Responder(new() { ["/big"] = new string('x', 5000) });
        Assert.Equal(5000, (await Network.Get(new(server.Address, "big"), default, 5000)).Length);
        await Assert.ThrowsAsync<InvalidDataException>(() => Network.Get(new(server.Address, "big"), default, 4999));
        await Assert.ThrowsAsync<HttpRequestException>(() => Network.Get(new(server.Address, "missing"), default, 5000));
    }

    [Fact]
    public void SignedCatalogYieldsTheNewestNewerReleaseAndRefusesTampering()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var channel = new UpdateChannel("https://updates.example.com/toolbox/catalog.json", "https://updates.example.com/toolbox/catalog.sig",
            Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        var catalog = Encoding.UTF8.GetBytes("""{"releases":[{"version":"0.3.0","notes":"Newest","installer":"setup-0.3.0.exe","sha256":"00"},{"version":"0.2.0","notes":"","installer":"setup.exe","sha256":"00"}]}""");
        var signature = key.SignData(catalog, HashAlgorithmName.SHA256);
        var release = channel.VerifyCatalog(catalog, signature, UpdateCatalog.Uri(channel), "0.1.0");
        Assert.Equal(("0.3.0", "https://updates.example.com/toolbox/setup-0.3.0.exe"), (release!.Version, release.Installer));
        Assert.Null(channel.VerifyCatalog(catalog, signature, UpdateCatalog.Uri(channel), "0.3.0"));
        Assert.Throws<InvalidDataException>(() => channel.VerifyCatalog(catalog, null, UpdateCatalog.Uri(channel), "0.1.0"));
        catalog[^3] ^= 1;
        Assert.Throws<InvalidDataException>(() => channel.VerifyCatalog(catalog, signature, UpdateCatalog.Uri(channel), "0.1.0"));
    }

    [Fact]
    public void InstallerMustMatchItsHash()
    {
        var release = new UpdateRelease("0.2.0", "", "setup.exe", Convert.ToHexString(SHA256.HashData("setup"u8)).ToLowerInvariant());
        release.VerifyInstaller("setup"u8.ToArray());
        Assert.Throws<InvalidDataException>(() => release.VerifyInstaller("tampered"u8.ToArray()));
    }

    [Fact]
    public async Task PublicCheckFindsTheNewestReleaseForThePlatform()
    {
        using var server = new Responder(new() { ["/releases.json"] = """{"releases":[{"version":"0.4.0","platforms":["mac-arm64"],"notes":[]},{"version":"0.2.0","platforms":["win-x64"],"notes":["Faster OCR"]},{"version":"0.1.0","platforms":["win-x64"],"notes":[]}]}""",
            ["/current.json"] = """{"releases":[{"version":"0.1.0","platforms":["win-x64"],"notes":[]}]}""" });
        PublicReleases.Feed = new(server.Address, "releases.json");
        Assert.Equal(["Faster OCR"], (await PublicReleases.Check("win-x64")).Update!.Notes);
        PublicReleases.Feed = new(server.Address, "current.json");
        Assert.Null((await PublicReleases.Check("win-x64")).Update);
    }
}
