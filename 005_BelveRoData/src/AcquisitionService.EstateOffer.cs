/*
 * Offers a closing operator's whole estate at one ask to each eligible player company and queues
 * the matching news. It loads candidate companies from the save database and their base
 * coordinates from a separate world database, then per-company trip and deal history, once and up
 * front. Each buyer is then run through the estate gates and the deal caps. Deals are only added
 * to db here and never saved, so persisting them is left to whoever saves db; news goes into the
 * caller's lines list.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

public sealed partial class AcquisitionService : IAcquisitionService
{
    // A closing operator's whole estate is offered as ONE ask to every company that passes the estate gates
    // and has room under its deal caps: each offer is a deal carrying the estate's book, each buyer hears it
    // privately, and the region hears the closure once at least one offer went out.
    public static async Task<bool> TryOfferEstateAsync(Operator op, AcquisitionOptions o, IReadOnlyList<EstateItem> lot,
        SaveDbContext db, CancellationToken ct, IDbContextFactory<WorldDbContext> worldFactory, DateTime now,
        EconomyOptions economy, FleetOptions fleetOptions, List<NewsPost> lines)
    {
        // Returns false before any query when the feature or estate offers are switched off, or
        // when there is nothing to sell.
        if (!o.Enabled || !o.Estate.Enabled || lot.Count == 0) return false;

        // Query filters are ignored so sandbox and deleted companies are excluded explicitly,
        // along with companies with no home base.
        var buyers = await db.Companies.IgnoreQueryFilters().AsNoTracking()
            .Where(c => c.DeletedUtc == null && !c.IsSandbox && c.HomeBaseIcao != "")
            .Select(c => new
            {
                c.Id, c.Name, c.HomeBaseIcao, c.CreatedUtc,
                c.ReputationCorporate, c.ReputationSports, c.ReputationMedical, c.ReputationVip,
            })
            .ToListAsync(ct);
        if (buyers.Count == 0) return false;

        // Appending the operator's home lets one airport query fetch every coordinate needed;
        // Distinct keeps shared bases from repeating.
        var icaos = buyers.Select(c => c.HomeBaseIcao).Append(op.HomeIcao).Distinct().ToList();
        Dictionary<string, (double Lat, double Lon)> coords;
        await using (var world = await worldFactory.CreateDbContextAsync(ct))
        {
            coords = (await world.Airports.AsNoTracking()
                    .Where(a => icaos.Contains(a.Icao))
                    .Select(a => new { a.Icao, a.Latitude, a.Longitude })
                    .ToListAsync(ct))
                .ToDictionary(a => a.Icao, a => (a.Latitude, a.Longitude));
        }
        // Without the operator's own coordinates no distance can be measured, so nothing is
        // offered.
        if (!coords.TryGetValue(op.HomeIcao, out var home)) return false;

        var ids = buyers.Select(c => c.Id).ToList();
        // Counts only settled trips that ended Completed or Late; companies with none are missing
        // from the dictionary and read as 0 below.
        var flown = (await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(t => t.CompanyId != null && ids.Contains(t.CompanyId.Value) && t.SettledUtc != null
                    && (t.Outcome == TripOutcome.Delivered || t.Outcome == TripOutcome.DeliveredLate))
                .GroupBy(t => t.CompanyId!.Value)
                .Select(g => new { g.Key, Count = g.Count() })
                .ToListAsync(ct))
            .ToDictionary(x => x.Key, x => x.Count);

        // Every deal of every candidate is loaded once and filtered per buyer in memory, instead
        // of one query per company.
        var deals = await db.OperatorDeals.IgnoreQueryFilters(["Company"]).AsNoTracking()
            .Where(d => ids.Contains(d.CompanyId))
            .Select(d => new { d.CompanyId, d.Status, d.RegionId, d.ClosedUtc })
            .ToListAsync(ct);

        var ask = Acquisitions.EstatePrice(lot.Select(i => i.Price));
        var expires = now.AddDays(o.Estate.Days);
        // The book is serialized once and the same JSON is stored on every offer; it includes the
        // count of clients whose usual operator is this one.
        var raw = JsonSerializer.Serialize(EstateBook(op, lot, economy, fleetOptions, now,
            await db.Clients.CountAsync(c => c.UsualOperatorId == op.Id, ct)));

        var offered = 0;
        foreach (var c in buyers)
        {
            // A buyer whose base airport is not in the world data is skipped without an offer.
            if (!coords.TryGetValue(c.HomeBaseIcao, out var at)) continue;
            var nm = GeoMath.DistanceNm(at.Lat, at.Lon, home.Lat, home.Lon);
            // Reputation is the plain mean of the four scores, e.g. 60, 40, 80 and 20 give 50.
            var facts = new BuyerFacts((now - c.CreatedUtc).TotalDays, flown.GetValueOrDefault(c.Id),
                (c.ReputationCorporate + c.ReputationSports + c.ReputationMedical + c.ReputationVip) / 4d, 0, false);
            if (Acquisitions.EstateGates(facts, nm, o).Any(g => !g.Met)) continue;

            var has = deals.Where(d => d.CompanyId == c.Id).ToList();
            var open = has.Count(d => OperatorDeal.Open.Contains(d.Status));
            // inRegion below counts the buyer's deals in this region whatever their status, not
            // only open ones.
            var lastDeclined = has.Where(d => d.Status == OperatorDealStatus.Declined).Max(d => d.ClosedUtc);
            var inRegion = has.Count(d => d.RegionId == op.RegionId);
            if (Acquisitions.CapProblem(open, lastDeclined, inRegion, null, false, now, o, null) != null) continue;

            db.OperatorDeals.Add(new OperatorDeal
            {
                CompanyId = c.Id,
                OperatorId = op.Id,
                OperatorName = op.Name,
                RegionId = op.RegionId,
                Kind = OperatorDealKind.Estate,
                Status = OperatorDealStatus.Asked,
                ApproachedUtc = now,
                AskUsd = ask,
                FleetValueUsd = ask,
                WorkUsd = 0m,
                LeanPercent = 0d,
                AskExpiresUtc = expires,
                BookJson = raw,
            });
            // The dedupe string combines the operator and company ids, so each buyer gets its own
            // post.
            lines.Add(NewsPost.Company(c.Id, "estate.offered",
                $"{op.Name} is closing, {nm:0} nm from your base: its {NewsText.Number(lot.Count)} aircraft, crews and clients are yours for {Usd(ask)} if you're first, until {Day(expires)}",
                $"estate.offered:{op.Id:N}:{c.Id:N}") with { Tone = "Good", Weight = 70, OperatorId = op.Id });
            offered++;
        }

        // The region post goes out only when at least one buyer actually received an offer.
        if (offered == 0) return false;

        lines.Add(NewsPost.Region(op.RegionId, "operator.estate",
            $"{op.Name} closes: its {NewsText.Number(lot.Count)} aircraft, crews and clients are for sale as one until {expires.ToString("MMM d", CultureInfo.InvariantCulture)}",
            $"operator.estate:{op.Id:N}") with { Weight = 60, Tone = "Warn", OperatorId = op.Id });
        return true;
    }
}
