/*
 * Holds two separate features. Screenshot search first folds a query, a filename and recognised
 * text into lowercase words joined by single spaces, then scores the query against the other two;
 * it can also cut long text down to an excerpt around the first hit. The SoundFont audit parses
 * two tab-separated Bank, Program, Name lists and walks the union of their keys in bank, then
 * program, order. It labels each program Added, Missing, Renamed or Unchanged, and ProgramAudit
 * builds its summary and report from those labels.
 */
using System.Globalization;
using System.Text;

namespace Toolbox.Core;

/// <summary>A screenshot and the text the host recognised in it.</summary>
public sealed record ImageEntry(string Path, string Text);

public static class ScreenshotSearch {
    /// <summary>
    /// A whole-phrase hit scores 100 in the filename or 80 in the text. Otherwise each token of two
    /// or more characters adds 4 if found in the name or 3 if found in the text. A token of five or
    /// more characters found in neither adds 2 if it is one edit from some word. The total is
    /// capped at 75, so partial matches stay below whole hits. Example: "blue invoce" against
    /// "Invoice_March.png" scores 2, from "invoce" versus "invoice".
    /// </summary>
    public static int Score(string query, string filename, string recognized) {
        var term = Normalize(query);
        if (term.Length == 0) return 0;
        var name = Normalize(filename);
        if (name.Contains(term, StringComparison.Ordinal)) return 100;
        var text = Normalize(recognized);
        if (text.Contains(term, StringComparison.Ordinal)) return 80;

        var score = 0;
        string[]? words = null;
        foreach (var token in term.Split(' ')) {
            if (token.Length < 2) continue;
            if (name.Contains(token, StringComparison.Ordinal)) { score += 4; continue; }
            if (text.Contains(token, StringComparison.Ordinal)) { score += 3; continue; }
            if (token.Length >= 5 && (words ??= (name + " " + text).Split(' ', StringSplitOptions.RemoveEmptyEntries))
                .Any(word => SingleEditApart(word, token))) score += 2;
        }
        return Math.Min(score, 75);
    }

    /// <summary>
    /// Text within the maximum comes back whole. Otherwise the window starts a quarter of the
    /// maximum before the earliest case-insensitive hit of a query token, or at 0 if there is none.
    /// With the default 280 and a hit at 500 in a 1,000-character text, it covers characters 430 to
    /// 709, with an ellipsis on each trimmed side.
    /// </summary>
    public static string Snippet(string query, string text, int maximum = 280) {
        if (text.Length <= maximum) return text;
        var index = Normalize(query).Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(token => token.Length > 1).Select(token => text.IndexOf(token, StringComparison.OrdinalIgnoreCase))
            .Where(index => index >= 0).DefaultIfEmpty().Min();
        var start = Math.Max(0, index - maximum / 4);
        var length = Math.Min(text.Length - start, maximum);
        return (start > 0 ? "…" : "") + text.Substring(start, length) + (start + length < text.Length ? "…" : "");
    }

    /// <summary>
    /// Each run of non-alphanumeric characters becomes one space, never leading or trailing, so
    /// "Invoice_March.PNG" becomes "invoice march png" and splitting on spaces yields no empty
    /// tokens.
    /// </summary>
    static string Normalize(string text) {
        var builder = new StringBuilder(text.Length);
        var gap = false;
        foreach (var character in text) {
            if (!char.IsLetterOrDigit(character)) { gap = builder.Length > 0; continue; }
            if (gap) { builder.Append(' '); gap = false; }
            builder.Append(char.ToLowerInvariant(character));
        }
        return builder.ToString();
    }

    /// <summary>
    /// True for equal words or for one insertion, deletion or substitution. The shorter word is
    /// walked by index and the longer by other; on a mismatch, equal lengths advance both,
    /// otherwise only the longer. Unread characters of the longer word also count as edits, so
    /// "invoce" against "invoice" ends with one skip and nothing left over.
    /// </summary>
    static bool SingleEditApart(string first, string second) {
        if (first.Length > second.Length) (first, second) = (second, first);
        if (second.Length - first.Length > 1) return false;
        var index = 0;
        var skipped = 0;
        var other = 0;
        for (; index < first.Length && other < second.Length; other++) {
            if (first[index] == second[other]) index++;
            else if (++skipped > 1) return false;
            else if (first.Length == second.Length) index++;
        }
        return skipped + second.Length - other <= 1;
    }
}

public sealed record ProgramMapping(int Bank, int Program, string Status,
                                    string? Original, string? Replacement) {
    public string Label => string.Format(CultureInfo.InvariantCulture,
        "Bank {0:D3} · Program {1:D3} · {2}", Bank, Program, Status);
    public string Names => (Original ?? "—") + " → " + (Replacement ?? "—");
}

