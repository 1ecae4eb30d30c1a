/*
 * Smoke-tests the Rewind module's lifecycle against a starter folder. It installs text-cleaner
 * first, then installs Rewind, runs it on the demo fixture and uninstalls it. Every stage throws
 * on an unexpected result, and the last check confirms that removing Rewind left text-cleaner
 * installed at its verified version.
 */
namespace Toolbox.Core;

public static class RewindSmoke {
    public static void Verify(ModuleCatalog catalog, string starterRoot) {
        var cleaner = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, "text-cleaner.toolboxmodule"));
        var cleanerManifest = catalog.Verify(cleaner);
        catalog.Install(cleaner, cleanerManifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        if (catalog.Installed("rewind") is not null) throw new InvalidOperationException(
            "The Rewind smoke test requires an empty profile.");

        var package = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, "rewind.toolboxmodule"));
        var manifest = catalog.Verify(package);
        catalog.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        if (catalog.Installed("rewind")?.Version != manifest.Version) throw new InvalidOperationException(
            "Rewind did not install.");

        var fixture = File.ReadAllText(Path.Combine(starterRoot, "rewind-demo.txt"));
        var recap = Rewind.Run(fixture);
        // Only the text before the stop marker counts as heard; without the marker, Split returns
        // the whole fixture as element 0.
        var before = fixture.Split("--- STOP HERE ---", StringSplitOptions.None)[0];
        // The latest quote and all three context quotes must each appear verbatim in that heard
        // part.
        if (recap.Latest.Text != "She folded the chart and waited for the lighthouse bell." ||
            recap.Context.Count != 3 ||
            new[] { recap.Latest }.Concat(recap.Context).Any(item => !before.Contains(item.Text, StringComparison.Ordinal)))
            throw new InvalidDataException("Rewind returned a quote outside the listened sample.");
        catalog.Uninstall("rewind");
        if (catalog.Installed("rewind") is not null || catalog.Installed("text-cleaner")?.Version != cleanerManifest.Version)
            throw new InvalidOperationException("Rewind removal changed another module or left itself installed.");
    }
}
