/*
 * Finds accepted operator trips whose crew will sit at an away airport for a long stretch between
 * legs, and posts an open charter from the operator's home airport to that airport, due before the
 * next leg. Candidate trips are read untracked and rebuilt as lightweight Trip objects, then
 * checked against sources that already have a crew trip and against folded operators. Each
 * qualifying layover is then checked against the per-region open cap and airport coordinates, and
 * priced by the smallest class that can fly the distance. New trips are added to the one board
 * context and saved together at the end, and the method returns how many were added.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    public async Task<int> ActivateAsync(CancellationToken ct = default)
    {
        // A null settings object or missing CrewMoves section counts as disabled, so no database
        // context is opened.
        var options = _crew?.CrewMoves;
        if (options is null || !options.Enabled)
        {
            return 0;
        }

        var now = _time.GetUtcNow().UtcDateTime;

        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // Example: PostDaysAhead 3 and DeadlineBeforeLegHours 6 keep trips whose window starts
        // within 3 days 6 hours; later legs are re-checked one by one below.
        var horizon = now.AddDays(options.PostDaysAhead).AddHours(options.DeadlineBeforeLegHours);
        var candidates = await db.Trips
            .AsNoTracking()
            .Where(t => t.Status == TripStatus.Accepted
                && t.OperatorId != null
                && t.ItineraryJson != null
                && t.LiftForCompanyId == null
                && t.CompanyId == null
                && t.DepartureWindowStartUtc <= horizon)
            .Select(t => new
            {
                t.Id, t.OperatorId, t.ItineraryJson, t.DeadlineUtc, t.MinClass,
                t.DepartureWindowStartUtc, t.DepartureWindowEndUtc, t.OriginIcao, t.DestinationIcao
            })
            .ToListAsync(ct);

        if (candidates.Count == 0)
        {
            return 0;
        }

        // Only the projected fields are set on these Trip objects, so Itinerary.Of and
        // LiveFlights.Times must need no others.
        var block = candidates.Select(c => new Trip
        {
            Id = c.Id, OperatorId = c.OperatorId,
            ItineraryJson = c.ItineraryJson, DeadlineUtc = c.DeadlineUtc, MinClass = c.MinClass,
            OriginIcao = c.OriginIcao, DestinationIcao = c.DestinationIcao,
            DepartureWindowStartUtc = c.DepartureWindowStartUtc, DepartureWindowEndUtc = c.DepartureWindowEndUtc,
        }).ToList();

        var ids = candidates.Select(c => c.Id).ToList();
        // Any trip that points back through ForOperatorTripId marks its source as served whatever
        // its status, so a source trip gets at most one crew move across runs.
        var given = (await db.Trips.AsNoTracking()
            .Where(t => t.ForOperatorTripId != null && ids.Contains(t.ForOperatorTripId.Value))
            .Select(t => t.ForOperatorTripId!.Value)
            .ToListAsync(ct)).ToHashSet();

        var operatorIds = block.Select(b => b.OperatorId!.Value).Distinct().ToList();
        // Folded operators are left out here, so their trips fail the lookup below and are
        // skipped.
        var operators = await db.Operators.AsNoTracking()
            .Where(x => operatorIds.Contains(x.Id) && x.FoldedUtc == null)
            .ToDictionaryAsync(x => x.Id, ct);

        var due = new List<(Trip Trip, Operator Op, string Icao, DateTime Deadline)>();
        foreach (var t in block.Where(b => !given.Contains(b.Id)))
        {
            if (!operators.TryGetValue(t.OperatorId!.Value, out var op) || op.HomeIcao.Length == 0)
            {
                continue;
            }

            var itin = Itinerary.Of(t);
            // The crew waits at leg i's destination from leg i's arrival (depUtc) to leg i+1's
            // departure (arrUtc); e.g. arriving Monday 12:00 and leaving Thursday 12:00 gives 3
            // days, enough if MinStayDays is 2.
            for (var i = 0; i + 1 < itin.Count; i++)
            {
                var depUtc = LiveFlights.Times(t, itin[i], i).LandsUtc;
                var arrUtc = LiveFlights.Times(t, itin[i + 1], i + 1).DepartsUtc;
                var icao = itin[i].ToIcao;
                var gap = arrUtc - depUtc;
                if (gap.TotalDays < options.MinStayDays || icao == op.HomeIcao)
                {
                    continue;
                }

                // Example: next departure Thursday 12:00, DeadlineBeforeLegHours 6, PostDaysAhead
                // 2 gives deadline Thursday 06:00 and posting from Tuesday 06:00 until the
                // deadline is within MinLeadHours.
                var deadline = arrUtc.AddHours(-options.DeadlineBeforeLegHours);
                if (now < deadline.AddDays(-options.PostDaysAhead) || deadline <= now.AddHours(options.MinLeadHours))
                {
                    continue;
                }

                // One trip can add several layovers here; the reserved set below keeps only the
                // first one that gets posted.
                due.Add((t, op, icao, deadline));
            }
        }

        if (due.Count == 0)
        {
            return 0;
        }

        // Only open crew trips (ForOperatorId set) count toward the regional cap, and the count is
        // raised as trips are added so the cap also holds within this run.
        var openCounts = await db.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Open
                && t.ForOperatorId != null
                && t.RegionId != null)
            .GroupBy(t => t.RegionId!)
            .Select(g => new { RegionId = g.Key, Count = g.Count() })
            .ToListAsync(ct);
        var openByRegion = openCounts.ToDictionary(g => g.RegionId, g => g.Count);

        var aircraftTypes = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
        var profiles = ClassProfiles.Build(aircraftTypes);

        // Both ends of every layover are loaded in one query against the separate world context;
        // any airport missing there makes its entry skip below.
        var icaos = due.SelectMany(s => new[] { s.Op.HomeIcao, s.Icao }).Distinct().ToList();
        Dictionary<string, (double Lat, double Lon)> airports;
        await using (var geo = await _worldFactory.CreateDbContextAsync(ct))
        {
            var rows = await geo.Airports.AsNoTracking()
                .Where(a => icaos.Contains(a.Icao))
                .Select(a => new { a.Icao, a.Latitude, a.Longitude })
                .ToListAsync(ct);
            airports = rows.ToDictionary(a => a.Icao, a => (a.Latitude, a.Longitude));
        }

        var added = 0;
        var reserved = new HashSet<Guid>();
        foreach (var (source, op, positionIcao, deadline) in due)
        {
            if (reserved.Contains(source.Id)
                || openByRegion.GetValueOrDefault(op.RegionId) >= options.MaxOpenPerRegion
                || !airports.TryGetValue(op.HomeIcao, out var home)
                || !airports.TryGetValue(positionIcao, out var position))
            {
                continue;
            }

            var nm = GeoMath.DistanceNm(home.Lat, home.Lon, position.Lat, position.Lon);
            // Crew count comes from the source trip's class key, else the "Default" entry, else 2.
            var pax = options.PaxByClass.GetValueOrDefault(
                ClassProfiles.RateKey(source.MinClass), options.PaxByClass.GetValueOrDefault("Default", 2));

            // Takes the lowest class whose range covers the distance; if none reaches or that
            // class has no hourly rate, nothing is posted.
            var profile = profiles.Values.Where(p => p.RangeNm >= nm).OrderBy(p => p.Class).FirstOrDefault();
            if (profile is null || !_economy.CharterRatesPerHour.ContainsKey(ClassProfiles.RateKey(profile.Class)))
            {
                continue;
            }

            var hours = CharterPricing.EstimateBlockHours(nm, profile.CruiseKtas, _economy.BlockTime);
            // The window opens MinLeadHours from now and closes at the deadline less the block
            // hours, and it must not be empty.
            var start = now.AddHours(options.MinLeadHours);
            if (deadline.AddHours(-hours) <= start)
            {
                continue;
            }

            // The quote is scaled by PricePercent as a share of FullPercent and rounded to a whole
            // amount, midpoints away from zero.
            var quote = CharterPricing.Quote(profile.Class, nm, profile, start, _economy, null, pax);
            var trip = new Trip
            {
                Status = TripStatus.Open,
                RegionId = op.RegionId,
                OriginIcao = op.HomeIcao,
                DestinationIcao = positionIcao,
                DistanceNm = Math.Round(nm),
                EstimatedBlockHours = hours,
                Pax = pax,
                MinClass = profile.Class,
                Type = TripType.Executive,
                ClientGroup = ClientGroup.Corporate,
                ClientName = $"{op.Name} crew",
                Price = Math.Round(quote.Total * (decimal)options.PricePercent / (decimal)FullPercent, 0, MidpointRounding.AwayFromZero),
                PayoutPercent = (decimal)FullPercent,
                DepartureWindowStartUtc = start,
                DepartureWindowEndUtc = deadline.AddHours(-hours),
                DeadlineUtc = deadline,
                ExpiresUtc = deadline.AddHours(-hours),
                PostedUtc = now,
                DatedBy = DateTie.Crew,
                ForOperatorId = op.Id,
                ForOperatorName = op.Name,
                ForOperatorTripId = source.Id,
            };

            // Only tracked here; nothing reaches the database until the single save after the
            // loop.
            db.Trips.Add(trip);
            openByRegion[op.RegionId] = openByRegion.GetValueOrDefault(op.RegionId) + 1;
            added++;
            reserved.Add(source.Id);
            _logger.LogInformation(
                "Crew move for {Operator}: {From}->{To} by {Deadline:u}, {Pax} crew",
                op.Name, op.HomeIcao, positionIcao, deadline, pax);
        }

        // All new trips go out in one SaveChangesAsync call; when none were added, no save is
        // made.
        if (added > 0)
        {
            await db.SaveChangesAsync(ct);
        }

        return added;
    }
}
