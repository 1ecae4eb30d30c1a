/*
 * Installs, lists, rolls back and removes modules, keeping each module's signed package files in a
 * folder named by its id. Every read goes through ReadPackage and then Verify, which checks the
 * ECDSA signature against the single publisher key before it parses the manifest, so Installed
 * verifies the stored file again on each call. A module folder holds a current package and may
 * also hold the previous one. Install moves current aside only when the version differs, and
 * Rollback moves previous back. Requirements are checked through Installed, both when a module is
 * added and before a module that others require is removed.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Toolbox.Core;

/// <summary>A JSON payload (a module manifest or a catalog index) and the publisher's ECDSA P-256 / SHA-256 signature over its bytes, both base64.</summary>
public sealed record SignedPackage(string Payload, string Signature);

/// <summary>
/// Verify rejects a manifest unless Id and every Requires entry pass ValidId, Version parses as
/// System.Version, and Title is non-empty.
/// </summary>
public sealed record ModuleManifest(string Id, string Title, string Version, string[] Capabilities, string[] Requires);

/// <summary>Modules installed from packages that the one trusted publisher key signed; the replaced version is kept for rollback.</summary>
public sealed class ModuleCatalog(string modulesRoot, ECDsa publisher) {
    /// <summary>
    /// File name of the PEM public key in the starter folder; TestPublisher writes its own key
    /// under this same name.
    /// </summary>
    public const string PublisherKey = "publisher-key.pem";
    /// <summary>
    /// The active package and the package it replaced, both stored inside the module's folder.
    /// </summary>
    const string Current = "installed.toolboxmodule";
    const string Previous = "previous.toolboxmodule";

    /// <summary>
    /// The returned catalog trusts only the key read from this PEM file.
    /// </summary>
    public static ModuleCatalog FromStarterCatalog(string modulesRoot, string starterRoot) {
        var publisher = ECDsa.Create();
        publisher.ImportFromPem(File.ReadAllText(Path.Combine(starterRoot, PublisherKey)));
        return new(modulesRoot, publisher);
    }

    /// <summary>
    /// A file that cannot be read, malformed JSON, and JSON without payload or signature all raise
    /// the same InvalidDataException message, so callers catch a single type.
    /// </summary>
    public static SignedPackage ReadPackage(string path) {
        try {
            return LocalJson.Read<SignedPackage>(path) is { Payload: not null, Signature: not null } package ? package
                : throw new InvalidDataException("Choose a valid module package.");
        } catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException) {
            throw new InvalidDataException("Choose a valid module package.");
        }
    }

    /// <summary>
    /// Returns the decoded payload only when the signature covers exactly those bytes; bad base64
    /// in either field is reported as a signature mismatch, not as a format error.
    /// </summary>
    public byte[] VerifyPayload(SignedPackage package) {
        try {
            // A null field decodes to an empty array, which cannot verify, so it falls through to
            // the mismatch error.
            var payload = Convert.FromBase64String(package.Payload ?? "");
            if (publisher.VerifyData(payload, Convert.FromBase64String(package.Signature ?? ""), HashAlgorithmName.SHA256)) return payload;
        } catch (FormatException) { }
        throw new InvalidDataException("The package signature does not match the trusted publisher.");
    }

    /// <summary>
    /// The manifest is parsed from the verified bytes, so a tampered payload fails at the signature
    /// before its JSON is read.
    /// </summary>
    public ModuleManifest Verify(SignedPackage package) {
        var payload = VerifyPayload(package);
        ModuleManifest? manifest = null;
        try { manifest = JsonSerializer.Deserialize<ModuleManifest>(payload, LocalJson.Options); } catch (JsonException) { }
        // Capabilities and Requires are checked for null because the JSON may leave them out.
        return manifest is { Title.Length: > 0, Capabilities: not null, Requires: not null } && ValidId(manifest.Id) &&
            Version.TryParse(manifest.Version, out _) && manifest.Requires.All(ValidId)
            ? manifest : throw new InvalidDataException("The module manifest is invalid.");
    }

    /// <summary>
    /// Every check runs before the first file operation, so a refused package leaves the module
    /// folder unchanged.
    /// </summary>
    public void Install(SignedPackage package, IReadOnlySet<string> approved) {
        var manifest = Verify(package);
        // A capability counts as approved only if it is in the caller's set, and that set's
        // comparer decides whether case matters.
        if (!manifest.Capabilities.All(approved.Contains))
            throw new InvalidOperationException("Approve every capability this module uses before installing it.");
        // Reports the first requirement, in manifest order, that has no valid current package.
        if (manifest.Requires.FirstOrDefault(id => Installed(id) is null) is { } missing)
            throw new InvalidOperationException($"Install {missing} before this module.");
        var folder = Folder(manifest.Id);
        var current = Path.Combine(folder, Current);
        Directory.CreateDirectory(folder);
        // Reinstalling the same version overwrites current and keeps any existing previous file;
        // any other version, older or newer, becomes the new previous and replaces the earlier
        // one.
        if (Installed(manifest.Id) is { } replaced && replaced.Version != manifest.Version)
            File.Move(current, Path.Combine(folder, Previous), overwrite: true);
        // LocalJson.Write writes a temporary file in the same folder first, so current is never
        // half written.
        LocalJson.Write(current, package, overwrite: true);
    }

    /// <summary>
    /// Returns null only when the file is absent; a file that is present but invalid throws instead
    /// of counting as not installed.
    /// </summary>
    public ModuleManifest? Installed(string id) {
        var path = Path.Combine(Folder(id), Current);
        return File.Exists(path) ? Verify(ReadPackage(path)) : null;
    }

    /// <summary>
    /// Each subfolder name is passed to Installed, and a name that fails ValidId throws through
    /// Folder. ToArray captures a list sorted ordinally by id.
    /// </summary>
    public IEnumerable<ModuleManifest> InstalledModules() => Directory.Exists(modulesRoot)
        ? Directory.EnumerateDirectories(modulesRoot).Select(folder => Installed(Path.GetFileName(folder))).OfType<ModuleManifest>()
            .OrderBy(manifest => manifest.Id, StringComparer.Ordinal).ToArray()
        : [];

    public bool CanRollback(string id) => File.Exists(Path.Combine(Folder(id), Previous));

    /// <summary>
    /// Previous is verified and its own requirements are checked before it is moved over current.
    /// The replaced current is not kept, so CanRollback is false afterwards.
    /// </summary>
    public void Rollback(string id) {
        if (!CanRollback(id)) throw new InvalidOperationException("This module has no earlier version to roll back to.");
        if (Verify(ReadPackage(Path.Combine(Folder(id), Previous))).Requires.FirstOrDefault(required => Installed(required) is null) is { } missing)
            throw new InvalidOperationException($"Install {missing} before rolling back this module.");
        File.Move(Path.Combine(Folder(id), Previous), Path.Combine(Folder(id), Current), overwrite: true);
    }

    /// <summary>
    /// Refuses while any installed module lists this id in Requires, naming the first such module
    /// in id order; removal deletes the whole folder, previous package included.
    /// </summary>
    public void Uninstall(string id) {
        if (Installed(id) is null) throw new InvalidOperationException("This module is not installed.");
        if (InstalledModules().FirstOrDefault(other => other.Requires.Contains(id, StringComparer.Ordinal)) is { } dependent)
            throw new InvalidOperationException($"Uninstall {dependent.Title} first. It requires this module.");
        Directory.Delete(Folder(id), recursive: true);
    }

    /// <summary>
    /// Every path built from an id goes through here, so an id such as ../base is refused before it
    /// is combined with modulesRoot.
    /// </summary>
    string Folder(string id) => ValidId(id) ? Path.Combine(modulesRoot, id) : throw new ArgumentException("Choose a valid module.");

    /// <summary>
    /// Allows only lower-case ASCII letters, ASCII digits and hyphens; for example, text-cleaner
    /// passes, while ../base and Notes fail.
    /// </summary>
    static bool ValidId(string? id) => !string.IsNullOrEmpty(id) && id.All(character => char.IsAsciiLetterLower(character) || char.IsAsciiDigit(character) || character == '-');
}
