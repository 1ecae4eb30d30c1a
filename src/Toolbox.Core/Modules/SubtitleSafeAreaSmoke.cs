/*
 * Runs an end-to-end check against a module catalog. It first makes sure the text-cleaner module
 * is installed as a bystander, then installs Subtitle Safe Area from an uninstalled state,
 * granting every capability its manifest lists. It runs the bundled demo SRT and expects exactly
 * one covered cue. Finally it uninstalls the module and confirms that the other module is still
 * installed at its version.
 */
namespace Toolbox.Core;

/// <summary>Exercises Subtitle Safe Area's module install and removal and its real SRT pass.</summary>
public static class SubtitleSafeAreaSmoke
{
    public static void Verify(ModuleCatalog catalog, string starterRoot)
    {
        var textPackage = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, "text-cleaner.toolboxmodule"));
        var textManifest = catalog.Verify(textPackage);
        if (catalog.Installed("text-cleaner") is null)
            catalog.Install(textPackage, textManifest.Capabilities.ToHashSet(StringComparer.Ordinal));

        if (catalog.Installed(SubtitleSafeArea.ModuleId) is not null)
            throw new InvalidOperationException("The Subtitle Safe Area smoke test requires it to start uninstalled.");
        var package = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, SubtitleSafeArea.ModuleId + ".toolboxmodule"));
        var manifest = catalog.Verify(package);
        catalog.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        if (catalog.Installed(SubtitleSafeArea.ModuleId)?.Version != manifest.Version)
            throw new InvalidOperationException("Subtitle Safe Area did not install.");

        var report = SubtitleSafeArea.Run(File.ReadAllText(Path.Combine(starterRoot, SubtitleSafeArea.DemoFile)));
        // The list pattern requires exactly one covered cue with exactly one hit; these overlap
        // values match a one-line, 33-rune caption under the default bottom edge of 1480.
        var covered = report.Covered is [{ Index: 3, Start: "00:00:06,000", End: "00:00:09,400", Hits: [{ Overlay: "Action buttons", Overlap: { Left: 940, Right: 1035, Top: 1408, Bottom: 1480 } }] }];
        if (report.Cues.Count != 4 || !covered)
            throw new InvalidDataException("Subtitle Safe Area did not isolate the covered sample cue.");
        catalog.Uninstall(SubtitleSafeArea.ModuleId);
        // Comparing text-cleaner's version confirms that removing one module left the other
        // installed.
        if (catalog.Installed(SubtitleSafeArea.ModuleId) is not null || catalog.Installed("text-cleaner")?.Version != textManifest.Version)
            throw new InvalidOperationException("Subtitle Safe Area removal changed another module or left itself installed.");
    }
}
