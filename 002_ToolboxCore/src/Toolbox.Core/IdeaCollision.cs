namespace Toolbox.Core;

public sealed record CollisionQuote(int Line, string Text);
public sealed record IdeaCollision(CollisionQuote First, CollisionQuote Second,
    IReadOnlyList<string> SharedTerms);
public sealed record CollisionReport(IReadOnlyList<IdeaCollision> Connections,
    IReadOnlyList<IdeaCollision> Unsupported);
