/*
 * Immutable records that only hold values and run no logic; as records they compare by value, so
 * two instances with equal fields are equal.
 */
namespace BelveRo.Contracts;

/// <summary>
/// Window, completion, flight number, aircraft and arrival fields are nullable, so any of them may
/// be unset on a leg.
/// </summary>
public sealed record TripLegResponse(
    Guid Id, int Sequence, string FromIcao, string ToIcao,
    bool IsOccupied, string Status,
    DateTime? WindowStartUtc, DateTime? WindowEndUtc,
    string? FlightNumber, Guid? AircraftId, string? ArrivalIcao,
    DateTime? CompletedUtc);

public sealed record SettlementResponse(string Outcome, decimal Revenue, decimal Penalty, string Note);

/// <summary>
/// Ok is set on its own and is not computed from Errors here.
/// </summary>
public sealed record OfpCheckResponse(bool Ok, IReadOnlyList<string> Errors, IReadOnlyList<string> Warnings, string Fuel);

public sealed record DiversionRequest(string Choice);
public sealed record WeatherRequest(string Kind);
public sealed record WaiverResponse(bool Waived, string Note, string Metar);
