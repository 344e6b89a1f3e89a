/*
 * Decides which aircraft types a new charter can be handed on a starter lease, dates the airframe,
 * and lists the pilot ratings still to be earned. Offered needs rating info, costs, crew and class
 * to pass together, and relies on MaxClass to turn the options' class key back into an enum value,
 * so a key that matches no class refuses every type. YearBuilt fits the offer year less the
 * configured age into the type's delivery span, and RatingsNeeded compares the type's requirements
 * against the pilot's held set.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.Core.Fleet;

/// <summary>
/// Day one as a deal: which aircraft a new charter can be handed on a starter lease, when the
/// airframe was built, and which ratings its pilot still owes. Pure and state-free.
/// </summary>
public static class StarterLease
{
    /// <summary>The lease schedule: 52 payments a year over the term, one every seven days.</summary>
    public const int PaymentsPerYear = 52;
    /// <summary>Days between payments.</summary>
    public const int PaymentEveryDays = 7;

    /// <summary>
    /// Whether the type can be offered on a starter lease: it has rating info with a flyable
    /// simulator model, it has cost figures, its minimum crew is within the options' limit, and its
    /// class is no higher than the options' maximum class.
    /// </summary>
    public static bool Offered(AircraftType type, AircraftRatingInfo? info, StarterLeaseOptions o, bool hasCosts) =>
        info is not null && info.Sim.IsFlyable() && hasCosts
        && type.MinCrew.GetValueOrDefault(1) <= o.MaxMinCrew
        && MaxClass(o) is { } cls && type.Class <= cls;

    /// <summary>The class whose rate key matches the options' maximum class, or null when nothing matches.</summary>
    public static AircraftClass? MaxClass(StarterLeaseOptions o) =>
        Enum.GetValues<AircraftClass>().Where(c => ClassProfiles.RateKey(c) == o.MaxClass).Select(c => (AircraftClass?)c).FirstOrDefault();

    /// <summary>The airframe's year of build: the offer year less the option's age, no later than the type's last delivery year and, when earlier than its first, moved up to that year but never past the offer year.</summary>
    public static int YearBuilt(AircraftType type, int year, StarterLeaseOptions o)
    {
        // With an age of 10 the airframe is dated ten years before the offer year, before any
        // delivery limits apply.
        var built = year - o.AgeYears;
        // The last-delivery cap runs before the first-delivery floor, so when the two disagree the
        // floor decides.
        if (type.LastDeliveryYear is { } last && built > last) built = last;
        // For a type first delivered after the offer year, Math.Min keeps the build year at the
        // offer year instead of putting it in the future.
        if (type.FirstDeliveryYear is { } first && built < first) built = Math.Min(first, year);
        return built;
    }

    /// <summary>
    /// The ratings still owed for the type against held ones: the multi-engine rating a type with
    /// more than one engine always owes (the ME), then the type's own required rating, skipping any
    /// already held, and empty when there is nothing to take.
    /// </summary>
    public static IReadOnlyList<string> RatingsNeeded(AircraftRatingInfo info, IReadOnlySet<string> held)
    {
        var needed = new List<string>();
        // The multi-engine rating is judged from the engine count alone and is always placed first
        // in the list.
        if (info.Engines > 1 && !held.Contains("ME")) needed.Add("ME");
        var rating = RatingRules.Required(info);
        // The check against ME keeps it from being listed twice, so a multi-engine type whose
        // required rating is ME owes it only once.
        if (rating != "ME" && !held.Contains(rating)) needed.Add(rating);
        // A new list is built on each call, so callers can hold on to the result.
        return needed;
    }
}
