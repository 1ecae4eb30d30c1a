/*
 * Tests the bridge's file jobs against real files in a work folder for each test. It covers
 * previewing rename, sort and recipe moves, applying a preview as a job with an id, undoing that
 * job, and recovering a job whose journal entry was left unfinished. Previews return rows with
 * source, destination and issue fields, and apply takes those rows back. Further tests cover the
 * issues a preview marks and apply's refusal of them, plus the rename-presets and folder-snapshot
 * workflows that need their module installed first.
 */
using System.Text.Json;
using Toolbox.Core;

namespace Toolbox.Tests;

public sealed class FileJobTests : IDisposable {
    /// <summary>
    /// Each test instance owns one bridge and one work folder, and Dispose removes both.
    /// </summary>
    readonly BridgeHost bridge = new();
    readonly string work = Directory.CreateTempSubdirectory("toolbox-files-").FullName;

    public void Dispose() { bridge.Dispose(); Directory.Delete(work, recursive: true); }

    string Make(string name, string text = "x") { var path = Path.Combine(work, name); File.WriteAllText(path, text); return path; }

    static string[] Column(JsonElement rows, string name) => rows.EnumerateArray().Select(row => row.GetProperty(name).GetString()!).ToArray();

    [Fact]
    public void RenameAppliesAndUndoes() {
        string[] paths = [Make("a.txt"), Make("b.txt")];
        // The Prefix pattern puts value in front of each file name.
        var rows = bridge.Ok(new { command = "preview-rename", paths, pattern = "Prefix", value = "x-" });
        Assert.Equal([Path.Combine(work, "x-a.txt"), Path.Combine(work, "x-b.txt")], Column(rows, "destination"));
        Assert.All(rows.EnumerateArray(), row => Assert.Equal(JsonValueKind.Null, row.GetProperty("issue").ValueKind));
        // The preview rows are passed back unchanged; apply answers with the job id that undo
        // takes.
        var id = bridge.Ok(new { command = "apply", rows }).GetProperty("id").GetString();
        Assert.True(File.Exists(Path.Combine(work, "x-a.txt")) && !File.Exists(paths[0]));
        bridge.Ok(new { command = "undo", id });
        Assert.Equal(["a.txt", "b.txt"], Directory.GetFileSystemEntries(work).Select(Path.GetFileName).Order());
        // A job can be undone only once.
        Assert.Equal("Choose a file job that can still be undone.", bridge.Error(new { command = "undo", id }));
    }

    [Fact]
    public void SortCreatesCategoryFoldersAndRecipeNumbersThem() {
        string[] paths = [Make("photo.png"), Make("notes.md")];
        // Sequence numbers the files in input order with three digits, and the category folder
        // follows the file extension.
        var recipe = bridge.Ok(new { command = "preview-recipe", paths, renameFirst = true, pattern = "Sequence", value = "item-" });
        Assert.Equal([Path.Combine(work, "Images", "item-001.png"), Path.Combine(work, "Documents", "item-002.md")], Column(recipe, "destination"));
        var rows = bridge.Ok(new { command = "preview-sort", paths });
        var id = bridge.Ok(new { command = "apply", rows }).GetProperty("id").GetString();
        Assert.True(File.Exists(Path.Combine(work, "Images", "photo.png")) && File.Exists(Path.Combine(work, "Documents", "notes.md")));
        bridge.Ok(new { command = "undo", id });
        Assert.False(Directory.Exists(Path.Combine(work, "Images")), "undo removes the folders the job created");
    }

    [Fact]
    public void RecoverMovesBackAJobCutOffMidway() {
        string first = Make("one.txt"), second = Make("two.txt");
        string[] moved = [Path.Combine(work, "Documents", "one.txt"), Path.Combine(work, "Documents", "two.txt")];
        var journal = Directory.CreateDirectory(Path.Combine(bridge.Data, "file-journal")).FullName;
        // A journal entry as a job cut off midway would leave it: not finished, two moves planned,
        // and the Documents folder listed as created.
        var job = new FileJob(Guid.NewGuid().ToString("N"), [new(first, moved[0]), new(second, moved[1])], [Path.Combine(work, "Documents")], Finished: false);
        // The journal file is named after the job id.
        LocalJson.Write(Path.Combine(journal, job.Id + ".json"), job, overwrite: false);
        Directory.CreateDirectory(Path.Combine(work, "Documents"));
        // Only the first move happened; two.txt is still at its source.
        File.Move(first, moved[0]);
        // Recover answers with the ids it handled, moves one.txt home, leaves two.txt where it is,
        // and removes the folder the job created.
        Assert.Equal([job.Id], bridge.Ok(new { command = "recover" }).EnumerateArray().Select(item => item.GetString()));
        Assert.True(File.Exists(first) && File.Exists(second) && !Directory.Exists(Path.Combine(work, "Documents")));
        // A second run finds nothing left to recover.
        Assert.Empty(bridge.Ok(new { command = "recover" }).EnumerateArray());
    }

