/*
 * Builds a read-only health report on the charter market over a recent window of hours, clamped
 * from 1 to 720. It reads market snapshots inside the window, market tenders that companies
 * accepted in that window, and every job still posted on the board, and combines them into
 * per-class rows and headline totals. Operator and fleet counts, region payout scales and the
 * results of BooksAsync, CompaniesAsync and the optional RhythmAsync are added to the figures and
 * observations. Everything is read through one no-tracking context that is disposed when the
 * method returns.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

// Watches the board while you are not at the machine. Reads what the sim has already
// written and says whether posting, booking and the fleets look healthy. A pure read:
// it places nothing, resolves nothing and changes nobody's posture.
public sealed partial class MarketMonitorService : IMarketMonitorService
{
    public async Task<MarketMonitorReport> ReportAsync(int hours, CancellationToken ct = default)
    {
        // For example, 0 becomes 1 and 1000 becomes 720, so the window is never empty and never
        // longer than thirty days.
        hours = Math.Clamp(hours, 1, 24 * 30);
        // Uses the injected time provider when one is set, otherwise the system clock, so the
        // window can be pinned to a fixed time.
        var now = (_time ?? TimeProvider.System).GetUtcNow().UtcDateTime;
        var from = now.AddHours(-hours);

        // Every snapshot in the window, oldest first, each with its per-class counts.
        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        // The filter and sort run in the database, while Counts runs in memory on each row's
        // ClassesJson after the list is loaded.
        var days = (await db.MarketSnapshots.AsNoTracking()
            .Where(s => s.TakenUtc > from).OrderBy(s => s.TakenUtc).ToListAsync(ct))
            .Select(s => (Snap: s, Counts: Counts(s.ClassesJson))).ToList();

        // The latest market run, inside the window or, failing that, before it.
        var last = days.Count > 0 ? days[^1].Snap
            : await db.MarketSnapshots.AsNoTracking().OrderByDescending(s => s.TakenUtc).FirstOrDefaultAsync(ct);

        // Market tenders that companies accepted in the window.
        var claims = await db.Trips.IgnoreQueryFilters(CompanyRows).AsNoTracking()
            .Where(t => t.CompanyId != null && t.RegionId != null && t.AcceptedUtc > from && t.TenderKind == TenderKind.None && !t.IsFerry)
            .Select(t => new Claim(t.MinClass, t.IsFreelance, t.AcceptedUtc)).ToListAsync(ct);

        // Every job the board holds right now, however old.
        var open = await db.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Open && t.RegionId != null && !t.DirectToPlayer && t.TenderKind == TenderKind.None)
            .Select(t => new OpenJob(t.MinClass, t.IsFreelance, t.Price, t.EstimatedBlockHours, t.DistanceNm)).ToListAsync(ct);
        // Market jobs are the open jobs that are not gigs, so open.Count minus market.Count gives
        // the open gig count used below.
        var market = open.Where(j => !j.IsGig).ToList();

        var totals = new Dictionary<AircraftClass, MarketClassCounts>();
        foreach (var (_, counts) in days)
            foreach (var (kind, t) in counts)
            {
                // The entry is stored first and then added to, so each class keeps one running
                // total across every snapshot in the window.
                var into = totals[kind] = totals.TryGetValue(kind, out var have) ? have : new MarketClassCounts();
                into.Posted += t.Posted;
                into.NpcTaken += t.NpcTaken;
                into.NpcWaitHours += t.NpcWaitHours;
                into.NpcWithin6Hours += t.NpcWithin6Hours;
                into.Expired += t.Expired;
            }

        // Every aircraft class is tried. A class with no snapshot totals still counts its open
        // jobs and claims, with zero for posted, NPC taken and expired. Rows where all six counts
        // are zero are then dropped.
        // The NPC share is over the class's ended jobs, the wait is per NPC take, the median pay
        // per block hour and the open share are over the class's open market jobs.
        MonitorClassRow Row(AircraftClass k, int posted, int npcTaken, int expired, double waitHours)
        {
            var claimed = claims.Count(c => c.Class == k);
            var ended = npcTaken + claimed + expired;
            var jobs = market.Where(j => j.Class == k).ToList();
            return new MonitorClassRow(k, jobs.Count, open.Count(j => j.IsGig && j.Class == k), posted, npcTaken, claimed, expired,
                ended > 0 ? 100.0 * npcTaken / ended : null, npcTaken > 0 ? waitHours / npcTaken : null,
                (decimal?)Median(jobs.Where(j => j.Hours > 0).Select(j => (double?)((double)j.Price / j.Hours))),
                market.Count > 0 ? 100.0 * jobs.Count / market.Count : 0);
        }
        var classRows = Enum.GetValues<AircraftClass>().Select(k => totals.TryGetValue(k, out var t)
            ? Row(k, t.Posted, t.NpcTaken, t.Expired, t.NpcWaitHours)
            : Row(k, 0, 0, 0, 0))
            .Where(r => r.Open + r.OpenGigs + r.Posted + r.NpcTaken + r.Claimed + r.Expired > 0).ToList();

        var expired = totals.Values.Sum(t => t.Expired);
        var bookings = totals.Values.Sum(t => t.NpcTaken);
        // Claimed gigs are left out, so only market tenders count as company takes.
        var playerTaken = claims.Count(c => !c.IsGig);
        // For example, 30 NPC bookings, 10 expiries and 10 company claims give 50 ended jobs.
        var ended = bookings + expired + playerTaken;
        // This is the total number of waiting hours. The figure below divides it by bookings, so
        // 90 h over 30 bookings shows 3.0 h.
        var wait = totals.Values.Sum(t => t.NpcWaitHours);
        var quick = totals.Values.Sum(t => t.NpcWithin6Hours);

        // Operators still trading.
        var desks = await db.Operators.CountAsync(o => o.FoldedUtc == null, ct);

        // Operator aircraft busy on a trip or rented out, each counted once.
        var operators = await db.OperatorAircraft.CountAsync(ct);
        // Both sources are lists of aircraft ids, and Distinct counts a plane that is both on a
        // trip and rented only once.
        var busy = (await FleetQueries.BusyOperatorAircraftAsync(db, ct)).Concat(await db.OperatorAircraft
            .Where(a => a.RentedByCompanyId != null).Select(a => a.Id).ToListAsync(ct)).Distinct().Count();

        var routes = await db.MarketRegions.AsNoTracking().Select(r => new { r.DemandPercent, r.Companies }).ToListAsync(ct);
        // Gigs posted and expired come from the snapshots, while gigs flown come from company
        // claims in the window.
        var gigsP = days.Sum(r => r.Snap.GigsPosted);
        var gigsF = days.Sum(r => r.Snap.GigsExpired);
        var gigsH = claims.Count(c => c.IsGig);

        var series = Series(days, claims);

        // The target text needs a market run with a positive Target, otherwise it reads "no market
        // run yet".
        var figures = new List<MonitorFigure>
        {
            new("Open market jobs", market.Count.ToString("N0", Us), last is { Target: > 0 } ? $"{Percent(market.Count, last.Target)} of the {last.Target:N0} target" : "no market run yet"),
            new("Open freelance gigs", (open.Count - market.Count).ToString("N0", Us), $"{gigsP:N0} posted, {gigsH:N0} flown, {gigsF:N0} expired")
        };
        // Each detail text checks its own denominator, so an empty window shows fallback text
        // instead of dividing by zero.
        figures.AddRange(
        [
            new("Jobs that ended", ended.ToString("N0", Us), ended > 0 ? $"NPC {Percent(bookings, ended)} · companies {Percent(playerTaken, ended)} · expired {Percent(expired, ended)}" : "none in this window"),
            new("NPC bookings waited", bookings > 0 ? $"{wait / bookings:0.0} h" : "–", bookings > 0 ? $"{Percent(quick, bookings)} within 6 h" : "no bookings"),
            new("NPC operators", desks.ToString("N0", Us), operators > 0 ? $"{operators:N0} aircraft, {Percent(busy, operators)} busy" : "no fleets yet"),
            new("Long hauls open", market.Count(j => j.DistanceNm >= LongHaulNm).ToString("N0", Us), $"{LongHaulNm:N0} nm or more"),
            new("Regions", routes.Count.ToString("N0", Us), $"{routes.Count(r => r.Companies > 0):N0} with companies")
        ]);

        // Where each region's payout scale sits, when demand scaling is on.
        var demand = _options.Market.Demand;
        // With the scales sorted ascending, indices Count/2, Count/10 and Count*9/10 give the
        // median, low and high values. With 10 regions these are indices 5, 1 and 9, and with one
        // region all three are 0.
        var scales = routes.Select(r => r.DemandPercent).Order().ToList();
        // The Count check keeps the indexing above from running on an empty list.
        if (demand.Enabled && scales.Count > 0)
            figures.Add(new MonitorFigure("Payout scale", $"{scales[scales.Count / 2]:0}%",
                $"{scales[scales.Count / 10]:0}–{scales[scales.Count * 9 / 10]:0}% · {scales.Count(p => p >= demand.MaxPayoutPercent):N0} top, {scales.Count(p => p <= demand.MinPayoutPercent):N0} bottom"));

        // The books' own figures and observations.
        var books = await LoadAsync(db, ct);
        // The books' figures follow the headline figures, but their observations are held back so
        // they come after the market observations.
        var (bookFigures, companyObservations) = books;
        figures.AddRange(bookFigures);

        // Company activity over the same window, for the report's own panel.
        var (panelFigures, obs) = await ReadAsync(db, from, ct);

        // The final order of observations is market and class observations first, then the books'
        // observations, then the company panel's.
        var observations = Observations(classRows, ended, bookings, expired, playerTaken, wait, quick, market.Count, last, operators, busy, scales, demand.Enabled);
        observations.AddRange(companyObservations);
        observations.AddRange(obs);

        // The posting rhythm is read only when it is switched on and the board is at hand.
        var rhythm = _options.Rhythm.Enabled && _board is not null
            ? await RhythmsAsync(_board, ct, db) : null;

        // The report carries the window bounds and the snapshot count, and rhythm stays null when
        // it is switched off or no board is present.
        return new(from, now, days.Count, figures, classRows, series, panelFigures, observations, rhythm);
    }
}
