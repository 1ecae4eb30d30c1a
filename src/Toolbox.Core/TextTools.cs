/*
 * Finds explicitly marked action items, normalizes whitespace, and checks that an item's evidence
 * appears in a source. ExtractActions tests each line against the marker pattern, then looks for
 * owner= and due= fields in the captured action text; each item keeps its source line as evidence,
 * which HasSupportedEvidence later searches for.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public sealed record ActionItem(string Text, string Evidence, string? Owner, string? Deadline);

public static partial class TextTools
{
    // Explicit action markers only. Never join unrelated nearby statements.
    public static IReadOnlyList<ActionItem> ExtractActions(string text)
    {
        var items = new List<ActionItem>();
        // TrimEntries also strips a trailing \r left by \r\n endings, and blank lines are dropped.
        foreach (var rawLine in text.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var match = ExplicitAction().Match(rawLine);
            if (!match.Success) continue;
            var action = match.Groups["action"].Value.Trim();
            if (action.Length == 0) continue;
            // Owner and deadline are searched in the action text only and stay null when absent.
            var owner = ExplicitOwner().Match(action) is { Success: true } owned ? owned.Groups["owner"].Value : null;
            // The pattern only checks the digit layout; TryParseExact rejects impossible days such
            // as month 13, leaving the deadline null.
            var deadline = ExplicitDate().Match(action) is { Success: true } dated &&
                DateOnly.TryParseExact(dated.Groups["date"].Value, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                    DateTimeStyles.None, out var date)
                ? date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : null;
            items.Add(new ActionItem(action, rawLine, owner, deadline));
        }
        return items;
    }

    /// <summary>
    /// Ordinal, case-sensitive substring test of the stored trimmed line against the source.
    /// </summary>
    public static bool HasSupportedEvidence(string source, ActionItem item) =>
        !string.IsNullOrWhiteSpace(item.Evidence) && source.Contains(item.Evidence, StringComparison.Ordinal);

    /// <summary>
    /// Converts \r\n and lone \r to \n, trims every line and collapses runs of non-newline
    /// whitespace into one space; blank lines stay as empty lines.
    /// </summary>
    public static string Clean(string text) =>
        string.Join('\n', text.Replace("\r\n", "\n", StringComparison.Ordinal).Replace('\r', '\n')
            .Split('\n').Select(line => HorizontalWhitespace().Replace(line.Trim(), " ")));

    [GeneratedRegex(@"^(?:(?:[-*]\s*)?\[\s\]|(?:[-*]\s*)?(?:todo|action(?: item)?)\s*:)\s*(?<action>.+)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExplicitAction();

    /// <summary>
    /// The owner is one or two letter-led words followed by due=, a semicolon, a comma or the end,
    /// so owner=X Y; matches but an owner followed by further words does not.
    /// </summary>
    [GeneratedRegex(@"(?:^|\s)owner\s*=\s*(?<owner>\p{L}[\p{L}\p{M}'-]*(?: \p{L}[\p{L}\p{M}'-]*)?)(?=\s+due=|\s*[;,]|\s*$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExplicitOwner();

    [GeneratedRegex(@"(?:^|\s)due\s*=\s*(?<date>\d{4}-\d{2}-\d{2})(?=\s|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
    private static partial Regex ExplicitDate();

    [GeneratedRegex(@"[^\S\r\n]+")]
    private static partial Regex HorizontalWhitespace();
}
