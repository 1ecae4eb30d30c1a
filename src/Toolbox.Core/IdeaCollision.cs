/*
 * Links passages by the terms they share. IdeaCollisions pairs every non-empty line with every
 * other. MemoryCheck splits text at a marker line into source and recalled sentences and links
 * them across it. Both use Passage to attach a line number and terms to a piece of text, and
 * Collide to list the terms two pieces share.
 */
using System.Text.RegularExpressions;

namespace Toolbox.Core;

public sealed record CollisionQuote(int Line, string Text);
public sealed record IdeaCollision(CollisionQuote First, CollisionQuote Second,
    IReadOnlyList<string> SharedTerms);
public sealed record CollisionReport(IReadOnlyList<IdeaCollision> Connections,
    IReadOnlyList<IdeaCollision> Unsupported);
public sealed record MemoryReport(IReadOnlyList<IdeaCollision> Recalled,
    IReadOnlyList<CollisionQuote> Missed, IReadOnlyList<CollisionQuote> Unsupported);

public static class IdeaCollisions {
    private const int PassageLimit = 300;

    /// <summary>Pairs passages (the non-empty lines) by the distinctive words they share.</summary>
    public static CollisionReport Run(string text) {
        var passages = StudioText.Lines(text, "passages").Where(line => line.Text.Length > 0).Select(line => Passage(line.Number, line.Text)).ToArray();
        if (passages.Length < 2) throw new ArgumentException("Add at least two passages, one per line.");
        if (passages.Length > PassageLimit) throw new ArgumentException("Use up to 300 passages.");
        // Every unordered pair is compared once, so 300 passages give 44,850 pairs; pairs sharing
        // no term appear in neither list.
        var pairs = passages.SelectMany((first, index) => passages.Skip(index + 1).Select(second => Collide(first, second))).ToArray();
        // Two or more shared terms make a connection, strongest first; exactly one shared term is
        // reported as unsupported.
        return new(pairs.Where(pair => pair.SharedTerms.Count >= 2).OrderByDescending(pair => pair.SharedTerms.Count).ToArray(),
            pairs.Where(pair => pair.SharedTerms.Count == 1).ToArray());
    }

    internal static (CollisionQuote Quote, string[] Terms) Passage(int line, string text) => (new(line, text), StudioText.Terms(text));

    internal static IdeaCollision Collide((CollisionQuote Quote, string[] Terms) first, (CollisionQuote Quote, string[] Terms) second) =>
        new(first.Quote, second.Quote, first.Terms.Where(second.Terms.Contains).ToArray());
}

public static partial class MemoryCheck {
    public const string Marker = "--- RECALL ---";

    /// <summary>Compares the source sentences above the marker with the recalled sentences below it.</summary>
    public static MemoryReport Run(string text) {
        var source = new List<(CollisionQuote Quote, string[] Terms)>();
        var recall = new List<(CollisionQuote Quote, string[] Terms)>();
        var found = false;
        foreach (var (number, line) in StudioText.Lines(text, "text")) {
            if (line.Equals(Marker, StringComparison.Ordinal)) {
                if (found) throw new ArgumentException("Keep exactly one recall marker.");
                found = true; continue;
            }
            // Sentences keep the line number they came from, so several can share one number.
            foreach (var sentence in SentenceBreak().Split(line).Select(part => part.Trim()).Where(part => part.Length > 0))
                (found ? recall : source).Add(IdeaCollisions.Passage(number, sentence));
        }
        if (!found) throw new ArgumentException($"Add {Marker} on its own line between the source and what you recall.");
        if (source.Count == 0) throw new ArgumentException("Add the source text above the recall marker.");
        if (recall.Count == 0) throw new ArgumentException("Add what you recall below the recall marker.");
        // Linked when they share two distinctive words, or every one that a short sentence has.
        var links = (from original in source from sentence in recall
                     let link = IdeaCollisions.Collide(original, sentence)
                     where link.SharedTerms.Count >= Math.Clamp(Math.Min(original.Terms.Length, sentence.Terms.Length), 1, 2)
                     select link).ToArray();
        // Each source sentence keeps only its strongest link, the first found on a tie; sentences
        // with none drop out and are reported as missed.
        var recalled = source.Select(original => links.Where(link => link.First == original.Quote).MaxBy(link => link.SharedTerms.Count)).OfType<IdeaCollision>().ToArray();
        // Quotes are records, so these checks compare line and text by value.
        return new(recalled, source.Select(original => original.Quote).Where(quote => recalled.All(link => link.First != quote)).ToArray(),
            recall.Select(sentence => sentence.Quote).Where(quote => links.All(link => link.Second != quote)).ToArray());
    }

    /// <summary>
    /// Splits at whitespace after '.', '!' or '?', keeping the mark with the earlier sentence: "Hi.
    /// Bye!" gives "Hi." and "Bye!".
    /// </summary>
    [GeneratedRegex(@"(?<=[.!?])\s+")] private static partial Regex SentenceBreak();
}
