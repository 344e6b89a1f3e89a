/*
 * Builds the Charter Board list from one chosen view: past clients anywhere, a parseable Find
 * clause, the next stop of the trip in progress, a set of region ids, or the nearby default. The
 * view narrows an Entity Framework query over open offers. The results are then filtered further
 * in memory by pilot leg distance, the next-stop timing and dormant clients. Each surviving trip
 * becomes a BoardJob carrying its leg distance, leg fuel and multi-leg schedule. Client records
 * and relations are attached with one batched read. Fuel-stop and luggage checks run only on the
 * first MostVerdicts jobs.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Data;

namespace BelveRo.Data;

/// <summary>
/// The Charter Board's ordering, and the geo it orders by: open offers by region, offers from
/// past clients, a find clause, the next stop of the trip in progress, or what lies near the
/// pilot's airport (Near me).
/// </summary>
public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>
    /// Lists the board for a region id or one of the special views, with a note when the airport
    /// database misses the aircraft's position or the region choice was capped.
    /// </summary>
    public async Task<BoardList> ListAsync(string? regionId, CancellationToken ct = default)
    {
        var geo = await GeoAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = _time.GetUtcNow().UtcDateTime;
        var co = await db.Companies.AsNoTracking().SingleAsync(ct);
        var jet = await FleetQueries.ActiveAircraftAsync(db, ct);
        // Trips of dormant clients stay off the board.
        var past = await ClientRelations.DormantClientsAsync(db, co.Id, ct);

        // Holds at most one note for the caller. The airport-database warning is set first and
        // wins, because the region-cap note below uses ??=.
        string? stale = null;
        if (jet is not null && !geo.Airports.ContainsKey(jet.LocationIcao))
            stale = $"{jet.LocationIcao} isn't in the airport database. Rebuild it in Settings with the sim running.";

        // "Past clients anywhere" is the repeat demand no region names: flown accounts only.
        // A parseable Find clause reads the board the same way, without a region.
        var allPast = regionId == PastClientsAnywhereView;
        // Clearing the view id here keeps the later branches from reading it as a region id.
        if (allPast)
            regionId = null;

        var find = ParseFind(regionId);
        if (find is not null)
        {
            // Setting allPast here means the nearby-distance cut in the loop below is also skipped
            // for Find results.
            allPast = true;
            regionId = null;
        }

        string? nextStop = null;
        DateTime? nextStopEnds = null;
        if (regionId == NextStopView)
        {
            // The trip in progress is the earliest accepted Active trip that has no captain. Trips
            // with a captain assigned never count.
            var current = await db.Trips.AsNoTracking()
                .Where(t => t.Status == TripStatus.Accepted && t.CaptainId == null)
                .OrderBy(t => t.AcceptedUtc)
                .FirstOrDefaultAsync(ct);
            if (current is null)
                return new([], "No trip in progress: the next stop is wherever you are (use Near me).");
            nextStop = current.DestinationIcao;
            // Kept so the loop can drop offers whose departure window closes before this trip
            // ends.
            nextStopEnds = Itinerary.EndsUtc(current);
            regionId = null;
        }

        // Base filter: offered or rejected trips that have a region, are unexpired and are not
        // tendered. A direct offer passes only when it names no company or names this company.
        var q = db.Trips.AsNoTracking()
            .Where(t =>
                (t.Status == TripStatus.Open || t.Status == TripStatus.Cancelled)
                && t.RegionId != null && t.ExpiresUtc > now
                && t.TenderKind == TenderKind.None
                && (!t.DirectToPlayer || t.OfferedToCompanyId == null || t.OfferedToCompanyId == co.Id));

        if (find is { } f)
        {
            if (f.PastClients)
            {
                // Materialised as a list so Contains becomes an IN clause. Unlike the past-clients
                // view, this filter also keeps return trips.
                var pastIds = await db.ClientRelations.AsNoTracking()
                    .Where(r => r.CompanyId == co.Id && r.TripsFlown > 0).Select(r => r.ClientId)
                    .ToListAsync(ct);
                q = q.Where(t => t.DirectToPlayer || t.ReturnOfTripId != null
                    || (t.ClientId != null && pastIds.Contains(t.ClientId.Value)));
            }

            // FoundAsync searches the already-narrowed query and returns trip ids. Only those ids
            // stay on the board.
            var found = await FindTripIdsAsync(f.From, f.To, geo, q, ct);
            q = q.Where(t => found.Contains(t.Id));
        }
        else if (allPast)
        {
            var pastIds = await db.ClientRelations.AsNoTracking()
                .Where(r => r.CompanyId == co.Id && r.TripsFlown > 0).Select(r => r.ClientId)
                .ToListAsync(ct);
            q = q.Where(t => t.DirectToPlayer || (t.ClientId != null && pastIds.Contains(t.ClientId.Value)));
        }
        else if (regionId is not null)
        {
            var chosen = RegionIdsOf(regionId);
            // The region choice is capped at 20. Example: choosing 25 regions reads the first 20
            // and adds the cap note, unless the airport note is already set.
            var ids = chosen.Take(20).ToList();
            if (chosen.Count > ids.Count)
                stale ??= "The board reads 20 regions at once: the first 20 you chose show.";

            // A single region uses plain equality; several regions use an IN clause.
            q = ids.Count == 1
                ? q.Where(t => t.RegionId == ids[0])
                : q.Where(t => t.RegionId != null && ids.Contains(t.RegionId));
        }
        else
        {
            // In the next-stop view, origins are taken around the next stop. Otherwise they are
            // taken around the aircraft and the pilot's location.
            var near = NearbyOrigins(geo, [nextStop, nextStop is null ? jet?.LocationIcao : null,
                nextStop is null ? co.PilotLocationIcao : null]);
            q = q.Where(t => near.Contains(t.OriginIcao));
        }
        // Departure-window order also decides which jobs receive the checks, since only the
        // leading ones are checked.
        var trips = await q.OrderBy(t => t.DepartureWindowStartUtc).ToListAsync(ct);

        var bookings = await db.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted)
            .ToListAsync(ct);
        var activeContracts = from c in db.Contracts where c.Status == ContractStatus.Active && c.CompanyId == co.Id select c.Id;
        var contractFlights = await db.ContractOccurrences.AsNoTracking()
            .Where(o => o.Status == 0 && activeContracts.Contains(o.ContractId))
            .ToListAsync(ct);

        var clashNow = _time.GetUtcNow().UtcDateTime;
        var jobs = new List<BoardJob>();
        foreach (var c in trips)
        {
            var nm = AwayNm(geo, nextStop ?? jet?.LocationIcao ?? co.PilotLocationIcao, c.OriginIcao);

            // Applies only to the nearby and next-stop views. A trip with no computable distance,
            // or beyond NearbyOriginMaxNm, is dropped. Example: with a 300 nm limit, a 320 nm leg
            // is skipped.
            if (!allPast && regionId is null && (nm is null || nm > _options.NearbyOriginMaxNm)) continue;

            // Next stop: only trips whose departure window is still open when the current trip ends.
            if (nextStopEnds is { } ends && c.DepartureWindowEndUtc < ends)
                continue;

            // Offers from dormant clients are dropped.
            if (c.ClientId is { } blocker && past.Contains(blocker))
                continue;

            // Repositioning starts from the next stop when there is one, otherwise from the
            // aircraft. Freelance trips never get a reposition.
            var fo = nextStop ?? jet?.LocationIcao;
            if (!c.IsFreelance && fo is not null && c.OriginIcao != fo)
            {
                c.RepositionFromIcao = fo;
                // A missing distance is written as 0 nm. These values are set on the no-tracking
                // entity for the board only.
                c.RepositionNm = Math.Round(nm ?? 0);
            }

            // Freelance jobs carry no leg fuel. Only multi-leg trips get schedule rows.
            jobs.Add(new BoardJob(c, nm, BoardClash(c, bookings, contractFlights, clashNow), null,
                null, false, null,
                Itinerary.IsMultiLeg(c)
                    ? LegSchedule.Rows(c, now, _economy.Penalties, _options.Itineraries.MaxWaitHours)
                    : null));
        }

        // Distinct clients in one IN, then one relations read for them.
        var clientIds = jobs.Select(j => j.Job.ClientId).OfType<Guid>().Distinct().ToList();
        var clientsByClient = new Dictionary<Guid, Client>();
        if (clientIds.Count > 0)
        {
            clientsByClient = await db.Clients.AsNoTracking().Where(c => clientIds.Contains(c.Id))
                .ToDictionaryAsync(c => c.Id, ct);
            var byClient = await ClientRelations.RelationsAsync(db, co.Id, clientIds, ct);
            for (var i = 0; i < jobs.Count; i++)
            {
                if (jobs[i].Job.ClientId is not { } cid || !clientsByClient.TryGetValue(cid, out var disclosed)) continue;
                // With a relation on file, the full client record is shown; without one, only
                // ClientService.Disclosed of it. Relation is set only when r exists.
                jobs[i].Job.Client = byClient.TryGetValue(cid, out var r) ? disclosed : ClientService.Disclosed(disclosed);
                if (r is not null) jobs[i] = jobs[i] with { Relation = r };
            }
        }

        // Aircraft types are read only when a freelance job needs an operator type.
        IReadOnlyDictionary<string, AircraftType>? byTypes = jobs.Any(j => j.Job.IsFreelance)
            ? await TypesAsync(ct) : null;
        for (var i = 0; i < Math.Min(jobs.Count, MostVerdicts); i++)
        {
            var t = jobs[i].Job;
            // Candidate type: the active aircraft's type for own jobs, the operator's listed type
            // for freelance jobs. When it is null, both checks are skipped.
            var candidate = !t.IsFreelance
                ? jet?.Type
                : t.OperatorAircraftType is { } code && byTypes?.GetValueOrDefault(code) is { } typeFromMine
                    ? typeFromMine : null;
            if (candidate is not null)
            {
                // The with-copy gets the check results, and the copy replaces the list entry.
                var withSopsTraffic = jobs[i] with { NoFuelStops = await NoFuelStopsAsync(t, candidate, ct), FuelStopsChecked = true };
                jobs[i] = withSopsTraffic;

                if (!t.IsFreelance && LuggageOn is not null)
                {
                    var withSopsLuggage = jobs[i] with { Luggage = await LuggageAsync(t, candidate,
                        t.ClientId is { } cid && clientsByClient.TryGetValue(cid, out var ltc) ? ltc : null,
                        Math.Max(1, candidate.MinCrew ?? 1), ct) };
                    jobs[i] = withSopsLuggage;
                }
            }
        }

        return new BoardList(jobs, stale);
    }
}
