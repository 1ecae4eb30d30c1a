/*
 * Builds a short recap of what came just before a listening position marked in plain text, and
 * stores named source texts for reuse. Prepare splits the text above the single marker line into
 * sentence quotes. Build then picks up to three earlier quotes that share the most keywords with
 * the last one, or follows a caller-given ranking. RewindSessions stores each source as a JSON
 * file named by a hash of its name, and checks each source with Prepare before saving.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public sealed record RewindQuote(int Line, string Text);
public sealed record RewindDraft(RewindQuote Latest, IReadOnlyList<RewindQuote> Candidates);
public sealed record RewindRecap(RewindQuote Latest, IReadOnlyList<RewindQuote> Context);

public static partial class Rewind {
    public const string ModuleId = "rewind";
    public const string Marker = "--- STOP HERE ---";
    public const string DemoFile = "rewind-demo.txt";
    public const string SessionDemoFile = "rewind-sessions-demo.txt";
    public const int InputLimit = 120_000;

    private const int QuoteLimit = 280;
    private const int ContextLimit = 3;
    private static readonly HashSet<string> Common = new(["the","and","that","then","with","from","this","were","have","they","said","into","there","before","after","about","which","when","would","could","their","what","where","only","some","them","been","will","because"], StringComparer.OrdinalIgnoreCase);

    public static RewindDraft Prepare(string source) {
        if (source.Length > InputLimit) throw new ArgumentException($"Choose up to {InputLimit:N0} characters.");
        using var reader = new StringReader(source);
        var quotes = new List<RewindQuote>();
        var found = false; var number = 0; string? line;
        while ((line = reader.ReadLine()) is not null) {
            // Line numbers are 1-based and count every line, including blank ones and the marker.
            number++;
            if (line.Trim().Equals(Marker, StringComparison.Ordinal)) {
                if (found) throw new ArgumentException("Keep exactly one listening marker.");
                found = true; continue;
            }
            // Text after the marker is ignored, but reading continues so that a second marker is
            // still caught.
            if (found || string.IsNullOrWhiteSpace(line)) continue;
            // Splits at whitespace after a period, exclamation mark or question mark, keeping the
            // punctuation; "Go. Now!" yields "Go." and "Now!".
            foreach (var part in SentenceBreak().Split(line)) {
                var text = part.Trim();
                if (text.Length == 0) continue;
                // Overlong pieces keep their last 280 characters, the part nearest the marker. The
                // start skips a low surrogate so that a surrogate pair is not cut. It then moves
                // up to 32 characters forward, to just after a space. For example, a 300-character
                // piece starts at 20; a space at 25 moves the start to 26, leaving 274 characters.
                if (text.Length > QuoteLimit) {
                    var index = text.Length - QuoteLimit;
                    if (char.IsLowSurrogate(text[index])) index++;
                    var space = text.IndexOf(' ', index);
                    if (space >= index && space - index < 32 && space + 1 < text.Length) index = space + 1;
                    text = text[index..];
                }
                quotes.Add(new(number, text));
            }
        }
        if (!found) throw new ArgumentException($"Add {Marker} on its own line at your listening position.");
        if (quotes.Count == 0) throw new ArgumentException("Add some source text before the listening marker.");
        // The last quote before the marker becomes Latest, and up to 12 quotes before it become
        // candidates, in source order.
        return new(quotes[^1], quotes.SkipLast(1).TakeLast(12).ToArray());
    }

    /// <summary>
    /// A supplied rank lists candidate indexes by preference; it must be distinct, in range and no
    /// longer than the candidates. An empty rank yields no context.
    /// </summary>
    public static RewindRecap Build(RewindDraft draft, IReadOnlyList<int>? rank = null) {
        IEnumerable<int> selected;
        if (rank is not null) {
            if (rank.Count > draft.Candidates.Count || rank.Distinct().Count() != rank.Count ||
                rank.Any(index => index < 0 || index >= draft.Candidates.Count))
                throw new ArgumentException("The quote ranking contains an invalid selection.");
            selected = rank;
        } else {
            var latestKeywords = Keywords(draft.Latest.Text).ToHashSet(StringComparer.OrdinalIgnoreCase);
            // Each candidate is scored by the distinct keywords it shares with the latest quote,
            // ignoring case; ties favour later candidates.
            selected = Enumerable.Range(0, draft.Candidates.Count)
                .OrderByDescending(index => Keywords(draft.Candidates[index].Text).Distinct(StringComparer.OrdinalIgnoreCase).Count(latestKeywords.Contains))
                .ThenByDescending(index => index);
        }
        // For example, scores 2,0,2,1,0 order the indexes 2,0,3,4,1; the code keeps 2,0,3 and
        // returns them in source order as 0,2,3.
        return new(draft.Latest, selected.Take(ContextLimit).Order().Select(index => draft.Candidates[index]).ToArray());
    }

    public static RewindRecap Run(string source) => Build(Prepare(source));
    /// <summary>
    /// Keywords are runs of four or more letters, so digits and punctuation end a word; listed
    /// common words are dropped.
    /// </summary>
    private static IEnumerable<string> Keywords(string text) => Words().Matches(text).Select(match => match.Value).Where(word => !Common.Contains(word));
    [GeneratedRegex(@"(?<=[.!?])\s+")] private static partial Regex SentenceBreak();
    [GeneratedRegex(@"\p{L}{4,}", RegexOptions.CultureInvariant)] private static partial Regex Words();
}

public sealed record RewindSession(string Name, string Source);

public sealed class RewindSessions(string root) {
    private readonly string directory = Path.Combine(root, "rewind-sessions");

    public IReadOnlyList<string> List() {
        if (!Directory.Exists(directory)) return [];
        var names = new List<string>();
        foreach (var file in Directory.EnumerateFiles(directory, "*.json")) try {
            var session = LocalJson.Read<RewindSession>(file);
            if (session?.Source is not null && !string.IsNullOrWhiteSpace(session.Name) && file == SessionPath(session.Name)) names.Add(session.Name);
        } catch (Exception ex) when (ex is System.Text.Json.JsonException or FileNotFoundException) { }
        return names.Order(StringComparer.OrdinalIgnoreCase).ToArray();
    }

    public RewindSession Open(string name) {
        name = ValidateName(name); var path = SessionPath(name);
        if (!File.Exists(path)) throw new FileNotFoundException("That saved session is missing.");
        var session = LocalJson.Read<RewindSession>(path);
        // The name is compared ignoring case because the file name comes from the upper-cased
        // name.
        if (session is null || !name.Equals(session.Name, StringComparison.OrdinalIgnoreCase) || session.Source is null)
            throw new InvalidDataException("That saved session is unreadable.");
        return session;
    }

    public string Save(string name, string source, bool replace) {
        // Prepare runs only to validate the source, and its result is discarded. A source with no
        // marker, extra markers, no text before the marker, or too many characters throws before
        // anything is written.
        name = ValidateName(name); Rewind.Prepare(source); var path = SessionPath(name);
        // When replacing, Open must succeed, so a missing or unreadable session throws instead of
        // being recreated.
        if (replace) Open(name); else if (File.Exists(path)) throw new InvalidOperationException("Open the existing session before updating it, or enter a different name.");
        if (OperatingSystem.IsWindows()) Directory.CreateDirectory(directory); else Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        LocalJson.Write(path, new RewindSession(name, source), replace);
        return name;
    }

    /// <summary>
    /// Open runs first, so a missing session throws rather than returning false.
    /// </summary>
    public bool Delete(string name) { name = ValidateName(name); Open(name); File.Delete(SessionPath(name)); return true; }

    private string SessionPath(string name) {
        var bytes = Encoding.UTF8.GetBytes(name.ToUpperInvariant());
        return Path.Combine(directory, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)) + ".json");
    }

    private static string ValidateName(string name) {
        name = name.Trim().Normalize();
        if (name.Length is > 80 or 0 || name.Any(char.IsControl)) throw new ArgumentException("Enter a session name with 1–80 characters on one line.");
        return name;
    }
}
