namespace BelveRo.Contracts;

/// <summary>One event correction on this snapshot — an edit or a
/// removal.</summary>
///
/// <param name="Kind">
/// "edit" or "remove". A removal carries the event's original values in
/// its was fields, so the preview reads without a lookup.
/// </param>
/// <param name="RemovedBy">
/// Set from the removal forward; the record stays on the ledger with the
/// active event marked removed — history kept, not deleted.
/// </param>
public sealed record EventCorrectionResponse(
    Guid Id,
    string Kind,
    string EventId,
    string WasName,
    string WasDay,
    string WasAirport,
    string Name,
    string AirportIcao,
    string Date,
    string? EndDate,
    string Tier,
    string? Note,
    string CreatedBy,
    DateTime CreatedUtc,
    string? RemovedBy,
    DateTime? RemovedUtc
);
