/*
 * Static rules for crew pay, readiness and trip counts, with no shared mutable state. Pay starts
 * from a yearly salary (PerPilotYearly, or YearlyFor via CaptainYearly and FirstOfficerYearly).
 * Pay scales it by career hours into a monthly and a day rate, and the quick-hire methods add a
 * premium to that day rate. Available combines hired status, InTraining and QuickHireEndsUtc. The
 * two NotAboard checks run their tests in a fixed order and return the first failure's message, or
 * null. ReliefPilotsNeeded, NightsAway and DaysToPay turn a leg's times into counts.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Pilot;

namespace BelveRo.Core.Crew;

/// <summary>Pay and hiring rules.</summary>
public static class CrewRules
{
    /// <summary>How a crew member travels to the airport a leg starts from.</summary>
    public const string ByAirline = "by airline";

    /// <summary>
    /// One minute in hours, so a leg that overruns a threshold by a minute or less still counts as
    /// at the threshold, not past it.
    /// </summary>
    private const double RoundingTolerance = 1.0 / 60;

    /// <summary>The rating codes in a semicolon-separated list.</summary>
    public static IReadOnlySet<string> Ratings(string codes)
        => codes.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToHashSet();

    /// <summary>
    /// What one pilot of the type is paid over a year: the first officer's wage for a type with a two-pilot minimum
    /// crew, the captain's otherwise, and the recorded crew cost shared round the minimum crew as the fallback.
    /// </summary>
    public static decimal PerPilotYearly(AircraftType type, TypeCostOptions costs)
    {
        // With no cost options every salary is zero.
        if (costs == null) return 0m;
        // A missing MinCrew counts as one pilot, so the captain's salary is picked.
        var salary = type.MinCrew.GetValueOrDefault(1) >= 2 ? costs.FirstOfficerSalaryPerYear : costs.CaptainSalaryPerYear;
        // A zero or negative chosen salary falls back to the crew cost per seat; the Math.Max
        // guards a MinCrew of zero. Example: crew cost 120000 with MinCrew 2 gives 60000.
        return salary > 0m ? salary : costs.CrewSalaryPerYear / Math.Max(1, type.MinCrew.GetValueOrDefault(1));
    }

    /// <summary>Monthly pay scaled on a career of hours already flown, and the day rate that follows from it.</summary>
    public static CrewPay Pay(decimal perPilotYearly, double totalHours, CrewOptions o)
    {
        int lo, hi;
        var experience = o.TotalHours;
        // The hours range is used only when exactly two bounds are given; anything else falls back
        // to 1000 to 10000.
        if (experience != null && experience.Length == 2) { (lo, hi) = (experience[0], experience[1]); }
        else { lo = 1000; hi = 10000; }
        double from, to;
        var factor = o.ExperiencePayFactor;
        // Without exactly two factors, both ends are 1.0, so experience leaves the pay unchanged.
        if (factor != null && factor.Length == 2) { (from, to) = (factor[0], factor[1]); }
        else { from = to = 1.0; }
        // Share of the way through the hours range, clamped to 0..1; an empty or inverted range
        // gives 0, so the lower factor applies. Example: 5500 hours in 1000..10000 gives 0.5.
        var experienced = hi > lo ? Math.Clamp((totalHours - lo) / (hi - lo), 0, 1) : 0;
        // Linear interpolation between the two factors, rounded to whole units with halves away
        // from zero. Example: 60000 a year with factors 0.8 to 1.2 at 0.5 gives 5000 times 1.0,
        // which is 5000.
        var monthly = Math.Round(perPilotYearly / 12 * (decimal)(from + experienced * (to - from)), 0, MidpointRounding.AwayFromZero);
        // The day rate is taken from the already rounded monthly figure: 5 percent of 5000 gives
        // 250.
        return new CrewPay(monthly, Math.Round(monthly * (decimal)o.DayRatePercentOfMonthly / 100m, 0, MidpointRounding.AwayFromZero));
    }

    /// <summary>A pilot hired for a flight: the day rate with the quick-hire premium.</summary>
    public static decimal QuickHireDayPay(decimal dayRate, CrewOptions o)
        => Math.Round(dayRate * (1m + (decimal)o.QuickHirePremiumPercent / 100m), 0, MidpointRounding.AwayFromZero);

    /// <summary>An hour of a quick hire: his day rate over the hours of his day, with the same premium.</summary>
    public static decimal QuickHireHourly(decimal dayRate, CrewOptions o)
        => Math.Round(dayRate / (decimal)Math.Max(1d, o.QuickHireHoursPerDay)
            * (1m + (decimal)o.QuickHirePremiumPercent / 100m), 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The end of a quick hire's time, the fixed minimum or his day's end if later, or null for a crew on a monthly
    /// contract, who covers until stood down.
    /// </summary>
    public static DateTime? QuickHireEndsUtc(CrewMember c, CrewOptions o)
        => c.Contract == CrewContract.QuickHire && c.HiredUtc is { } from
            ? (c.DayEndsUtc is { } ends && ends > from.AddHours(o.QuickHireHours) ? ends : from.AddHours(o.QuickHireHours))
            : null;

    /// <summary>Hired, past any training course, and still within a hire day if he is a quick hire.</summary>
    public static bool Available(CrewMember c, CrewOptions o, DateTime nowUtc)
        => c.Status == CrewStatus.Hired && !InTraining(c, nowUtc)
            && (o == null || QuickHireEndsUtc(c, o) is not { } ends || nowUtc < ends);

    /// <summary>True while the crew is on a course.</summary>
    public static bool InTraining(CrewMember c, DateTime nowUtc)
        => c.TrainingUntilUtc is { } t && nowUtc < t;

    /// <summary>Everything against the second in command flying, or null if there is none in hand.</summary>
    public static string FirstOfficerNotAboard(CrewMember fo, string fromIcao, DateTime nowUtc, CrewOptions o)
    {
        var us = System.Globalization.CultureInfo.InvariantCulture;
        if (fo == null) return "No first officer: seat one who is there, or quick hire one.";
        // Training is tested before Available, which would also fail for a crew on a course, so
        // the course message wins over the run-out one.
        if (InTraining(fo, nowUtc)) return string.Create(us, $"{fo.Name}, first officer, is on a course until {fo.TrainingUntilUtc:dd MMM}.");
        // With training ruled out, this catches a crew whose status is not Hired or a quick hire
        // past his end; with null options the end time is not checked.
        if (!Available(fo, o, nowUtc)) return $"{fo.Name}'s time as first officer has run out.";
        // Airport codes are compared ignoring case.
        if (!string.Equals(fo.LocationIcao, fromIcao, StringComparison.OrdinalIgnoreCase))
            return $"{fo.Name}, first officer, is at {fo.LocationIcao}, not {fromIcao}.";
        // An arrival still in the future means he is travelling in and not yet there; a past or
        // missing arrival means he is already at the airport. Invariant culture keeps the day
        // names and times in one format.
        return fo.ArrivesUtc is { } arrives && arrives > nowUtc
            ? string.Create(us, $"{fo.Name}, first officer, lands at {fromIcao} {arrives:ddd HH:mm}Z {ByAirline}.")
            : null;
    }

    /// <summary>
    /// How many relief pilots a leg needs, or minus one if the aircraft may not fly it with an augmented crew. Zero
    /// while the augmented crew rule is off, for a short leg, or for an aircraft that flies single-pilot anyway.
    /// </summary>
    public static int ReliefPilotsNeeded(double flightHours, AircraftType type, AiCrewDutyOptions o)
    {
        var a = o.Augmented;
        // A leg within a minute of FromFlightHours needs no relief pilot.
        if (!a.Enabled || !NeedsFirstOfficer(type) || flightHours <= a.FromFlightHours + RoundingTolerance) return 0;
        // An empty class list lets every class fly augmented.
        if (a.Classes.Length > 0 && !a.Classes.Contains(type.Class)) return -1;
        // A leg longer than the flight limit for the largest allowed crew, plus the minute's
        // tolerance, cannot be flown at all.
        if (flightHours > CrewDutyRules.FlightLimit(a.MaxPilots, o) + RoundingTolerance) return -1;
        // Example: with four pilots from 12 hours, a 12.01-hour leg (under a minute over) needs
        // one relief pilot and a 12.1-hour leg needs two.
        return flightHours > a.FourPilotsFromFlightHours + RoundingTolerance ? 2 : 1;
    }

    /// <summary>Everything against a relief pilot flying, or null if there is one in hand.</summary>
    public static string ReliefPilotNotAboard(CrewMember relief, int seat, string fromIcao, DateTime nowUtc, CrewOptions o)
    {
        var us = System.Globalization.CultureInfo.InvariantCulture;
        // The second relief seat asks for a regular hire, the first for a quick hire.
        if (relief == null)
            return seat > 1 ? "No second relief pilot: seat one who is there, or hire one." : "No relief pilot: seat one who is there, or quick hire one.";
        // The checks run in the same order as for a first officer, so the course message comes
        // before the run-out one.
        if (InTraining(relief, nowUtc)) return string.Create(us, $"{relief.Name}, relief pilot, is on a course until {relief.TrainingUntilUtc:dd MMM}.");
        if (!Available(relief, o, nowUtc)) return $"{relief.Name}'s time as relief pilot has run out.";
        if (!string.Equals(relief.LocationIcao, fromIcao, StringComparison.OrdinalIgnoreCase))
            return $"{relief.Name}, relief pilot, is at {relief.LocationIcao}, not {fromIcao}.";
        return relief.ArrivesUtc is { } arrives && arrives > nowUtc
            ? string.Create(us, $"{relief.Name}, relief pilot, lands at {fromIcao} {arrives:ddd HH:mm}Z {ByAirline}.")
            : null;
    }

    /// <summary>One attribute's effect: 3 is neutral, 5 is positive, 1 negative, scaled by CopilotEffectPercent.</summary>
    public static double Effect(int attribute, CrewOptions o)
        => o.CopilotEffectPercent / 100.0 * ((Math.Clamp(attribute, 1, 5) - 3) / 2.0);

    /// <summary>A factor below one for a crew above the neutral score, above one for a crew below it.</summary>
    public static double WearFactor(int discipline, CrewOptions o) => 1.0 - Effect(discipline, o);

    /// <summary>
    /// Mirrors WearFactor for the service score. Example: with a 10 percent effect, a score of 5
    /// gives 0.9 and a score of 1 gives 1.1.
    /// </summary>
    public static double ComfortFactor(int service, CrewOptions o) => 1.0 - Effect(service, o);

    /// <summary>A pay factor from the attributes' average, neutral at 3.</summary>
    public static decimal QualityPayFactor(int service, int discipline, CrewOptions o)
        => 1m + (decimal)(o.AttributePayPercentPerPoint / 100.0 * ((service + discipline) / 2.0 - 3));
    /// <summary>
    /// Example: at 5 percent per point, scores of 5, 4 and 3 average 4 and give 1.05; an average
    /// below 3 gives a factor below one.
    /// </summary>
    public static decimal QualityPayFactor(int service, int discipline, int handling, CrewOptions o)
        => 1m + (decimal)(o.AttributePayPercentPerPoint / 100.0 * ((service + discipline + handling) / 3.0 - 3));

    /// <summary>A captain's salary by the year, with the shared crew figure as the fallback.</summary>
    public static decimal CaptainYearly(AircraftType type, TypeCostOptions costs)
    {
        // With no cost options the salary is zero.
        if (costs == null) return 0m;
        // Same per-seat fallback as PerPilotYearly when no captain's salary is set.
        return costs.CaptainSalaryPerYear > 0m ? costs.CaptainSalaryPerYear
            : costs.CrewSalaryPerYear / Math.Max(1, type.MinCrew.GetValueOrDefault(1));
    }

    /// <summary>A second-in-command salary by the year, the captain's divided by 1.53 unless told otherwise.</summary>
    public static decimal FirstOfficerYearly(AircraftType type, TypeCostOptions costs)
    {
        // With no cost options the salary is zero.
        if (costs == null) return 0m;
        // decimal.Round with no mode rounds halves to even, unlike the away-from-zero rounding of
        // the pay methods. Example: a captain on 76500 gives 50000.
        return costs.FirstOfficerSalaryPerYear > 0m ? costs.FirstOfficerSalaryPerYear
            : decimal.Round(CaptainYearly(type, costs) / 1.53m, 0);
    }

    /// <summary>
    /// How many nights at the home's local night hour fall between two UTC moments, and the last of them, counting at
    /// most the given number.
    /// </summary>
    public static (int, DateTime?) NightsAway(DateTime fromUtc, DateTime toUtc, double homeLongitude, AiCrewOptions o, int most = 400)
    {
        // Local mean solar time at 240 seconds per degree, not a time zone: longitude -75 shifts
        // by -18000 seconds, that is minus five hours.
        var offset = TimeSpan.FromSeconds(Math.Round(homeLongitude * 240.0));
        // The night hour on the local date of the shifted start.
        var next = (fromUtc + offset + NightStartTolerance).Date.AddHours(o.NightAtLocalHour);
        // The hour must fall strictly after the start plus the one-second tolerance, or the next
        // day's is taken instead.
        if (next <= fromUtc + offset + NightStartTolerance) next = next.AddDays(1);
        var count = 0;
        DateTime? last = null;
        // Each night is shifted back to UTC, and the range includes toUtc. Example: at longitude 0
        // with the night at local midnight, a stay from day 1 at 10:00 to day 3 at 09:00 counts
        // two nights, the last at day 3 midnight.
        for (var night = next - offset; night <= toUtc && count < most; night = night.AddDays(1))
        {
            count++;
            last = night;
        }
        // If no night falls in the range, the result is zero with a null last night.
        return (count, last);
    }

    /// <summary>The salary by the year for a role.</summary>
    public static decimal YearlyFor(CrewRole role, AircraftType type, TypeCostOptions costs)
        => role == CrewRole.Captain ? CaptainYearly(type, costs) : FirstOfficerYearly(type, costs);

    /// <summary>The role a type demands: captain alone for a single-pilot type, a second in command for another.</summary>
    public static CrewRole RoleBefore(AircraftType mostDemanding)
        => mostDemanding != null && NeedsFirstOfficer(mostDemanding) ? CrewRole.FirstOfficer : CrewRole.Captain;

    /// <summary>A legacy flag with no role is a captain.</summary>
    public static bool CanCaptain(CrewMember c) => (c.Role ?? CrewRole.Captain) == CrewRole.Captain;

    /// <summary>
    /// A 1-5 attribute derived from the crew member's own id, two fair dice pooled, so it is read back as the same
    /// score on every screen.
    /// </summary>
    public static int AttributeFromId(Guid id, int stream)
    {
        // The seed comes from the id alone, so the same id always gives the same score.
        var seed = CrewDraws.SeedOf(id);
        // The draws use streams stream and stream+1, so attributes read from adjacent stream
        // numbers share a draw. Adding one before halving rounds a half up: dice of 2 and 5 give
        // 8/2 = 4.
        return ((int)(CrewDraws.Uniform(seed, stream) * 5) + 1 + (int)(CrewDraws.Uniform(seed, stream + 1) * 5) + 1 + 1) / 2;
    }

    /// <summary>A fresh 1-5 attribute, the average of two dice.</summary>
    public static int RollAttribute(Random random) => (random.Next(1, 6) + random.Next(1, 6) + 1) / 2;

    /// <summary>A type whose books call for a second in command on a real flight.</summary>
    public static bool NeedsFirstOfficer(AircraftType type) => type.MinCrew.GetValueOrDefault(1) >= 2;

    /// <summary>True if the ratings cover the aircraft, or it needs none.</summary>
    public static bool Rated(string ratings, AircraftRatingInfo info)
        => info == null || RatingRules.CanFly(Ratings(ratings), info);

    /// <summary>
    /// How many days of pay to record: from the last day paid (or block-out's day) through the aircraft's block-in day,
    /// inclusive, about one day for a day trip and more for a long haul or a positioning leg. Zero if those days are
    /// paid already.
    /// </summary>
    public static int DaysToPay(DateTime blockOutUtc, DateTime blockInUtc, DateTime? lastPaidDayUtc)
    {
        var first = blockOutUtc.Date;
        // A paid day on or after the block-out day moves the start to the day after it; an older
        // paid day changes nothing.
        if (lastPaidDayUtc is { } lastPaid && lastPaid.Date >= first) first = lastPaid.Date.AddDays(1);
        var last = blockInUtc.Date;
        // Both ends count. Example: block-out late on day 1 and block-in early on day 3 with day 1
        // already paid gives days 2 and 3, so 2. A block-in day already paid gives zero.
        return last >= first ? (int)(last - first).TotalDays + 1 : 0;
    }

    /// <summary>A second past the start, so a start right at the night hour does not count that night.</summary>
    public static readonly TimeSpan NightStartTolerance = TimeSpan.FromSeconds(1);
}
