/*
 * Offline helpers for three studio tools, each named by a string constant: screenshot redline
 * notes, a wordmark stress test and a demo storyboard. Inspect filters labelled regions, matches
 * label words against the task's words through StudioText and returns at most four notes. Stress
 * parses two hex swatches, derives a contrast ratio from their relative luminance and fits the
 * logo into three fixed target sizes to build a BrandAssessment. Script checks a project sentence
 * and one to three captions, then spreads fifteen seconds across the captions between a
 * three-second hook and an end card.
 */
using System.Globalization;

namespace Toolbox.Core;

/// <summary>A labelled box in fractions of the screenshot's width and height.</summary>
public sealed record VisualRegion(string Label, double X, double Y, double Width, double Height)
{
    /// <summary>
    /// A box counts only if it has positive size and lies within the unit square; X .9 with Width
    /// .2 reaches 1.1 and is rejected.
    /// </summary>
    public bool Inside => Width > 0 && Height > 0 && X >= 0 && Y >= 0 && X + Width <= 1 && Y + Height <= 1;
}

public sealed record RedlineNote(VisualRegion Region, string Note);

public sealed record BrandAssessment(string Summary, IReadOnlyList<StudioRow> Rows, int Width, int Height, string Foreground, string Background)
{
    /// <summary>Human-readable findings for the result pane and copyable report.</summary>
    public string Findings => Summary + "\n\n" + string.Join("\n\n", Rows.Select(row => row.Title + "\n" + row.Detail));

    /// <summary>
    /// The header is formatted with invariant culture, so the pixel sizes never pick up locale
    /// digit grouping.
    /// </summary>
    public string Report => FormattableString.Invariant($"Brand Stress Test\n\nWordmark: {Width} × {Height} px\nForeground: {Foreground}\nBackground: {Background}\n\n") + Findings + "\n";
}

public static class StudioVisual
{
    public const string Redline = "screenshot-redline";
    public const string Brand = "brand-stress-test";
    public const string Demo = "demo-builder";
    public static readonly string[] DemoScreens = ["demo-builder-import-demo.png", "demo-builder-edit-demo.png", "demo-builder-export-demo.png"];

    /// <summary>
    /// Both sample boxes fall inside the frame, so Inside keeps them.
    /// </summary>
    public static readonly VisualRegion[] RedlineSample =
    [
        new("Delivery date", .091, .615, .155, .029),
        new("Continue", .658, .77, .16, .06)
    ];

    /// <summary>
    /// Pins concrete findings to observed screenshot regions. The rule set is
    /// intentionally conservative and deterministic; no screenshots leave the user machine.
    /// </summary>
    public static IReadOnlyList<RedlineNote> Inspect(string task, IReadOnlyList<VisualRegion> labels)
    {
        if (string.IsNullOrWhiteSpace(task) || task.Length > 400) throw new ArgumentException("Describe the task in up to 400 characters.");
        // Relevant task tokens go into a set, so each label check is a hash lookup.
        var taskTokens = StudioText.Tokens(task).Where(StudioText.Relevant).ToHashSet();
        // Out-of-frame or blank labels are dropped, and at most 250 are scanned.
        var safeLabels = labels.Where(label => label.Inside && !string.IsNullOrWhiteSpace(label.Label)).Take(250).ToArray();
        var notes = new List<RedlineNote>();
        foreach (var label in safeLabels)
        {
            // Small text that overlaps the task is far more specific than a generic button suggestion.
            if (StudioText.Tokens(label.Label).Distinct().Count(taskTokens.Contains) > 0 && label.Height < .05)
                notes.Add(new(label, "This small label matches part of the task. Check whether users notice it."));
            else if (label.Label.Trim().ToLowerInvariant() is "continue" or "next" or "more" or "details")
                notes.Add(new(label, $"“{label.Label}” gives little indication whether it helps with this task."));
        }
        // Every kept label is scanned, but only the first four notes in label order are returned.
        return notes.Take(4).ToArray();
    }

