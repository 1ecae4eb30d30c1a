using System.Text.Json;

namespace Toolbox.Core;

/// <summary>The one JSON shape for bridge requests, answers and the files the modules keep.</summary>
public static class LocalJson
{
    public static JsonSerializerOptions Options { get; } = new(JsonSerializerDefaults.Web);

    public static T? Read<T>(string path) {
        using var stream = File.OpenRead(path);
        return JsonSerializer.Deserialize<T>(stream, Options);
    }

    /// <summary>Writes beside the target first, so a reader never sees half a file.</summary>
    public static void Write<T>(string path, T value, bool overwrite) {
        // The temporary file sits in the target's own folder, so the move below stays on one
        // volume. The dot prefix and random name keep it apart from real files.
        var temporary = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, "." + Guid.NewGuid().ToString("N") + ".tmp");
        try {
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(value, Options));
            File.Move(temporary, path, overwrite);
        } finally {
            // After a successful move the temporary name no longer exists, and deleting a missing
            // file does not throw, so this only clears up after a failed write.
            File.Delete(temporary);
        }
    }
}
