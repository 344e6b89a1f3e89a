using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>What one listed event looks like in a world scan.</summary>
public sealed record EventListing(
    string Id, string Name, string Tier, double Importance, bool IsMajor,
    double PremiumPercent, string Category, string League, DateOnly FirstDay,
    DateOnly LastDay, DateTime StartUtc, string AirportIcao, string Venue,
    string City, string Country, string Source);

/// <summary>
/// One event's footprint on one airport's schedule for one day: how many
/// FBOs it touched and how many of them are full, and how many slots
/// there are and how many are taken.
/// </summary>
public sealed record EventFill(
    string EventId, string AirportIcao, DateOnly Day,
    int Fbos, int FullFbos, int Slots, int Taken);

/// <summary>
/// What the other simulators know about one of the player's aircraft:
/// its identity, what it is doing, the recording that proves the flight,
/// and whether that recording is synthetic.
/// </summary>
public sealed record TrackedFlight(
    Guid AircraftId,
    FlightPurpose Purpose,
    string RecordingFile,
    bool Synthetic = false);
