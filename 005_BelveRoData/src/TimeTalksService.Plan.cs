/*
 * Assembles the planning sheet for one trip from a single short-lived database context, then
 * finishes it in memory once that context is gone. Inside the context it loads the trip with its
 * legs, the company and the fleet. It settles the jet and, when needed, a first officer. It also
 * fetches the talk band and, for booked trips, the first booked rows. Afterwards it may reprice an
 * unbooked trip, builds leg rows and per-stop zones, and adds planner lanes and stations. One
 * `now`, read at the start, is passed to every rule, so all the steps judge the trip against the
 * same instant.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Talking Trip Times made concrete against the database. Core works out what
/// the toggle shows; this works out which jet goes where, who flies, and what
/// the days have worked out to be.
/// </summary>
public sealed partial class TimeTalksService : ITimeTalksService
{
    public async System.Threading.Tasks.Task<JobPlan?> PlanAsync(
        System.Guid tripId,
        System.Nullable<System.Guid> aircraftId = null,
        System.Threading.CancellationToken ct = default)
    {
        // Read once so every time check below, including both calls to Problem and BookBlocker,
        // sees the same instant.
        var now = Now;
        TalkClient? band = null;
        IReadOnlyList<LegTimesRow>? first = null;
        CrewMember? flies = null;
        var seat = false;
        Trip? trip;
        Company? company;
        List<Aircraft> fleet;
        Aircraft? jet;
        // Everything needed after the block is copied into the locals above, because the context
        // is disposed before the sheet is built; queries use AsNoTracking, so nothing here is
        // saved.
        await using (var db = await _saves.CreateDbContextAsync(ct))
        {
            trip = await db.Trips
                .AsNoTracking()
                .Include(t => t.Legs)
                .FirstOrDefaultAsync(t => t.Id == tripId, ct);
            // No filter is applied, so the first company row returned is the one used.
            company = await db.Companies.AsNoTracking()
                .FirstOrDefaultAsync(ct);
            if (trip is null || company is null) return null;

            fleet = await db.Aircraft
                .AsNoTracking()
                .Include(a => a.Type)
                .OrderBy(a => a.Registration)
                .ToListAsync(ct);

            // An aircraftId that matches no jet in the fleet gives null, so the choice falls
            // through to the next option rather than failing.
            var asked = aircraftId is { } chosen
                ? fleet.FirstOrDefault(j => j.Id == chosen) : null;
            // What has been picked beats the fleet's own order, so a saved trip
            // opens as it was left rather than on whichever jet sorts first
            // alphabetically. A job that has not started has nothing in the air,
            // and then the first jet able to fly it is what there is.
            System.Guid? own = trip.Status == TripStatus.Booked
                ? trip.BookedAircraftId : null;
            // Example: with no aircraftId and an unbooked trip, the first jet by registration that
            // CharterEligibility finds no blocker for is chosen. If none carries it, the first jet by
            // registration is chosen. The result is null only for an empty fleet.
            jet = asked
                ?? (own is { } o ? fleet.FirstOrDefault(j => j.Id == o) : null)
                ?? fleet.FirstOrDefault(j => j.Type is { } t && CharterEligibility.Evaluate(trip, t, _charters, 0m).Blockers.Count == 0)
                ?? fleet.FirstOrDefault();
            var type = jet?.Type;
            // Sandbox companies never get a first-officer seat; otherwise seat is set to true even
            // if no crew member is found, which later yields the warning lane.
            if (type is not null && CrewRules.NeedsFirstOfficer(type)
                && !company.IsSandbox)
            {
                seat = true;
                // A job already entered with a name in it opens with that name
                // rather than starting the draw over.
                flies = trip.CopilotId is { } seated
                    ? await db.Crew.AsNoTracking()
                        .FirstOrDefaultAsync(
                            c => c.Id == seated && c.Status == CrewStatus.Hired,
                            ct)
                    : null;
                // Also covers a saved copilot who is no longer Active, since that lookup returns
                // null.
                flies ??= await _trips.FirstOfficerForAsync(
                    db, type, ct, trip.OriginIcao);
            }

            // A band is fetched only when Problem reports nothing; a null band makes every leg
            // fixed and the GiveWord "Fixed".
            if (Problem(trip, company.Id, now) is null)
                band = await ForTripAsync(company.Id, trip, db, ct, now);

            if (band is not null && trip.Status == TripStatus.Booked)
            {
                var agreements = await db.TimeAgreements.AsNoTracking()
                    .Where(a => a.TripId == trip.Id).ToListAsync(ct);
                // Only booked trips with a band get first rows, and each row is matched to its
                // stop by position further down.
                first = await FirstBookedRowsAsync(
                    db, trip.Id, Since(agreements), now, ct);
            }
        }

        var booked = trip.Status == TripStatus.Booked;
        // Runs before LegSchedule.Rows and before trip.Price is read into the plan, so both are
        // read after any repricing.
        if (!booked && _pricing is not null)
        {
            var type = jet?.Type;
            if (type is not null && AircraftPricing.AppliesTo(trip, type))
            {
                var factor = await _pricing.FactorAsync(type.JetCardName, ct);
                CharterPricing.ForAircraft(trip, factor);
            }
        }

        var plan = LegSchedule.Rows(
            trip, now, _economy.Penalties, _charters.Itineraries.MaxWaitHours);
        var stops = LanePlan.LegsOf(
            trip, now, _economy.Penalties, _charters.Itineraries.MaxWaitHours);
        var (from, to) = Span(trip, now);

        string? note = band is null
            ? Problem(trip, company.Id, now)
            : TimeTalks.Locked(trip, band);
        // The flag is the same test used for Fillable at the end: unbooked and with no book
        // blocker.
        var bounds = Bounds(now,
            !booked && TripRules.BookBlocker(trip, now, _charters.Bookings) is null);
        var legs = new List<SheetLeg>(plan.Count);
        foreach (var (stop, row) in stops)
        {
            // A leg gets a single fixed zone when there is no band, when it has no schedule row,
            // or when it is a later stop of a deadline job; otherwise TimeTalks.Zones builds its
            // movable zones.
            IReadOnlyList<TalkZone> zones;
            if (band is null || row is null
                || (trip.IsDeadlineJob && stop.Stop > 1))
            {
                // A job whose shape the system cannot see to move keeps its
                // windows for the whole span and says what would unlock it.
                // A job that moves with its first leg keeps the later legs'
                // too: the chips are what moves, and the reset knows this.
                zones = new[]
                {
                    new TalkZone(from, to, "no", false, note ?? "It moves with the first leg"),
                };
            }
            else
            {
                // The floors each saying what would have to change before this
                // leg could leave.
                zones = TimeTalks.Zones(
                    trip, row, band, _options, booked, now, from, to,
                    stop.Stop == 1 ? MoveScope.FromHere : MoveScope.ThisLeg,
                    booked ? MoveNotice.HoursNotice(trip, now, stop.Stop) : null,
                    bounds,
                    first is not null && stop.Stop <= first.Count
                        ? first[stop.Stop - 1] : null);
            }
            // Without a schedule row, block hours fall back to the stop's own span: 09:00 to 11:30
            // gives 2.5.
            legs.Add(new SheetLeg(
                stop.Stop, stop.FromIcao, stop.ToIcao, stop.StartUtc,
                row?.BlockHours ?? (stop.EndUtc - stop.StartUtc).TotalHours,
                stop.Kind, zones));
        }
        var lanes = new List<PlanLane>();
        IReadOnlyList<SheetStation>? stations = null;
        if (_planner is not null)
        {
            // Both the other lanes and the drawn first-officer lane pass through Trim.
            PlanLane Trim(PlanLane l) => l with { Blocks = LanePlan.MinAbove(l.Blocks, 16) };

            // The other lanes on the sheet, with the jet on the toggle taken
            // out of the list.
            var (view, chains) = await _planner.LanesCoreAsync(trip.Id, ct);
            // When no jet was chosen, the compared id is null, so every lane is kept. The first
            // officer's own lane is left for the renamed one below.
            lanes.AddRange(view.Lanes
                .Where(l => l.Id != jet?.Id && (flies is null || l.Id != flies.Id))
                .Select(Trim));
            if (seat)
            {
                // The first-officer lane is the planner lane whose AircraftId equals the crew
                // member's Id. If there is no match or no one was found, a placeholder lane with
                // an empty id and a "Warn" flag is added instead.
                lanes.Add(flies is not null
                    && view.Lanes.FirstOrDefault(
                        l => l.Id == flies.Id)
                    is { } wasDrawn
                        ? Trim(wasDrawn) with
                        {
                            Name = "F/O " + Surname(flies.Name),
                        }
                        : new PlanLane(
                            "pilot", System.Guid.Empty, "F/O: none",
                            "No first officer rated on it is free",
                            "", "Warn", System.Array.Empty<PlanBlock>()));
            }
            // Stations are built only for a chosen jet; a jet with no chain passes the
            // dictionary's default.
            if (jet is not null)
                stations = await _planner.StationsAsync(
                    jet,
                    chains.GetValueOrDefault(jet.Id), trip.OriginIcao,
                    ct);
        }

        // SnapMinutes is kept at 1 or more, and Fleet lists the whole fleet, with an empty
        // display name when a jet has no type.
        return new JobPlan(
            trip.Id,
            trip.ClientName,
            booked,
            GiveWord: band is null ? "Fixed" : TimeTalks.GiveWord(
                TimeTalks.GiveHours(trip, band, _options, booked), note, _options),
            Locked: note,
            Rows: plan,
            Legs: legs,
            Lanes: lanes,
            FromUtc: from,
            ToUtc: to,
            SnapMinutes: System.Math.Max(1, _options.SnapMinutes),
            TurnMinutes: _options.TurnMinutes,
            PriceUsd: trip.Price,
            AircraftId: jet?.Id,
            Fleet: fleet.Select(a => new SheetAircraft(
                a.Id, a.Registration, a.Type?.DisplayName ?? "")).ToList(),
            CanBook: !booked
                && TripRules.BookBlocker(trip, now, _charters.Bookings) is null,
            Enabled: _options.Enabled,
            NowUtc: now,
            Stations: stations);
    }
}
