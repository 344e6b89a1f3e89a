/*
 * Assembles an operator's profile from saved data, the fuel service, rankings and the atlas, and
 * returns it with an expiry time, its delivered bookings and its former names. A first database
 * context loads delivered trips, naming history and news. The trips then feed the fleet lines, the
 * live-flight filter and the bookings. Bases, rankings, home FBO, owner and merger partner are
 * added after that, and the optional pieces open their own short-lived contexts. Nothing is
 * written back.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Names;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
using BelveRo.Core.Rankings;

namespace BelveRo.Data;

public sealed partial class OperatorService : IOperatorService
{
    /// <summary>Builds an operator's profile page and keeps it for a while.</summary>
    private async Task<Kept> BuildAsync(Operator op, IReadOnlyList<Operator> named, CancellationToken ct)
    {
        var now = Now;
        // Region ids map to display names by ordinal comparison, and ToDictionary throws if the
        // fuel service returns the same id twice.
        var regions = (await board.RegionsAsync(ct)).ToDictionary(r => r.Id, r => r.Name, StringComparer.Ordinal);
        IReadOnlyList<string> formerStatic = Array.Empty<string>();
        string? renamedTo = null;
        List<Trip> trips;
        List<OperatorNewsLine> lines;

        // This context is disposed before the in-memory steps begin, and each later lookup opens
        // its own.
        await using (var db = await saveFactory.CreateDbContextAsync(ct))
        {
            var operatorId = op.Id;
            var name = op.Name;
            var regionId = op.RegionId;

            // A delivered trip counts if it carries this operator's id, or if it has no operator
            // id but was taken under the current name in the same region.
            trips = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(t => t.Status == TripStatus.Completed
                         && (t.OperatorId == operatorId
                             || (t.OperatorId == null && t.TakenByOperatorName == name
                                 && t.RegionId == regionId)))
                .ToListAsync(ct);

            // The news window is at least one day, even when NewsDays is zero or negative.
            var since = now.AddDays(-Math.Max(1, options.Pages.NewsDays));

            // The naming history, newest first.
            var renames = await db.OperatorFormerNames.AsNoTracking()
                .Where(f => f.OperatorId == operatorId)
                .OrderByDescending(f => f.RenamedUtc)
                .ToListAsync(ct);
            // Duplicate former names collapse to one entry, and the list keeps the newest-first
            // order from the query.
            formerStatic = [.. renames.Select(f => f.Name).Distinct(StringComparer.Ordinal)];
            // Takes the newest rename that has already happened, so entries with a RenamedUtc
            // after now are passed over.
            renamedTo = renames.FirstOrDefault(f => f.RenamedUtc <= now)?.Name;

            // The news.
            var news = await db.NewsItems.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(n => n.AtUtc >= since && n.Scope != NewsScope.Company
                            && n.OperatorId == operatorId)
                .OrderByDescending(n => n.AtUtc)
                .Take(200)
                .ToListAsync(ct);

            // Unlinked headlines, those with no operator id, are matched by name prefix for the
            // current name and each former name.
            foreach (var said in formerStatic.Prepend(name))
            {
                var key = NameKeys.Of(said);
                int sharedBy;
                // For the current name, the count is the number of operators in named. For a
                // former name, it is the distinct operators that ever held it plus those holding
                // it now. For example, if only this operator used a former name, the count is 1 +
                // 0 = 1.
                if (said == name)
                    sharedBy = named.Count;
                else
                    sharedBy = await db.OperatorFormerNames.AsNoTracking()
                                   .Where(f => f.NameKey == key)
                                   .Select(f => f.OperatorId)
                                   .Distinct()
                                   .CountAsync(ct)
                               + await db.Operators.AsNoTracking().CountAsync(o => o.Name == said, ct);

                var historical = await db.NewsItems.IgnoreQueryFilters(["Company"]).AsNoTracking()
                    .Where(n => n.AtUtc >= since && n.Scope != NewsScope.Company
                                && n.OperatorId == null && n.Headline.StartsWith(said))
                    .OrderByDescending(n => n.AtUtc)
                    .Take(200)
                    .ToListAsync(ct);
                // The headlines are added only when the name belongs to at most one operator, so a
                // name used by two operators, with a count of 2, adds nothing.
                news.AddRange(historical.Where(n => sharedBy <= 1));
            }

            // One headline can match several name prefixes, so duplicates are removed by id before
            // the newest NewsLines entries are taken. At least one is always taken.
            var ids = news.DistinctBy(n => n.Id).OrderByDescending(n => n.AtUtc)
                .Take(Math.Max(1, options.Pages.NewsLines));
            lines = ids.Select(n => new OperatorNewsLine(n.AtUtc, n.Headline, n.Tone, n.Icao)).ToList();
        }

        // Fleet lines sort by aircraft model, then registration; an aircraft a company rents reads
        // as rented out.
        var fleet = op.Fleet.OrderBy(x => x.TypeName, StringComparer.Ordinal).ThenBy(x => x.Registration, StringComparer.Ordinal)
            .Select(x => new OperatorAircraftLine(x.Registration, x.TypeName, x.LocationIcao,
                x.RentedByCompanyId is null ? "Parked" : "Rented out", x.YearBuilt))
            .ToList();

        // The bases - the airports things are based at, in the stacking order.
        var bases = op.Fleet.Where(x => !string.IsNullOrEmpty(x.LocationIcao))
            .GroupBy(x => x.LocationIcao, StringComparer.OrdinalIgnoreCase)
            .Select(g => new OperatorBase(g.Key, g.Count(),
                string.Equals(g.Key, op.HomeIcao, StringComparison.OrdinalIgnoreCase), false))
            .ToList();
        // If no aircraft is based at the home airport, the home airport is still listed as the hub
        // with zero aircraft.
        if (op.HomeIcao.Length > 0 && bases.All(x => !x.IsHome))
            bases.Add(new OperatorBase(op.HomeIcao, 0, true, false));

        // The stations still open count as bases too.
        if (op.FoldedUtc is null)
        {
            await using var db = await saveFactory.CreateDbContextAsync(ct);
            var assignedBases = await db.OperatorStations.AsNoTracking()
                .Where(x => x.OperatorId == op.Id && x.ClosedUtc == null)
                .Select(x => x.Icao)
                .ToListAsync(ct);

            foreach (var icao in assignedBases)
            {
                // Base codes are compared without regard to case, so an open station at an
                // existing base only marks that base and does not add a second entry.
                var existingBaseIndex = bases.FindIndex(x => string.Equals(x.Icao, icao, StringComparison.OrdinalIgnoreCase));
                if (existingBaseIndex >= 0)
                {
                    bases[existingBaseIndex] = bases[existingBaseIndex] with { IsBase = true };
                    continue;
                }

                bases.Add(new OperatorBase(icao, 0, false, true));
            }
        }

        // The hub comes first, then bases with more aircraft, then ICAO order. For example, a hub
        // with 0 aircraft, KBOS with 3 and KALB with 3 give the order hub, KALB, KBOS.
        bases = bases.OrderByDescending(x => x.IsHome).ThenByDescending(x => x.Aircraft)
            .ThenBy(x => x.Icao, StringComparer.Ordinal).ToList();

        // The skies - the live fleet that is theirs, the earlier departing.
        var live = await board.LiveFlightsAsync(ct);
        // Only live flights flown under the operator's name are kept, ordered by landing time.
        var flights = live.Where(f => f.Operator == op.Name)
            .Select(f => new OperatorFlight(f.TripId, f.FromIcao, f.ToIcao, f.LandsUtc, f.Pax))
            .OrderBy(f => f.LandsUtc)
            .ToList();

        // Each booking pairs its region id, or an empty string when there is none, with its
        // booking, ordered by departure.
        var bookings = trips.Select(t => (t.RegionId ?? "", new OperatorBooking(t.Id, t.OriginIcao, t.DestinationIcao,
                t.TakenUtc, t.DepartureWindowStartUtc, t.Pax)))
            .OrderBy(b => b.Item2.DepartsFromUtc)
            .ToList();

        // Where they stand.
        var placings = new List<ProfileRank>();
        // Up to four placings are made: revenue and hours flown, each within the operator's
        // region and overall. Measures with no place are skipped, and folded operators get none.
        if (rankings is not null && op.FoldedUtc is null)
            foreach (var m in new[] { RankingMeasure.Revenue, RankingMeasure.HoursFlown })
                foreach (var scope in new[] { op.RegionId, (string?)null })
                    if (await rankings.PlaceAsync(m, RankingPeriod.AllTime, scope!,
                            rankings.NpcRowId(op.Id, op.Name), ct) is { } place)
                        placings.Add(new ProfileRank(m, RankingPeriod.AllTime, scope, place.Rank, place.Total, place.ValueText));

        // Their home field.
        string? homeFbo = null;
        var fboId = op.BaseFboId;
        if (fboId is not null && facilities is not null)
            try
            {
                // If the airport lookup fails, the error is logged at debug level and homeFbo
                // stays null, so the page still builds.
                var airport = await facilities.AirportAsync(op.HomeIcao, ct);
                homeFbo = airport.Fbos.FirstOrDefault(f => f.FboId == fboId)?.Name;
            }
            catch (Exception ex)
            {
                logger.LogDebug(ex, "Reading {Operator}'s base FBO failed", op.Name);
            }

        // Their owner - the company that bought them.
        string? ownerCompany = null;
        if (op.AcquiredByCompanyId is { } buyerId)
        {
            await using var db = await saveFactory.CreateDbContextAsync(ct);
            // All query filters are bypassed here. A company that hides its rankings, or a company
            // that cannot be found, shows as "A company".
            ownerCompany = await db.Companies.IgnoreQueryFilters().AsNoTracking()
                .Where(c => c.Id == buyerId).Select(c => c.RankingsHidden ? "A company" : c.Name).FirstOrDefaultAsync(ct) ?? "A company";
        }

        var mergedInto = default(string?);
        if (op.MergedIntoId is { } intoId)
        {
            // mergedInto stays null if the partner's row is not found.
            await using (var db = await saveFactory.CreateDbContextAsync(ct))
                mergedInto = await db.Operators.AsNoTracking().Where(o => o.Id == intoId)
                    .Select(o => o.Name).FirstOrDefaultAsync(ct);
        }

        double staleness = 0;
        // Staleness is the number of days since the window time, never negative. For example, a
        // window 2.5 days ago gives 2.5, which Fade then applies to the job and block-hour totals.
        if (op.WindowUtc is { } window)
            staleness = Math.Max(0, (now - window).TotalDays);

        // Tenders and bookings are left empty here. Other operators that share this name appear as
        // summaries, excluding this operator.
        var profile = new OperatorProfile(
            op.Id,
            op.Name,
            OperatorPages.StyleText(Rivals.StyleOf(op.Id, options.Rivals)),
            OperatorPages.HealthText(op.Health),
            op.RegionId,
            regions.GetValueOrDefault(op.RegionId),
            op.HomeIcao,
            homeFbo,
            op.FoundedUtc ?? op.CreatedUtc,
            op.FoldedUtc,
            op.UtilizationPercent,
            OperatorBooks.Fade(op.WindowJobs, staleness, options),
            OperatorBooks.Fade(op.WindowBlockHours, staleness, options),
            fleet,
            bases,
            flights,
            lines,
            placings,
            Array.Empty<OperatorTender>(),
            Array.Empty<OperatorBooking>(),
            false,
            named.Where(o => o.Id != op.Id).Select(Summary).ToList(),
            renamedTo,
            ownerCompany,
            op.AcquiredUtc,
            null)
        {
            MergedInto = mergedInto,
            MergedUtc = op.MergedUtc,
        };

        // The profile is kept until now plus Keep, together with the bookings and former names
        // built above.
        return new Kept(now + Keep, profile, bookings, formerStatic);
    }

    /// <summary>An operator's line in a region list: its fleet, style, health and faded 30 days.</summary>
    private OperatorSummary Summary(Operator o) => new(o.Id, o.Name, o.RegionId, o.HomeIcao, o.Fleet.Count,
        OperatorPages.StyleText(Rivals.StyleOf(o.Id, options.Rivals)), OperatorPages.HealthText(o.Health),
        o.WindowJobs, o.WindowBlockHours, o.WindowRevenue, o.FoldedUtc is not null);
}
