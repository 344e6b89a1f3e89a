/*
 * Works out each sector's times and fuel, then chains them into a crew trip plan. Times is the
 * building block: FerryHours uses its block hours, and PlanTrip calls it for every leg, running it
 * again whenever a start has to slide later for rest, a client's ready time or a pilot's duty
 * record. Across the legs, PlanTrip carries the open duty's start, its accrued flight, the ready
 * time and the last release, and it collects closed duties into a list. The final per-pilot
 * recheck runs only when no earlier issue was raised. ToMinute keeps times on whole minutes, and
 * Late formats a deadline overrun.
 */
using BelveRo.Core.Economy;

namespace BelveRo.Core.Crew;

/// <summary>
/// Turns a crew's legs and the aircraft's cruise speed and fuel burn into times a player can be held to:
/// when the crew reports, when the engines start, the hours a duty runs, and where the end of a day
/// sits against the duty table.
/// Pure functions, so a UI and tests can both read them.
/// </summary>
public static class CrewLegPlanner
{
    /// <summary>
    /// When one sector runs. Block time is distance over cruise times the distance factor, plus the
    /// taxi and climb allowance (the shared <see cref="BlockTimeOptions"/>); a report falls that many
    /// minutes before block-out, and the crew is released a set number of minutes after block-in.
    /// </summary>
    public static CrewLegTimes Times(double distanceNm, double cruiseKtas, DateTime blockOutUtc,
        BlockTimeOptions bt, AiCrewOptions o, double reportMinutes)
    {
        // Example with a distance factor of 1.1 and a 0.25 h allowance: 300 nm at 150 kt gives
        // 300/150*1.1+0.25 = 2.45 h. A zero or negative cruise leaves only the allowance.
        double blockHours = (cruiseKtas > 0 ? distanceNm / cruiseKtas * bt.DistanceFactor : 0)
                          + bt.TaxiClimbAllowanceHours;
        var taxiOut = System.TimeSpan.FromMinutes(o.TaxiOutMinutes);
        var taxiIn = System.TimeSpan.FromMinutes(o.TaxiInMinutes);
        // Airborne time is block minus both taxis, with a floor of 0.1 h (6 min) so a short sector
        // never flies zero or negative time. With 10 and 5 min taxis, 2.45 h becomes 2.2 h.
        var flight = System.TimeSpan.FromHours(Math.Max(blockHours - (o.TaxiOutMinutes + o.TaxiInMinutes) / 60.0, 0.1));
        // Block-out and landing are placed on whole minutes, so both ends of a sector -- and the
        // takeoff and landing that run on them -- agree to the minute (the underlying blocks carry
        // seconds out of cruise speed and distance factor).
        var blockOut = ToMinute(blockOutUtc);
        var reportUtc = blockOut.AddMinutes(-reportMinutes);
        var depOutUtc = blockOut + taxiOut;
        // The flight span carries seconds, so the landing is rounded up again to stay on a whole
        // minute.
        var arriveUtc = ToMinute(depOutUtc + flight);
        var blockInUtc = arriveUtc + taxiIn;
        return new CrewLegTimes(reportUtc, blockOut, depOutUtc, arriveUtc, blockInUtc,
            blockInUtc.AddMinutes(o.Duty.ReleaseMinutes));
    }

    /// <summary>A ferry leg the player launches themselves: the block to fly plus whatever ground a stop
    /// costs -- the turnaround, and the taxi and climb a non-stop splits into at every stop on the way.</summary>
    public static double FerryHours(double distanceNm, double cruiseKtas, double? nonstopNm,
        BlockTimeOptions bt, AiCrewOptions o)
    {
        // A non-positive distance or speed costs no time at all.
        if (distanceNm <= 0 || cruiseKtas <= 0) return 0;
        // Only BlockHours is read here, so the epoch block-out and zero report minutes just let
        // Times run.
        double hours = Times(distanceNm, cruiseKtas, DateTime.UnixEpoch, bt, o, 0).BlockHours
                       + o.TurnaroundMinutes / 60.0;
        // A missing or non-positive range, or a leg within range, adds no stops.
        if (nonstopNm is > 0 && distanceNm > nonstopNm)
        {
            // For 1000 nm with a 400 nm non-stop: ceil(2.5)-1 = 2 stops. Each stop adds a
            // turnaround and another taxi-and-climb allowance. An exact multiple, 800 nm, gives 1
            // stop.
            double stops = Math.Ceiling(distanceNm / nonstopNm.Value) - 1;
            hours += stops * (o.TurnaroundMinutes / 60.0 + bt.TaxiClimbAllowanceHours);
        }
        return hours;
    }

