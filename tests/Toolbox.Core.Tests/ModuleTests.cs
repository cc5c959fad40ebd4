using Toolbox.Core;

namespace Toolbox.Core.Tests;

public sealed class ModuleTests : IDisposable
{
    private readonly string root = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(root, true);

    private ModulePackage Package(string id, string capabilities = ",\"capabilities\":[\"clipboard-history\"]", string? file = null)
    {
        File.WriteAllText(Path.Combine(root, (file ?? id) + ".json"), $$"""{"id":"{{id}}","name":"N","version":"1.0.0"{{capabilities}}}""");
        return ModulePackage.Find(root)[file ?? id];
    }

    [Fact]
    public void ModulesInstallWithTheirCapabilitiesAndUninstallAlone()
    {
        var store = new ModuleStore(Path.Combine(root, "profile"));
        store.Install(Package("text-compare", ",\"capabilities\":[\"files\",\"screen\"]"), new HashSet<string> { "files" });
        store.Install(Package("rewind"), new HashSet<string> { "clipboard-history" });
        Assert.Equal(["files"], store.Installed("text-compare")!.Capabilities);
        store.Uninstall("text-compare");
        Assert.Equal("rewind", Assert.Single(store.Installed()).Id);
    }

    [Fact]
    public void ModulesRefuseDamagedPackagesAndUnrequestedCapabilities()
    {
        var store = new ModuleStore(root);
        Assert.Throws<InvalidOperationException>(() => store.Install(Package("rewind"), new HashSet<string> { "files" }));
        Assert.Throws<InvalidDataException>(() => store.Verify(Package("rewind", file: "other")));
        Assert.Throws<InvalidDataException>(() => store.Verify(Package("bare", "")));
        Assert.Empty(store.Installed());
    }

    [Fact]
    public void ClipboardHistorySearchesPinsDeletesAndClearsAcrossReloads()
    {
        var history = new ModuleStore(root).History("clipboard-history");
        history.Add("Text", "\n first note\nmore", "");
        history.Add("Text", new string('x', 90), "");
        history.Add("Text", "Second NOTE", "");
        Assert.Equal(["Second NOTE", "first note"], history.Search(" note ").Select(entry => entry.Preview));
        history.Pin(history.Search("first").Single().Id, true);
        history.Delete(history.Search("second").Single().Id);
        var reloaded = new ModuleStore(root).History("clipboard-history");
        Assert.Equal(["first note", new string('x', 80) + "…"], reloaded.Search("").Select(entry => entry.Preview));
        reloaded.Clear();
        Assert.Empty(new ModuleStore(root).History("clipboard-history").Search(""));
    }

    [Fact]
    public void ClipboardHistoryHidesSensitiveText()
    {
        var history = new ModuleStore(root).History("clipboard-history");
        foreach (var secret in new[] { "password: hunter2", "4111 1111 1111 1111", "-----BEGIN PRIVATE KEY-----" }) history.Add("Text", secret, "");
        Assert.All(history.Search(""), entry => Assert.True(entry.ContainsSensitiveData && entry.Preview.StartsWith("Sensitive text hidden (")));
    }
}
