/*
 * Rates a flight from its log on a one-to-five scale where lower means more comfortable. Rate
 * starts from a base, adds penalties for the ride, banking, g forces, pitch, cabin pressure
 * changes, speed warnings, a hard landing, a high cabin and comfort misses, takes off bonuses, and
 * collects a reason for each. Words, Average, Reward and Line then turn the clamped result into
 * text, a day's figure and a reputation and loyalty change. Shown flips the scale for display, so
 * Reward's ladder runs the opposite way to GoodAtOrBelow and BadAtOrAbove. The landing and cabin
 * helpers read the same ComfortOptions lines as Rate, so their words match the scoring.
 */
using System.Globalization;
using System.Linq;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Reputation;

/// <summary>Weights the factors a passenger can feel. By default every factor weighs one.</summary>
/// <param name="Notes">Added to the reasons in order, each when one of its factors counted in the rating.</param>
public sealed record ComfortWeights(double Ride = 1, double Bank = 1, double HighG = 1, double Pitch = 1, double CabinRate = 1, double Landing = 1, double Service = 1, IReadOnlyList<ComfortWeightNote>? Notes = null);

/// <summary>A passenger rating of a flight from one, the most comfortable, to five, with its words and reasons.</summary>
public sealed record ComfortRating(double Rating, string Words, IReadOnlyList<string> Reasons)
{
    /// <summary>How the rating is shown: five for the smoothest flight, turned the other way round.</summary>
    public double Shown => PassengerComfort.Shown(Rating);

    /// <summary>Whether the rating is good or bad by the options' flat lines.</summary>
    public bool IsGood(ComfortOptions o) => Rating <= o.GoodAtOrBelow;
    /// <summary>
    /// Both compare the raw rating, where lower is better; if the lines overlap, both can be true,
    /// and Reward checks IsGood first.
    /// </summary>
    public bool IsBad(ComfortOptions o) => Rating >= o.BadAtOrAbove;
}

/// <summary>Reads a flight log the way a passenger rates the trip, from the ride, bank, g forces, steep pitch, fast-moving cabin pressure, landing and cabin, and turns that into the reputation and loyalty it earns the carrier.</summary>
public static class PassengerComfort
{
    /// <summary>The soft requirement asking for a stand-up cabin.</summary>
    public const string StandUpRequest = "Stand-up cabin";

    /// <summary>The number the game shows for a rating, five for the smoothest flight.</summary>
    public static double Shown(double rating) => Math.Round(6 - rating, 1);

    /// <summary>The landing as a passenger says it: hard past the carrier's line, bounced, then very soft or soft under the comfort lines, then smooth or normal.</summary>
    public static string LandingWord(double rateFpm, int bounces, ReputationOptions reputation)
    {
        // The absolute value makes the sign of the touchdown speed irrelevant; hard is checked
        // before bounces, so a hard bounced landing reads "hard".
        double rate = Math.Abs(rateFpm);
        if (ReputationRules.IsHardLanding(rate, reputation)) return "hard";
        if (bounces > 0) return "bounced";
        if (SoftLanding(rate, bounces, reputation.Comfort) is { } soft) return soft.Word;
        // For example, with SmoothLandingFpm at 200, a 150 fpm landing that is above both soft
        // lines is "smooth", and the boundary itself counts as smooth.
        return rate <= reputation.SmoothLandingFpm ? "smooth" : "normal";
    }

    /// <summary>The bonus and word for a very soft or soft landing without bounces, or nothing.</summary>
    public static (double Amount, string Word)? SoftLanding(double rateFpm, int bounces, ComfortOptions o)
    {
        double rate = Math.Abs(rateFpm);
        if (bounces > 0) return null;
        // A line of zero or less switches that band off; very soft is tried first, so with lines
        // at 60 and 120 a 40 fpm touchdown is very soft and an 80 fpm one is soft.
        if (o.VerySoftLandingBelowFpm > 0 && rate < o.VerySoftLandingBelowFpm) return (o.VerySoftLandingBonus, "very soft");
        if (o.SoftLandingBelowFpm > 0 && rate < o.SoftLandingBelowFpm) return (o.SoftLandingBonus, "soft");
        return null;
    }

    /// <summary>The cabin altitude as a passenger says it: over the limit, best, good where the carrier has that line, then normal.</summary>
    public static string CabinWord(double cabinFt, ComfortOptions o) => cabinFt > o.CabinLimitFt ? "over"
        : cabinFt <= o.CabinBestBelowFt ? "best"
        : o.CabinGoodBelowFt > 0 && cabinFt <= o.CabinGoodBelowFt ? "good" : "normal";

