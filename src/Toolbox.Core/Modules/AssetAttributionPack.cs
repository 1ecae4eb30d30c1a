/*
 * Parses tab-separated asset credit rows into a review and renders a plain-text report that flags
 * credits lacking a creator or license. ReadTsv reads the text with a size cap and strict UTF-8,
 * Review validates it row by row, and the resulting AttributionReview recomputes its counts and
 * report on each property access. A smoke check installs the module, reviews the demo file and
 * confirms that uninstalling it leaves another module in place.
 */
namespace Toolbox.Core;
using System.Text;

public sealed record AssetCredit(string Asset, string Creator, string License, string Source)
{
    /// <summary>
    /// Only creator and license are required, so a blank source never appears here; the fixed order
    /// means a credit blank in both yields creator then license.
    /// </summary>
    public string[] Missing { get => new[] { (Name: "creator", Value: Creator), (Name: "license", Value: License) }.Where(required => string.IsNullOrWhiteSpace(required.Value)).Select(required => required.Name).ToArray(); }
}

public sealed record AttributionReview(
    IReadOnlyList<AssetCredit> Credits)
{
    /// <summary>
    /// Counts credits, not fields: a credit missing both creator and license adds one.
    /// </summary>
    public int MissingCount { get => Credits.Count(credit => credit.Missing.Length > 0); }
    /// <summary>
    /// With three credits of which one lacks a license this reads "2 complete · 1 incomplete".
    /// </summary>
    public string Summary { get => $"{Credits.Count - MissingCount} complete · {MissingCount} incomplete"; }
    public string Report
    {
        get
        {
            var report = new StringBuilder("Asset Attribution Pack\n\n").Append(Summary).Append('\n');
            // Blank fields are left out of each credit block, and the Missing line below names the
            // required ones instead.
            void AppendValue(string label, string value) { if (value.Length > 0) { report.Append(label).Append(": ").Append(value).Append('\n'); } }
            foreach (var credit in Credits)
            {
                report.Append("\nAsset: ").Append(credit.Asset).Append('\n');
                AppendValue("Creator", credit.Creator);
                AppendValue("License", credit.License);
                AppendValue("Source", credit.Source);
                if (credit.Missing is { Length: > 0 }) { report.Append("Missing: ").AppendJoin(", ", credit.Missing).Append('\n'); }
            }
            return report.ToString();
        }
    }
}

public static class AssetAttribution
{
    public const string Id = "asset-attribution-pack";
    public const string DemoFile = "asset-attribution-pack-demo.tsv";
    private const int MaxCharacters = 60_000;
    private const int MaxRows = 300;
    private static readonly string[] Header = ["Asset", "Creator", "License", "Source"];
    public static AttributionReview Review(string tsv)
    {
        // Checked before any parsing, so oversize input fails without building partial credits.
        if (tsv.Length > MaxCharacters) { throw new ArgumentException("Use up to 60,000 characters of asset credits."); }
        var credits = new List<AssetCredit>();
        // Strips a leading byte-order mark so it cannot become part of the first header or asset
        // name.
        using var reader = new StringReader(tsv.TrimStart('\uFEFF'));
        var lineNumber = 0; var first = true;
        string? line;
        while ((line = reader.ReadLine()) is not null)
        {
            // The counter advances before blank lines are skipped, so error messages cite the
            // physical line in the input.
            lineNumber++; if (string.IsNullOrWhiteSpace(line)) { continue; }
            var cells = line.Split('\t', StringSplitOptions.TrimEntries);
            // Only the first non-blank line can be a header, and its cells must match the leading
            // Header names ignoring case, so a three-column header without Source is also
            // accepted.
            var isHeader = first && cells.Length is 3 or 4 && cells.SequenceEqual(Header.Take(cells.Length), StringComparer.OrdinalIgnoreCase);
            first = false; if (isHeader) { continue; }
            // Cells are already trimmed, so an all-space asset name counts as empty, and any
            // control character inside a cell rejects the row.
            if (cells.Length is < 3 or > 4 || cells[0].Length == 0 || cells.Any(cell => cell.Any(char.IsControl))) { throw new ArgumentException($"Row {lineNumber} needs a name, creator and license in separate tab-separated columns. The creator or license can be blank."); }
            // Tested before adding, so the 300th data row is kept and the 301st throws.
            if (credits.Count == MaxRows) { throw new ArgumentException("Use up to 300 asset rows."); }
            credits.Add(new(cells[0], cells[1], cells[2], cells.Length == 4 ? cells[3] : ""));
        }
        if (credits.Count == 0) { throw new ArgumentException("Add at least one asset row."); }
        return new AttributionReview(credits);
    }
    public static string ReadTsv(string path)
    {
        using var stream = File.OpenRead(path);
        // 60,000 characters at up to four UTF-8 bytes each, plus a three-byte byte-order mark,
        // gives the 240,003-byte cap.
        if (stream.Length > MaxCharacters * 4L + 3) { throw new ArgumentException("Use a TSV under 240 KB."); }
        // The decoder throws on invalid UTF-8 instead of substituting replacement characters, and
        // encoding detection is off so the bytes are always read as UTF-8.
        using var reader = new StreamReader(stream, new UTF8Encoding(false, true), false);
        return reader.ReadToEnd();
    }
}

public static class AssetAttributionSmoke
{
    public static void Verify(ModuleCatalog catalog, string starterRoot)
    {
        void InstallFromDisk(string id)
        {
            // Skips installation when the module is already present, so the check also works on a
            // catalog that already has it.
            if (catalog.Installed(id) is not null) { return; }
            var package = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, id + ".toolboxmodule"));
            var verified = catalog.Verify(package);
            catalog.Install(package, verified.Capabilities.ToHashSet(StringComparer.Ordinal));
        }
        InstallFromDisk("text-cleaner"); InstallFromDisk("asset-attribution-pack");
        var review = AssetAttribution.Review(AssetAttribution.ReadTsv(Path.Combine(starterRoot, AssetAttribution.DemoFile)));
        // The demo's third credit must list only license as missing, and its report block must
        // show creator and source with no License line.
        if (review.Summary != "2 complete · 1 incomplete" || review.Credits[2].Missing is not ["license"] || !review.Report.Contains("Asset: grain-overlay.png\nCreator: Mira North\nSource: Reel overlays folder\nMissing: license", StringComparison.Ordinal)) { throw new InvalidDataException("The sample credits did not preserve the supplied fields and missing license."); }
        catalog.Uninstall("asset-attribution-pack");
        // Uninstalling the pack must leave the text-cleaner module installed.
        if (catalog.Installed("asset-attribution-pack") is not null || catalog.Installed("text-cleaner") is null) { throw new InvalidDataException("Asset Attribution Pack did not uninstall independently."); }
    }
}
