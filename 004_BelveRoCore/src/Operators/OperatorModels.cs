/*
 * Immutable positional records with value equality; flights, tenders and bookings each carry a
 * TripId Guid, which lets them be matched by trip.
 */
namespace BelveRo.Core.Operators;

/// <summary>
/// IsBase defaults to false, so callers may pass only the first three arguments.
/// </summary>
public sealed record OperatorBase(
    string Icao,
    int Aircraft,
    bool IsHome,
    bool IsBase = false);

public sealed record OperatorFlight(
    System.Guid TripId,
    string FromIcao,
    string ToIcao,
    System.DateTime LandsUtc,
    int Pax);

public sealed record OperatorNewsLine(
    System.DateTime AtUtc,
    string Headline,
    string Tone,
    string Icao);

/// <summary>
/// ClosedUtc and TheirPrice are nullable, while YourPrice always holds a value.
/// </summary>
public sealed record OperatorTender(
    System.Guid TripId,
    string Title,
    System.DateTime? ClosedUtc,
    bool YouWon,
    bool TheyWon,
    decimal YourPrice,
    decimal? TheirPrice);

public sealed record OperatorBooking(
    System.Guid TripId,
    string FromIcao,
    string ToIcao,
    System.DateTime? TakenUtc,
    System.DateTime DepartsFromUtc,
    int Pax);