    /// <summary>The limit and the lines under it as a passenger headline: "10,000 ft, best under 6,000", or the same with the good line between them when the carrier has one.</summary>
    public static string CabinLimitText(ComfortOptions o) => o.CabinGoodBelowFt > 0
        ? string.Format(CultureInfo.InvariantCulture, "{0:N0} ft; good under {1:N0}, best under {2:N0}", o.CabinLimitFt, o.CabinGoodBelowFt, o.CabinBestBelowFt)
        : string.Format(CultureInfo.InvariantCulture, "{0:N0} ft, best under {1:N0}", o.CabinLimitFt, o.CabinBestBelowFt);

    /// <summary>Whether the cabin is above the good line, or above the best line where the carrier has no good one.</summary>
    public static bool CabinNoticed(double cabinFt, ComfortOptions o) => cabinFt > (o.CabinGoodBelowFt > 0 ? o.CabinGoodBelowFt : o.CabinBestBelowFt);

    /// <summary>The tone of a landing word, for colouring the line it appears in.</summary>
    public static string LandingTone(string word) => word switch
    {
        "very soft" or "soft" or "smooth" => "Good",
        "hard" => "Bad",
        "bounced" => "Warn",
        _ => "",
    };

    /// <summary>The passengers' rating of a flight, or nothing when the log has no ride to judge. <paramref name="trip"/> and <paramref name="type"/> count a stand-up cabin that was asked for but is missing.</summary>
    public static ComfortRating? Rate(FlightLog log, ComfortOptions o, Trip? trip = null, AircraftType? type = null, double serviceFactor = 1, string? copilot = null, ComfortWeights? weights = null)
    {
        // Without a vertical ride figure there is no rating at all, even when the landing or cabin
        // was logged.
        if (log.RideVerticalRmsG is not { } primary) return null;
        var reasons = new List<string>();
        var w = weights ?? new();

        // Collects which factors actually changed the rating, so that weight notes are added only
        // for those factors.
        var counted = ComfortFactor.None;
        double Weigh(double term, double weight, ComfortFactor factor)
        {
            // Only terms passed through Weigh are tracked, so speed warnings, cabin altitude, the
            // stand-up cabin and cabin cleanliness can never trigger a note.
            if (Math.Abs(term) > 1e-9) counted |= factor;
            return term * weight;
        }
        // Both the warned share and the softening are clamped to zero to one, and their product is
        // the part of the ride taken away.
        double warned = Math.Clamp(log.RideWarnedShare ?? 0, 0, 1) * Math.Clamp(o.WarnedRideSoftening, 0, 1);
        // For example, a warned share of 0.5 and a softening of 0.5 give warned 0.25 and belted
        // √0.75 ≈ 0.866, so a 0.20 g primary is felt as about 0.173 g.
        double belted = Math.Sqrt(1 - warned), felt = primary * belted;
        // The ride up to the bumpy line and the lateral ride form the unweighted part, and neither
        // counts as a factor.
        double terms = o.Base + o.PerVerticalG * Math.Min(felt, o.BumpyRideRmsG) + o.PerLateralG * (log.RideLateralRmsG ?? 0) * belted;
        // Only the excess over BumpyRideRmsG takes the Ride weight: with the line at 0.15, felt
        // 0.20 and PerVerticalG 10, 1.5 stays unweighted and 0.5 is multiplied by Ride.
        double rating = terms + Weigh(o.PerVerticalG * Math.Max(0, felt - o.BumpyRideRmsG), w.Ride, ComfortFactor.Ride);
        // The reason uses the softened figure, so a warning can keep a rough ride below the bumpy
        // line.
        if (felt >= o.BumpyRideRmsG) reasons.Add(FormattableString.Invariant($"a bumpy ride ({felt:0.00} g rms)"));
        // This tests the unsoftened primary, so the warning is mentioned even when softening
        // brought the felt ride under the line; any count other than one, zero included, is
        // printed.
        if (warned > 0 && primary >= o.BumpyRideRmsG) reasons.Add(log.PassengerAnnouncements == 1
            ? "told to expect the turbulence" : $"told to expect the turbulence ({log.PassengerAnnouncements} calls)");

        // A duration under MinSecondsNoticed adds nothing, while one at or above it is charged in
        // full per minute: 90 s at 0.4 per minute adds 0.6 times the weight.
        if (log.SteepBankSeconds >= o.MinSecondsNoticed) { rating += Weigh(o.PerMinuteSteepBank * log.SteepBankSeconds / 60.0, w.Bank, ComfortFactor.Bank); reasons.Add(FormattableString.Invariant($"{log.SteepBankSeconds:0} s of steep banking")); }
        if (log.HighGSeconds >= o.MinSecondsNoticed) { rating += Weigh(o.PerMinuteHighG * log.HighGSeconds / 60.0, w.HighG, ComfortFactor.HighG); reasons.Add(FormattableString.Invariant($"{log.HighGSeconds:0} s of strong g forces")); }
        if (log.SteepPitchSeconds >= o.MinSecondsNoticed) { rating += Weigh(o.PerMinuteSteepPitch * log.SteepPitchSeconds / 60.0, w.Pitch, ComfortFactor.Pitch); reasons.Add(FormattableString.Invariant($"{log.SteepPitchSeconds:0} s of steep pitch")); }
        if (log.CabinRateSeconds >= o.MinSecondsNoticed) { rating += Weigh(o.PerMinuteCabinRate * log.CabinRateSeconds / 60.0, w.CabinRate, ComfortFactor.CabinRate); reasons.Add(FormattableString.Invariant($"{log.CabinRateSeconds:0} s of fast cabin pressure changes")); }
        // The three overspeed times are added together before the threshold, so several short
        // warnings can reach it together; this term is never weighted.
        double warned2 = log.OverspeedSeconds + log.FlapOverspeedSeconds + log.GearOverspeedSeconds;
        if (warned2 >= o.MinSecondsNoticed) { rating += o.PerMinuteSpeedWarning * warned2 / 60.0; reasons.Add(FormattableString.Invariant($"{warned2:0} s of speed warnings")); }
        // The landing is judged only when both a landing time and a touchdown rate were logged.
        if (log.LandingUtc is not null && log.TouchdownVerticalSpeedFpm is { } rate)
        {
            double abs = Math.Abs(rate);
            // Only the rate above LandingFeltAboveFpm is charged: 400 fpm over a 250 line at 0.5
            // per hundred adds 0.75; otherwise a soft landing subtracts its bonus.
            if (o.PerHundredFpmLanding > 0 && abs > o.LandingFeltAboveFpm) { rating += Weigh(o.PerHundredFpmLanding * (abs - o.LandingFeltAboveFpm) / 100.0, w.Landing, ComfortFactor.Landing); reasons.Add(FormattableString.Invariant($"a landing at {abs:0} fpm")); }
            else if (SoftLanding(abs, log.Bounces, o) is { } soft) { rating -= Weigh(soft.Amount, w.Landing, ComfortFactor.Landing); reasons.Add(FormattableString.Invariant($"a {soft.Word} landing at {abs:0} fpm")); }
        }
        // CabinAltitude returns nothing for a low unpressurised flight whose cabin followed it,
        // and then the cabin adds nothing.
        if (CabinAltitude(log, o) is { } cabin)
        {
            // Over the limit is charged per thousand feet above it; the best line is checked
            // before the good one, and a cabin between the good line and the limit adds nothing.
            if (cabin > o.CabinLimitFt) { rating += o.PerThousandFtOverCabinLimit * (cabin - o.CabinLimitFt) / 1000.0; reasons.Add("a cabin at " + cabin.ToString("N0", CultureInfo.InvariantCulture) + " ft"); }
            else if (cabin <= o.CabinBestBelowFt) { rating -= o.BestCabinBonus; reasons.Add("a low cabin, under " + o.CabinBestBelowFt.ToString("N0", CultureInfo.InvariantCulture) + " ft"); }
            else if (o.CabinGoodBelowFt > 0 && cabin <= o.CabinGoodBelowFt) { rating -= o.GoodCabinBonus; reasons.Add("a cabin under " + o.CabinGoodBelowFt.ToString("N0", CultureInfo.InvariantCulture) + " ft"); }
        }
        // The request is matched without regard to case, and the penalty applies only when the
        // aircraft type is known and StandUpCabin is false.
        if (trip?.SoftRequirements.Contains(StandUpRequest, StringComparison.OrdinalIgnoreCase) == true && type is not null && type.StandUpCabin is false)
        { rating += o.StandUpMissed; reasons.Add("no stand-up cabin, as asked"); }
        // The cleaning penalty and the extras credit come already worked out in the log and are
        // applied unweighted.
        if (log.UncleanCabinPenalty > 0) { rating += log.UncleanCabinPenalty; reasons.Add($"a cabin not cleaned for {log.FlightsSinceClean} flights"); }
        if (log.UnaskedCabinCredit > 0) { rating -= log.UnaskedCabinCredit; reasons.Add("a cabin with " + (log.UnaskedCabinExtras ?? "extras") + " on board"); }
        // Service credit and penalty share the Service weight, and each falls back to fixed words
        // when the log gives none.
        if (log.InflightCredit > 0) { rating -= Weigh(log.InflightCredit, w.Service, ComfortFactor.Service); reasons.Add(log.InflightCreditWords ?? "the cabin service"); }
        if (log.InflightPenalty > 0) { rating += Weigh(log.InflightPenalty, w.Service, ComfortFactor.Service); reasons.Add(log.InflightPenaltyWords ?? "the seatbelt sign"); }
        // Notes are added after every other reason, in list order, when any of their flag factors
        // counted.
        foreach (var note in w.Notes ?? [])
            if ((note.Factors & counted) != 0) reasons.Add(note.Words);
        // The factor scales the whole rating, base included, so below one improves it: 3.0 × 0.9
        // gives 2.7; factors within 0.001 of one are ignored.
        if (Math.Abs(serviceFactor - 1) > 0.001)
        {
            rating *= serviceFactor;
            reasons.Add(serviceFactor < 1 ? (copilot ?? "the first officer") + " looked after them well"
                : ((copilot ?? "the first officer") + " was poor with the cabin"));
        }
        // Clamping and rounding to a tenth come after the scaling, and the words are taken from
        // the clamped value.
        double clamped = Math.Round(Math.Clamp(rating, 1, 5), 1);
        return new ComfortRating(clamped, Words(clamped), reasons);
    }

