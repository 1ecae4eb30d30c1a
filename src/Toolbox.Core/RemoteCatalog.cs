/*
 * Checks a signed catalog index and the packages it lists. VerifyIndex unwraps the signed payload
 * through the module catalog, then enforces revision freshness and limits on each entry.
 * VerifyPackage matches downloaded bytes against one entry's size and SHA-256 before verifying the
 * package itself.
 */
using System.Security.Cryptography;

namespace Toolbox.Core;

public sealed record CatalogChannel(string Feed, string[] PackageHosts);

public sealed record CatalogEntry(string Id, string Version, string Url, int Bytes, string Sha256);

public sealed record CatalogIndex(long Revision, CatalogEntry[] Entries);

public sealed class RemoteCatalog(ModuleCatalog packages, CatalogChannel channel) {
    public CatalogIndex VerifyIndex(SignedPackage signed, long minimumRevision) {
        var index = System.Text.Json.JsonSerializer.Deserialize<CatalogIndex>(packages.VerifyPayload(signed), LocalJson.Options);
        // A revision equal to minimumRevision passes; only older or non-positive revisions are
        // rejected.
        if (index is null || index.Revision <= 0 || index.Revision < minimumRevision || index.Entries is null || index.Entries.Length > 100)
            throw new InvalidDataException("The catalog version is stale or invalid.");
        var identities = new HashSet<string>(StringComparer.Ordinal);
        // Ids must be unique under case-sensitive comparison, while the URL host is matched
        // against the channel's hosts ignoring case.
        foreach (var entry in index.Entries)
            if (entry is null || string.IsNullOrWhiteSpace(entry.Id) || !identities.Add(entry.Id) ||
                !Version.TryParse(entry.Version, out _) || entry.Bytes is <= 0 or > 65_536 ||
                entry.Sha256 is not { Length: 64 } hash || !hash.All(Uri.IsHexDigit) ||
                !channel.PackageHosts.Contains(UpdateVerifier.SecureUri(entry.Url).IdnHost, StringComparer.OrdinalIgnoreCase))
                throw new InvalidDataException("The signed catalog contains an invalid package entry.");
        return index;
    }

    public SignedPackage VerifyPackage(CatalogEntry entry, ReadOnlySpan<byte> data) {
        // Size and hash are checked before any JSON parsing. Convert.ToHexString yields uppercase,
        // so the comparison ignores case.
        if (data.Length != entry.Bytes || !Convert.ToHexString(SHA256.HashData(data)).Equals(entry.Sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("A catalog package did not match its signed hash.");
        var package = System.Text.Json.JsonSerializer.Deserialize<SignedPackage>(data, LocalJson.Options)
            ?? throw new InvalidDataException("The catalog package is empty.");
        var verified = packages.Verify(package);
        // The signed content must name exactly the id and version strings the index listed.
        if (verified.Id != entry.Id || verified.Version != entry.Version)
            throw new InvalidDataException("The package identity or version disagrees with the signed catalog.");
        return package;
    }
}
