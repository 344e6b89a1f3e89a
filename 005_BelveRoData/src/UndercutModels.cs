namespace BelveRo.Data;

/// <summary>
/// One open Board row — a live requirement that still has spare seats unfilled,
/// flattened to just what the undercut math needs.
/// </summary>
/// <param name="TripId">The open requirement itself (the on-behalf trip it resells).</param>
/// <param name="FromIcao">Departure ICAO.</param>
/// <param name="ToIcao">Arrival ICAO.</param>
/// <param name="DepartsUtc">Departure UTC of the first matched demand leg.</param>
/// <param name="HoursOut">Hours from now until that departure (the odds axis).</param>
/// <param name="OperatorPrice">Cash price stamped on the operator's quote line (UndercutPriceAmount).</param>
/// <param name="FloorPrice">FloorFareAmount stored next to it.</param>
/// <param name="Fee">Lannetro fee stored next to it. Layering the
/// fee on top of the floor stops the fee absorbing a cut the floor alone would allow.</param>
public sealed record UndercutCandidate(
    Guid TripId, string Summary, string OperatorName,
    string FromIcao, string ToIcao, DateTime DepartsUtc, double HoursOut,
    decimal OperatorPrice, decimal FloorPrice, decimal Fee);

/// <summary>One still-open spare seat on a Board row — a quote card to submit.</summary>
/// <param name="AircraftId">The aircraft and its exact spare-seat count.</param>
/// <param name="Label">"Gulfstream 550 X12" — the same label the quote prefills.</param>
/// <param name="IsUpgrade">IsUpgrade is a single boolean per trip, shared by every card.</param>
/// <param name="Blockers">Empty when this card can be submitted as-is.</param>
public sealed record UndercutAircraft(
    Guid AircraftId, string Label, bool IsUpgrade, IReadOnlyList<string> Blockers);

/// <summary>Everything the undercut page renders, already resolved.</summary>
public sealed record UndercutQuote(
    UndercutCandidate Booking,
    IReadOnlyList<UndercutAircraft> Aircraft,
    string OddsBand,
    IReadOnlyList<string> Problems,
    string? Warning = null);
