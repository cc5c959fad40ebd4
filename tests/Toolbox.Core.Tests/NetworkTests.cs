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

    public Responder(string path, string body)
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
                context.Response.StatusCode = context.Request.Url!.AbsolutePath == path ? 200 : 404;
                await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    public Uri Address { get; }

    public static Responder Model(object answer) => new("/v1/chat/completions",
        JsonSerializer.Serialize(new { choices = new[] { new { message = new { content = JsonSerializer.Serialize(answer) } } } }));

    public ModelSettings Settings => new(new(Address, "v1"), "small");

    public void Dispose() => listener.Close();
}

public class NetworkTests
{
    private static readonly NetworkClient Network = new(new HttpClient());

    [Fact]
    public async Task ModelRankingReturnsTheModelsOrderAndRefusesARepeatedMatch()
    {
        (string, string, int)[] matches = [("/a.png", "alpha", 2), ("/b.png", "beta", 3)];
        using var server = Responder.Model(new { ranking = new object[] { new { index = 2, reason = "beta" }, new { index = 1 } } });
        var result = await new ModelRanking(server.Settings, Network).Rank("beta", matches);
        Assert.Equal([2, 1], result.Order);
        Assert.Equal("beta", Assert.Single(result.Reasons).Value);
        using var repeating = Responder.Model(new { ranking = new[] { new { index = 2 }, new { index = 2 } } });
        await Assert.ThrowsAsync<InvalidDataException>(() => new ModelRanking(repeating.Settings, Network).Rank("beta", matches));
    }

    [Fact]
    public async Task ModelActionsKeepOnlyQuotesTheNotesHoldAndStayOnThisComputer()
    {
        using var server = Responder.Model(new { actions = new object[] { new { task = " Send ", owner = " ", due = "2026-12-24", quote = "Mia sends" },
            new { task = "Invent", owner = "Leo", due = "soon", quote = "never said" } } });
        var result = await new ModelActions(server.Settings, Network).Extract("Notes: Mia sends it.");
        Assert.Equal([new("Send", null, "2026-12-24", "Mia sends"), new("Invent", "Leo", null, "")], result.Actions);
        var remote = new ModelSettings(new("http://models.example.com/v1"), "small");
        await Assert.ThrowsAsync<InvalidOperationException>(() => new ModelActions(remote, Network).Extract("notes"));
    }

    [Fact]
    public async Task NetworkRefusesBodiesOverTheLimitAndFailedStatuses()
    {
        using var server = new Responder("/big", new string('x', 5000));
        await Assert.ThrowsAsync<InvalidDataException>(() => Network.Get(new(server.Address, "big"), default, 4999));
    }

    [Fact]
    public void UpdatesNeedASignedCatalogAndTheInstallerItNames()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var channel = new UpdateChannel("https://cdn.test/app/catalog.json", null, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
        var catalog = """{"releases":[{"version":"0.3.0","notes":"","installer":"setup.exe","sha256":""},{"version":"0.2.0","notes":"","installer":"","sha256":""}]}"""u8.ToArray();
        var signature = key.SignData(catalog, HashAlgorithmName.SHA256);
        var uri = UpdateCatalog.Uri(channel);
        var release = channel.VerifyCatalog(catalog, signature, uri, "0.1.0")!;
        Assert.Equal(("0.3.0", "https://cdn.test/app/setup.exe"), (release.Version, release.Installer));
        Assert.Null(channel.VerifyCatalog(catalog, signature, uri, "0.3.0"));
        Assert.Throws<InvalidDataException>(() => channel.VerifyCatalog(catalog, null, uri, "0.1.0"));
        catalog[^5] ^= 1;
        Assert.Throws<InvalidDataException>(() => channel.VerifyCatalog(catalog, signature, uri, "0.1.0"));
        (release with { Sha256 = Convert.ToHexString(SHA256.HashData("setup"u8)).ToLowerInvariant() }).VerifyInstaller("setup"u8.ToArray());
        Assert.Throws<InvalidDataException>(() => release.VerifyInstaller("setup"u8.ToArray()));
    }

    [Fact]
    public async Task PublicCheckFindsTheNewestReleaseForThePlatform()
    {
        using var server = new Responder("/releases.json", """{"releases":[{"version":"0.4.0","platforms":["mac"],"notes":[]},{"version":"0.2.0","platforms":["win-x64"],"notes":["Faster"]},{"version":"0.1.0","platforms":["linux"],"notes":[]}]}""");
        PublicReleases.Feed = new(server.Address, "releases.json");
        Assert.Equal(["Faster"], (await PublicReleases.Check("win-x64")).Update!.Notes);
        Assert.Null((await PublicReleases.Check("linux")).Update);
    }
}
