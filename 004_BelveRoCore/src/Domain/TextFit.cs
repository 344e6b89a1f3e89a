// Text caps for columns edited in Edit Entity (acceptance.md: a required field
// left empty blocks the save at window close).
using System;

namespace BelveRo.Core.Domain;

/// <summary>
/// Short-text caps back the column widths: a longer value would save in full
/// and cut off on screen. Each value ends "…" past its cap.
/// </summary>
public static class TextFit
{
    /// <summary>
    /// Text at or under max comes back unchanged; longer text keeps max - 1 characters, drops
    /// trailing spaces and adds "…", e.g. "Charter flight" at max 8 gives "Charter…" and "New York
    /// City" at max 5 gives "New…"; a max of 1 or less gives just "…".
    /// </summary>
    public static string Cut(string text, int max) =>
        text.Length <= max ? text : text[..Math.Max(0, max - 1)].TrimEnd() + "…";

    /// <summary>
    /// Null passes through as null; any other value goes through Cut, so callers with nullable text
    /// use this one.
    /// </summary>
    public static string? CutOrNull(string? text, int max) =>
        text == null ? null : Cut(text, max);
}
