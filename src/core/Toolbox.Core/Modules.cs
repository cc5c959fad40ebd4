/*
 * Finds module packages as JSON manifests in a folder, checks them and records installed modules
 * in a modules.json registry under the store root. Install verifies the manifest and rejects any
 * granted capability the manifest does not list. It then replaces any earlier entry with the same
 * id, storing only the granted capabilities. The store also hands out per-name clipboard histories
 * beside the registry, and a DataProtection helper that encrypts for the current Windows user.
 */
using System.Runtime.Versioning;
using System.Security.Cryptography;

namespace Toolbox.Core;

public sealed record ModulePackage(string Id, string Path)
{
    /// <summary>
    /// A missing folder gives an empty dictionary; each package id is its file name without the
    /// .json extension.
    /// </summary>
    public static Dictionary<string, ModulePackage> Find(string folder) => !Directory.Exists(folder) ? [] : Directory.EnumerateFiles(folder, "*.json")
        .Select(path => new ModulePackage(System.IO.Path.GetFileNameWithoutExtension(path), path)).ToDictionary(package => package.Id);
}

public sealed record ModuleManifest(string Id, string Name, string Version, string[] Capabilities);

public sealed class ModuleStore(string root)
{
    private readonly string registry = Path.Combine(root, "modules.json");

    public DataProtection Protection { get; } = new();

    public ModuleManifest Verify(ModulePackage package)
    {
        var manifest = LocalJson.Read<ModuleManifest>(package.Path);
        // A manifest must have a name, a version and a capabilities array, and its id must equal
        // the file name it was found under.
        return manifest is { Name.Length: > 0, Version.Length: > 0, Capabilities: not null } && manifest.Id == package.Id
            ? manifest : throw new InvalidDataException($"The {package.Id} module package is damaged.");
    }

    public void Install(ModulePackage package, IReadOnlySet<string> capabilities)
    {
        var manifest = Verify(package);
        // Granted capabilities must be a subset of those requested; an empty set is accepted.
        if (capabilities.FirstOrDefault(capability => !manifest.Capabilities.Contains(capability)) is { } extra)
            throw new InvalidOperationException($"{manifest.Name} doesn’t ask for {extra}.");
        LocalJson.Write(registry, Installed().Where(module => module.Id != package.Id).Append(manifest with { Capabilities = [.. capabilities] }));
    }

    public void Uninstall(string id) => LocalJson.Write(registry, Installed().Where(module => module.Id != id));

    public ModuleManifest? Installed(string id) => Installed().FirstOrDefault(module => module.Id == id);

    /// <summary>
    /// A missing registry file means nothing is installed.
    /// </summary>
    public IReadOnlyList<ModuleManifest> Installed() => File.Exists(registry) ? LocalJson.Read<ModuleManifest[]>(registry) : [];

    public ClipboardHistory History(string name) => new(Path.Combine(root, name + ".json"));
}

public sealed class DataProtection
{
    /// <summary>
    /// Uses Windows DPAPI with CurrentUser scope and no extra entropy, so only the same Windows
    /// user can unprotect the payload.
    /// </summary>
    [SupportedOSPlatform("windows")]
    public string Protect(byte[] data) => Convert.ToBase64String(ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser));

    [SupportedOSPlatform("windows")]
    public byte[] Unprotect(string payloadBase64) => ProtectedData.Unprotect(Convert.FromBase64String(payloadBase64), null, DataProtectionScope.CurrentUser);
}
