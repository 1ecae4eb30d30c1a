/*
 * Compares two drafts line by line and, for edited blocks with equal line counts, word by word.
 * Run splits both texts into lines, builds a longest-common-subsequence table with MatchTable, and
 * walks it to group unequal lines into Added, Removed or Changed blocks. For each line pair in
 * such a block, Highlight tokenizes both lines, reuses MatchTable on the tokens and turns matched
 * and unmatched tokens into spans, spending from a cell budget shared across the run.
 * TextComparison holds the result and renders it as a plain-text report.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace Toolbox.Core;

/// <summary>
/// One run of consecutive tokens that were all matched (Changed false) or all unmatched (Changed
/// true).
/// </summary>
public sealed record TextSpan(string Text, bool Changed);

public sealed record TextLineWords(TextSpan[] Before, TextSpan[] After);

/// <summary>
/// BeforeStart and AfterStart are 1-based line numbers; WordChanges is set only when both sides
/// have the same line count, with one entry per line pair, null where that pair was skipped.
/// </summary>
public sealed record TextChange(
    string Kind,
    int BeforeStart,
    int AfterStart,
    string[] Before,
    string[] After,
    TextLineWords[]? WordChanges = null);

public sealed record TextComparison(string Summary, IReadOnlyList<TextChange> Changes)
{
    /// <summary>
    /// Lists every change under its kind, numbering each line from its side's start, so a change at
    /// BeforeStart 4 with two lines prints Before 4 and Before 5.
    /// </summary>
    public string Report()
    {
        var report = new StringBuilder("Text Compare\n").AppendLine(Summary);
        foreach (var change in Changes)
        {
            report.AppendLine().AppendLine(change.Kind);
            AppendSide("Before", change.BeforeStart, change.Before);
            AppendSide("After", change.AfterStart, change.After);
        }
        // AppendLine writes the platform newline, so endings are normalized to keep the report the
        // same on every system.
        return report.ToString().ReplaceLineEndings("\n");

        void AppendSide(string side, int start, string[] lines)
        {
            for (var offset = 0; offset < lines.Length; offset++)
                report.Append(side).Append(' ').Append(start + offset).Append(": ").AppendLine(lines[offset]);
        }
    }
}

public static partial class TextCompare
{
    public const string Id = "text-compare";
    public const string BeforeDemo = "text-compare-before-demo.txt";
    public const string AfterDemo = "text-compare-after-demo.txt";
    /// <summary>
    /// ReadLines rejects drafts over MaxCharacters or MaxLines, Highlight skips lines with more
    /// than MaxTokens tokens, and WordMatchBudget caps the total table cells that all Highlight
    /// calls in one Run may fill.
    /// </summary>
    private const int MaxCharacters = 120_000;
    private const int MaxLines = 1_500;
    private const int MaxTokens = 256;
    private const int WordMatchBudget = 1_000_000;

    public static TextComparison Run(string before, string after)
    {
        var oldLines = ReadLines(before);
        var newLines = ReadLines(after);
        var table = MatchTable(oldLines, newLines);
        // Shared by every Highlight call in this run and reduced through ref.
        var wordBudget = WordMatchBudget;
        var changes = new List<TextChange>();

        var oldLine = 0;
        var newLine = 0;
        // Equal lines at both positions are skipped together; the first unequal pair starts a
        // change block.
        while (oldLine < oldLines.Length || newLine < newLines.Length)
        {
            if (EqualLine())
            {
                oldLine++;
                newLine++;
                continue;
            }

            var oldStart = oldLine;
            var newStart = newLine;
            // The do loop always takes at least one step, then stops at the next pair of equal
            // lines or when both sides run out. On a tie in the table it advances the old side.
            do
            {
                if (oldLine < oldLines.Length && (newLine == newLines.Length || table[oldLine + 1, newLine] >= table[oldLine, newLine + 1]))
                    oldLine++;
                else
                    newLine++;
            } while ((oldLine < oldLines.Length || newLine < newLines.Length) && !EqualLine());

            var removed = oldLines[oldStart..oldLine];
            var added = newLines[newStart..newLine];
            // A block with no old lines is Added, one with no new lines is Removed, and one with
            // both is Changed.
            var kind = removed.Length == 0 ? "Added" : added.Length == 0 ? "Removed" : "Changed";
            TextLineWords[]? wordChanges = null;
            // Word highlighting pairs lines one to one, so only blocks with equal line counts get
            // it; once the budget reaches zero the remaining entries stay null.
            if (removed.Length != 0 && removed.Length == added.Length && wordBudget > 0)
            {
                wordChanges = new TextLineWords[removed.Length];
                for (var index = 0; index < wordChanges.Length && wordBudget > 0; index++)
                    wordChanges[index] = Highlight(removed[index], added[index], ref wordBudget)!;
            }
            // Positions are 0-based internally, so 1 is added for human line numbers.
            changes.Add(new TextChange(kind, oldStart + 1, newStart + 1, removed, added, wordChanges));
        }

        var addedCount = changes.Count(change => change.Kind == "Added");
        var removedCount = changes.Count(change => change.Kind == "Removed");
        var editedCount = changes.Count(change => change.Kind == "Changed");
        var summary = changes.Count == 0
            ? "No line changes."
            : $"{addedCount} added · {removedCount} removed · {editedCount} changed";
        return new TextComparison(summary, changes);

        bool EqualLine() => oldLine < oldLines.Length && newLine < newLines.Length &&
                             oldLines[oldLine] == newLines[newLine];
    }

    /// <summary>
    /// Returns null without charging the budget when either line has more than MaxTokens tokens or
    /// its table would exceed the remaining budget. Otherwise it charges (before tokens + 1) ×
    /// (after tokens + 1) cells, e.g. 121 for two 10-token lines, and marks tokens on a common
    /// subsequence as unchanged.
    /// </summary>
    private static TextLineWords? Highlight(string before, string after, ref int budget)
    {
        // Taking one token past the limit is enough to detect overflow without tokenizing the
        // whole line.
        var beforeTokens = Tokens().Matches(before).Take(MaxTokens + 1).Select(match => match.Value).ToArray();
        var afterTokens = Tokens().Matches(after).Take(MaxTokens + 1).Select(match => match.Value).ToArray();
        var cells = (beforeTokens.Length + 1) * (afterTokens.Length + 1);
        if (beforeTokens.Length > MaxTokens || afterTokens.Length > MaxTokens || cells > budget)
            return null;

        budget -= cells;
        var table = MatchTable(beforeTokens, afterTokens);
        var beforeSame = new bool[beforeTokens.Length];
        var afterSame = new bool[afterTokens.Length];

        // Equal matches are anchors. Everything else is an edited run.
        var oldIndex = 0;
        var newIndex = 0;
        while (oldIndex < beforeTokens.Length && newIndex < afterTokens.Length)
        {
            if (beforeTokens[oldIndex] == afterTokens[newIndex])
            {
                beforeSame[oldIndex++] = true;
                afterSame[newIndex++] = true;
            }
            else if (table[oldIndex + 1, newIndex] >= table[oldIndex, newIndex + 1])
            {
                // The before token is skipped when that keeps at least as long a match ahead, the
                // same tie rule Run uses.
                oldIndex++;
            }
            else
            {
                newIndex++;
            }
        }

        return new TextLineWords(Spans(beforeTokens, beforeSame), Spans(afterTokens, afterSame));
    }

    /// <summary>
    /// Builds a suffix table where table[i, j] is the longest common subsequence length of left
    /// from i and right from j, with the extra last row and column left at zero. For left a, b and
    /// right b, table[1, 0] is 1 from the b match and table[0, 0] takes the max, 1.
    /// </summary>
    private static int[,] MatchTable(string[] left, string[] right)
    {
        var table = new int[left.Length + 1, right.Length + 1];
        for (var leftIndex = left.Length - 1; leftIndex >= 0; leftIndex--)
        for (var rightIndex = right.Length - 1; rightIndex >= 0; rightIndex--)
            table[leftIndex, rightIndex] = left[leftIndex] == right[rightIndex]
                ? table[leftIndex + 1, rightIndex + 1] + 1
                : Math.Max(table[leftIndex + 1, rightIndex], table[leftIndex, rightIndex + 1]);
        return table;
    }

    /// <summary>
    /// Joins consecutive tokens with the same matched flag into one span, so tokens The, space, cat
    /// with flags true, true, false give an unchanged "The " and a changed "cat". No tokens give no
    /// spans.
    /// </summary>
    private static TextSpan[] Spans(string[] tokens, bool[] same)
    {
        var spans = new List<TextSpan>();
        var text = new StringBuilder();
        for (var index = 0; index < tokens.Length; index++)
        {
            text.Append(tokens[index]);
            if (index + 1 >= tokens.Length || same[index] != same[index + 1])
            {
                spans.Add(new TextSpan(text.ToString(), !same[index]));
                text.Clear();
            }
        }
        return spans.ToArray();
    }

    // Whitespace run, word run, or run of other symbols.
    [GeneratedRegex(@"\s+|[\p{L}\p{M}\p{N}_]+|[^\s\p{L}\p{M}\p{N}_]+", RegexOptions.CultureInvariant)]
    private static partial Regex Tokens();

    /// <summary>
    /// Lines split on \r\n, \n or \r as StringReader does; a trailing newline adds no empty last
    /// line, and an empty text gives zero lines.
    /// </summary>
    private static string[] ReadLines(string text)
    {
        if (text.Length > MaxCharacters)
            throw new ArgumentException("Keep each draft under 120,000 characters.");
        using var reader = new StringReader(text);
        var lines = new List<string>();
        while (reader.ReadLine() is { } line)
        {
            // The check runs before adding, so exactly 1,500 lines pass and a 1,501st throws.
            if (lines.Count == MaxLines)
                throw new ArgumentException("Use up to 1,500 lines per draft.");
            lines.Add(line);
        }
        return lines.ToArray();
    }
}
