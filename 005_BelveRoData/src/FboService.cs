/*
 * Declares three immutable positional records for facility rungs, hangar offers and hangar quotes;
 * because they are records, two instances with equal field values compare equal.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;

namespace BelveRo.Data;

public sealed record FboOfferingView(
    string Key, string Name, int At, string Level, string? Up,
    decimal UpUpfront, decimal UpMonthly, string? Down, decimal DownMonthly);

/// <summary>
/// Every parameter after ShelteredByFbo has a default, so callers may pass only the first six, and
/// Overnight then takes HangarOvernight's default value.
/// </summary>
public sealed record HangarOffer(
    Guid AircraftId, string Registration, string AirportIcao, decimal MonthlyRent,
    HangarRental Current, bool ShelteredByFbo,
    decimal NightlyRent = 0m, HangarRental? Tonight = null,
    string? ParkedFboId = null, string? ParkedFboName = null,
    HangarOvernight Overnight = default,
    bool InFlight = false, string? NightFree = null);

public sealed record HangarQuote(string FboId, string FboName, decimal Monthly, decimal Nightly, bool Own);