    /// <summary>The fuel a crew carries: enough to fly, the alternate, and the reserve at the
    /// end -- never more than the tanks hold.
    /// </summary>
    public static (double burnGal, double loadGal) Fuel(double blockHours, double alternateNm,
        double cruiseKtas, double burnGalPerHour, double? tankGal, BlockTimeOptions bt, AiCrewOptions o)
    {
        // Negative block hours burn nothing.
        double burn = Math.Max(0, blockHours) * burnGalPerHour;
        double altHours = cruiseKtas > 0 && alternateNm > 0
            ? alternateNm / cruiseKtas * bt.DistanceFactor : 0;
        // The alternate and reserve are burnt at the trip rate. Example: 2.45 h at 10 gal/h =
        // 24.5; a 60 nm alternate at 150 kt with factor 1.1 is 0.44 h; 45 min reserve gives 24.5 +
        // (0.44+0.75)*10 = 36.4 gal.
        double load = burn + (altHours + o.ReserveMinutes / 60.0) * burnGalPerHour;
        // The tank cap comes before rounding and can push the load below the burn, which PlanTrip
        // reports.
        if (tankGal is > 0) load = Math.Min(load, tankGal.Value);
        return (Math.Round(burn, 1), Math.Round(load, 1));
    }

    /// <summary>
    /// Plans a whole trip: leg by leg, in sequence order, the crew kept within the duty table, and an
    /// occupied leg checked against its deadline. Stops at a sector that alone breaks the flight limit.
    /// </summary>
    /// <param name="availableUtc">When the crew can first be ready (base start, or the last block-in).</param>
    /// <param name="pilotDuties">
    /// The duties every crew member already has, one list per pilot. The duty limits depend on how
    /// many pilots a duty carries.
    /// </param>
    /// <param name="ongoing">A duty already under way when the trip is planned: the first leg
    /// continues it.</param>
    public static CrewTripPlan PlanTrip(
        IReadOnlyList<CrewLegInput> legs, DateTime availableUtc, double cruiseKtas,
        double burnGalPerHour, double? tankGal,
        IReadOnlyList<IReadOnlyList<DutySpan>> pilotDuties,
        BlockTimeOptions bt, AiCrewOptions o, double reportMinutes, DutySpan? ongoing = null)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        int pilots = Math.Max(1, pilotDuties.Count);
        double flightLimit = CrewDutyRules.FlightLimit(pilots, o.Duty);
        double maxDuty = CrewDutyRules.MaxDutyHours(pilots, o.Duty);

        var planned = new List<CrewLegPlanned>();
        var duties = new List<DutySpan>();
        // Everything the crew flies at the time of one planned duty: the booked legs elsewhere, and the
        // duties this plan has already closed -- so the duty being placed is judged against the
        // whole accrual.
        IReadOnlyList<DutySpan> Others(int pilot)
        {
            // Builds a fresh array each call, so later additions to duties don't alter a list
            // already handed to CrewDutyRules.
            var a = pilot < pilotDuties.Count ? pilotDuties[pilot] : System.Array.Empty<DutySpan>(); var b = duties;
            var all = new DutySpan[a.Count + b.Count];
            int k = 0;
            foreach (var d in a) all[k++] = d;
            var rest = System.Runtime.InteropServices.CollectionsMarshal.AsSpan(b);
            rest.CopyTo(all.AsSpan(k));
            k += rest.Length;
            return all;
        }
        var issues = new List<string>();
        // With an ongoing duty, the first leg continues it: its start, flight hours and end carry
        // in as if this plan had flown them.
        DateTime? dutyStart = ongoing?.StartUtc;
        double dutyFlight = ongoing?.FlightHours ?? 0;
        var ready = availableUtc;
        var prevRelease = ongoing?.EndUtc ?? default;

