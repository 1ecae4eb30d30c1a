/*
 * Turns a book length, the last page read and lines of "label | page limit" into a day-by-day
 * reading schedule. Build checks the input and spreads the remaining pages as evenly as the daily
 * limits allow. It then hands out consecutive page ranges in line order. The result records render
 * a summary and a text report, and ReadingPlanSmoke runs the bundled sample through an install,
 * build and uninstall cycle.
 */
using System.Globalization;

namespace Toolbox.Core;

public sealed record ReadingPlanResult(
    int TotalPages,
    int LastPageRead,
    int Assigned,
    int Shortfall,
    IReadOnlyList<ReadingDay> Days) {
    public string Summary => Shortfall == 0
        ? $"{Assigned} pages scheduled."
        : $"{Assigned} pages scheduled. {Shortfall} pages exceed the available capacity.";
    /// <summary>
    /// Unscheduled pages start right after the last scheduled one: with 40 read and 200 assigned,
    /// the line runs from page 241 to the total.
    /// </summary>
    public string Report => "Reading Plan Reflow\n\n" + Summary + "\n\n" +
        string.Join('\n', Days.Select(day => $"{day.Label} · {day.Pages} / {day.Cap} pages · {day.Assignment}")) +
        (Shortfall > 0 ? $"\n\nUnscheduled — pages {LastPageRead + Assigned + 1}–{TotalPages}." : "") + "\n";
}

public sealed record ReadingDay(string Label, int Cap, int Pages, int? FirstPage, int? LastPage) {
    /// <summary>
    /// Build sets FirstPage and LastPage to null exactly when Pages is 0, so a rest day is detected
    /// by Pages alone.
    /// </summary>
    public string Assignment => Pages == 0 ? "rest day" : FirstPage == LastPage ? $"page {FirstPage}" : $"pages {FirstPage}–{LastPage}";
}

public static class ReadingPlan {
    public const string Id = "reading-plan-reflow";
    public const string DemoFile = "reading-plan-reflow-demo.txt";
    const int MaxPages = 100_000;

    public static ReadingPlanResult Build(string total, string completed, string availability) {
        var bookPages = ParseNumber(total, "Book length");
        var lastRead = ParseNumber(completed, "Last page read");
        if (bookPages == 0 || lastRead > bookPages)
            throw new ArgumentException("Enter a positive book length and a last page read within the book. Use 0 to start at page 1.");
        if (availability.Length > 25_000)
            throw new ArgumentException("Enter up to 25,000 characters of availability.");

        // Blank lines are dropped and each line is trimmed, so the 1–366 limit counts only
        // non-empty lines.
        var lines = availability.ReplaceLineEndings("\n").Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (lines.Length is 0 or > 366)
            throw new ArgumentException("Enter between 1 and 366 days.");
        var days = new List<(string Label, int Cap)>();
        var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < lines.Length; i++) {
            // Exactly one | is required; a label containing | splits into three parts and is
            // rejected.
            var parts = lines[i].Split('|', StringSplitOptions.TrimEntries);
            if (parts.Length != 2 || parts[0].Length is 0 or > 50 || parts[0].Any(char.IsControl))
                throw new ArgumentException($"Line {i + 1} needs a day label of 1–50 characters, then | and a page limit.");
            // Labels must be unique ignoring case, so Mon and mon clash.
            if (!labels.Add(parts[0])) throw new ArgumentException($"Enter {parts[0]} once.");
            days.Add((parts[0], ParseNumber(parts[1], "Page limit for " + parts[0])));
        }
        var remaining = bookPages - lastRead;
        // What can be scheduled is capped both by the pages left and by the sum of all daily
        // limits.
        var capacity = Math.Min(remaining, days.Sum(day => day.Cap));
        var low = 0;
        var high = days.Max(day => day.Cap);
        // Binary search for the highest common level where each day taking min(cap, level) still
        // fits. For caps 100, 30 and 80 with capacity 151, level 60 gives 150 and level 61 gives
        // 152, so low ends at 60. If every cap is 0, the loop is skipped.
        while (low < high) {
            var middle = (low + high + 1) / 2;
            if (days.Sum(day => Math.Min(day.Cap, middle)) <= capacity) low = middle;
            else high = middle - 1;
        }
        // Level low+1 would overshoot, so the remainder is always smaller than the count of days
        // whose cap exceeds low, and the extra pages below always fit. In the example the
        // remainder is 1.
        var remainder = capacity - days.Sum(day => Math.Min(day.Cap, low));
        var next = lastRead;
        var scheduled = new List<ReadingDay>(days.Count);
        foreach (var (label, cap) in days) {
            var pages = Math.Min(cap, low);
            // Extra pages go one each to the earliest days still under their cap, giving 61, 30
            // and 60 in the example.
            if (cap > pages && remainder > 0) { pages++; remainder--; }
            scheduled.Add(new ReadingDay(label, cap, pages, pages > 0 ? next + 1 : null, pages > 0 ? next + pages : null));
            next += pages;
        }
        return new ReadingPlanResult(bookPages, lastRead, capacity, remaining - capacity, scheduled);
    }

    public static string[] ReadSample(string catalogRoot) =>
        File.ReadAllText(Path.Combine(catalogRoot, DemoFile)).ReplaceLineEndings("\n").Split('\n', 3);

    /// <summary>
    /// NumberStyles.None accepts digits only, so signs, separators and decimals fail, and values
    /// too large for int fail TryParse with the same message.
    /// </summary>
    static int ParseNumber(string value, string label) =>
        !int.TryParse(value.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var parsed) || parsed > MaxPages
            ? throw new ArgumentException($"{label} must be a whole number from 0 to {MaxPages:N0}.")
            : parsed;
}

public static class ReadingPlanSmoke {
    /// <summary>
    /// Installs text-cleaner when it is absent, then checks that uninstalling this module leaves
    /// that dependency installed.
    /// </summary>
    public static void Verify(ModuleCatalog catalog, string starterRoot) {
        if (catalog.Installed("text-cleaner") is null) {
            var dependency = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, "text-cleaner.toolboxmodule"));
            catalog.Install(dependency, catalog.Verify(dependency).Capabilities.ToHashSet(StringComparer.Ordinal));
        }
        var package = ModuleCatalog.ReadPackage(Path.Combine(starterRoot, ReadingPlan.Id + ".toolboxmodule"));
        var verified = catalog.Verify(package);
        catalog.Install(package, verified.Capabilities.ToHashSet(StringComparer.Ordinal));
        var sample = ReadingPlan.ReadSample(starterRoot);
        var plan = ReadingPlan.Build(sample[0], sample[1], sample[2]);
        if (catalog.Installed(ReadingPlan.Id) is null || !plan.Days.Select(day => day.Pages).SequenceEqual([70, 30, 70, 70]) ||
            plan.Days[1] is not { FirstPage: 191, LastPage: 220 } || plan.Assigned != 240 || plan.Shortfall != 0)
            throw new InvalidDataException("Reading Plan Reflow did not allocate the sample book as expected.");
        catalog.Uninstall(ReadingPlan.Id);
        if (catalog.Installed(ReadingPlan.Id) is not null || catalog.Installed("text-cleaner") is null)
            throw new InvalidDataException("Reading Plan Reflow did not uninstall independently.");
    }
}
