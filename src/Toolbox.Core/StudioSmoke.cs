/*
 * Smoke-tests five studio modules from one folder. Each package is read, verified and installed
 * with its declared capabilities, then each module's demo samples are checked, and finally the
 * modules are uninstalled one at a time. Any failed expectation throws through Require, which
 * names the module; PNG dimensions are read straight from the file header.
 */
using System.Buffers.Binary;

namespace Toolbox.Core;

public static class StudioSmoke {
    public static void Verify(ModuleCatalog catalog, string root) {
        // The modules are installed in this order and later removed in the same order.
        string[] ids = ["spec-shredder", "source-ledger", "screenshot-redline", "brand-stress-test", "demo-builder"];
        foreach (var id in ids) {
            var package = ModuleCatalog.ReadPackage(Path.Combine(root, id + ".toolboxmodule"));
            var manifest = catalog.Verify(package);
            catalog.Install(package, manifest.Capabilities.ToHashSet(StringComparer.Ordinal));
        }

        // Sample files are named "<id>-demo.txt", so the ledger's source text comes from
        // "source-ledger-source-demo.txt".
        var text = (string id) => File.ReadAllText(Path.Combine(root, id + "-demo.txt"));
        // Single throws unless the spec sample yields exactly one conflicting pair.
        var conflict = StudioText.Conflicts(text("spec-shredder")).Single();
        Require(conflict.FirstLine == 1 && conflict.SecondLine == 2 &&
                StudioText.Decision(conflict, false).Contains("press Save", StringComparison.Ordinal), "spec-shredder");

        var ledger = StudioText.MatchClaims(text("source-ledger"), text("source-ledger-source"));
        Require(ledger.Rows.Select(row => row.Title).SequenceEqual(["Exact wording", "Review related passage", "Source gap"]) &&
                ledger.Rows[1].Evidence?.Contains("9 p.m.", StringComparison.Ordinal) == true &&
                ledger.Rows[2].Evidence is null, "source-ledger");
        var report = StudioText.LedgerMarkdown(ledger);
        Require(report.Contains("## 1. Exact wording\n\nClaim\n\n    The front desk opens at 7 a.m.", StringComparison.Ordinal) &&
                report.Contains("    Line 1 · “The front desk opens at 7 a.m. on weekdays.”", StringComparison.Ordinal) &&
                report.Contains("## 2. Review related passage", StringComparison.Ordinal) &&
                report.Contains("    Line 2 · “The east gate closes at 9 p.m. to allow the evening inspection.”", StringComparison.Ordinal) &&
                report.EndsWith("    The café serves lunch on Sundays.\n\nNo matching passage.\n", StringComparison.Ordinal), "source-ledger");
        Require(StudioText.LedgerMarkdown(StudioText.MatchClaims("Rate *limit* is sixty per minute.",
                    "\r\n# Rate *limit* is sixty per minute. <mark>"))
                .Contains("\n    Line 2 · “# Rate *limit* is sixty per minute. <mark>”\n", StringComparison.Ordinal), "source-ledger");

        var notes = StudioVisual.Inspect("Find the delivery date before paying", StudioVisual.RedlineSample);
        Require(ImageSize("screenshot-redline-demo.png").Width == 640 &&
                notes.Count == 2 && notes.All(item => item.Region.Inside), "screenshot-redline");

        var image = ImageSize("brand-stress-test-demo.png");
        var brand = StudioVisual.Stress(image.Width, image.Height, "#51b59d", "#182130");
        Require(brand.Rows.Select(row => row.Title).SequenceEqual(["Thumbnail", "Packaging", "Storefront"]) &&
                brand.Rows[0].Detail.Contains("96 × 15 px", StringComparison.Ordinal), "brand-stress-test");

        Require(StudioVisual.DemoScreens.All(name => ImageSize(name).Width == 520) &&
                StudioVisual.Script("Cutroom", StudioVisual.DemoCaptions).Contains("18–20 s", StringComparison.Ordinal), "demo-builder");

        // After each removal, the removed module must be gone and every module not yet removed
        // must still be installed.
        var installed = ids.ToList();
        foreach (var id in ids) {
            catalog.Uninstall(id);
            installed.Remove(id);
            Require(catalog.Installed(id) is null && installed.All(other => catalog.Installed(other) is not null), id);
        }

        (int Width, int Height) ImageSize(string name) {
            // A PNG starts with an 8-byte signature followed by the IHDR chunk's 4-byte length and
            // 4-byte type, so width and height are the big-endian 32-bit integers at offsets 16
            // and 20.
            Span<byte> header = stackalloc byte[24];
            using var file = File.OpenRead(Path.Combine(root, name));
            file.ReadExactly(header);
            if (!header[..8].SequenceEqual((ReadOnlySpan<byte>)[137, 80, 78, 71, 13, 10, 26, 10]))
                throw new InvalidDataException(name + " is not a PNG.");
            return (BinaryPrimitives.ReadInt32BigEndian(header[16..]),
                    BinaryPrimitives.ReadInt32BigEndian(header[20..]));
        }
    }

    static void Require(bool passed, string id) {
        if (!passed) throw new InvalidDataException("The " + id + " sample or module lifecycle did not verify.");
    }
}
