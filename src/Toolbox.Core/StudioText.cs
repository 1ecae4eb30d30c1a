/*
 * Text checks for the studio modules. They share one tokenizer that lowercases words, and Lines,
 * which caps input size and numbers lines by physical position before blank lines are dropped.
 * Conflicts pairs spec lines that share at least two relevant terms when only one of them contains
 * a negating or narrowing word. MatchClaims labels each claim as exact wording, a related passage
 * to review or a source gap. LedgerMarkdown renders that result with each claim and its evidence
 * indented four spaces.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public sealed record StudioRow(string Title, string Detail, string? Evidence = null);
public sealed record SpecConflict(int FirstLine, string First, int SecondLine, string Second);
public sealed record ClaimLedger(string Summary, IReadOnlyList<StudioRow> Rows);

public static partial class StudioText {
    private const int InputLimit = 120_000;
    private const int LineLimit = 1_500;

    /// <summary>
    /// Function words left out of Terms; entries are lowercase because Tokens lowercases before the
    /// lookup.
    /// </summary>
    private static readonly HashSet<string> Stop = new(["a","an","the","and","or","but","if","then","than","so","to","of","in","on","at","by","for","from","with","as","into","onto","about","over","under","is","are","was","were","be","been","being","am","do","does","did","has","have","had","it","its","this","that","these","those","there","here","we","you","your","our","they","them","their","he","she","his","her","i","me","my","will","would","can","could","should","must","may","might","shall","also","just","each","every","all","any","some","such","when","where","which","who","what","how","why","while","after","before","up","out","more","most","other","same","too","very"], StringComparer.Ordinal);
    // Words by which one line negates or narrows what another states.
    private static readonly HashSet<string> Limits = new(["not","no","never","none","nothing","neither","nor","cannot","without","only","except","unless"], StringComparer.Ordinal);

    /// <summary>
    /// A token is a run of letters, marks and digits, optionally joined by apostrophes to further
    /// letter runs. So "don’t" stays one token, normalised to "don't", while "9 p.m." yields "9",
    /// "p" and "m".
    /// </summary>
    public static string[] Tokens(string text) => Words().Matches(text).Select(match => match.Value.Replace('’', '\'').ToLowerInvariant()).ToArray();

    /// <summary>
    /// Single characters count only when they are digits; limiting words are excluded so they never
    /// count as shared terms.
    /// </summary>
    public static bool Relevant(string token) => !Stop.Contains(token) && !Limiting(token) && (token.Length > 1 || char.IsDigit(token[0]));

    public static IReadOnlyList<SpecConflict> Conflicts(string spec) {
        var lines = Lines(spec, "spec").Where(line => line.Text.Length > 0).Select(line => (line.Number, line.Text, Terms: Terms(line.Text), Limited: Tokens(line.Text).Any(Limiting))).ToArray();
        var conflicts = new List<SpecConflict>();
        for (var first = 0; first < lines.Length; first++)
            for (var second = first + 1; second < lines.Length; second++)
                if (lines[first].Limited != lines[second].Limited && lines[first].Terms.Count(lines[second].Terms.Contains) >= 2)
                    conflicts.Add(new(lines[first].Number, lines[first].Text, lines[second].Number, lines[second].Text));
        return conflicts;
    }

    public static string Decision(SpecConflict conflict, bool keepFirst) {
        var (kept, text, revised) = keepFirst ? (conflict.FirstLine, conflict.First, conflict.SecondLine) : (conflict.SecondLine, conflict.Second, conflict.FirstLine);
        return $"Decision: line {kept} stands: “{text}” Revise line {revised} to match it.";
    }

    public static ClaimLedger MatchClaims(string claims, string source) {
        var claimLines = Lines(claims, "claims").Where(line => line.Text.Length > 0).ToArray();
        var sourceLines = Lines(source, "source").Where(line => line.Text.Length > 0).Select(line => (line.Number, line.Text, Words: Tokens(line.Text), Terms: Terms(line.Text))).ToArray();
        if (claimLines.Length == 0) throw new ArgumentException("Add at least one claim, one per line.");
        if (sourceLines.Length == 0) throw new ArgumentException("Add the source text to check the claims against.");
        var rows = claimLines.Select(claim => {
            var words = Tokens(claim.Text);
            // The length check matters because Contains reports an empty sequence as found, which
            // would let a claim with no words match the first source line.
            var exact = sourceLines.FirstOrDefault(line => words.Length > 0 && Contains(line.Words, words));
            if (exact.Text is not null) return new StudioRow("Exact wording", claim.Text, Evidence(exact.Number, exact.Text));
            var terms = Terms(claim.Text);
            // Ties keep the earliest source line because OrderByDescending is stable; an empty
            // result leaves the default tuple, whose null Text means no match.
            var related = sourceLines.Select(line => (line.Number, line.Text, Shared: terms.Count(line.Terms.Contains)))
                .Where(line => line.Shared >= 2).OrderByDescending(line => line.Shared).FirstOrDefault();
            return related.Text is not null ? new StudioRow("Review related passage", claim.Text, Evidence(related.Number, related.Text)) : new StudioRow("Source gap", claim.Text);
        }).ToArray();
        int Count(string title) => rows.Count(row => row.Title == title);
        return new($"{Count("Exact wording")} exact · {Count("Review related passage")} to review · {Count("Source gap")} without a source", rows);
    }

    public static string LedgerMarkdown(ClaimLedger ledger) {
        var report = new StringBuilder("# Source Ledger\n\n").Append(ledger.Summary).Append('\n');
        for (var index = 0; index < ledger.Rows.Count; index++) {
            var row = ledger.Rows[index];
            report.Append($"\n## {index + 1}. {row.Title}\n\nClaim\n\n    {row.Detail}\n\n");
            report.Append(row.Evidence is null ? "No matching passage.\n" : $"Evidence\n\n    {row.Evidence}\n");
        }
        return report.ToString();
    }

    private static string Evidence(int line, string text) => $"Line {line} · “{text}”";

    /// <summary>
    /// Catches contractions such as "doesn't", including ones written with a curly apostrophe,
    /// which Tokens has already straightened.
    /// </summary>
    private static bool Limiting(string token) => Limits.Contains(token) || token.EndsWith("n't", StringComparison.Ordinal);

    internal static string[] Terms(string text) => Tokens(text).Where(Relevant).Distinct().ToArray();

    /// <summary>
    /// Slides a window over words and returns true when part appears as a contiguous run.
    /// </summary>
    private static bool Contains(string[] words, string[] part) {
        for (var start = 0; start + part.Length <= words.Length; start++)
            if (words.AsSpan(start, part.Length).SequenceEqual(part)) return true;
        return false;
    }

    internal static List<(int Number, string Text)> Lines(string text, string name) {
        if (text.Length > InputLimit) throw new ArgumentException($"Keep the {name} under 120,000 characters.");
        using var reader = new StringReader(text);
        var lines = new List<(int Number, string Text)>();
        while (reader.ReadLine() is { } line) {
            // Blank lines count toward the 1,500 limit, and each line is trimmed but keeps its
            // 1-based position.
            if (lines.Count == LineLimit) throw new ArgumentException($"Use up to 1,500 lines in the {name}.");
            lines.Add((lines.Count + 1, line.Trim()));
        }
        return lines;
    }

    [GeneratedRegex(@"[\p{L}\p{M}\p{N}]+(?:['’][\p{L}\p{M}]+)*", RegexOptions.CultureInvariant)]
    private static partial Regex Words();
}
