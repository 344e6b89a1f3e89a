/*
 * Eases a client's loyalty toward a floor once they have gone past a grace period without a trip,
 * at a steady rate per month. Apply both subtracts the loss and stamps the fade time, so repeated
 * calls charge each stretch of dormancy only once. Due is a cheap check of the same conditions,
 * without the last-fade stamp.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>Tuning for loyalty fading: a client's <see cref="ClientRelation.Loyalty"/> eases off once they go longer than <see cref="GraceDays"/> without a trip, at <see cref="PointsPerMonth"/> down to <see cref="Floor"/>. Off by default: nothing fades a world that doesn't opt in.</summary>
public sealed class LoyaltyFadeOptions
{
    public const string SectionName = "LoyaltyFade";

    public bool Enabled { get; set; }
    public double Floor { get; set; }
    public double GraceDays { get; set; } = 60;
    public double PointsPerMonth { get; set; } = 2;
}

/// <summary>Fades a dormant client's loyalty. <c>factor</c> scales how hard resting hits this person; at 0 the record simply holds.</summary>
public static class LoyaltyFade
{
    /// <summary>Apply the fade since the later of the grace end and the last fade, and stamp this fade. Returns what was lost.</summary>
    public static double Apply(ClientRelation r, DateTime nowUtc, LoyaltyFadeOptions o, double factor = 1)
    {
        if (!o.Enabled || r.LastTripUtc is not { } last) return 0;
        // Fading counts from whichever is later, the end of grace or the last stamp, so time
        // already charged is not charged again.
        var baseline = new[] { last.AddDays(o.GraceDays), r.LoyaltyFadedUtc ?? DateTime.MinValue }.Max();
        // Stamped even when nothing is lost, so dormancy spent at or below the floor is never
        // charged later.
        r.LoyaltyFadedUtc = nowUtc;
        if (baseline >= nowUtc || r.Loyalty <= o.Floor) return 0;
        // At 2 points a month with 60 days' grace, a last trip 90 days ago and no earlier fade
        // leaves 30 days past grace: 2 × 30 / 30.4 ≈ 1.97 points. The loss never takes loyalty
        // under the floor, and a negative factor counts as 0.
        var lost = Math.Min(r.Loyalty - o.Floor, o.PointsPerMonth * Math.Max(0, factor) * (nowUtc - baseline).TotalDays / 30.4);
        r.Loyalty -= lost; return lost;
    }

    /// <summary>Whether a fade is due for this client: enabled, above the floor, and past the grace since their last trip.</summary>
    public static bool Due(ClientRelation r, DateTime nowUtc, LoyaltyFadeOptions o)
        => o.Enabled && r.Loyalty > o.Floor && r.LastTripUtc is { } last && last.AddDays(o.GraceDays) < nowUtc;
}