    /// <summary>
    /// Checks a wordmark at representative sizes. Foreground and background are RRGGBB values.
    /// A failed fit is reported as an actionable source-design size, not as a hard failure.
    /// </summary>
    public static BrandAssessment Stress(int width, int height, string foreground, string background)
    {
        if (width < 1 || height < 1) throw new ArgumentException("Choose a readable logo image.");
        // Both colours are parsed before any maths, so a bad swatch throws before rows are built.
        int fg = ParseSwatch(foreground), bg = ParseSwatch(background);
        // The ratio puts the lighter colour on top, so swatch order does not matter: black on
        // white gives (1 + .05) / (0 + .05) = 21.
        double ratio = (Math.Max(Luminance(fg), Luminance(bg)) + .05) / (Math.Min(Luminance(fg), Luminance(bg)) + .05);
        (string Name, int W, int H)[] contexts = [("Thumbnail", 96, 40), ("Packaging", 160, 48), ("Storefront", 280, 65)];
        var rows = contexts.Select(context =>
        {
            // Taking the smaller factor keeps the aspect ratio inside both bounds: a 400 × 100
            // logo in the 96 × 40 thumbnail gets min(.24, .4) = .24, which renders 96 × 24.
            double scale = Math.Min(context.W / (double)width, context.H / (double)height);
            int rendered = (int)Math.Round(height * scale);
            // A height under 15 px takes precedence over the upscaling hint, so the 24 px example
            // at scale .24 gets the smallest-letter advice.
            string suggestion = rendered < 15 ? "Try a compact or stacked version." : scale > 1 ? "A larger source image may look sharper at this size." : "Check the smallest letter at this size.";
            return new StudioRow(context.Name, FormattableString.Invariant($"Logo fits at {(int)Math.Round(width * scale)} × {rendered} px. {suggestion}"));
        }).ToArray();
        // Colours are echoed back as a '#' and six uppercase hex digits, whatever casing or '#'
        // the input had.
        return new(FormattableString.Invariant($"Selected swatches contrast {ratio:F2}:1. ") + (ratio < 4.5 ? "Try stronger contrast for small lettering." : "Inspect the smallest preview for legibility."), rows, width, height, $"#{fg:X6}", $"#{bg:X6}");
    }

    public static readonly string[] DemoCaptions = ["Import the original clips", "Trim the timeline", "Export the selected cut"];

    /// <summary>Turns a project description and up to three UI-backed captions into a clear 20-second storyboard.</summary>
    public static string Script(string project, IReadOnlyList<string> screens)
    {
        if (string.IsNullOrWhiteSpace(project) || project.Length > 240) throw new ArgumentException("Describe what the project does in one sentence of up to 240 characters.");
        int count = screens.Count;
        if (count is < 1 or > 3 || screens.Any(string.IsNullOrWhiteSpace)) throw new ArgumentException("Add one to three screenshots and give each a short action caption.");
        if (screens.Any(text => text.Length > 160)) throw new ArgumentException("Keep each screenshot caption to 160 characters or less.");
        // The hook takes 0–3 s, and a blank line follows each block.
        var lines = new List<string> { "0–3 s · Hook", project.Trim(), "" };
        for (int i = 0; i < screens.Count; i++)
        {
            // Integer division splits 3–18 s: three screens give 3–8, 8–13 and 13–18, while two
            // give 3–10 and 10–18.
            int from = 3 + i * 15 / screens.Count, to = 3 + (i + 1) * 15 / screens.Count;
            lines.Add($"{from}–{to} s · Screenshot {i + 1}");
            lines.Add(screens[i].Trim());
            lines.Add("");
        }
        // The last screenshot always ends at 3 + 15 = 18 s, so the end card fills the final two
        // seconds.
        lines.Add("18–20 s · End card");
        lines.Add("Hold the final screenshot and show the project name.");
        return string.Join('\n', lines);
    }

    private static int ParseSwatch(string color)
    {
        string value = color.Trim().TrimStart('#');
        // The length check is needed because the hex parse also accepts shorter strings, and six
        // digits always fit in an int.
        if (value.Length != 6 || !int.TryParse(value, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out int rgb))
            throw new ArgumentException("Use six hexadecimal digits for the foreground and background colors.");
        return rgb;
    }

    /// <summary>WCAG relative luminance for one 24-bit sRGB color.</summary>
    private static double Luminance(int hex)
    {
        // Converts a 0–255 channel to linear light: a straight segment up to .04045, then the 2.4
        // power curve.
        static double Linear(int value)
        {
            double n = value / 255.0;
            return n <= .04045 ? n / 12.92 : Math.Pow((n + .055) / 1.055, 2.4);
        }
        // Shifts take red from bits 16–23, green from 8–15 and blue from 0–7; the weights sum to
        // 1, so white gives 1 and black gives 0.
        return .2126 * Linear(hex >> 16) + .7152 * Linear((hex >> 8) & 255) + .0722 * Linear(hex & 255);
    }
}
