/*
 * Reads the host's version once from its assembly and uses it to start a plain-text
 * troubleshooting summary.
 */
namespace Toolbox.Core;

public static class HostVersion
{
    static Version Read() {
        var version = typeof(HostVersion).Assembly.GetName().Version
            ?? throw new InvalidOperationException("Missing host version.");
        // The revision is dropped, so the version reads as three parts.
        return new(version.Major, version.Minor, version.Build);
    }
    public static Version Current { get; } = Read();
}

public enum ToolboxPlatform { Arm64, X64 }

/// <summary>The text a user copies into a support request.</summary>
public static class TroubleshootingSummary
{
    /// <summary>
    /// Each line ends in a newline; modules are listed as "- Title (Id) Version", with a separate
    /// message when none are installed or they are left out.
    /// </summary>
    public static string Create(ToolboxPlatform platform, bool includeModules, ModuleCatalog catalog) =>
        $"Toolbox {HostVersion.Current}\nPlatform: {platform.ToString().ToLowerInvariant()}\n" +
        (!includeModules ? "Installed modules: left out of this summary.\n"
            : catalog.InstalledModules().ToArray() is { Length: > 0 } modules
                ? "Installed modules:\n" + string.Concat(modules.Select(module => $"- {module.Title} ({module.Id}) {module.Version}\n"))
                : "Installed modules: none\n");
}
