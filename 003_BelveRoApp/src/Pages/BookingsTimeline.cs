/*
 * Builds the ops timeline as a flat list of lanes: a blockless "Aircraft" header, one row per
 * aircraft, a blockless "Crew" header, a "You" row with every booking, then one row per pilot.
 * Lanes turns bookings, the trip in hand, crew trips and aircraft and pilot state into blocks, and
 * Booked shapes each booking block with its timing marks. FromPlanner produces the same
 * header-and-group shape from a planner view, mapping planner keys through BlockKind. Filtered
 * works on either result and relies on that header-then-rows order, and WindowStart places the
 * visible window.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// The ops timeline in two groups: aircraft rows and pilot rows. Each row holds
/// time blocks: booked trips, empty positioning legs, crew duty, maintenance,
/// rentals, rest and airline travel.
/// </summary>
public static class BookingsTimeline
{
    /// <summary>
    /// Length given to a booking whose planned end is not after its planned start.
    /// </summary>
    private static readonly TimeSpan Fallback = TimeSpan.FromHours(1);

    /// <summary>
    /// Every aircraft and crew row, idle ones included, with bookings and crew
    /// duties where they fall. Planner blocks map to kinds through <see cref="BlockKind"/>.
    /// </summary>
    public static IReadOnlyList<TimelineLane> Lanes(
        IReadOnlyList<BookingView> bookings, Trip? inHand, IReadOnlyList<FleetAircraft> fleet,
        IReadOnlyList<CrewView> crew, IReadOnlyList<CrewTripView> crewTrips, DateTime nowUtc, PenaltyOptions? penalties = null,
        // Bookings flagged late, in minutes.
        IReadOnlyDictionary<Guid, int>? lateMinutes = null)
    {
        // Without options the timings are computed with a default PenaltyOptions.
        var po = penalties ?? new PenaltyOptions();
        // Only a positive minute count yields a "+N min" label; a missing entry, zero or a
        // negative value gives null.
        string? Late(Guid tripId) =>
            lateMinutes is not null && lateMinutes.TryGetValue(tripId, out var m) && m > 0 ? $"+{m} min" : null;
        // Booked and in-hand trips per aircraft, and the empty legs that position for them.
        var acTrips = new List<(Guid? airlink, TimelineBlock b)>();
        // Empty positioning legs, keyed like acTrips by aircraft id but kept apart so they never
        // reach the "You" row.
        var lnTrips = new List<(Guid? airlink, TimelineBlock b)>();
        foreach (var v in bookings)
        {
            // Only the client's last name is shown, prefixed to a wording chosen by the booking
            // kind.
            var surname = Surname(v.Trip.ClientName);
            var who = v.Kind switch
            {
                BookingKind.Return => $"{surname}'s return",
                BookingKind.Contract => $"{surname} · contract",
                BookingKind.Tender => $"{surname} · tender",
                BookingKind.JetCard => $"{surname} · jet card",
                BookingKind.Owner => $"{surname} · owner trip",
                _ => $"{surname} · booked",
            };
            // A non-empty Clash text marks the block as clashing; the aircraft rows later clear
            // that flag, and only the "You" row keeps it.
            var block = Booked(v.Trip, who, nowUtc, po, !string.IsNullOrEmpty(v.Clash)) with { Late = Late(v.Trip.Id) };
            // point-to-point: the aircraft flies empty to the pickup first; when
            // that leg could not have started yet, the booking moves back
            if (v.EmptyLeg is { Hours: > 0 } deadhead)
            {
                var start = block.FromUtc;
                // Example: booking at 10:00, 3 h empty leg, now 08:00; 07:00 is before now, so
                // shift = 11:00 − 10:00 = 1 h, the booking moves to 11:00 and the empty leg runs
                // 08:00–11:00. If the leg could start at or after now, the shift is zero.
                var shift = start.AddHours(-deadhead.Hours) < nowUtc
                    ? nowUtc.AddHours(deadhead.Hours) - block.FromUtc
                    : TimeSpan.Zero;
                block = block with { FromUtc = block.FromUtc + shift, ToUtc = block.ToUtc + shift };
                // The empty leg ends exactly at the shifted booking start and carries the same
                // trip id, so both belong to the one booking.
                lnTrips.Add((v.AircraftId,
                    new TimelineBlock(TimelineBlockKind.Empty, block.FromUtc.AddHours(-deadhead.Hours), block.FromUtc,
                        $"empty from {deadhead.FromIcao}", $"{deadhead.Nm:N0} nm", v.Trip.Id)));
            }
            // The booking is stored after any shift, so aircraft and "You" rows show the moved
            // times.
            acTrips.Add((v.AircraftId, block));
        }

        if (inHand is not null)
        {
            var trip = inHand;
            // The aircraft is the first non-null leg aircraft; with none the id is null, the block
            // matches no aircraft row and appears only in the "You" row.
            acTrips.Add((trip.Legs.Select(l => l.AircraftId).FirstOrDefault(id => id is not null),
                Booked(trip, trip.IsFerry ? "positioning · in hand" : $"{Surname(trip.ClientName)} · trip in hand", nowUtc, po, false) with
                {
                    Late = Late(trip.Id)
                }));
        }

        // The crew: one duty block per crew trip, from the first block-out to
        // the last block-in.
        var crewRuns = crewTrips.Where(c => c.Legs.Count > 0).Select(c =>
        {
            // Per leg the actual block-out or block-in wins over the planned one; legless crew
            // trips were dropped above, so every run has both ends.
            var from = c.Legs.Min(l => l.BlockOutUtc ?? l.PlannedBlockOutUtc);
            var to = c.Legs.Max(l => l.BlockInUtc ?? l.PlannedBlockInUtc);
            return (c, b: new TimelineBlock(TimelineBlockKind.Crew, from, to, c.Route,
                $"{Surname(c.ClientName)} · Capt. {Surname(c.CaptainName)}"));
        }).ToList();

        // The aircraft first, then the pilots, each group under a blockless
        // header row.
        var lanes = new List<TimelineLane>
        {
            new("Aircraft", "", "", "", Array.Empty<TimelineBlock>(), true)
        };
        // Every fleet aircraft gets a row even with no blocks.
        foreach (var ac in fleet)
        {
            // Clash is cleared here, so aircraft rows never show the booking clash marker.
            var own = acTrips.Where(m => m.airlink == ac.Aircraft.Id).Select(m => m.b with { Clash = false }).ToList();
            var blocks = own.Concat(lnTrips.Where(m => m.airlink == ac.Aircraft.Id).Select(m => m.b))
                .Concat(crewRuns.Where(c => c.c.AircraftId == ac.Aircraft.Id).Select(c => c.b)).ToList();

            // Shop and rental blocks are added only while still in the future; the shop block
            // always starts now.
            if (ac.Aircraft.InMaintenanceUntilUtc is { } shopUntil && shopUntil > nowUtc)
                blocks.Add(new TimelineBlock(TimelineBlockKind.Shop, nowUtc, shopUntil, "In the shop",
                    $"back {Dates.DayTime(shopUntil)}"));
            // The rental block starts at the recorded lease start, or at now when that is unknown.
            if (ac.Aircraft.RentedOutUntilUtc is { } leaseUntil && leaseUntil > nowUtc)
                blocks.Add(new TimelineBlock(TimelineBlockKind.Rented, ac.Aircraft.RentedOutSinceUtc ?? nowUtc,
                    leaseUntil, "Rented out", $"{ac.Aircraft.RentedOutTo}, until {Dates.DayTime(leaseUntil)}"));

            // The crew run on this aircraft that spans now; when none does, the default tuple has
            // a null crew trip.
            var crewNow = crewRuns.FirstOrDefault(c => c.c.AircraftId == ac.Aircraft.Id
                && c.b.FromUtc <= nowUtc && c.b.ToUtc > nowUtc);
            // The status line is picked in this order: rented, in the shop, on the ground (no
            // in-flight time), airborne with its captain, airborne with no crew run found.
            var tail = ac.Aircraft.RentedOutUntilUtc > nowUtc ? $"rented to {ac.Aircraft.RentedOutTo}"
                : ac.Aircraft.InMaintenanceUntilUtc > nowUtc ? $"in the shop at {ac.Aircraft.LocationIcao}"
                : ac.Aircraft.InFlightSinceUtc is null ? $"at {ac.Aircraft.LocationIcao}"
                : crewNow.c is { } airborne ? $"in the air, Capt. {Surname(airborne.CaptainName)}" : "in the air";
            // The row tone is "Info" while a crew is on duty on the aircraft, otherwise "Accent".
            lanes.Add(new TimelineLane(ac.Aircraft.Registration, AircraftLabels.Name(ac.Aircraft.Type?.JetCardName), tail,
                crewNow.c is not null ? "Info" : "Accent", Ordered(blocks)) { LaneKind = "aircraft" });
        }

        lanes.Add(new TimelineLane("Crew", "", "", "", Array.Empty<TimelineBlock>(), true));
        // The "You" row gathers every booking and trip-in-hand block with clash flags intact, but
        // no empty legs or crew duty.
        lanes.Add(new TimelineLane("You", "Every booking", "",
            "Accent", Ordered(acTrips.Select(m => m.b))) { LaneKind = "pilot" });
        foreach (var p in crew)
        {
            // A pilot's blocks are the crew runs where they sit in either seat.
            var blocks = crewRuns.Where(t => t.c.CaptainId == p.Pilot.Id || t.c.FirstOfficerId == p.Pilot.Id)
                .Select(t => t.b).ToList();
            // a rest stripe from the end of the current duty …
            var after = blocks.Where(b => b.FromUtc <= nowUtc && b.ToUtc > nowUtc)
                .Select(b => b.ToUtc).DefaultIfEmpty(nowUtc).Max();
            // The rest stripe starts at the end of the duty spanning now, or at now when none
            // does. Example: duty ends 14:00, now 12:00, rested from 22:00 gives rest 14:00–22:00;
            // no stripe when rested is not later.
            if (p.Duty?.RestedFromUtc is { } rested && rested > after)
                blocks.Add(new TimelineBlock(TimelineBlockKind.Rest, after, rested, "Rest", $"until {Dates.DayTime(rested)}"));
            // … and the airline reposition that will bring them in
            if (p.Duty?.ArrivesUtc is { } lands && lands > nowUtc)
                blocks.Add(new TimelineBlock(TimelineBlockKind.Airline, nowUtc, lands,
                    $"by airline to {p.Pilot.LocationIcao}", $"lands {Dates.DayTime(lands)}"));
            // Any role other than first officer is labelled Captain.
            var seat = p.Role is CrewRole.FirstOfficer ? "First officer" : "Captain";
            var flying = crewRuns.FirstOrDefault(t => (t.c.CaptainId == p.Pilot.Id || t.c.FirstOfficerId == p.Pilot.Id)
                && t.b.FromUtc <= nowUtc && t.b.ToUtc > nowUtc);
            // The second line prefers flying, then travelling while an airline arrival is still
            // ahead, then the pilot's location.
            var line2 = flying.c is not null ? $"flying {flying.c.Registration}"
                : p.Duty is { ArrivesUtc: { } en } && en > nowUtc ? $"travelling to {p.Pilot.LocationIcao}"
                : $"at {p.Pilot.LocationIcao}";
            // At most three aircraft from CanFly are listed after the seat.
            lanes.Add(new TimelineLane(p.Pilot.Name,
                p.CanFly.Count > 0 ? $"{seat} · {string.Join(", ", p.CanFly.Take(3))}" : seat,
                line2, "Info", Ordered(blocks)) { LaneKind = "pilot" });
        }

        return lanes;
    }

    /// <summary>
    /// One booking as a block from the planned start to the planned end (an hour
    /// when there is none). Until block-out it carries its timing in the note
    /// and its ready, deadline and not-before marks.
    /// </summary>
    internal static TimelineBlock Booked(Trip trip, string who, DateTime nowUtc, PenaltyOptions penalties, bool clash)
    {
        // Planned start and end, ready, due-by and missed times all come from TripTimings for this
        // moment and penalty set.
        var t = TripTimings.Of(trip, nowUtc, penalties);
        // Example: planned 09:00 with end 09:00 or earlier gives 09:00–10:00.
        var end = t.PlannedEndUtc > t.PlannedUtc ? t.PlannedEndUtc : t.PlannedUtc + Fallback;
        // Once the trip has blocked out the tag is empty; before that, due-by and any-time trips
        // say so, and others show "from" only while ready lies ahead.
        var tag = trip.FirstBlockOutUtc is not null ? ""
            : t.Kind switch
            {
                TimingKind.DueBy => $" · due by {Dates.DayTime(t.DueByUtc!.Value, nowUtc)}",
                TimingKind.Flexible => " · any time",
                _ => t.ReadyUtc > nowUtc ? $" · from {Dates.DayTime(t.ReadyUtc, nowUtc)}" : ""
            };
        // Before block-out the window runs from ready to the due-by or, lacking it, the missed
        // time; due-by is passed unconditionally; not-before is set only for punctual, not yet
        // departed trips whose ready time is still ahead.
        return new TimelineBlock(TimelineBlockKind.Mine, t.PlannedUtc, end, Itinerary.Route(trip, " → "),
            who + tag, trip.Id, clash,
            trip.FirstBlockOutUtc is null ? t.ReadyUtc : null,
            trip.FirstBlockOutUtc is null ? (t.DueByUtc ?? t.MissedUtc) : null,
            t.DueByUtc,
            t.Kind is TimingKind.LeaveAt && trip.FirstBlockOutUtc is null && t.ReadyUtc > nowUtc ? t.ReadyUtc : null);
    }

    /// <summary>
    /// The dispatch planner's lanes in the same timeline shape: aircraft rows
    /// first, then crew, each under its header row.
    /// <paramref name="lateMinutes"/> marks trips flagged late with "+N min".
    /// </summary>
    public static IReadOnlyList<TimelineLane> FromPlanner(
        PlannerView view, IReadOnlyDictionary<Guid, int>? lateMinutes = null)
    {
        // Takes a nullable trip id, so planner blocks without a trip get no late label.
        string? Late(Guid? tripId) =>
            tripId is { } id && lateMinutes is not null && lateMinutes.TryGetValue(id, out var m) && m > 0
                ? $"+{m} min" : null;
        var lanes = new List<TimelineLane> { new("Aircraft", "", "", "", Array.Empty<TimelineBlock>(), true) };
        // Planner lanes keep their order within each group; every kind other than "aircraft" lands
        // under the Crew header.
        lanes.AddRange(view.Lanes.Where(l => l.Kind == "aircraft").Select(l => Lane(l, Late)));
        lanes.Add(new TimelineLane("Crew", "", "", "", Array.Empty<TimelineBlock>(), true));
        lanes.AddRange(view.Lanes.Where(l => l.Kind != "aircraft").Select(l => Lane(l, Late)));
        return lanes;
    }

    /// <summary>
    /// Filters an already-built lane list: only the ticked aircraft / pilots (an
    /// empty selection shows all) and, optionally, only rows carrying a conflict.
    /// A header row is shown only while a row of its group survives the filter.
    /// </summary>
    public static IReadOnlyList<TimelineLane> Filtered(
        IReadOnlyList<TimelineLane> lanes, IReadOnlyCollection<string> aircraft,
        IReadOnlyCollection<string> pilots, bool clashesOnly)
    {
        // Aircraft-kind rows are tested against the aircraft set; every other row, the "You" row
        // included, against the pilot set; clashesOnly further keeps only rows with HasClash.
        bool Keep(TimelineLane l) =>
            (l.LaneKind == "aircraft" ? aircraft.Count == 0 || aircraft.Contains(l.Name)
                : pilots.Count == 0 || pilots.Contains(l.Name))
            && (!clashesOnly || l.HasClash);
        var shown = new List<TimelineLane>();
        for (var i = 0; i < lanes.Count; i++)
        {
            // A header looks ahead only up to the next header, so each group decides its own
            // header.
            if (lanes[i].IsHeader)
            {
                // the header stays only while a row of its group is kept
                if (lanes.Skip(i + 1).TakeWhile(l => !l.IsHeader).Where(Keep).ToList() is { Count: > 0 })
                    shown.Add(lanes[i]);
            }
            else if (Keep(lanes[i]))
            {
                shown.Add(lanes[i]);
            }
        }

        // Surviving rows keep their original order.
        return shown;
    }

    /// <summary>
    /// OrderBy is stable, so blocks starting at the same time keep the order they were added in.
    /// </summary>
    private static IReadOnlyList<TimelineBlock> Ordered(IEnumerable<TimelineBlock> blocks) =>
        blocks.OrderBy(b => b.FromUtc).ToList();

    private static DateTime Max(DateTime a, DateTime b) => a > b ? a : b;

    internal static string Surname(string name)
    {
        // A three-word name yields its third word; a blank or whitespace-only name is returned as
        // given.
        var parts = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts is { Length: > 0 } ? parts[^1] : name;
    }

    // The block kind from a planner key; an unknown key falls back to a booking.
    internal static TimelineBlockKind BlockKind(string key) => key switch
    {
        "crew" => TimelineBlockKind.Crew,
        "shop" => TimelineBlockKind.Shop,
        "rented" => TimelineBlockKind.Rented,
        "rest" => TimelineBlockKind.Rest,
        "airline" => TimelineBlockKind.Airline,
        "empty" => TimelineBlockKind.Empty,
        "travel" => TimelineBlockKind.Travel,
        "positioning" => TimelineBlockKind.Positioning,
        _ => TimelineBlockKind.Mine
    };

    /// <summary>
    /// Planner blocks are copied field by field, with the kind mapped through BlockKind and the
    /// late label looked up by trip id.
    /// </summary>
    private static TimelineLane Lane(PlanLane l, Func<Guid?, string?> late) => new(
        l.Name, l.Line1, l.Line2, l.Tone,
        l.Blocks.Select(b => new TimelineBlock(
                BlockKind(b.Kind), b.FromUtc, b.ToUtc, b.Title, b.Note,
                b.TripId, b.Clash, b.WindowFromUtc, b.WindowToUtc,
                b.DueByUtc, b.NotBeforeUtc, b.TimeKind, b.JoinsNext, b.ClashText, b.Agreed,
                late(b.TripId), b.FlightLogId))
            .ToList()) { LaneKind = l.Kind, LaneId = l.Id };

    /// <summary>
    /// The start of the visible window: the current hour less four hours,
    /// moved by the day offset and the hours rolled.
    /// </summary>
    public static DateTime WindowStart(DateTime nowUtc, int dayOffset, double rolledHours = 0)
    {
        // Truncates to the whole hour. Example: 13:47, dayOffset 1, rolledHours 2.5 gives 13:00,
        // then 09:00, then 09:00 the next day, then 11:30; the result is always marked UTC.
        var k = new DateTime(nowUtc.Year, nowUtc.Month, nowUtc.Day, nowUtc.Hour, 0, 0, DateTimeKind.Utc);
        return k.AddHours(-4).AddDays(dayOffset).AddHours(rolledHours);
    }
}
