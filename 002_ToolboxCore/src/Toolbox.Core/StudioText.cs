namespace Toolbox.Core;

public sealed record StudioRow(string Title, string Detail, string? Evidence = null);
