/*
 * Keeps named rename presets as one JSON file each in a rename-presets folder under the given
 * root. Each file is named by the SHA-256 hex of the upper-cased preset name, so List, Save and
 * Delete find a preset by its name alone. Names that differ only in letter case share one file.
 */
using System.Security.Cryptography;
using System.Text;

namespace Toolbox.Core;

public sealed record RenamePreset(string Name, string Pattern, string Value, string Replacement);

public sealed class RenamePresets(string root) {
    public const string ModuleId = "batch-renamer";
    private readonly string directory = Path.Combine(root, "rename-presets");

    public IReadOnlyList<RenamePreset> List() {
        var presets = new List<RenamePreset>();
        if (!Directory.Exists(directory)) return presets;
        // Files that fail to parse, or vanish between enumeration and reading, are skipped; other
        // exceptions still escape.
        foreach (var file in Directory.EnumerateFiles(directory, "*.json")) try {
            var preset = LocalJson.Read<RenamePreset>(file);
            // A record is listed only when its file name equals the hash of its own stored name,
            // so a file copied or renamed inside the folder is ignored.
            if (preset?.Value is not null && preset.Replacement is not null &&
                !string.IsNullOrWhiteSpace(preset.Name) && ValidPattern(preset.Pattern) &&
                PresetPath(preset.Name) == file) presets.Add(preset);
        } catch (Exception ex) when (ex is System.Text.Json.JsonException or FileNotFoundException) { }
        return presets.OrderBy(preset => preset.Name, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    /// <summary>
    /// The replace flag must match whether the file exists: without it Save only creates, and with
    /// it Save only overwrites, so a deleted preset is never silently recreated.
    /// </summary>
    public RenamePreset Save(string name, string pattern, string value, string replacement, bool replace) {
        name = NormalizeName(name);
        if (!ValidPattern(pattern)) throw new ArgumentException("Choose a valid rename pattern.");
        if (pattern == "Replace" && value.Length == 0) throw new ArgumentException("Enter the text the preset should replace.");
        var path = PresetPath(name);
        var exists = File.Exists(path);
        if (exists && !replace) throw new InvalidOperationException("Load the existing preset before updating it, or enter a different name.");
        if (replace && !exists) throw new InvalidOperationException("That preset was removed. Save it under a new name.");
        var preset = new RenamePreset(name, pattern, value, replacement);
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory); else Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        LocalJson.Write(path, preset, replace);
        return preset;
    }

    public bool Delete(string name) {
        var path = PresetPath(NormalizeName(name));
        if (!File.Exists(path)) return false;
        File.Delete(path);
        return true;
    }

    private string PresetPath(string name) {
        // Upper-casing with the invariant culture before hashing makes lookup case-insensitive;
        // "Photos" and "PHOTOS" resolve to the same path.
        var bytes = Encoding.UTF8.GetBytes(name.ToUpperInvariant());
        return Path.Combine(directory, Convert.ToHexString(SHA256.HashData(bytes)) + ".json");
    }

    private static bool ValidPattern(string pattern) =>
        pattern is "Prefix" or "Suffix" or "Replace" or "Sequence" or "Date";

    private static string NormalizeName(string name) {
        // The 1–80 length check applies after trimming and Unicode normalization, and the
        // control-character test rejects line breaks and tabs.
        name = name.Trim().Normalize();
        if (name.Length is > 80 or 0 || name.Any(char.IsControl))
            throw new ArgumentException("Enter a preset name with 1–80 characters on one line.");
        return name;
    }
}
