/*
 * Immutable records carry the home page and trips page payloads from server to web front end,
 * nesting smaller line records for trips, bookings, crews and activity.
 */
namespace BelveRo.Contracts;

/// <summary>
/// Bookings is a plain count, separate from the NextBookings list; TripInHand is null when no trip
/// is held.
/// </summary>
public sealed record WebHomeResponse(
    WebCompanyLine Company,
    decimal Cash,
    decimal CreditAvailable,
    int Aircraft,
    int Pilots,
    WebTripLine? TripInHand,
    IReadOnlyList<WebBookingLine> NextBookings,
    int Bookings,
    IReadOnlyList<WebCrewTripLine> CrewsFlying,
    IReadOnlyList<WebActivityLine> Recent);

public sealed record WebTripLine(
    Guid Id,
    string Route,
    string ClientName,
    string Status,
    string? NextFromIcao,
    string? NextToIcao,
    DateTime? NextWindowStartUtc,
    DateTime? NextWindowEndUtc,
    DateTime? DeadlineUtc);

/// <summary>
/// Amount is nullable, so activity entries can carry no money figure.
/// </summary>
public sealed record WebActivityLine(DateTime WhenUtc, string Kind, string Text, decimal? Amount);

/// <summary>
/// The trips page takes the full TripResponse rather than the condensed WebTripLine.
/// </summary>
public sealed record WebTripsResponse(
    TripResponse? TripInHand,
    IReadOnlyList<WebBookingLine> Bookings);
