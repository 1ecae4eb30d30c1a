namespace Toolbox.Core;

public sealed record MoveProposal(string Source, string Destination, string? Issue = null);
