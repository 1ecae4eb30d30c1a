/*
 * Holds snapshot data and turns a folder comparison into a plain-text report: a title, the
 * summary, then one block per change with its kind, path and whichever SHA-256 values it has.
 */
using System.Text.Json;

namespace Toolbox.Core;

public sealed record SnapshotEntry(string Path, long Bytes, string Sha256);

public sealed record FolderInventory(int Schema, IReadOnlyList<SnapshotEntry> Entries);

public sealed record SnapshotChange(
    string Kind, string Path, SnapshotEntry? Before, SnapshotEntry? After);

public sealed record FolderComparison(string Summary, IReadOnlyList<SnapshotChange> Changes)
{
    public string Report()
    {
        var builder = new System.Text.StringBuilder("Folder Snapshot\n").Append(Summary).Append('\n');
        foreach (var change in Changes)
        {
            // A path with control characters is written as a JSON string, so a newline in a name
            // shows as an escape and does not break the line layout.
            var displayedPath = change.Path.Any(char.IsControl)
                ? JsonSerializer.Serialize(change.Path) : change.Path;
            builder.Append('\n').Append(change.Kind).Append(" · ").Append(displayedPath).Append('\n');
            // Each side is printed only when present, so a change with one missing side shows a
            // single hash.
            if (change.Before is not null)
                builder.Append("Before SHA-256 ").Append(change.Before.Sha256).Append('\n');
            if (change.After is not null)
                builder.Append("After SHA-256 ").Append(change.After.Sha256).Append('\n');
        }
        return builder.ToString();
    }
}
