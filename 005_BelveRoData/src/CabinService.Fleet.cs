/*
 * Builds the cabin screen for each owned or leased tail of the current company, as a list of rows,
 * one per fitting that the aircraft's type can carry. One database context loads, in turn, the
 * tails, the installed fittings (including an owner's fittings for tails rented in), the open
 * rentals, the tails with completed trip legs, the cash balance and the travelling parties. Each
 * tail is then walked fitting by fitting. Every row gets its price, monthly fee, shop days,
 * depreciated value and install blockers. Seat count, cleaning status and cost, and any owner note
 * are added last.
 */
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

public sealed partial class CabinService : ICabinService
{
    /// <summary>
    /// The cabins she can work on: every fitting each tail's type can carry,
    /// what it would cost, and whether she can have it at the shop the tail
    /// is at. The offer is computed from the type alone.
    /// </summary>
    public async Task<IReadOnlyList<AircraftCabin>> FleetAsync(CancellationToken ct = default)
    {
        // Every query below shares this context, which is disposed when the method returns.
        await using var db = await saveFactory.CreateDbContextAsync(ct);

        // Every tail with its type, oldest first.
        var aircraft = await db.Aircraft.AsNoTracking().Include(a => a.Type).OrderBy(a => a.CreatedUtc).ToListAsync(ct);
        var installed = await db.AircraftOptions.AsNoTracking().ToListAsync(ct);
        // Tails rented in show their owner's fittings, so the owners' tail ids drive the extra
        // queries.
        var owners = aircraft.Where(a => a.RentedFromAircraftId != null).Select(a => a.RentedFromAircraftId!.Value).ToList();
        // With no rented-in tails, the unfiltered query is skipped entirely.
        if (owners.Count > 0)
        {
            // The owners' own installations, for the aircraft that are rented
            // in — only the company filter is lifted.
            installed.AddRange(await db.AircraftOptions.IgnoreQueryFilters(["Company"]).AsNoTracking().Where(o => owners.Contains(o.AircraftId)).ToListAsync(ct));
        }
        var fittedOn = installed.ToLookup(o => o.AircraftId);

        // ToDictionaryAsync throws on a repeated key, so each owner tail must have at most one
        // open rental.
        var leasedOut = owners.Count == 0 ? new Dictionary<Guid, string>()
            : await db.AircraftRentals.AsNoTracking()
                .Where(r => r.EndedUtc == null && r.OwnerAircraftId != null && owners.Contains(r.OwnerAircraftId.Value))
                .ToDictionaryAsync(r => r.OwnerAircraftId!.Value, r => r.OperatorName, ct);

        // Ids of tails with a completed trip leg; a tail with many legs collapses to one entry in
        // the set below.
        var airborne = await db.TripLegs.AsNoTracking()
            .Where(l => l.AircraftId != null && l.Status == LegStatus.Flown)
            .Select(l => l.AircraftId!.Value)
            .ToListAsync(ct);
        var airborneOn = airborne.ToHashSet();
        var cash = await LedgerQueries.CashAsync(db, ct);

        var travelling = await ListOngoingPartiesAsync(aircraft.Where(a => a.Tenure is AircraftTenure.Owned or AircraftTenure.Leased).Select(a => a.Id).ToList(), db, ct);

        // Captured once, so every age and check in this call uses the same instant.
        var now = Now;
        var result = new List<AircraftCabin>();
        // Caches AtShopAsync per airport: three tails at one ICAO cost a single call.
        var atShop = new Dictionary<string, bool>();
        foreach (var a in aircraft.Where(a => a.Tenure is AircraftTenure.Owned or AircraftTenure.Leased))
        {
            if (!atShop.TryGetValue(a.LocationIcao, out var can))
            {
                atShop[a.LocationIcao] = can = await shops.AtShopAsync(a.LocationIcao, ct);
            }

            var rows = new List<CabinRow>();
            // A rented-in tail reads the owner's fittings, keyed by the owner's tail id rather
            // than its own.
            var fittings = fittedOn.Contains(a.RentedFromAircraftId ?? a.Id) ? fittedOn[a.RentedFromAircraftId ?? a.Id].ToList() : [];
            var movable = MovableBlocker(a, airborneOn.Contains(a.Id), now, "fit it");

            // Walks every fitting in ascending enum value order, so rows appear in the same order
            // for every tail.
            foreach (var item in Enum.GetValues<CabinItem>())
            {
                // A galley the type's class carries as standard is built in.
                if (item == CabinItem.Galley && CabinRules.GalleyIncluded(a.Type.Class, options))
                {
                    rows.Add(new CabinRow(item, CabinRules.Name(item), Included: true, Fitted: true, Price: 0, MonthlyFee: 0, ShopDays: 0, PlanRunning: false, Value: 0, Blockers: []));
                    continue;
                }

                var choice = fittings.FirstOrDefault(o => o.Item == item);
                var fitted = Has(a, item, fittings);
                var offer = CabinRules.Offer(item, a.Type, options);
                // A fitting with no offer for this type is shown only if one is already fitted.
                if (offer is null && !fitted)
                {
                    continue;
                }

                // Blockers are computed only when the tenure allows fitting; otherwise the row
                // carries none.
                var blockers = CabinRules.CanBeFitted(a.Tenure)
                    ? InstallBlockers(a, item, offer, fitted, can, movable, cash, travelling.GetValueOrDefault(a.Id))
                    : Array.Empty<string>();

                // Tenures that cannot be fitted still list what is already fitted, as read-only
                // rows.
                if (CabinRules.CanBeFitted(a.Tenure) || fitted)
                {
                    rows.Add(new CabinRow(
                        item,
                        CabinRules.Name(item),
                        Included: false,
                        Fitted: fitted,
                        Price: offer?.InstalledUsd ?? 0,
                        MonthlyFee: offer?.MonthlyUsd ?? 0,
                        ShopDays: offer?.ShopDays ?? 0,
                        PlanRunning: choice?.PlanRunning ?? false,
                        Value: a.RentedFromAircraftId is null && choice is not null ? CabinRules.FittedValue(choice.PricePaid, (now - choice.InstalledUtc).TotalDays / 365.25, options, fleet) : 0,
                        Blockers: blockers));
                }
            }

            // A null cost marks an airport without cabin cleaners.
            var cleanCost = await ResolveTurnaroundCostAsync(db, a, a.LocationIcao, ct);
            // A movement reason takes precedence over the missing-cleaners message.
            var movableClean = MovableBlocker(a, false, now, "clean it")
                ?? (cleanCost is null ? $"{a.LocationIcao} has no cabin cleaners." : null);

            result.Add(new AircraftCabin(
                a.Id,
                a.Registration,
                rows,
                CabinRules.Seats(a.Type, a.ExecutiveLayout),
                a.RentedFromAircraftId is not null ? $"Its owner, {leasedOut.GetValueOrDefault(a.RentedFromAircraftId.Value, "who rents it to you")}, fitted its cabin, which goes with it while you rent it. They pay the Wi-Fi plan, and the cleans your flights run up are yours." : CabinRules.CanBeFitted(a.Tenure) ? null : CantFit(a.Tenure),
                a.FlightsSinceClean,
                a.CleanWhenDue,
                CabinRules.CleanDue(a.FlightsSinceClean, options),
                cleanCost,
                movableClean));
        }

        // Cabins come back in the tails' creation order.
        return result;
    }
}
