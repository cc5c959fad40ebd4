/*
 * Checks for updates in two ways. An UpdateChannel verifies a downloaded catalog against its ECDSA
 * public key before parsing it, picks the highest release newer than the current one, and resolves
 * its installer link against the catalog address. The chosen release then checks a downloaded
 * installer against its SHA-256 hash. PublicReleases separately fetches an unsigned release list
 * from a settable feed and reports the newest release for a platform above this assembly's
 * version.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Toolbox.Core;

public sealed record UpdateChannel(string Catalog, string? Signature, string PublicKey)
{
    public UpdateRelease? VerifyCatalog(byte[] source, byte[]? signature, Uri catalogUri, string currentRelease)
    {
        using var key = ECDsa.Create();
        // The key is a base64 SubjectPublicKeyInfo block.
        key.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
        // A missing signature fails the same way as a bad one; the check covers the raw catalog
        // bytes with SHA-256 in the default IEEE P1363 signature format.
        if (signature is null || !key.VerifyData(source, signature, HashAlgorithmName.SHA256))
            throw new InvalidDataException("The update catalog’s signature doesn’t verify.");
        // Versions are compared numerically, so 1.10 beats 1.9; a malformed version string makes
        // Version.Parse throw.
        var newest = JsonSerializer.Deserialize<UpdateCatalog>(source, LocalJson.Options)!.Releases
            .Where(release => Version.Parse(release.Version) > Version.Parse(currentRelease)).MaxBy(release => Version.Parse(release.Version));
        // A relative installer name is resolved against the catalog's folder, and an absolute link
        // stays as it is.
        return newest is null ? null : newest with { Installer = new Uri(catalogUri, newest.Installer).AbsoluteUri };
    }
}

public sealed record UpdateCatalog(UpdateRelease[] Releases)
{
    public static Uri Uri(UpdateChannel channel) => new(channel.Catalog, UriKind.Absolute);
}

public sealed record UpdateRelease(string Version, string Notes, string Installer, string Sha256)
{
    public void VerifyInstaller(byte[] installer)
    {
        // The expected hash is hex and compared case-insensitively.
        if (!Convert.ToHexString(SHA256.HashData(installer)).Equals(Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("The downloaded installer doesn’t match the signed catalog.");
    }
}

public static class PublicReleases
{
    public static Uri Feed { get; set; } = new("https://cynofen.com/apps/toolbox/releases.json");

    public static async Task<PublicReleaseCheck> Check(string platform)
    {
        using var http = new HttpClient();
        // The list may be at most 1 << 20 = 1,048,576 bytes and must arrive within 15 seconds.
        var source = await new NetworkClient(http).Get(Feed, default, 1 << 20, TimeSpan.FromSeconds(15));
        var current = typeof(PublicReleases).Assembly.GetName().Version!;
        return new(JsonSerializer.Deserialize<ReleaseList>(source, LocalJson.Options)!.Releases
            .Where(release => release.Platforms.Contains(platform) && Version.Parse(release.Version) > current).MaxBy(release => Version.Parse(release.Version)));
    }

    private sealed record ReleaseList(PublicRelease[] Releases);
}

public sealed record PublicReleaseCheck(PublicRelease? Update);

public sealed record PublicRelease(string Version, string[] Platforms, string[] Notes);
