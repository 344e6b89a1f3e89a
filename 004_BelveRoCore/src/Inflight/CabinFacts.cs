/*
 * Declares one immutable value that bundles cabin-service progress, flight phase, turbulence and
 * crew-call counters, so readers get a single consistent snapshot.
 */
namespace BelveRo.Core.Inflight;

/// <summary>
/// Each positional parameter becomes an init-only property, and equality compares every field by
/// value.
/// </summary>
public sealed record CabinFacts(
    bool SignOff,
    string? SignBlocked,
    InflightServing Serving,
    double ServedMinutes,
    double NeededMinutes,
    bool DrinksOver,
    bool MealOver,
    IReadOnlyList<InflightItem> Items,
    DateTime? DrinksEndedUtc,
    DateTime? MealEndedUtc,
    int CallsLeft,
    int CallsPerFlight,
    DateTime? LastCallUtc,
    bool DescentCalled,
    DateTime? DescentCallUtc,
    CabinLeg Leg,
    bool Airborne,
    bool Cruising,
    bool Taxiing,
    bool RoughAir);
