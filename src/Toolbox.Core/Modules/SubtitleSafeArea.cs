/*
 * Parses SRT text into cues and estimates where each cue's caption would sit on a fixed 1080 ×
 * 1920 portrait frame. It then reports which of three fixed player overlays each caption box
 * crosses. Run splits the input into blocks separated by blank lines, and Parse turns each block
 * into a cue with a box and its Intersect hits. Describe and Summary turn a report into readable
 * text. Box geometry comes from a fixed width per character and a fixed line height, not from font
 * metrics.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public sealed record SafeAreaCue(int Index, string Start, string End, int StartMs, int EndMs, string Text, SafeAreaBox Box, IReadOnlyList<SafeAreaHit> Hits);

public sealed record SafeAreaReport(string Preset, int Width, int Height, int BottomEdge, IReadOnlyList<SafeAreaOverlay> Overlays, IReadOnlyList<SafeAreaCue> Cues, IReadOnlyList<SafeAreaCue> Covered, int DurationMs);

/// <summary>Checks short-form subtitle cues against the player overlays they must stay clear of.</summary>
public static partial class SubtitleSafeArea
{
    public const string ModuleId = "subtitle-safe-area";
    public const string DemoFile = "subtitle-safe-area-demo.srt";
    public const string Preset = "9:16 short-form player, 1080 × 1920";
    public const int InputLimit = 200_000;
    public const int Width = 1080;
    public const int Height = 1920;
    /// <summary>
    /// Each rune of the longest visible line counts as 30 pixels wide and each visible line as 72
    /// pixels tall; Parse builds every caption box from these two numbers.
    /// </summary>
    public const int CharacterWidth = 30;
    public const int LineHeight = 72;
    public const int DefaultBottomEdge = 1480;
    public const int TopEdge = 240;
    private const int CueLimit = 2_000;

    /// <summary>
    /// Boxes are given as left, top, right and bottom pixel edges; each overlay carries the advice
    /// Describe prints when a caption crosses it.
    /// </summary>
    public static readonly IReadOnlyList<SafeAreaOverlay> Overlays =
    [
        new SafeAreaOverlay("Top bar", new SafeAreaBox(0, 0, Width, 200), "Move the caption below y 200."),
        new SafeAreaOverlay("Action buttons", new SafeAreaBox(940, 900, Width, 1500), "Keep each line to 26 characters or fewer, or split it."),
        new SafeAreaOverlay("Description and account bar", new SafeAreaBox(0, 1500, Width, Height), "Raise the caption bottom edge to 1500 or less.")
    ];

    public static SafeAreaReport Run(string srt, int bottomEdge = DefaultBottomEdge)
    {
        // The lower bound leaves at least one line height above the frame top; Parse still clamps
        // taller boxes to y 0.
        if (bottomEdge < LineHeight || bottomEdge > Height)
            throw new ArgumentException($"Choose a caption bottom edge from {LineHeight} to {Height} pixels.");
        if (srt.Length > InputLimit)
            throw new ArgumentException($"Choose up to {InputLimit:N0} characters.");
        // Line endings are unified first, then blocks break at any run of blank or whitespace-only
        // lines; the outer trim removes a leading byte-order mark and surrounding blank space so
        // the first block starts at its number.
        var blocks = Regex
            .Split(srt.ReplaceLineEndings("\n").Trim('\uFEFF', '\n', ' ', '\t'), @"\n(?:[ \t]*\n)+")
            .Where(block => !string.IsNullOrWhiteSpace(block))
            .ToArray();
        if (blocks.Length == 0)
            throw new ArgumentException("Paste SRT subtitles with at least one cue.");
        if (blocks.Length > CueLimit)
            throw new ArgumentException($"Choose up to {CueLimit:N0} cues.");
        // Any malformed block throws from Parse and aborts the whole run; OrderBy is stable, so
        // cues sharing a start time keep their input order, and DurationMs is the latest end, not
        // the last cue's end.
        var cues = blocks.Select(block => Parse(block, bottomEdge)).OrderBy(cue => cue.StartMs).ToArray();
        var covered = cues.Where(cue => cue.Hits.Count > 0).ToArray();
        return new SafeAreaReport(Preset, Width, Height, bottomEdge, Overlays, cues, covered, cues.Max(cue => cue.EndMs));
    }

    public static string Describe(SafeAreaCue cue)
    {
        // Line breaks in the text are shown as " / " so the heading stays on one line, followed by
        // one line per hit.
        var line = $"Cue {cue.Index} · {cue.Start} → {cue.End} · “{cue.Text.Replace("\n", " / ")}”";
        if (cue.Hits.Count == 0)
            return line + "\nClear of every overlay.";
        return line + string.Concat(cue.Hits.Select(hit => $"\nCovered by {hit.Overlay} at x {hit.Overlap.Left}–{hit.Overlap.Right}, y {hit.Overlap.Top}–{hit.Overlap.Bottom}. {hit.Fix}"));
    }

    public static string Summary(SafeAreaReport report)
        => report.Covered.Count == 0
            ? $"All {report.Cues.Count} cue(s) are clear of the {report.Preset} overlays."
            : string.Join("\n\n", report.Covered.Select(Describe));

    private static SafeAreaCue Parse(string block, int bottomEdge)
    {
        // Only trailing blanks are trimmed here, so the number line gets a full trim separately
        // below.
        var lines = block.Split('\n').Select(line => line.TrimEnd()).ToList();
        // NumberStyles.None rejects signs, separators and inner spaces, so only a plain digit
        // string is accepted.
        if (!int.TryParse(lines[0].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var index))
            throw new ArgumentException($"Each cue must start with its number. Check “{lines[0].Trim()}”.");
        var timing = lines.Count > 1 ? Timing().Match(lines[1]) : Match.Empty;
        if (!timing.Success)
            throw new ArgumentException($"Cue {index} needs a timing line such as 00:00:01,000 --> 00:00:03,000.");
        var start = Milliseconds(timing.Groups[1].Value);
        var end = Milliseconds(timing.Groups[2].Value);
        if (end <= start)
            throw new ArgumentException($"Cue {index} ends before it starts.");
        // Text starts after the timing line, and empty lines inside a block are dropped.
        var text = lines.Skip(2).Where(line => line.Length > 0).ToArray();
        if (text.Length == 0)
            throw new ArgumentException($"Cue {index} has no text.");
        // A {\an8} tag on any text line places the whole cue at the top edge instead of above the
        // bottom edge.
        var top = text.Any(line => line.Contains("{\\an8}", StringComparison.Ordinal));
        var visible = text.Select(line => Markup().Replace(line, "").Trim()).Where(line => line.Length > 0).ToArray();
        if (visible.Length == 0)
            throw new ArgumentException($"Cue {index} has no visible text.");
        // Example: a 33-rune line gives 990 pixels, so left is (1080 − 990) / 2 = 45 and right is
        // 1035; as one line under the default edge it spans y 1408–1480 and crosses only Action
        // buttons, at x 940–1035. Width is capped at the frame, so very long lines give a
        // full-width box.
        var longest = Math.Min(Width, visible.Max(line => line.EnumerateRunes().Count()) * CharacterWidth);
        var tall = visible.Length * LineHeight;
        var left = (Width - longest) / 2;
        var box = top
            ? new SafeAreaBox(left, TopEdge, left + longest, Math.Min(Height, TopEdge + tall))
            : new SafeAreaBox(left, Math.Max(0, bottomEdge - tall), left + longest, bottomEdge);
        // Each overlay is tested on its own, so one cue can report several hits, listed in overlay
        // order.
        var hits = Overlays.Select(overlay => Intersect(box, overlay)).OfType<SafeAreaHit>().ToArray();
        return new SafeAreaCue(index, Stamp(start), Stamp(end), start, end, string.Join('\n', visible), box, hits);
    }

    private static SafeAreaHit? Intersect(SafeAreaBox cue, SafeAreaOverlay overlay)
    {
        var overlap = new SafeAreaBox(
            Math.Max(cue.Left, overlay.Box.Left),
            Math.Max(cue.Top, overlay.Box.Top),
            Math.Min(cue.Right, overlay.Box.Right),
            Math.Min(cue.Bottom, overlay.Box.Bottom));
        // Edges that only touch give zero width or height and count as clear, so a caption bottom
        // at y 1500 does not hit the bar that starts at 1500.
        return overlap.Right <= overlap.Left || overlap.Bottom <= overlap.Top ? null : new SafeAreaHit(overlay.Name, overlap, overlay.Fix);
    }

    private static int Milliseconds(string stamp)
    {
        // The Timing regex guarantees four numeric parts, so these parses cannot fail on matched
        // input; for example, 00:00:09,400 gives 9 × 1000 + 400 = 9400.
        var parts = stamp.Split(new[] { ':', ',', '.' });
        var hours = int.Parse(parts[0], CultureInfo.InvariantCulture);
        var minutes = int.Parse(parts[1], CultureInfo.InvariantCulture);
        var seconds = int.Parse(parts[2], CultureInfo.InvariantCulture);
        // Minutes or seconds of 60 to 99 pass the regex and are rejected here.
        if (minutes > 59 || seconds > 59 || hours > 99)
            throw new ArgumentException("Timecode " + stamp + " is out of range.");
        return (((hours * 60) + minutes) * 60 + seconds) * 1_000 + int.Parse(parts[3], CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// The separator is always a comma, so a cue timed with a dot is shown with a comma; 9400
    /// becomes 00:00:09,400.
    /// </summary>
    private static string Stamp(int ms) => $"{ms / 3_600_000:00}:{ms / 60_000 % 60:00}:{ms / 1_000 % 60:00},{ms % 1_000:000}";

    /// <summary>
    /// Any text after whitespace that follows the end time is allowed and ignored.
    /// </summary>
    [GeneratedRegex(@"^\s*([0-9]{2}:[0-9]{2}:[0-9]{2}[,.][0-9]{3})\s*-->\s*([0-9]{2}:[0-9]{2}:[0-9]{2}[,.][0-9]{3})(?:\s.*)?$")]
    private static partial Regex Timing();

    /// <summary>
    /// Removes {\...} override tags and HTML-like tags that open with a letter or a slash and a
    /// letter; a lone &lt; not followed by a letter stays as text.
    /// </summary>
    [GeneratedRegex(@"\{\\[^}]*\}|</?[a-zA-Z][^>]*>")]
    private static partial Regex Markup();
}
