/*
 * Matches the ratings a crew-market candidate holds against an aircraft's rating info. Fit rates
 * the match as rated, trainable with a single named course, or no fit. MustHold gives the rating a
 * candidate arrives with.
 */
using BelveRo.Core.Pilot;

namespace BelveRo.Core.Crew;

/// <summary>How a candidate fits the chosen aircraft.</summary>
public static class CrewSearchRules
{
    /// <summary>The fit and the course it needs; a null course when there is none to do.</summary>
    public static (ModelFit Fit, string Course) Fit(IReadOnlySet<string> held, AircraftRatingInfo info)
    {
        if (info == null || RatingRules.CanFly(held, info)) return (ModelFit.Rated, null);
        // Only one missing course is allowed. A type-rated aircraft that also lacks the
        // multi-engine rating is no fit. Without a type rating, a missing multi-engine rating is
        // the one course; any other gap is no fit.
        var multiNeeded = info.Engines > 1 && !held.Contains("ME");
        return info.TypeRating is { } type
            ? multiNeeded ? (ModelFit.No, null) : (ModelFit.Trainable, type)
            : multiNeeded ? (ModelFit.Trainable, "ME") : (ModelFit.No, null);
    }

    /// <summary>The course a candidate turns up having done for the aircraft, null if none is needed.</summary>
    public static string MustHold(AircraftRatingInfo info, bool trainable)
        => info.TypeRating is { } type
            ? trainable ? (info.Engines > 1 ? "ME" : null) : type
            : info.Engines > 1 && !trainable ? "ME" : null;
}