public sealed record ProgramAudit(IReadOnlyList<ProgramMapping> Mappings) {
    public string Summary => $"{Count("Missing")} missing · {Count("Renamed")} renamed · {Count("Added")} added · {Count("Unchanged")} unchanged";
    public string Report {
        get {
            var builder = new StringBuilder("SoundFont Program Audit\n\n").Append(Summary).Append('\n');
            foreach (var mapping in Mappings)
                builder.Append('\n').Append(mapping.Label).Append('\n')
                    .Append("Original: ").Append(mapping.Original ?? "—").Append('\n')
                    .Append("Replacement: ").Append(mapping.Replacement ?? "—").Append('\n');
            return builder.ToString();
        }
    }
    int Count(string status) => Mappings.Count(mapping => mapping.Status == status);
}

public static class SoundFontAudit {
    public const string Id = "soundfont-program-audit";
    public const string OriginalDemo = "soundfont-original-demo.tsv";
    public const string ReplacementDemo = "soundfont-replacement-demo.tsv";
    const int MaxCharacters = 160_000;
    const int MaxRows = 4096;
    static readonly string[] Header = ["Bank", "Program", "Name"];

    public static ProgramAudit Compare(string original, string replacement) {
        var before = Parse(original, "Original");
        var after = Parse(replacement, "Replacement");
        return new(before.Keys.Union(after.Keys).OrderBy(id => id.Bank).ThenBy(id => id.Program).Select(id => {
            var a = before.GetValueOrDefault(id);
            var b = after.GetValueOrDefault(id);
            // Keys come from the union, so at least one side is present; names compare
            // case-sensitively.
            var status = a is null ? "Added" : b is null ? "Missing" : a == b ? "Unchanged" : "Renamed";
            return new ProgramMapping(id.Bank, id.Program, status, a, b);
        }).ToArray());
    }

    public static string ReadList(string path) {
        using var file = File.OpenRead(path);
        // A UTF-16 character needs at most four UTF-8 bytes, plus three bytes for a byte order
        // mark, so a larger file cannot fit the limit and is refused before decoding.
        if (file.Length > MaxCharacters * 4L + 3) throw new ArgumentException("Use a UTF-8 list under 640 KB.");
        using var reader = new StreamReader(file, new UTF8Encoding(false, true), false);
        // Invalid UTF-8 throws while decoding; reading one character beyond the limit reveals an
        // oversized list.
        var text = new char[MaxCharacters + 1];
        var count = reader.ReadBlock(text, 0, text.Length);
        if (count > MaxCharacters) throw new ArgumentException("Use up to 160,000 characters per program list.");
        return new string(text, 0, count);
    }

    static Dictionary<(int Bank, int Program), string> Parse(string text, string label) {
        if (text.Length > MaxCharacters) throw new ArgumentException($"{label}: use up to 160,000 characters.");
        var result = new Dictionary<(int, int), string>();
        using var reader = new StringReader(text.TrimStart('\uFEFF'));
        var first = true;
        var header = false;
        // The line counter includes blank lines, so errors name the physical row; only the first
        // non-blank row may be the header.
        for (var line = 0; reader.ReadLine() is { } raw;) {
            line++;
            if (string.IsNullOrWhiteSpace(raw)) continue;
            var fields = raw.Split('\t', StringSplitOptions.TrimEntries);
            if (first) {
                first = false;
                header = fields.SequenceEqual(Header, StringComparer.OrdinalIgnoreCase);
                if (header) continue;
            }
            if (fields.Length != 3 || !TryId(fields[0], 16383, out var bank) ||
                !TryId(fields[1], 127, out var program) || fields[2].Length == 0 || fields[2].Any(char.IsControl))
                throw new ArgumentException($"{label}, row {line}: use tab-separated Bank (0–16383), Program (0–127), and Name.");
            if (result.Count == MaxRows) throw new ArgumentException($"{label}: use up to 4,096 programs.");
            if (!result.TryAdd((bank, program), fields[2])) throw new ArgumentException(
                $"{label}, row {line}: bank {bank}, program {program} is listed twice.");
        }
        if (result.Count == 0 && !header) throw new ArgumentException(
            $"{label}: add program rows or use the Bank, Program, Name header for an empty list.");
        return result;
    }

    /// <summary>
    /// NumberStyles.None accepts digits only, with no sign or spaces, so ids are never negative;
    /// "007" and "7" parse to the same key and count as duplicates.
    /// </summary>
    static bool TryId(string value, int maximum, out int result) =>
        int.TryParse(value, NumberStyles.None, CultureInfo.InvariantCulture, out result) && result <= maximum;
}
