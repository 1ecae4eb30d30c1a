/*
 * Moves files as undoable jobs, each recorded in a JSON journal under one folder. Preview flags
 * the proposals that cannot be applied, and Apply refuses any set with a flag. Apply writes the
 * job and the folders it must create before moving anything, and marks the journal finished only
 * after the last move. Undo (for finished jobs) and Recover (for unfinished ones) both end in
 * Revert, which moves files back, removes emptied created folders and deletes the journal.
 */
namespace Toolbox.Core;

public sealed record MoveProposal(string Source, string Destination, string? Issue = null);

/// <summary>A journal of one applied set of moves: written before the first move, marked finished after the last.
/// Folders are the ones the job had to create, removed again when the job is undone.</summary>
public sealed record FileJob(string Id, IReadOnlyList<MoveProposal> Moves, IReadOnlyList<string> Folders, bool Finished);

/// <summary>Applies previewed moves as journaled jobs that can be undone, and rolls back a job that was cut off.</summary>
public sealed class FileJobs(string journalRoot) {
    static readonly StringComparer PathComparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
        ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;

    public IReadOnlyList<MoveProposal> Preview(IEnumerable<MoveProposal> proposals) {
        var rows = proposals.ToArray();
        // Destinations named by more than one row are collected first, so every row that shares
        // one is flagged, not only the later rows.
        var shared = rows.Where(row => row.Destination is not null).GroupBy(row => row.Destination, PathComparer)
            .Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet(PathComparer);
        return rows.Select(row => row with { Issue = row.Issue ?? Check(row, shared) }).ToArray();
    }

    static string? Check(MoveProposal row, IReadOnlySet<string> shared) {
        if (row is not { Source: { } source, Destination: { } destination } || !Path.IsPathFullyQualified(source) || !Path.IsPathFullyQualified(destination))
            return "Use full file paths.";
        if (!File.Exists(source)) return "This file is missing.";
        // This is an exact comparison, so a rename that changes only case passes it. On
        // case-insensitive systems such a rename also skips the existing-name check below, because
        // that file is the source itself.
        if (source == destination) return "Nothing changes for this file.";
        if (shared.Contains(destination)) return "Another file in this job would get the same name.";
        return !PathComparer.Equals(source, destination) && (File.Exists(destination) || Directory.Exists(destination))
            ? "Another file already uses this name." : null;
    }

    public FileJob Apply(IReadOnlyList<MoveProposal> rows, CancellationToken cancellation) {
        var moves = Preview(rows);
        if (moves.Count == 0) throw new ArgumentException("Choose at least one file to move.");
        if (moves.Any(row => row.Issue is not null)) throw new InvalidOperationException("Resolve every marked file before applying.");
        var folders = new List<string>();
        foreach (var move in moves)
            for (var folder = Path.GetDirectoryName(move.Destination); folder is not null && !Directory.Exists(folder) && !folders.Contains(folder, PathComparer);
                 folder = Path.GetDirectoryName(folder)) folders.Add(folder);
        var job = new FileJob(Guid.NewGuid().ToString("N"), moves, folders, Finished: false);
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(journalRoot);
        else Directory.CreateDirectory(journalRoot, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        // The journal is written, without overwriting, before the first move, so a crash during
        // the moves leaves an unfinished journal for Recover.
        LocalJson.Write(JournalPath(job.Id), job, overwrite: false);
        try {
            foreach (var move in moves) {
                // Cancellation is checked between moves. Cancellation or a failed move reverts the
                // moves done so far and rethrows.
                cancellation.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(move.Destination)!);
                File.Move(move.Source, move.Destination, overwrite: false);
            }
        } catch {
            Revert(job);
            throw;
        }
        job = job with { Finished = true };
        LocalJson.Write(JournalPath(job.Id), job, overwrite: true);
        return job;
    }

    public FileJob Undo(string id) {
        // Only a 32-digit hex id maps to a journal path. Any other id gets an empty path, which
        // fails the File.Exists check.
        var path = Guid.TryParseExact(id, "N", out _) ? JournalPath(id) : "";
        var job = File.Exists(path) ? LocalJson.Read<FileJob>(path) : null;
        if (job is not { Finished: true, Moves: not null }) throw new InvalidOperationException("Choose a file job that can still be undone.");
        // Previewing the reversed moves requires every destination to still exist and every
        // original name to be free before anything moves back.
        if (Preview(job.Moves.Select(move => new MoveProposal(move.Destination, move.Source))).Any(row => row.Issue is not null))
            throw new InvalidOperationException("Some files of this job were moved or replaced since. Put them back before undoing it.");
        Revert(job);
        return job;
    }

    /// <summary>Rolls back every job whose journal was never marked finished, e.g. when the app quit mid-apply.</summary>
    public IReadOnlyList<string> Recover() {
        if (!Directory.Exists(journalRoot)) return [];
        var recovered = new List<string>();
        foreach (var path in Directory.EnumerateFiles(journalRoot, "*.json")) {
            var job = LocalJson.Read<FileJob>(path);
            // Journals that fail to read, are already finished, or whose file name does not match
            // their id are left alone.
            if (job is null || job.Finished || job.Moves is null || JournalPath(job.Id) != path) continue;
            Revert(job);
            recovered.Add(job.Id);
        }
        return recovered;
    }

    /// <summary>Moves back each file that sits at its destination while its source is free, removes the folders
    /// the job created once they are empty, and then drops the journal.</summary>
    void Revert(FileJob job) {
        // Moves are undone last to first. A move is reversed only if its file sits at the
        // destination and the source name is free, or if the two names are equal under
        // PathComparer. Moves that a cut-off job never made are skipped.
        foreach (var move in job.Moves.Reverse())
            if (File.Exists(move.Destination) && (PathComparer.Equals(move.Source, move.Destination) || !File.Exists(move.Source))) {
                Directory.CreateDirectory(Path.GetDirectoryName(move.Source)!);
                File.Move(move.Destination, move.Source, overwrite: false);
            }
        // Deleting the longest paths first removes child folders before their parents, and any
        // folder that still holds entries stays.
        foreach (var folder in (job.Folders ?? []).OrderByDescending(folder => folder.Length))
            if (Directory.Exists(folder) && !Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        File.Delete(JournalPath(job.Id));
    }

    string JournalPath(string id) => Path.Combine(journalRoot, id + ".json");
}
