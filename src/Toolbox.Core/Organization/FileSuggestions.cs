/*
 * Plans file moves without performing them: each path gets a MoveProposal that puts it in a
 * category subfolder chosen by its extension, renames its stem, or does both in sequence. Rename
 * and Sort number files by their position in the input. Recipe runs the rename step and the
 * category step in the order the SavedRecipe gives and flags intermediate paths that collide. Name
 * validation throws ArgumentException rather than returning an error.
 */
namespace Toolbox.Core;

public sealed record SavedRecipe(
    bool RenameFirst,
    string Pattern,
    string Value,
    string Replacement);

public static class FileSuggestions
{
    /// <summary>
    /// Sort accepts only these names from caller suggestions. The match is case-sensitive, so
    /// "images" is rejected and the extension decides instead.
    /// </summary>
    public static IReadOnlySet<string> Categories { get; } =
        new HashSet<string>(StringComparer.Ordinal) {
            "Images", "Documents", "Archives", "Video", "Audio", "Installers", "Other" };

    public static IEnumerable<MoveProposal> Rename(
        IEnumerable<string> paths,
        string pattern,
        string value,
        string replacement)
    {
        // Evaluation is deferred, so an invalid pattern throws only when the result is enumerated.
        return paths.Select((path, index) => new MoveProposal(
            path,
            RenamePath(path, path, index, pattern, value, replacement)));
    }

    /// <summary>Applies one category step and one rename step, in either order
    /// specified by <paramref name="recipe"/>. Source order is preserved for
    /// numbering, and duplicate or already occupied intermediate paths are
    /// reported as conflicts.</summary>
    public static IReadOnlyList<MoveProposal> Recipe(
        IReadOnlyList<string> paths,
        SavedRecipe recipe)
    {
        var intermediates = paths.Select((source, index) =>
        {
            // The original source is passed separately so a Date rename reads the real file's
            // write time, not a category path that may not exist yet.
            string intermediate = recipe.RenameFirst
                ? RenamePath(source, source, index, recipe.Pattern, recipe.Value, recipe.Replacement)
                : CategoryPath(source);
            // With rename first and Prefix "x", /a/b.png becomes /a/xb.png and then
            // /a/Images/xb.png.
            string destination = recipe.RenameFirst
                ? CategoryPath(intermediate)
                : RenamePath(
                    intermediate, source, index, recipe.Pattern, recipe.Value, recipe.Replacement);
            return (source, intermediate, destination);
        }).ToArray();

        // On Windows and macOS, paths that differ only in case count as the same path.
        var comparer = OperatingSystem.IsWindows() || OperatingSystem.IsMacOS()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        HashSet<string> duplicates = intermediates
            .GroupBy(item => item.intermediate, comparer).Where(group => group.Count() > 1)
            .Select(group => group.Key).ToHashSet(comparer);
        // An intermediate path conflicts if it is shared by several inputs, or if it already
        // exists on disk as a file or folder. An unchanged intermediate, such as a Replace that
        // matched nothing, is not tested against the file itself.
        return intermediates.Select(item => new MoveProposal(
            item.source,
            item.destination,
            duplicates.Contains(item.intermediate)
                || (!comparer.Equals(item.intermediate, item.source)
                    && (File.Exists(item.intermediate) || Directory.Exists(item.intermediate)))
                ? $"An intermediate recipe step conflicts at {item.intermediate}."
                : null)).ToArray();
    }

    /// <summary>
    /// For example, /a/b.pdf becomes /a/Documents/b.pdf.
    /// </summary>
    private static string CategoryPath(string source)
        => Path.Combine(Path.GetDirectoryName(source)!, Category(source), Path.GetFileName(source));

    private static string RenamePath(
        string current,
        string source,
        int index,
        string pattern,
        string value,
        string replacement)
    {
        var name = Path.GetFileNameWithoutExtension(current);
        // Sequence adds a three-digit, 1-based index to value, so "img" at index 0 gives "img001"
        // and index 1000 gives "img1001". Replace with an empty value falls through to the throw.
        // Date uses the local last-write time.
        var renamedName = pattern switch
        {
            "Sequence" => $"{value}{index + 1:000}",
            "Replace" when value.Length > 0 => name.Replace(value, replacement,
                StringComparison.Ordinal),
            "Prefix" => value + name,
            "Suffix" => name + value,
            "Date" => $"{File.GetLastWriteTime(source):yyyy-MM-dd} {name}",
            _ => throw new ArgumentException(
                "Choose a valid rename operation and provide its required value.")
        };
        // Rejects a stem that comes out empty or contains a path character, for example from a
        // Replace.
        MatchSimpleName(renamedName);
        return Path.Combine(Path.GetDirectoryName(current)!,
            renamedName + Path.GetExtension(current));
    }

    public static IEnumerable<MoveProposal> Sort(
        IEnumerable<string> paths,
        string prefix = "",
        IReadOnlyDictionary<int, string>? suggestions = null)
    {
        // An empty prefix is skipped, because MatchSimpleName would reject it as blank.
        if (prefix.Length > 0)
            MatchSimpleName(prefix);
        // Suggestions are keyed by input position. A missing or unknown category falls back to the
        // extension mapping.
        return paths.Select((file, index) =>
            new MoveProposal(
                file,
                Path.Combine(Path.GetDirectoryName(file)!,
                    suggestions?.TryGetValue(index, out var category) == true
                        && Categories.Contains(category) ? category : Category(file),
                    prefix + Path.GetFileName(file))));
    }

    /// <summary>
    /// Lowercasing maps ".JPG" to Images. A file with no extension maps to Other.
    /// </summary>
    private static string Category(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" or ".jpg" or ".bmp" or ".gif" or ".jpeg" or ".webp" => "Images",
        ".pdf" or ".txt" or ".rtf" or ".docx" or ".md" => "Documents",
        ".zip" or ".rar" or ".7z" => "Archives",
        ".mp4" or ".mov" or ".mkv" or ".webm" => "Video",
        ".mp3" or ".wav" or ".m4a" or ".flac" => "Audio",
        ".exe" or ".msi" => "Installers",
        _ => "Other"
    };

    private static void MatchSimpleName(string name)
    {
        if (string.IsNullOrWhiteSpace(name) || name is "." or ".."
            || name.IndexOfAny(new[] { '<', '>', ':', '"', '/', '\\', '|', '?', '*' }) >= 0
            || name.Any(char.IsControl))
        {
            throw new ArgumentException("The new name must be a valid single filename.");
        }
    }
}
