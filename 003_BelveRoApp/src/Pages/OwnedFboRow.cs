/*
 * Carries one owned station's display data as an immutable record: its identity, preformatted
 * text, a decimal Adjust, and optional lists of offerings, based tail numbers, fact cells and
 * capacity bars. Everything after Adjust has a default, so a row can be built from its first six
 * values alone. Absent lists stay null rather than empty.
 */
namespace BelveRo.App.Pages;

/// <summary>One row in the FBO book: every station the company owns gets one, with its
/// headline numbers and the knobs that move it.</summary>
public sealed record OwnedFboRow(
    System.Guid Id,
    string Title,
    string Detail,
    string Income,
    string Value,
    decimal Adjust,
    // Short page-card supply labels are safe to center beside the owner actions. The
    // catalogue keeps the full offer text in the two labelled detail lines above.
    string Scores = "",
    // The offer menu: the services at their current tariffs, each with its own
    // buy toggle.
    System.Collections.Generic.IReadOnlyList<FboOfferingRow>? Offerings = null,
    string Arrivals = "",
    // The house's own fixed wing at this station, tail numbers in order - what
    // the charter card points at when a load wants the company ramp.
    System.Collections.Generic.IReadOnlyList<string>? Based = null,
    // The page-card fact grid - fuel, stock handling, lodging - each cell carrying its
    // own state instead of one mixed comma line, so every service reads in one glance.
    System.Collections.Generic.IReadOnlyList<FboCell>? Cells = null,
    // Operating-capacity bars on their own names - fuel tanks against the parking field -
    // so a strained station reads as a capacity fact, not as a sentence to parse.
    System.Collections.Generic.IReadOnlyList<FboScoreBar>? ScoreBars = null,
    string Price = "",
    // Its own airport's line - open, an airport stay going, or the field shut - so the catalogue
    // card speaks the same three states the field card opens with rather than the one stuck book.
    string Note = "",
    // A station can sit at a field no one is on any more - its own announcements keep it real
    // and its rent and upkeep keep running off every clock call - so the card names the field in
    // full next to the icao it points at, the way every other place the world names a field does.
    string Name = "",
    string Icao = "")
{
    /// <summary>
    /// True only when Based is non-null and holds at least one tail number. A null list and an
    /// empty list both give false, so a binding can read it without checking for null itself.
    /// </summary>
    public bool HasBased => Based is { Count: > 0 };
}
