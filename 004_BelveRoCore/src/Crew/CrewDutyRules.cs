/*
 * Checks a proposed duty against a crew's other duties and the limits in AiCrewDutyOptions, and
 * builds duties from flight legs. The limit helpers choose per-duty flying and duty limits from
 * the pilot count, and RestAfterHours sets the rest a duty earns. Check applies those limits, the
 * rest gaps, a rolling 24-hour flying total, the day off and the quarterly and yearly caps. Its
 * first refusal names a later start when it can, and EarliestStart follows these starts forward.
 * Planned merges legs into the duties that Check and Flown take.
 */
using System.Globalization;

namespace BelveRo.Core.Crew;

/// <summary>Duty-time rules checked against a crew's actual duties, in hours.</summary>
public static class CrewDutyRules
{
    /// <summary>
    /// One minute in hours, so a total that overshoots a limit by up to a minute still passes.
    /// </summary>
    private const double Slack = 1.0 / 60.0;   // a minute of rounding is not a breach

    /// <summary>More than two pilots up: the augmented scheme, limits set by the pilot count.</summary>
    public static bool Augmented(int pilots, AiCrewDutyOptions o)
        => pilots >= 3 && o.Augmented is { Enabled: true, AloftHours.Length: > 0 };

    /// <summary>Most hours a pilot may fly in 24, the whole crew counted.</summary>
    public static double FlightLimit(int pilots, AiCrewDutyOptions o)
        => Augmented(pilots, o)
            ? o.Augmented!.AloftHours[Math.Min(pilots - 3, o.Augmented.AloftHours.Length - 1)]
            : o.FlightHoursPer24 is { Length: > 0 } h ? h[Math.Clamp(pilots, 1, h.Length) - 1] : 8;

    /// <summary>Most hours a pilot may be on duty, the whole crew counted.</summary>
    public static double MaxDutyHours(int pilots, AiCrewDutyOptions o)
        => Augmented(pilots, o) && o.Augmented!.DutyHours.Length > 0
            ? o.Augmented.DutyHours[Math.Min(pilots - 3, o.Augmented.DutyHours.Length - 1)] : o.MaxDutyHours;

    /// <summary>Rest a duty earns, stretched once over the standard.
    /// The scheme reads the pilot count and how far past its limits the duty ran.</summary>
    public static double RestAfterHours(DutySpan duty, AiCrewDutyOptions o)
    {
        if (Augmented(duty.Pilots, o))
        {
            var a = o.Augmented!;
            // Augmented rest has two steps, with OverRestAfterMinutes as the threshold, and never
            // falls below MinRestHours.
            return Math.Max(o.MinRestHours, duty.OverLimitMinutes > a.OverRestAfterMinutes ? a.OverRestHours : a.RestAfterHours);
        }
        // A duty within its limits, or with no delay bands, earns exactly the minimum rest.
        if (duty.OverLimitMinutes <= 0 || o.DelayRestHours.Length == 0) { return o.MinRestHours; }

        // Each band's minutes cap and the hours it gives, the longest band catching the rest.
        for (var i = 0; i < o.DelayOverMinutes.Length && i < o.DelayRestHours.Length; i++)
        {
            // With DelayOverMinutes [30, 60] and DelayRestHours [12, 14, 16], 45 minutes over
            // fails the first band and fits the second, giving 14 hours. The loop stops at the
            // shorter array.
            if (duty.OverLimitMinutes <= o.DelayOverMinutes[i]) { return Math.Max(o.MinRestHours, o.DelayRestHours[i]); }
        }
        // Past every band, as at 90 minutes in the example above, the last rest entry applies.
        return Math.Max(o.MinRestHours, o.DelayRestHours[^1]);
    }

