/*
 * Immutable request and response records for admin event operations; dates, times and airport
 * codes travel as plain strings, with no format enforced here.
 */
namespace BelveRo.Contracts;

public sealed record AddEventRequest(
    string Name,
    string AirportIcao,
    string Date,
    string EndDate,
    string Tier,
    string Category,
    string League,
    string Venue,
    string City,
    string Country,
    string StartUtc,
    string Note);

public sealed record EventNoteRequest(string Note);

/// <summary>
/// Omits Category, League, Country, StartUtc and Note, which the add request carries.
/// </summary>
public sealed record AdminEventResponse(
    string Id,
    string Name,
    string Source,
    string AirportIcao,
    string Date,
    string EndDate,
    string Tier,
    double Importance,
    string Venue,
    string City,
    bool Corrected);
