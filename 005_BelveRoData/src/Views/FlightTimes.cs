/*
 * The times one leg was actually flown, as tracking saw them: when the flight was started in the
 * game, block out, takeoff, landing and block in. Each is null until it happens.
 */
namespace BelveRo.Data.Views;

/// <summary>What tracking recorded of a leg's flight; null where it hasn't happened.</summary>
public sealed record FlightTimes(Guid? LegId, DateTime? StartedUtc, DateTime? BlockOutUtc,
    DateTime? TakeoffUtc, DateTime? LandingUtc, DateTime? BlockInUtc);
