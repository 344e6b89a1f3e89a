/*
 * Handles the cabin work an aircraft can get: fitting optional items at a shop, pausing or
 * restarting the Wi-Fi plan, setting the clean-when-due order and cleaning the cabin now. Every
 * public call returns a list of sentences saying why it was refused, and an empty list when the
 * work went through. Each call runs under the shared game lock and works in one save context. It
 * loads the aircraft, collects blockers, then writes aircraft changes, option rows, ledger entries
 * and work-board rows, and saves them in one go. MovableBlocker is the common gate for aircraft
 * that are away, flying, dispatched or rented out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fleet;
using BelveRo.Core.Inflight;
using BelveRo.Core.Maintenance;

namespace BelveRo.Data;

/// <summary>The service behind the cabin page: fitting optional items at a shop, running the
/// Wi-Fi plan, and cleaning the cabin.</summary>
public sealed partial class CabinService(IDbContextFactory<SaveDbContext> saveFactory,
    IDbContextFactory<WorldDbContext> worldFactory, CabinOptions options, FleetOptions fleet,
    MaintenanceOptions maintenance, MaintenanceService shops, FuelService fuel, TimeProvider time,
    ILogger<CabinService> logger,
    GameLock? game = null,
    InflightOptions? inflight = null,
    EventSlotService? slots = null) : ICabinService
{
    /// <summary>
    /// A lock passed in is shared with everything else holding that instance; without one, the
    /// service makes its own, so its calls only exclude each other.
    /// </summary>
    private readonly GameLock _game = game ?? new GameLock();

    /// <summary>
    /// Called only once CabinRules.CanBeFitted has refused the tenure: every tenure but Managed
    /// gets the goes-back sentence, and Managed gets the owner sentence.
    /// </summary>
    private static string CantFit(AircraftTenure tenure) => tenure != AircraftTenure.Managed
        ? "A leased or rented aircraft goes back, so it can't have items fitted."
        : "It's its owner's aircraft: its cabin is theirs.";

    /// <summary>
    /// Read fresh on each access, so two reads in one call can differ slightly.
    /// </summary>
    private DateTime Now => time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// The executive layout is a flag on the aircraft, while every other item is an option row
    /// whose Item matches.
    /// </summary>
    private static bool Has(Aircraft a, CabinItem item, IEnumerable<AircraftOption> fitted)
        => item == CabinItem.ExecutiveLayout ? a.ExecutiveLayout : fitted.Any(o => o.Item == item);

    /// <summary>Why the aircraft can't be worked on right now, or null when it can: not out to a
    /// renter, not flying, not on its way somewhere, and not dispatched for a trip leg.</summary>
    private static string? MovableBlocker(Aircraft a, bool dispatched, DateTime now, string then = "fit it")
    {
        // Checks run in a fixed order and only the first match is returned, so a rented-out
        // aircraft that is also flying reports the rental.
        if (a.RentedOutTo is not null)
            return a.Registration + " is rented out to " + a.RentedOutTo
                + ": its cabin stays as it is until it's back.";
        if (a.InFlightSinceUtc is not null) return "It's flying: land and park first.";
        if (a.IsOnItsWay(now))
            return string.Create(System.Globalization.CultureInfo.InvariantCulture,
                $"{a.Registration} is on its way to {a.LocationIcao}, landing {a.DeliveryDueUtc:ddd d MMM HH:mm}Z: {then} once it's there.");
        // The then text only fills the on-its-way sentence, for example "change its plan" from the
        // Wi-Fi call.
        return dispatched ? "It's dispatched for a trip leg: fly the leg first." : null;
    }

    /// <summary>Why the item can't be fitted right now, a sentence each, or empty if it can.</summary>
    private IReadOnlyList<string> InstallBlockers(Aircraft a, CabinItem item, CabinOffer? offer, bool has,
        bool atShop, string? movable, decimal cash, Parties? parties)
    {
        // Every reason is gathered rather than stopping at the first, so the player sees all of
        // them at once.
        var blockers = new List<string>();
        if (movable != null)
            blockers.Add(movable);
        // With no offer, the cash check below is skipped too, since there is no price to compare.
        if (offer is null)
            blockers.Add("The " + a.Type.DisplayName + " can't have it.");
        else if (has && item != CabinItem.ExecutiveLayout)
            blockers.Add(a.Registration + " has it already.");
        if (!atShop)
            blockers.Add(a.LocationIcao + " has no shop for this: bring " + a.Registration + " to an airport that has one.");
        // Re-fitting the executive layout still costs, because that switches it back. Example:
        // installed 5,000 plus monthly 200 needs 5,200 in cash.
        if (offer is not null && (!has || item == CabinItem.ExecutiveLayout) && cash < Upfront(offer))
            blockers.Add($"Needs {Usd.Text(Upfront(offer))}; you have {Usd.Text(cash)}.");
        // Party sizes only matter when the layout is going in, since switching back to the most
        // seats can only add seats.
        if (item == CabinItem.ExecutiveLayout && !has && parties is not null)
            blockers.AddRange(LayoutBlockers(a, parties));
        return blockers;
    }

    /// <summary>Why the executive layout can't go in right now, a sentence each, or empty if it can:
    /// <list type="bullet">
    /// <item><description>A trip on the schedule for a party bigger than the layout seats.</description></item>
    /// <item><description>A bid in for a party bigger than that.</description></item>
    /// </list></summary>
    private static IEnumerable<string> LayoutBlockers(Aircraft a, Parties parties)
    {
        // Example: if the executive layout seats 8, a scheduled trip for 10 blocks it and a party
        // of 8 does not.
        var seats = CabinRules.Seats(a.Type, executiveLayout: true);
        if (parties.Scheduled > seats)
            yield return $"{a.Registration} has a trip for {parties.Scheduled} on the schedule, and the executive layout seats {seats}.";
        if (parties.Bid > seats)
            yield return $"{a.Registration} has a bid in for a party of {parties.Bid}, and the executive layout seats {seats}.";
    }

    /// <summary>
    /// The first month's fee is charged together with the install, so both must be covered by cash.
    /// </summary>
    private static decimal Upfront(CabinOffer offer) => offer.InstalledUsd + offer.MonthlyUsd;

    /// <summary>Install one optional item at the shop at the aircraft's
    /// <see cref="Aircraft.LocationIcao"/>. An item already fitted is refused, bar the executive
    /// layout, which toggles back to the most seats; a new Wi-Fi box replaces the one fitted. The
    /// aircraft stands in the shop for the work's days, and an item with a monthly fee pays its
    /// first month at once.</summary>
    public async Task<IReadOnlyList<string>> InstallAsync(Guid aircraftId, CabinItem item,
        CancellationToken ct = default)
    {
        // When cabin work is switched off, every call returns the Off message before touching the
        // database.
        if (!options.Enabled)
            return Off;
        // Rejects integer values cast to CabinItem that name no member.
        if (!Enum.IsDefined(item))
            return ["That can't be fitted."];
        // Reads, checks and writes all happen inside the lock, so another holder can't change cash
        // or the aircraft between the checks and the save.
        using (await _game.EnterAsync(ct))
        {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var a = await db.Aircraft.Include(x => x.Type).SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
        // This covers both an unknown id and an aircraft whose type didn't load.
        if (a?.Type is null)
            return ["That aircraft isn't in the fleet."];
        // Tenure is checked before any other query, so leased, rented and managed aircraft are
        // refused early.
        if (!CabinRules.CanBeFitted(a.Tenure))
            return [CantFit(a.Tenure)];
        var fitted = await db.AircraftOptions.Where(o => o.AircraftId == a.Id).ToListAsync(ct);
        var has = Has(a, item, fitted);
        var offer = CabinRules.Offer(item, a.Type, options);
        var dispatched = await db.TripLegs.AnyAsync(l => l.AircraftId == a.Id && l.Status == LegStatus.Dispatched, ct);
        // The seat bills are read for just the one aircraft, never the fleet.
        var layout = item == CabinItem.ExecutiveLayout;
        // When there is no entry for the aircraft, GetValueOrDefault gives null and the layout's
        // party checks are skipped.
        var parties = layout && !has ? (await ListOngoingPartiesAsync([a.Id], db, ct)).GetValueOrDefault(a.Id) : null;
        var now = Now;
        var blockers = InstallBlockers(a, item, offer, has,
            await shops.AtShopAsync(a.LocationIcao, ct),
            MovableBlocker(a, dispatched, now), await LedgerQueries.CashAsync(db, ct), parties);
        // Nothing has been written yet, so returning here leaves the save untouched.
        if (blockers.Count > 0)
            return blockers;
        // New work queues after any shop time already booked. Example: booked until three days
        // from now, with two days of work, the aircraft stands until five days from now.
        var from = a.InMaintenanceUntilUtc is { } until && until > now ? until : now;
        // Offer can't be null here: a null offer always adds a blocker, and that returned above.
        a.InMaintenanceUntilUtc = from.AddDays(MaintenanceRules.Days(offer!.ShopDays, true, maintenance, false));
        // Old Wi-Fi rows are stamped deleted in the same save that adds the new row, so the two
        // are never both live.
        if (CabinRules.IsWifi(item))
            // One link: a bigger box replaces what's fitted, at the new box's price.
            foreach (var wifi in fitted.Where(o => CabinRules.IsWifi(o.Item)))
                wifi.DeletedUtc = now;
        // Because has is already true when switching back, the flag flips to false.
        if (layout)
            // The layout is a state, not a row.
            a.ExecutiveLayout = !has;
        else
            db.AircraftOptions.Add(new AircraftOption
            {
                CompanyId = a.CompanyId,
                AircraftId = a.Id,
                Item = item,
                InstalledUtc = now,
                PricePaid = offer.InstalledUsd,
                NextFeeUtc = offer.MonthlyUsd > 0 ? now.AddMonths(1) : null,
                PlanRunning = CabinRules.IsWifi(item),
            });
        // Switching the layout back gets its own title, and that title is used for the ledger, the
        // work board and the log.
        var title = layout && has ? "Back to the most seats" : CabinRules.Name(item);
        // Amount is negative because it is a debit. The monthly fee goes in its own entry through
        // Fee.
        db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = a.CompanyId,
            OccurredUtc = now,
            Category = LedgerCategory.CabinInstall,
            Amount = -offer.InstalledUsd,
            Description = $"{title}: {a.Registration} at {a.LocationIcao}",
        });
        if (offer.MonthlyUsd > 0)
            Fee(db, a, offer.MonthlyUsd, item, now);
        // So it shows on the maintenance work board with the rest of the shop's jobs.
        db.MaintenanceWorks.Add(new MaintenanceWork
        {
            CompanyId = a.CompanyId,
            AircraftId = a.Id,
            Registration = a.Registration,
            Description = title,
            AirportIcao = a.LocationIcao,
            AtShop = true,
            StartedUtc = from,
            DoneUtc = a.InMaintenanceUntilUtc.Value,
            Cost = offer.InstalledUsd,
            FromReserve = 0,
            FromCash = 0,
            ConditionBefore = a.ConditionPercent,
            ConditionAfter = a.ConditionPercent,
        });
        // One save commits the aircraft, option, ledger and work-board changes together.
        await db.SaveChangesAsync(ct);
        logger.LogInformation("{Title} on {Registration} at {Icao}: {Cost:N0} USD, until {Until:u}",
            title, a.Registration, a.LocationIcao, offer.InstalledUsd, a.InMaintenanceUntilUtc);
        return [];
        }
    }

    /// <summary>Pause the Wi-Fi plan or start it again. A paused plan pays what's due and then
    /// costs nothing; a restarted one first runs out a month already paid for, or else pays its
    /// first month now.</summary>
    public async Task<IReadOnlyList<string>> SetPlanRunningAsync(Guid aircraftId, bool running,
        CancellationToken ct = default)
    {
        if (!options.Enabled)
            return Off;
        using (await _game.EnterAsync(ct))
        {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var a = await db.Aircraft.SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
        if (a is null)
            return ["That aircraft isn't in the fleet."];
        // An aircraft rented in is refused before any option rows are read.
        if (a.RentedFromAircraftId is not null)
            return [a.Registration + "'s Wi-Fi plan is its owner's, who pays it: it runs as they left it while you rent it."];
        var fitted = await db.AircraftOptions.Where(o => o.AircraftId == a.Id).ToListAsync(ct);
        var plan = fitted.FirstOrDefault(o => CabinRules.IsWifi(o.Item));
        if (plan is null)
            return [a.Registration + " has no Wi-Fi."];
        // Asking for the state it already has succeeds without checks or charges.
        if (plan.PlanRunning == running)
            return [];
        var dispatched = await db.TripLegs.AnyAsync(l => l.AircraftId == a.Id && l.Status == LegStatus.Dispatched, ct);
        var now = Now;
        var blocker = MovableBlocker(a, dispatched, now, "change its plan");
        if (blocker != null)
            return [blocker];
        if (running)
        {
            // A month already paid for runs out first; otherwise the first month is paid now.
            var prefix = FeePrefix(plan.Item, a.Registration);
            // Finds the latest fee this item paid for this aircraft, matched by the description
            // prefix. The nullable cast makes MaxAsync return null when there is none.
            var lastFee = await db.LedgerEntries.AsNoTracking()
                .Where(e => e.Category == LedgerCategory.CabinPlanFee
                    && e.CompanyId == a.CompanyId
                    && e.Description.StartsWith(prefix))
                .MaxAsync(e => (DateTime?)e.OccurredUtc, ct);
            // Example: a fee paid 20 days ago runs out about 10 days from now, so the plan
            // restarts with that date and nothing is charged.
            var std = lastFee?.AddMonths(1);
            if (std is { } s && s > now)
                plan.NextFeeUtc = std;
            else
            {
                // The fee comes from the fitted box's level, so a bigger box costs more each
                // month.
                var fee = CabinRules.Level(plan.Item, options).MonthlyUsd;
                var cash = await LedgerQueries.CashAsync(db, ct);
                if (cash < fee)
                    return [$"Needs {Usd.Text(fee)}; you have {Usd.Text(cash)}."];
                Fee(db, a, fee, plan.Item, now);
                plan.NextFeeUtc = now.AddMonths(1);
            }
        }
        else
        {
            // What is due is settled before the next-fee date is cleared, and a null date means no
            // further fees.
            PayDue(db, plan, a, now, null);
            plan.NextFeeUtc = null;
        }
        plan.PlanRunning = running;
        await db.SaveChangesAsync(ct);
        logger.LogInformation("{Registration}'s Wi-Fi plan {State}", a.Registration,
            running ? "started" : "paused");
        return [];
        }
    }

    /// <summary>Turn the aircraft's clean-when-due order on or off.</summary>
    public async Task<IReadOnlyList<string>> SetCleanWhenDueAsync(Guid aircraftId, bool on,
        CancellationToken ct = default)
    {
        if (!options.Enabled)
            return Off;
        using (await _game.EnterAsync(ct))
        {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var a = await db.Aircraft.SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
        if (a is null)
            return ["That aircraft isn't in the fleet."];
        a.CleanWhenDue = on;
        await db.SaveChangesAsync(ct);
        return [];
        }
    }

    /// <summary>Have the cabin cleaned now at the airport the aircraft is at: at the price listed
    /// there, or free when the loyalty programme at the stand it's parked on covers a clean this
    /// month.</summary>
    public async Task<IReadOnlyList<string>> CleanNowAsync(Guid aircraftId, CancellationToken ct = default)
    {
        if (!options.Enabled)
            return Off;
        using (await _game.EnterAsync(ct))
        {
        await using var db = await saveFactory.CreateDbContextAsync(ct);
        var a = await db.Aircraft.Include(x => x.Type).SingleOrDefaultAsync(x => x.Id == aircraftId, ct);
        if (a?.Type is null)
            return ["That aircraft isn't in the fleet."];
        // Dispatched is passed as false, so a dispatched aircraft can still be cleaned. Only
        // rental, flight and being on its way block a clean.
        var blocker = MovableBlocker(a, false, Now, "clean it");
        if (blocker != null)
            return [blocker];
        // Zero flights since the last clean counts as clean, and nothing is charged.
        if (a.FlightsSinceClean == 0)
            return [a.Registration + "'s cabin is clean."];
        // A null price means the airport lists no cleaners, which is different from a price of
        // zero.
        var cost = await ListCleanCostAsync(db, a, a.LocationIcao, ct);
        if (cost is null)
            return [a.LocationIcao + " has no cabin cleaners."];
        var free = await FreeCleanAsync(db, a, a.LocationIcao, cost.Value, Now, ct);
        // Example: a 400 clean covered by loyalty costs 0, so the cash check below can't refuse it
        // for a positive balance.
        var usd = free is null ? cost.Value : 0;
        if (await LedgerQueries.CashAsync(db, ct) < usd)
            return [$"Needs {Usd.Text(usd)}; you have {Usd.Text(await LedgerQueries.CashAsync(db, ct))}."];
        // The free-clean result is passed through, so the clean is recorded against that stand and
        // its avoided price.
        Clean(db, a, a.LocationIcao, usd, Now, null, null, free);
        await db.SaveChangesAsync(ct);
        return [];
        }
    }

    /// <summary>The stand the aircraft is parked at here and the clean's price, when that stand's
    /// loyalty tier still has a free clean this month; otherwise null.</summary>
    private async Task<(string FboId, decimal Avoided)?> FreeCleanAsync(SaveDbContext db, Aircraft a,
        string icao, decimal cost, DateTime now, CancellationToken ct)
    {
        // Facilities may be null, and then loyalty counts as switched off.
        var loyalty = fuel.Facilities?.Loyalty;
        // A free clean needs a positive price, loyalty switched on, and the aircraft parked at a
        // stand at this same airport.
        if (cost <= 0 || loyalty is not { Enabled: true } || a.ParkedAtIcao != icao
            || a.ParkedFboId is not { } fboId)
            return null;
        var tier = await FboLoyaltyReads.TierAsync(db, a.CompanyId, fboId, now, loyalty, ct, icao);
        var freeThisMonth = await FboLoyaltyReads.FreeCleansThisMonthAsync(db, a.CompanyId, fboId, now, ct);
        // Avoided is the listed price, returned so the caller can record what the free clean
        // saved.
        return FboLoyalty.FreeClean(tier, freeThisMonth, loyalty) ? (fboId, cost) : null;
    }
}
