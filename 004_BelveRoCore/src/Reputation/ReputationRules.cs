/*
 * Turns trip results into reputation changes, and reputation into money. TripDelta decides a
 * finished trip's raw delta. Move applies a delta to a 0–100 score, with gains shrinking near the
 * top, and Gained works Move backwards to report how much of a gain actually landed. Drift pulls
 * an idle score back toward the configured start. The rate, payout, direct-booking and pilot-share
 * helpers map a score onto money through linear bands. Required and FloorBlocker hold a sale back
 * on the score for the client's own group.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Reputation;

/// <summary>
/// The reputation rules as <b>pure functions</b>, apart from the service and
/// the database — what a trip and its landing do to the score, where the bar
/// sits, and what a good name does to rates, payouts and direct bookings.
/// The trip verdict lives once (<see cref="TripDelta"/>).
/// </summary>
public static class ReputationRules
{
    /// <summary>Rounded to the hundredth and held to the scale.</summary>
    public static double Clamp(double value) => double.IsNaN(value)
        ? 0
        : Math.Clamp(Math.Round(value, 2), 0, 100);

    /// <summary>
    /// A delta applied at the current value: a loss in full, a gain with a
    /// diminishing effect. Given <paramref name="bands"/> the gain is walked
    /// through them, each band passing on its share; without them the closed form,
    /// <c>delta × clamp((100 − current) / 50)</c>.
    /// </summary>
    public static double Move(double current, double delta,
        IReadOnlyList<GainBand>? bands = null)
    {
        // A non-finite delta leaves the score as it stands, only rounded and clamped, so NaN or
        // infinity never enters the walk below.
        if (!double.IsFinite(delta)) return Clamp(current);
        // Losses, and a zero delta, skip the diminishing rule entirely: 60 with −8 gives 52.
        if (delta <= 0) return Clamp(current + delta);
        // Without bands the gain is scaled by the room left above the score, at most in full. From
        // 40 a gain of 10 lands whole (60/50 clamps to 1), from 75 it lands as 5, and at 100 it
        // lands as nothing.
        if (bands is not { Count: > 0 })
            return Clamp(current + delta * Math.Clamp((100 - current) / 50, 0, 1));

        // Bands are sorted by their start so FindLastIndex can pick the band holding the current
        // point. A score outside 0–100 is brought onto the scale first.
        var ordered = bands.OrderBy(b => b.From).ToList();
        double value = Math.Clamp(current, 0, 100);
        double remaining = delta;
        double at = value;
        // Each pass spends gain up to the next band edge at that band's share. The walk ends when
        // the gain is used up or the top is reached, and any gain left at 100 is dropped. With
        // bands from 60 at share 0.5 and from 80 at 0.25, a gain of 10 from 78 spends 4 to reach
        // 80; the remaining 6 then adds 1.5, ending at 81.5.
        while (remaining > 1e-9 && at < 100)
        {
            // The small tolerance keeps a point that sits on a band edge after floating arithmetic
            // in the band starting there. Below the lowest band the index is −1, and the gain
            // passes in full up to that band's start.
            int band = ordered.FindLastIndex(b => b.From <= at + 1e-9);
            double share = band < 0 ? 1 : Math.Clamp(ordered[band].Share, 0, 1);
            double ceiling = band + 1 < ordered.Count ? Math.Min(100, ordered[band + 1].From) : 100;
            // A band passing nothing ends the walk with the score where it has reached.
            if (share <= 0) break;

            // needed is the raw gain it takes to climb from here to the ceiling at this share. A
            // gain that fits lands partway; otherwise the point moves to the ceiling and the next
            // band takes over.
            double needed = (ceiling - at) / share;
            if (remaining <= needed) { value = at + remaining * share; remaining = 0; at = value; }
            else { value = ceiling; remaining -= needed; at = value; }
        }
        return Clamp(at);
    }

    /// <summary>
    /// How much of a gain actually landed on a score that now reads
    /// <paramref name="after"/>: the starting value that <see cref="Move"/> takes
    /// there is found by bisection, with the same bands, and the difference returned.
    /// </summary>
    public static double Gained(double after, double delta,
        IReadOnlyList<GainBand>? bands = null)
    {
        if (delta <= 0) return 0;                                    // only a gain is measured
        // Move never raises a score by more than the delta, so the start lies no lower than after
        // minus delta; that bounds the search from below.
        double before = Math.Max(0, Math.Min(100, after) - delta);

        // Edge uses 60 halvings to find either the lowest start whose move reaches after (lowest
        // true) or the highest start whose move stays at or under it (lowest false). Because Move
        // rounds to the hundredth, a small range of starts can land on the same score.
        double Edge(bool lowest)
        {
            double from = before, to = Math.Min(100, after);
            for (int i = 0; i < 60; i++)
            {
                double mid = (from + to) / 2;
                bool reaches = lowest ? Move(mid, delta, bands) >= after - 1e-9
                                      : Move(mid, delta, bands) <= after + 1e-9;
                if (reaches == lowest) to = mid; else from = mid;
            }
            return (from + to) / 2;
        }
        // The midpoint of that range stands for the starting value. Without bands, an after of 80
        // with a delta of 10 traces back to 75, so 5 is returned. The floor at zero keeps rounding
        // from reporting a negative gain.
        return Math.Max(0, Math.Round(after - (Edge(true) + Edge(false)) / 2, 2));
    }

    /// <summary>
    /// The reputation a finished trip earns or costs: the outcome's delta, a
    /// crash's penalty on top, or the landing's hard or smooth adjustment.
    /// </summary>
    public static double TripDelta(TripOutcome outcome, decimal penalty,
        FlightLog? lastFlight, ReputationOptions o)
    {
        // A free cancellation is salesmanship, not reliability; cancelling at a
        // penalty is no different in kind from a penalty.
        double delta = outcome == TripOutcome.Cancelled && penalty == 0
            ? o.FreeCancellationDelta
            : o.OutcomeDelta.GetValueOrDefault(outcome.ToString());
        if (lastFlight is null) return delta;            // nothing was flown

        // A crash counts whether it is flagged on the log or only recorded in the void reason,
        // matched case-insensitively.
        bool crashed = lastFlight.Crashed
            || (lastFlight.VoidReason?.Contains("crash", StringComparison.OrdinalIgnoreCase) ?? false);
        // A crash adds its penalty and skips the landing checks, so a crashed flight never also
        // earns a smooth-landing bonus.
        if (crashed) return delta + o.CrashDelta;

        // Landing adjustments apply only when the log has both a landing time and a measured
        // touchdown rate; if either is missing, the outcome's delta stands unchanged.
        if (lastFlight is { LandingUtc: { }, TouchdownVerticalSpeedFpm: { } rate })
        {
            // Hard is tested first and excludes smooth. Smooth needs the rate within
            // SmoothLandingFpm in either sign and no bounces, so a soft touchdown with one bounce
            // gets neither adjustment.
            if (IsHardLanding(rate, o)) delta += o.HardLandingDelta;
            else if (Math.Abs(rate) <= o.SmoothLandingFpm && lastFlight.Bounces == 0)
                delta += o.SmoothLandingDelta;
        }
        return delta;
    }

    /// <summary>
    /// A HardLandingFpm of zero or less turns the check off. Otherwise only the rate's size is
    /// compared, so −600 and 600 are treated alike.
    /// </summary>
    public static bool IsHardLanding(double rateFpm, ReputationOptions o)
        => o.HardLandingFpm > 0 && Math.Abs(rateFpm) >= o.HardLandingFpm;

    /// <summary>
    /// The drift back toward the starting score by how long nothing was flown:
    /// <see cref="ReputationOptions.DriftPerMonth"/> a month, always heading back to
    /// <see cref="ReputationOptions.Start"/> and stopping there.
    /// </summary>
    public static double Drift(double value, TimeSpan since, ReputationOptions o)
    {
        if (!double.IsFinite(value)) return o.Start;     // a lost reading must not poison the row
        if (since <= TimeSpan.Zero) return value;        // a clock that stepped back
        // 30.4 days stand for a month: at 2 a month, 45.6 idle days repay 3, taking 60 to 57 when
        // the start is 50.
        double repay = o.DriftPerMonth * since.TotalDays / 30.4;
        // Max and Min stop the drift at the start, so a long gap never carries the score past it.
        return value > o.Start
            ? Math.Max(o.Start, value - repay)
            : Math.Min(o.Start, value + repay);
    }

    public static decimal LoanRateAdjust(double average, ReputationOptions o)
        => RateAdjust(average, o.Start, o.LoanRateAtBest, o.LoanRateAtWorst);

    public static decimal AircraftLoanRateAdjust(double average, ReputationOptions o)
        => RateAdjust(average, o.Start, o.AircraftLoanRateAtBest, o.AircraftLoanRateAtWorst);

    /// <summary>
    /// Linear on each side of the start: above it the best-case figure is scaled by the distance
    /// toward 100, below it the worst-case figure by the distance toward 0. With start 50 and
    /// atBest 2.00, an average of 75 gives 1.00. Max(1, …) keeps a start of 0 or 100 from dividing
    /// by zero.
    /// </summary>
    private static decimal RateAdjust(double average, double start,
        decimal atBest, decimal atWorst)
        => average >= start
            ? Math.Round(atBest * (decimal)((average - start) / Math.Max(1, 100 - start)), 2)
            : Math.Round(atWorst * (decimal)((start - average) / Math.Max(1, start)), 2);

    /// <summary>
    /// Any group not named, not only VIP itself, reads as VIP in the refusal message.
    /// </summary>
    public static string GroupName(ClientGroup g) => g switch
    {
        ClientGroup.Corporate => "corporate",
        ClientGroup.Sports => "sports",
        ClientGroup.Medical => "medical",
        _ => "VIP",
    };

    /// <summary>
    /// The reputation <paramref name="job"/> needs of the booking company — the
    /// premium floor, and the strongest class floor among those whose rate key
    /// names a class the trip's minimum class meets.
    /// </summary>
    public static double Required(Trip job, ReputationOptions o)
    {
        // Begins at the premium floor or zero, then rises to the highest class floor that applies.
        // With floors 20 and 40 both met the answer is 40; with none met it stays at the premium
        // floor.
        double required = job.IsPremium ? o.PremiumMin : 0;
        foreach (var (key, floor) in o.ClassMin)
            if (job.MinClass >= ClassProfiles.FromRateKey(key))
                required = Math.Max(required, floor);
        return required;
    }

    /// <summary>
    /// The reason a client refuses the sale, or null when the bar is met or the
    /// company is a sandbox.
    /// </summary>
    public static string? FloorBlocker(Trip job, Company company, ReputationOptions o)
    {
        // A sandbox company is never refused, whatever its score.
        if (company.IsSandbox) return null;
        double required = Required(job, o);
        // The score against the client's own group.
        double reading = company.Reputation(job.ClientGroup);
        // Only a requirement strictly above the reading refuses, so a score equal to the bar
        // passes.
        if (!(required > reading)) return null;
        return $"This client needs a reputation of {required:0} with {GroupName(job.ClientGroup)} clients; yours is {reading:0}.";
    }

    /// <summary>
    /// What a good name adds to the payout: a share of the price growing from
    /// nothing at the starting reputation to
    /// <see cref="ReputationOptions.MaxPayoutBonusPercent"/> at 100, rounded to
    /// whole units; nothing at or below the start.
    /// </summary>
    public static decimal PayoutBonus(decimal price, double reputation, ReputationOptions o)
        => !(reputation <= o.Start)
            ? Math.Round(price * (decimal)(o.MaxPayoutBonusPercent / 100
                * (reputation - o.Start) / Math.Max(1, 100 - o.Start)), 0, MidpointRounding.AwayFromZero)
            : 0m;

    /// <summary>
    /// The odds, as a fraction, that a client books its next charter direct —
    /// off loyalty alone. Below <see cref="ReputationOptions.LoyalAt"/> there is
    /// no chance at all; above it the chance runs across
    /// <see cref="ReputationOptions.DirectBookingPercent"/> up to 100.
    /// </summary>
    public static double DirectBookingChance(double loyalty, ReputationOptions o)
    {
        double[]? band = o.DirectBookingPercent;
        // The band needs exactly two entries, a low and a high percent; any other shape, or
        // loyalty under LoyalAt, gives no chance.
        if (loyalty < o.LoyalAt || band is not { Length: 2 }) return 0;
        double scale = (loyalty - o.LoyalAt) / Math.Max(1, 100 - o.LoyalAt);
        // Linear between the two percents, then turned into a fraction. With LoyalAt 60 and
        // percents 10 and 50, a loyalty of 80 sits halfway and gives 0.30.
        return (band[0] + scale * (band[1] - band[0])) / 100;
    }

    /// <summary>
    /// The pilot's cut after the pilot's reputation: the base share scaled by a
    /// factor running linearly from the first percent at 0 to the second at 100.
    /// </summary>
    public static decimal PilotShare(decimal baseSharePercent, double pilotReputation,
        ReputationOptions o)
    {
        double[]? band = o.PilotShareFactorPercent;
        // Without exactly two factor percents, the base share passes through unchanged.
        if (band is not { Length: 2 }) return baseSharePercent;
        double factor = band[0] + (band[1] - band[0]) * pilotReputation / 100;
        // With factors 80 and 120, a reputation of 50 gives 100 percent and leaves the share as it
        // is, while 100 turns a base of 30 into 36.0. The result keeps one decimal.
        return Math.Round(baseSharePercent * (decimal)(factor / 100), 1);
    }
}