        foreach (var leg in legs.OrderBy(l => l.Sequence))
        {
            // A leg can't start before the crew report, before the turn around the last one --
            // and not before the client is ready.
            var earliest = dutyStart is null ? ready.AddMinutes(reportMinutes) : ready.AddMinutes(o.TurnaroundMinutes);
            // A client ready later than the crew pushes block-out to that time.
            if (leg.ReadyFromUtc is { } r && r > earliest) earliest = r;
            // earliest is passed as block-out. With no duty open, block-out is ready plus
            // reportMinutes, so the report falls exactly at ready.
            var t = Times(leg.DistanceNm, cruiseKtas, earliest, bt, o, reportMinutes);

            // 1/60 h is one minute of slack for the minute rounding. The break stops all later
            // legs, but the duty still open is closed after the loop.
            if (t.BlockHours > flightLimit + 1.0 / 60) // a sector that alone breaks the flight limit (rounding slack)
            {
                issues.Add(string.Create(inv, $"{leg.FromIcao} → {leg.ToIcao}: {t.BlockHours:0.#} h flying, over the {flightLimit:0} h limit."));
                break;
            }

            // Close out the current duty at a rest, before the next sector would break the duty or the day.
            if (dutyStart is { } began)
            {
                // enough means the gap since the last release already counts as rest, so a new
                // duty begins whether or not the limits are reached.
                bool enough = t.ReportUtc - prevRelease >= System.TimeSpan.FromHours(o.Duty.MinRestHours);
                // over means the duty, measured from its start to this sector's release, would
                // pass the pilots' maximum, or its flight would pass the flight limit.
                bool over = t.ReleaseUtc - began > System.TimeSpan.FromHours(maxDuty)
                            || dutyFlight + t.BlockHours > flightLimit + 1.0 / 60;
                if (enough || over)
                {
                    var closed = new DutySpan(began, prevRelease, dutyFlight, 0, pilots);
                    duties.Add(closed);
                    dutyStart = null; dutyFlight = 0;
                    // The sector that broke the day waits out the rest the closed duty calls for.
                    if (over && !enough)
                    {
                        // Only when the limit broke without a rest: block-out moves to the
                        // previous release plus the rest the closed duty needs, plus
                        // reportMinutes, so the report lands at the end of that rest.
                        t = Times(leg.DistanceNm, cruiseKtas,
                            prevRelease.AddHours(CrewDutyRules.RestAfterHours(closed, o.Duty)).AddMinutes(reportMinutes),
                            bt, o, reportMinutes);
                    }
                    // A stopover can't depart before the client has boarded it.
                    if (leg.ReadyFromUtc is { } held && held > t.BlockOutUtc)
                        t = Times(leg.DistanceNm, cruiseKtas, held, bt, o, reportMinutes);
                }
            }

            // A new duty begins at the report of the sector that opens it.
            bool opensDuty = dutyStart is null;
            if (opensDuty)
            {
                var start = t.ReportUtc;
                // Nobody starts a duty during a rest: the duty moves later until it fits every
                // pilot's record.
                for (int p = 0; p < pilots; p++)
                {
                    // need is the whole duty, from report to release.
                    var need = t.ReleaseUtc - t.ReportUtc;
                    // The start only ever moves later, so each pilot is searched from the start
                    // the previous pilot settled on. The final pass below checks the finished
                    // duties again.
                    var fits = CrewDutyRules.EarliestStart(Others(p),
                        start, need.TotalHours, t.BlockHours, pilots, o.Duty, 20);
                    if (fits is null)
                    {
                        // When no start fits, Check gives the reason, and the plan returns at once
                        // with the legs and closed duties it has so far.
                        var why = CrewDutyRules.Check(Others(p),
                            new DutySpan(start, start.AddHours(need.TotalHours),
                                         t.BlockHours, 0, pilots), pilots, o.Duty).Why;
                        issues.Add($"{leg.FromIcao} → {leg.ToIcao}: " +
                                   $"{why ?? "past the crew's duty limits"}.");
                        return new CrewTripPlan(planned, duties, issues);
                    }
                    if (fits > start) start = fits.Value;
                }
                // The sector is shifted so its report falls on the agreed start.
                if (start > t.ReportUtc)
                    t = Times(leg.DistanceNm, cruiseKtas, start.AddMinutes(reportMinutes), bt, o, reportMinutes);
                dutyStart = t.ReportUtc;
            }

            var (burn, load) = Fuel(t.BlockHours, leg.AlternateNm, cruiseKtas, burnGalPerHour, tankGal, bt, o);
            // This holds only when the tank cap cut the load.
            if (load < burn)
                issues.Add(string.Create(inv, $"{leg.FromIcao} → {leg.ToIcao} burns {burn:N0} gal; the tanks hold {load:N0}."));
            // Only occupied legs have their deadline checked, and the check is against block-in,
            // not landing.
            if (leg.Occupied && leg.DeadlineUtc is { } due && t.BlockInUtc > due)
                issues.Add(string.Create(inv, $"{leg.FromIcao} → {leg.ToIcao} lands {Late(t.BlockInUtc - due)} past the client's deadline."));

            planned.Add(new CrewLegPlanned(leg, t, burn, load, opensDuty));
            // The accruals feed the turnaround, rest and limit tests for the next leg.
            dutyFlight += t.BlockHours;
            ready = t.BlockInUtc;
            prevRelease = t.ReleaseUtc;
        }
        // Closes the trailing duty, including one left open by the break above.
        if (dutyStart is { } tail)
            duties.Add(new DutySpan(tail, prevRelease, dutyFlight, 0, pilots));

        // Every duty is checked once more against everything else each pilot flies, the plan's
        // other duties included.
        for (int i = 0; i < duties.Count && issues.Count == 0; i++)
        {
            for (int p = 0; p < pilots; p++)
            {
                var others = new List<DutySpan>();
                if (p < pilotDuties.Count) others.AddRange(pilotDuties[p]);
                // Duty i is left out of its own comparison set.
                others.AddRange(duties.Where((_, j) => j != i));
                var v = CrewDutyRules.Check(others, duties[i], pilots, o.Duty);
                // Only the first failing pilot of each duty is reported. The outer loop ends once
                // any issue exists.
                if (v is { Ok: false })
                {
                    // The invariant culture gives a date such as "05 Mar duty".
                    issues.Add(string.Create(inv, $"{duties[i].StartUtc:dd MMM} duty: {v.Why}."));
                    break;
                }
            }
        }
        return new CrewTripPlan(planned, duties, issues);
    }

    /// <summary>
    /// 59.5 min or more is shown in hours to one decimal, so 90 min gives "1.5 h" and 59.6 min
    /// gives "1 h". Less than that is shown in whole minutes with a floor of one, so 20 s gives "1
    /// min".
    /// </summary>
    internal static string Late(TimeSpan late) =>
        late.TotalMinutes >= 59.5
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{late.TotalHours:0.#} h")
            : string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{Math.Max(1, Math.Round(late.TotalMinutes)):0} min");

    /// <summary>
    /// The same moment, rounded up to the next whole minute (already whole minutes stay as they are),
    /// as a UTC time. Generated times carry sub-minute noise (blocks are derived out of cruise speed
    /// and DistanceFactor), so start and end are placed on the minute.
    /// </summary>
    public static DateTime ToMinute(DateTime utc)
    {
        // Example: 10:04:30 has 30 s left over and becomes 10:05:00. The result is always marked
        // Utc, whatever kind the input had.
        long sub = utc.Ticks % TimeSpan.TicksPerMinute;
        return new DateTime(sub == 0 ? utc.Ticks : utc.Ticks - sub + TimeSpan.TicksPerMinute,
            DateTimeKind.Utc);
    }
}
