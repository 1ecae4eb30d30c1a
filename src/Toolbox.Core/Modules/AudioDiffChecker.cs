/*
 * Holds the results of comparing two audio recordings and formats them as text. An AudioReport
 * carries the detected regions, timed on A and shifted by OffsetSeconds for B, plus optional
 * preview clips per region; ReportText writes one block per region.
 */
namespace Toolbox.Core;
using System.Text;

public sealed record AudioDifference(
    double Start,
    double End,
    double LevelChange,
    double ToneChange);

public sealed record AudioPreview(
    double StartA,
    double StartB,
    double Seconds,
    byte[] A,
    byte[] B)
{
    /// <summary>
    /// Invariant culture keeps the decimal point a period whatever the machine's locale.
    /// </summary>
    public string Location { get => string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Clip starts at A {StartA:F3} s · B {StartB:F3} s."); }
}

public sealed record AudioReport(
    string Summary,
    IReadOnlyList<AudioDifference> Differences,
    byte[]? PreviewA,
    byte[]? PreviewB = null,
    IReadOnlyList<AudioPreview>? RegionPreviews = null,
    double OffsetSeconds = 0)
{
    public string ReportText()
    {
        var text = new StringBuilder(Summary);
        for (var i = 0; i < Differences.Count; i++)
        {
            var row = Differences[i];
            text.Append("\n\n")
                .Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Region {i + 1} · A {row.Start:F3}–{row.End:F3} s · B {row.Start + OffsetSeconds:F3}–{row.End + OffsetSeconds:F3} s"));
            text.Append("\n")
                .Append(string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Peak window · B level {row.LevelChange:+0.0;-0.0;0.0} dB · brightness {row.ToneChange:+0.0;-0.0;0.0} dB"));
            // Previews are looked up by region index, so when present the list needs at least as
            // many entries as Differences.
            if (RegionPreviews is { } previews) { text.Append("\n").Append(previews[i].Location); }
        }
        return text.Append('\n').ToString();
    }
}
