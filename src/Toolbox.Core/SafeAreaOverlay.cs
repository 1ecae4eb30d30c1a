/*
 * Immutable records pair a safe-area rectangle with a named overlay, and a hit with its
 * overlapping box and fix text.
 */
namespace Toolbox.Core;

/// <summary>
/// Immutable safe-area rectangle.
/// </summary>
public sealed record SafeAreaBox(int Left, int Top, int Right, int Bottom);
public sealed record SafeAreaOverlay(string Name, SafeAreaBox Box, string Fix);
public sealed record SafeAreaHit(string Overlay, SafeAreaBox Overlap, string Fix);
