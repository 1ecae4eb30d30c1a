/*
 * Records a folder's files as a list of relative paths, byte sizes and lowercase SHA-256 hashes,
 * saves it as JSON, and later compares the folder with a saved list. CaptureAsync walks and hashes
 * the folder for both SaveAsync and CompareAsync, skipping the snapshot file itself. Load checks
 * any saved list before it is overwritten or compared. One set of file-count and byte limits
 * bounds both a capture and what Load accepts.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Toolbox.Core;

public static class FolderSnapshot
{
    public const string Id = "folder-snapshot";
    const int MaxFiles = 10_000;
    const long MaxBytes = 4L * 1024 * 1024 * 1024;
    const int MaxSnapshotBytes = 16 * 1024 * 1024;

    public static async Task<int> SaveAsync(string folder, string destination,
        CancellationToken token = default)
    {
        // Loading an existing destination first means only a file that passes Load's checks can be
        // overwritten; any other file throws before the folder is scanned.
        if (File.Exists(destination)) Load(destination);
        var inventory = await CaptureAsync(folder, destination, token);
        // The size is checked on a trial serialisation so a file that Load would reject as over 16
        // MB is never written.
        if (JsonSerializer.SerializeToUtf8Bytes(inventory, LocalJson.Options).Length > MaxSnapshotBytes)
            throw new InvalidDataException("The inventory exceeds 16 MB.");
        token.ThrowIfCancellationRequested();
        LocalJson.Write(destination, inventory, overwrite: true);
        return inventory.Entries.Count;
    }

    public static FolderInventory Load(string path) {
        using var stream = File.OpenRead(path);
        if (stream.Length > MaxSnapshotBytes) throw new InvalidDataException(
            "Choose a Folder Snapshot file under 16 MB.");
        var inventory = JsonSerializer.Deserialize<FolderInventory>(stream, LocalJson.Options);
        // Rejects rooted paths, NUL characters and empty, "." or ".." segments (e.g. "/x", "a//b",
        // "../a"), sizes outside 0 to 4 GiB, hashes that are not 64 hex digits of either case, and
        // two entries with the same ordinal path.
        if (inventory is null || inventory.Schema != 1 || inventory.Entries is null
            || inventory.Entries.Count > MaxFiles || inventory.Entries.Any(entry =>
            entry is null || string.IsNullOrEmpty(entry.Path)
            || Path.IsPathRooted(entry.Path) || entry.Path.Contains('\0')
            || entry.Path.Split('/').Any(part => part is "" or "." or "..")
            || entry.Bytes is < 0 or > MaxBytes || entry.Sha256?.Length != 64
            || !entry.Sha256.All(char.IsAsciiHexDigit)) || inventory.Entries
            .Select(entry => entry.Path).Distinct(StringComparer.Ordinal).Count()
            != inventory.Entries.Count)
            throw new InvalidDataException("Choose a valid Folder Snapshot inventory.");
        return inventory;
    }

    public static async Task<FolderComparison> CompareAsync(string folder, string baseline,
        CancellationToken token = default) {
        // ToDictionary meets no duplicate keys here: Load rejects repeated paths, and a capture
        // lists each file once.
        var before = Load(baseline).Entries.ToDictionary(entry => entry.Path,
            StringComparer.Ordinal);
        var now = (await CaptureAsync(folder, baseline, token)).Entries
            .ToDictionary(entry => entry.Path, StringComparer.Ordinal);
        var changes = new List<SnapshotChange>();
        foreach (var path in before.Keys.Union(now.Keys, StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)) {
            before.TryGetValue(path, out var was);
            now.TryGetValue(path, out var current);
            // The hash is compared ignoring case because a loaded file may hold uppercase hex.
            if (was is null) changes.Add(new SnapshotChange("Added", path, null, current));
            else if (current is null) changes.Add(new SnapshotChange("Removed", path, was, null));
            else if (was.Bytes != current.Bytes || !was.Sha256.Equals(
                current.Sha256, StringComparison.OrdinalIgnoreCase))
                changes.Add(new SnapshotChange("Modified", path, was, current));
        }
        // For example, two new files and one changed file give "2 added · 0 removed · 1 modified".
        var summary = changes.Count is 0 ? "No file changes."
            : $"{changes.Count(change => change.Kind == "Added")} added · "
            + $"{changes.Count(change => change.Kind == "Removed")} removed · "
            + $"{changes.Count(change => change.Kind == "Modified")} modified";
        return new FolderComparison(summary, changes);
    }

    static async Task<FolderInventory> CaptureAsync(string folder, string excluded,
        CancellationToken token) {
        var root = Path.GetFullPath(folder);
        // Only the root is checked here; reparse points below it are skipped by the enumeration
        // options.
        if ((File.GetAttributes(root) & FileAttributes.ReparsePoint) != 0)
            throw new ArgumentException("Choose the folder itself, rather than a symbolic link.");
        var skip = Path.GetFullPath(excluded);
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;
        // IgnoreInaccessible is false, so an unreadable subfolder throws rather than dropping its
        // files from the list.
        var options = new EnumerationOptions { RecurseSubdirectories = true,
            AttributesToSkip = FileAttributes.ReparsePoint, IgnoreInaccessible = false };
        var entries = new List<SnapshotEntry>(); long total = 0;
        foreach (var path in Directory.EnumerateFiles(root, "*", options)) {
            token.ThrowIfCancellationRequested();
            if (path.Equals(skip, comparison)) continue;
            var info = new FileInfo(path); long bytes = info.Length;
            var modified = info.LastWriteTimeUtc; total += bytes;
            // The check runs before this file is added, so a 10,001st file throws, while total
            // already includes this file's bytes.
            if (entries.Count == MaxFiles || total > MaxBytes) throw new InvalidDataException(
                "Choose up to 10,000 files and 4 GiB of data.");
            await using var file = new FileStream(path, FileMode.Open, FileAccess.Read,
                FileShare.Read, 64 * 1024, useAsync: true);
            var hash = await SHA256.HashDataAsync(file, token); info.Refresh();
            // The size and timestamp read before hashing must still hold, and the stream must end
            // exactly at that size; otherwise the hash might not describe the recorded file.
            if (!info.Exists || info.Length != bytes || info.LastWriteTimeUtc != modified
                || file.Position != bytes) throw new IOException(
                "A file changed during the scan. Try again when the folder is stable.");
            var relative = Path.GetRelativePath(root, path)
                .Replace(Path.DirectorySeparatorChar, '/');
            entries.Add(new SnapshotEntry(relative, bytes,
                Convert.ToHexString(hash).ToLowerInvariant()));
        }
        // An ordinal sort gives a fixed order; schema 1 is the only one Load accepts.
        return new FolderInventory(1, entries.OrderBy(entry => entry.Path,
            StringComparer.Ordinal).ToArray());
    }
}