    [Fact]
    public void PreviewMarksIssuesAndApplyRefusesThem() {
        Make("b.txt");
        // Replacing -old with nothing gives a.txt for both of the first two files, b.txt, which
        // already exists, an unchanged c.txt, and a source path that does not exist.
        string[] paths = [Make("a-old.txt"), Make("a-old-old.txt"), Make("b-old.txt"), Make("c.txt"), Path.Combine(work, "gone-old.txt")];
        var rows = bridge.Ok(new { command = "preview-rename", paths, pattern = "Replace", value = "-old", replacement = "" });
        Assert.Equal([
            "Another file in this job would get the same name.", "Another file in this job would get the same name.",
            "Another file already uses this name.", "Nothing changes for this file.", "This file is missing."], Column(rows, "issue"));
        Assert.Equal("Resolve every marked file before applying.", bridge.Error(new { command = "apply", rows }));
        // Rows stripped of their issue fields are still refused, so apply checks the moves itself.
        var cleared = rows.EnumerateArray().Take(3).Select(row => new { source = row.GetProperty("source").GetString(), destination = row.GetProperty("destination").GetString() });
        Assert.Equal("Resolve every marked file before applying.", bridge.Error(new { command = "apply", rows = cleared }));
        // Neither refused apply moved anything.
        Assert.True(File.Exists(paths[0]) && File.Exists(paths[2]));
        // A slash in the value would not give a single file name.
        Assert.Equal("The new name must be a valid single filename.", bridge.Error(new { command = "preview-rename", paths, pattern = "Prefix", value = "x/" }));
        // An id that looks like a path gets the same message as an unknown job.
        Assert.Equal("Choose a file job that can still be undone.", bridge.Error(new { command = "undo", id = "../missing" }));
    }

    [Fact]
    public void RenamePresetsSaveReplaceAndDelete() {
        Assert.Equal("Install this module before using its workflow.", bridge.Error(new { command = "rename-presets" }));
        bridge.Install("batch-renamer");
        bridge.Ok(new { command = "rename-preset-save", text = "Photos", pattern = "Prefix", value = "img-" });
        // Preset names compare without regard to case, so Photos and photos clash unless
        // replacePreset is set.
        Assert.Equal("Load the existing preset before updating it, or enter a different name.",
            bridge.Error(new { command = "rename-preset-save", text = "photos", pattern = "Suffix", value = "-x" }));
        bridge.Ok(new { command = "rename-preset-save", text = "Photos", pattern = "Suffix", value = "-x", replacePreset = true });
        var preset = Assert.Single(bridge.Ok(new { command = "rename-presets" }).EnumerateArray());
        Assert.Equal("Suffix -x", $"{preset.GetProperty("pattern")} {preset.GetProperty("value")}");
        Assert.True(bridge.Ok(new { command = "rename-preset-delete", value = "Photos" }).GetBoolean());
        Assert.Empty(bridge.Ok(new { command = "rename-presets" }).EnumerateArray());
    }

    [Fact]
    public void FolderSnapshotComparesWithTheSavedInventory() {
        Assert.Equal("Install this module before using its workflow.", bridge.Error(new { command = "folder-snapshot-open", path = "x" }));
        bridge.Install("folder-snapshot");
        var folder = Directory.CreateDirectory(Path.Combine(work, "folder")).FullName;
        var inventory = Path.Combine(work, "inventory.json");
        var missing = Path.Combine(work, "missing");
        // A missing folder is refused with an error that names its path.
        Assert.Contains(missing, bridge.Error(new { command = "folder-snapshot-save", path = missing, value = inventory }));
        Make("folder/keep.txt"); Make("folder/edit.txt"); Make("folder/drop.txt");
        Assert.Equal(3, bridge.Ok(new { command = "folder-snapshot-save", path = folder, value = inventory }).GetInt32());
        Assert.Equal(3, bridge.Ok(new { command = "folder-snapshot-open", path = inventory }).GetInt32());
        Make("folder/edit.txt", "changed"); File.Delete(Path.Combine(folder, "drop.txt")); Make("folder/new.txt");
        var comparison = bridge.Ok(new { command = "folder-snapshot-compare", path = folder, value = inventory });
        // edit.txt changed content, drop.txt was deleted and new.txt was added.
        Assert.Equal("1 added · 1 removed · 1 modified", comparison.GetProperty("summary").GetString());
        Assert.Equal(["Removed drop.txt", "Modified edit.txt", "Added new.txt"],
            comparison.GetProperty("rows").EnumerateArray().Select(row => $"{row.GetProperty("kind")} {row.GetProperty("path")}"));
        // The report gives the earlier SHA-256 for a modified file.
        Assert.Contains("\nModified · edit.txt\nBefore SHA-256 ", comparison.GetProperty("report").GetString());
    }
}