    /// <summary>When the crew are rested: the latest end of a duty plus its rest;
    /// null when the crew have no duties to go on.</summary>
    public static DateTime? RestedFromUtc(IEnumerable<DutySpan> duties, AiCrewDutyOptions o)
    {
        DateTime? from = null;
        foreach (var d in duties)
        {
            // Each duty's rest is worked out from its own pilot count and over-limit minutes.
            var rested = d.EndUtc.AddHours(RestAfterHours(d, o));
            if (from == null || rested > from) { from = rested; }
        }
        return from;
    }

    /// <summary>How long past the limits a duty ran, whichever of flying or duty time is worse.</summary>
    public static double OverLimitMinutes(DutySpan duty, int pilots, AiCrewDutyOptions o)
        => Math.Max(0, Math.Max(duty.Hours - MaxDutyHours(pilots, o), duty.FlightHours - FlightLimit(pilots, o)) * 60);

    /// <summary>Whether a crew's duties already made and planned fit a duty: a duty must not overlap another
    /// and needs rest after the previous one before it and before the next, and must keep the flying limits,
    /// the day off, and the quarter's and year's hours; pilots is the crew's count.</summary>
    public static DutyVerdict Check(IReadOnlyList<DutySpan> others, DutySpan duty, int pilots, AiCrewDutyOptions o)
    {
        // The checks run in order and the first failure is returned, so a refusal's offered start
        // only clears that one rule. Later rules are tried again by the caller.
        var c = CultureInfo.InvariantCulture;
        var flightLimit = FlightLimit(pilots, o);
        var dutyLimit = MaxDutyHours(pilots, o);

        // One duty under the limits of the crew.
        if (duty.Hours > dutyLimit + Slack)
        { return new DutyVerdict(false, string.Create(c, $"{duty.Hours:0.#} h on duty, past {dutyLimit:0} h"), null); }
        if (duty.FlightHours > flightLimit + Slack)
        { return new DutyVerdict(false, string.Create(c, $"{duty.FlightHours:0.#} h flying, over the {flightLimit:0} h limit"), null); }

        // The checked duty's rest follows the crew count passed in, not the count stored in the
        // span. Other duties keep their own counts.
        var restHours = RestAfterHours(duty with { Pilots = pilots }, o);

        // With the duties already on the roster.
        foreach (var d in others.OrderBy(d => d.StartUtc))
        {
            if (d.EndUtc > duty.StartUtc && d.StartUtc < duty.EndUtc)
            {
                // An overlap offers the end of the clashing duty plus its rest as the next start.
                return new DutyVerdict(false, "on duty already then", d.EndUtc.AddHours(RestAfterHours(d, o)));
            }
            // The minute taken off the rest lets a start one minute early pass.
            if (d.EndUtc <= duty.StartUtc && duty.StartUtc < d.EndUtc.AddHours(RestAfterHours(d, o)) - TimeSpan.FromMinutes(1))
            { return new DutyVerdict(false, string.Create(c, $"resting until {d.EndUtc.AddHours(RestAfterHours(d, o)):dd MMM HH:mm}Z"), d.EndUtc.AddHours(RestAfterHours(d, o))); }
            // A later duty too close after this one offers no new start, because moving this duty
            // later only shrinks the gap.
            if (d.StartUtc >= duty.EndUtc && d.StartUtc < duty.EndUtc.AddHours(restHours) - TimeSpan.FromMinutes(1))
            { return new DutyVerdict(false, string.Create(c, $"too close to the duty at {d.StartUtc:dd MMM HH:mm}Z"), null); }
        }

        var all = others.Append(duty).OrderBy(d => d.EndUtc).ToList();
        // The anchors are every duty end from this duty's end up to a day later, this duty's own
        // end among them, so each 24-hour window this duty falls in is summed.
        foreach (var anchor in all.Where(d => d.EndUtc >= duty.EndUtc && d.EndUtc <= duty.EndUtc.AddHours(24)).Select(d => d.EndUtc))
        {
            // Flown in the 24 hours up to each duty end within a day after this duty.
            var used = all.Where(d => d.EndUtc > anchor.AddHours(-24) && d.EndUtc <= anchor).ToList();
            var inDay = used.Sum(d => d.FlightHours);
            if (inDay > flightLimit + Slack)
            {
                var oldest = used.Where(d => d != duty).OrderBy(d => d.EndUtc).FirstOrDefault();
                // The offered start places this duty's end a day after the oldest other duty in
                // the window, which drops that duty from the window. If a 6-hour leg ended at
                // 10:00 and a 3-hour leg ends at 20:00 against an 8-hour limit, the 9 hours fail,
                // and the new start lands the end at 10:00 the next day.
                var free = oldest != default ? oldest.EndUtc.AddHours(24) - TimeSpan.FromHours(duty.Hours) : (DateTime?)null;
                return new DutyVerdict(false, string.Create(c, $"{inDay:0.#} h flying in 24 h, over {flightLimit:0} h"), free is { } f && f > duty.StartUtc ? f : null);
            }
        }

        // A day off in the days before the duty: a stretch without work or flying,
        // as long as the options ask, taken anywhere in the days that count.
        if (o.DayOffEveryDays > 0 && o.DayOffHours > 0)
        {
            // The window runs DayOffEveryDays back from this duty's end.
            var from = duty.EndUtc.AddDays(-o.DayOffEveryDays);
            var covered = all.Where(d => d.EndUtc > from && d.StartUtc < duty.EndUtc).OrderBy(d => d.StartUtc).ToList();
            var free = 0.0; var cursor = from;
            foreach (var d in covered)
            {
                // The cursor holds the latest end so far, so overlapping duties never yield a
                // negative or false gap. Since this duty is in the list, the gap just before it
                // counts.
                free = Math.Max(free, (d.StartUtc - cursor).TotalHours);
                if (d.EndUtc > cursor) { cursor = d.EndUtc; }
            }
            if (free < o.DayOffHours - Slack)
            {
                var last = others.Where(d => d.EndUtc <= duty.StartUtc).OrderByDescending(d => d.EndUtc).FirstOrDefault();
                // Offers DayOffHours after the last duty that ended before this start, so that gap
                // alone can give the day off.
                var free2 = last != default ? last.EndUtc.AddHours(o.DayOffHours) : (DateTime?)null;
                return new DutyVerdict(false, "due a day off", free2 is { } f && f > duty.StartUtc ? f : null);
            }
        }

        // Flying in the quarter, the two quarters, and the year.
        var quarter = QuarterStart(duty.StartUtc);
        // The two-quarter window covers the previous quarter and the current one, and nextTwo is
        // the start of the following quarter, which is offered as the restart for either cap.
        var twoQuarters = quarter.AddMonths(-3);
        var nextTwo = quarter.AddMonths(3);
        if (o.QuarterHours > 0 && Flown(quarter, nextTwo) is var q && q > o.QuarterHours + Slack)
        { return new DutyVerdict(false, string.Create(c, $"past the quarter's {o.QuarterHours:N0} h of flying"), nextTwo); }
        if (o.TwoQuartersHours > 0 && Flown(twoQuarters, nextTwo) is var two && two > o.TwoQuartersHours + Slack)
        { return new DutyVerdict(false, string.Create(c, $"past two quarters' {o.TwoQuartersHours:N0} h of flying"), nextTwo); }
        // The yearly cap counts calendar-year flying and offers the next first of January.
        var yearStart = new DateTime(duty.StartUtc.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        if (o.YearHours > 0 && Flown(yearStart, yearStart.AddYears(1)) is var year && year > o.YearHours + Slack)
        { return new DutyVerdict(false, string.Create(c, $"past the year's {o.YearHours:N0} h of flying"), yearStart.AddYears(1)); }

        return DutyVerdict.Fits;

        // Sorts duties by start into the half-open range, this duty included.
        double Flown(DateTime fromUtc, DateTime toUtc)
            => all.Where(d => d.StartUtc >= fromUtc && d.StartUtc < toUtc).Sum(d => d.FlightHours);
    }

    /// <summary>The earliest start at or after fromUtc where a duty of these hours fits, walked forward past each refusal;
    /// null when no later start is offered or the tries run out.</summary>
    public static DateTime? EarliestStart(IReadOnlyList<DutySpan> others, DateTime fromUtc, double dutyHours, double flightHours, int pilots, AiCrewDutyOptions o, int maxTries = 20)
    {
        var t = fromUtc;
        for (var i = 0; i < maxTries; i++)
        {
            // The trial span's last two fields are zero. Limits come from the pilots argument, not
            // the span.
            var v = Check(others, new DutySpan(t, t.AddHours(dutyHours), flightHours, 0, 0), pilots, o);
            if (v.Ok) { return t; }
            // The search stops when a refusal offers no start or one not later than the current
            // try, so it always moves forward. After maxTries refusals it gives up.
            if (v.FreeFromUtc == null || v.FreeFromUtc <= t) { return null; }
            t = v.FreeFromUtc.Value;
        }
        return null;
    }

    /// <summary>Hours flown in the last day, in this quarter, and in the year (UTC).</summary>
    public static (double Day, double Quarter, double Year) Flown(IEnumerable<DutySpan> duties, DateTime nowUtc)
    {
        var list = duties.ToList();
        var quarter = QuarterStart(nowUtc);
        var year = new DateTime(nowUtc.Year, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // The day total takes the full flight hours of any duty overlapping the last 24 hours. The
        // quarter and year totals count duties by a start no later than now.
        return (list.Where(d => d.EndUtc > nowUtc.AddHours(-24) && d.StartUtc <= nowUtc).Sum(d => d.FlightHours),
                list.Where(d => d.StartUtc >= quarter && d.StartUtc <= nowUtc).Sum(d => d.FlightHours),
                list.Where(d => d.StartUtc >= year && d.StartUtc <= nowUtc).Sum(d => d.FlightHours));
    }

    /// <summary>The start of the calendar quarter containing this instant (UTC).</summary>
    public static DateTime QuarterStart(DateTime utc) => new(utc.Year, ((utc.Month - 1) / 3) * 3 + 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>The plan's legs as duties, a leg starting within the minimum rest after the last one counted as part of it.</summary>
    public static IReadOnlyList<DutySpan> Planned(IEnumerable<(DateTime StartUtc, DateTime EndUtc, double FlightHours)> legs, AiCrewDutyOptions o)
        => Planned(legs.Select(l => (l.StartUtc, l.EndUtc, l.FlightHours, 0)), o);

    /// <summary>As above, every duty carrying its crew's pilots, the most of its legs.</summary>
    public static IReadOnlyList<DutySpan> Planned(IEnumerable<(DateTime StartUtc, DateTime EndUtc, double FlightHours, int Pilots)> legs, AiCrewDutyOptions o)
    {
        var duties = new List<DutySpan>();
        foreach (var l in legs.OrderBy(l => l.StartUtc))
        {
            // Legs are sorted by start first, so each leg is compared only with the duty built so
            // far.
            if (duties.Count > 0 && (l.StartUtc - duties[^1].EndUtc).TotalHours < o.MinRestHours)
            {
                var merged = duties[^1];
                // A merged duty keeps the later end, adds the leg's flying and takes the larger
                // pilot count, so a short leg inside a longer one does not pull the end back.
                duties[^1] = merged with { EndUtc = l.EndUtc > merged.EndUtc ? l.EndUtc : merged.EndUtc, FlightHours = merged.FlightHours + l.FlightHours, Pilots = Math.Max(merged.Pilots, l.Pilots) };
            }
            else
            { duties.Add(new DutySpan(l.StartUtc, l.EndUtc, l.FlightHours, 0, l.Pilots)); }
        }
        return duties;
    }
}