    /// <summary>The words for a rating on the one-to-five scale.</summary>
    public static string Words(double rating) =>
        rating <= 1.5 ? "very comfortable" : rating <= 2.5 ? "comfortable" : rating <= 3.5 ? "neither comfortable nor uncomfortable" : rating <= 4.5 ? "uncomfortable" : "very uncomfortable";

    /// <summary>What a day's legs rate the day as together, the same reasons de-duplicated in the order the day gave them; a single leg is its own.</summary>
    public static ComfortRating? Average(IReadOnlyList<ComfortRating> legs)
    {
        // Non-finite ratings are dropped; an empty result returns null, and a single leg is
        // returned unchanged.
        var ratings = legs.Where(l => double.IsFinite(l.Rating)).ToList();
        if (ratings.Count <= 1) return ratings.FirstOrDefault();
        // A plain mean of the legs, clamped and rounded again, with reasons that appear in several
        // legs kept only once.
        double average = Math.Round(Math.Clamp(ratings.Average(l => l.Rating), 1, 5), 1);
        return new(average, Words(average), ratings.SelectMany(l => l.Reasons).Distinct().ToList());
    }

    /// <summary>The reputation and loyalty change one booking's rating earns the carrier.</summary>
    public static (double Reputation, double Loyalty) Reward(ComfortRating r, ComfortOptions o)
    {
        // A non-finite rating earns nothing either way.
        if (!double.IsFinite(r.Rating)) return (0, 0);
        // With no ladder, the flat good and bad lines decide, and a rating between them earns
        // nothing.
        if (o.Ladder.Count == 0)
            return r.IsGood(o) ? (o.GoodDelta, o.GoodLoyalty) : r.IsBad(o) ? (o.BadDelta, o.BadLoyalty) : (0, 0/* a middling flight says nothing */);
        double shown = r.Shown; // what the line says, five for the smoothest flight
        // Takes the highest step whose AtLeastShown the shown value reaches, with 1e-9 slack for
        // rounding, and otherwise the lowest step: with steps at 2, 3 and 4, shown 3.5 picks step
        // 3 and shown 1.5 picks step 2.
        var step = o.Ladder.Where(s => shown >= s.AtLeastShown - 1e-9).MaxBy(s => s.AtLeastShown) ?? o.Ladder.MinBy(s => s.AtLeastShown)!;
        return (step.Reputation, step.Loyalty);
    }

    /// <summary>The highest cabin altitude of the flight, or nothing when none was logged or the flight stayed at or under <see cref="ComfortOptions.UnpressurisedUpToFt"/> with the cabin following it within <see cref="ComfortOptions.CabinFollowsWithinFt"/>.</summary>
    public static double? CabinAltitude(FlightLog log, ComfortOptions o) => log.MaxCabinAltitudeFt is double cabin && cabin > 0
        && !(log.MaxAltitudeFt is double flown && flown <= o.UnpressurisedUpToFt && flown - cabin < o.CabinFollowsWithinFt) ? cabin : null;

    /// <summary>One passenger's survey answer for a booking's comment.</summary>
    public static string Line(ComfortRating r) =>
        FormattableString.Invariant($"Passengers found the flight {r.Words} ({r.Shown:0.0} of 5){(r.Reasons.Count > 0 ? ": " + string.Join(", ", r.Reasons) : "")}.");
}
