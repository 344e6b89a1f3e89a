/*
 * Immutable positional records hold one planned leg, a UTC time flagged as flown or not, and the
 * live view around the aircraft.
 */
using BelveRo.Core.Airports;
using BelveRo.Core.Dispatch;
using BelveRo.Data.Views;

namespace BelveRo.Data.Efb;

public sealed record EfbLeg(
    string FromIcao,
    string ToIcao,
    string? AlternateIcao,
    string? FlightNumber,
    string? Aboard,
    string? Aircraft,
    int Sequence,
    int Legs,
    IReadOnlyList<PlannedStop> Planned,
    bool TimesFromOfp,
    OfpDetails? Plan,
    (double Lat, double Lon)? Destination,
    bool Dispatched = true,
    EventListing? Event = null,
    ChosenStand? Stand = null,
    AirportLayout? Ground = null)
{
    /// <summary>
    /// Joins route, sequence and alternate, so a leg from EGLL to LFPG with sequence 2 and no
    /// alternate gives "EGLL-LFPG-2-" with a trailing hyphen.
    /// </summary>
    public string Key => $"{FromIcao}-{ToIcao}-{Sequence}-{AlternateIcao}";
}

public sealed record EfbMoment(DateTime Utc, bool Flown);

/// <summary>What the EFB window shows around your aircraft right now.</summary>
public sealed record EfbAround(
    int V,
    long Seq,
    string Note,
    EfbAroundField? Departure,
    EfbAroundField? Arrival,
    IReadOnlyList<EfbAlert> Closures,
    string Fbo,
    string FboTone,
    string ReadUtc = "",
    bool Stale = false)
{
    /// <summary>
    /// Every instance returns the same fixed text.
    /// </summary>
    public string Kind => "around";
}
