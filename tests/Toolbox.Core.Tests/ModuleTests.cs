using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class ModuleTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(root, true);

    private ModulePackage Package(string id, string json)
    {
        File.WriteAllText(Path.Combine(root, id + ".json"), json);
        return ModulePackage.Find(root)[id];
    }

    [Fact]
    public void ModulesInstallWithTheirCapabilitiesAndUninstallAlone()
    {
        var store = new ModuleStore(Path.Combine(root, "profile"));
        var compare = Package("text-compare", """{"id":"text-compare","name":"Text Compare","version":"1.0.0","capabilities":["files"]}""");
        var rewind = Package("rewind", """{"id":"rewind","name":"Rewind","version":"1.0.0","capabilities":["clipboard-history"]}""");
        store.Install(compare, new HashSet<string> { "files" });
        store.Install(rewind, new HashSet<string> { "clipboard-history" });
        Assert.Equal(["files"], store.Installed("text-compare")!.Capabilities);
        store.Uninstall("text-compare");
        Assert.Null(store.Installed("text-compare"));
        Assert.Equal("rewind", Assert.Single(store.Installed()).Id);
    }

    [Fact]
    public void ModulesRefuseDamagedPackagesAndUnrequestedCapabilities()
    {
        var store = new ModuleStore(root);
        var package = Package("rewind", """{"id":"rewind","name":"Rewind","version":"1.0.0","capabilities":["clipboard-history"]}""");
        Assert.Throws<InvalidOperationException>(() => store.Install(package, new HashSet<string> { "files" }));
        Assert.Throws<InvalidDataException>(() => store.Verify(Package("wrong", """{"id":"rewind","name":"Rewind","version":"1.0.0","capabilities":[]}""")));
        Assert.Throws<InvalidDataException>(() => store.Verify(Package("bare", """{"id":"bare","name":"Bare","version":"1.0.0"}""")));
        Assert.Empty(store.Installed());
    }

    [Fact]
    public void ClipboardHistorySearchesPinsDeletesAndClearsAcrossReloads()
    {
        var history = new ModuleStore(root).History("clipboard-history");
        history.Add("Text", "\n  first note\nmore", "AA==");
        history.Add("Text", new string('x', 90), "AQ==");
        history.Add("Text", "Second NOTE", "Ag==");
        Assert.Equal(["Second NOTE", "first note"], history.Search(" note ").Select(entry => entry.Preview));
        Assert.Equal(new string('x', 80) + "…", history.Search("").ElementAt(1).Preview);
        var first = history.Search("first").Single();
        history.Pin(first.Id, true);
        history.Delete(history.Search("second").Single().Id);
        var reloaded = new ModuleStore(root).History("clipboard-history");
        Assert.Equal([(first.Id, true), (history.Search("x").Single().Id, false)], reloaded.Search("").Select(entry => (entry.Id, entry.Pinned)));
        Assert.Equal("AA==", reloaded.Search("first").Single().PayloadBase64);
        reloaded.Clear();
        Assert.Empty(new ModuleStore(root).History("clipboard-history").Search(""));
    }

    [Fact]
    public void ClipboardHistoryHidesSensitiveTextAndKeepsTheNewestHundred()
    {
        var history = new ModuleStore(root).History("clipboard-history");
        history.Add("Text", "keep", "");
        history.Pin(history.Search("keep").Single().Id, true);
        foreach (var secret in new[] { "password: hunter2", "card 4111 1111 1111 1111", "-----BEGIN RSA PRIVATE KEY-----\nabc" })
            history.Add("Text", secret, "");
        Assert.All(history.Search("hidden"), entry => Assert.True(entry.ContainsSensitiveData));
        Assert.Equal(["Sensitive text hidden (35 characters)", "Sensitive text hidden (24 characters)", "Sensitive text hidden (17 characters)"],
            history.Search("hidden").Select(entry => entry.Preview));
        for (var index = 0; index < 100; index++) history.Add("Text", "entry " + index, "");
        Assert.Equal(101, history.Search("").Count());
        Assert.True(history.Search("").First().Pinned);
        Assert.Empty(history.Search("hidden"));
    }
}
