/*
 * Runs one billing pass under the game entry and a single database context. Open monthly hangar
 * rentals are repriced from the host FBO's current rates, closed if they sit at the renter's own
 * FBO, billed for every month that has fallen due, and closed if their aircraft has left the
 * fleet. Owned FBOs then get their offerings and are charged monthly upkeep. The nights and
 * contracts catch-ups follow, everything is saved in one call, and settlement runs last.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class FacilityService : IFacilityService
{
    /// <summary>
    /// One pass of the facility economy: monthly hangar rent and its payment
    /// to the host FBO, offerings for owned FBOs not yet set up, FBO upkeep,
    /// then the nights and contracts catch-ups and the settlement.
    /// </summary>
    public async Task TickAsync(CancellationToken ct)
    {
        // The entry is held until the method returns, so SettleAsync also runs inside it.
        using var entry = await _game.EnterAsync(ct);
        await using (var db = await _saveFactory.CreateDbContextAsync(ct))
        {
            // With no companies nothing is saved and settlement is skipped.
            if (!await db.Companies.AnyAsync(ct))
                return;

            // Captured once so every due-date comparison in this pass uses the same instant.
            var now = Now;
            // A sold aircraft ends its hangar on the date it left the fleet.
            var left = await db.Aircraft.IgnoreQueryFilters(["Deleted"]).AsNoTracking()
                .Where(a => a.DeletedUtc != null)
                .Select(a => new { a.Id, a.DeletedUtc }).ToListAsync(ct);
            var lefts = left.ToDictionary(a => a.Id, a => a.DeletedUtc!.Value);
            var rentals = await db.HangarRentals.Where(h => h.EndedUtc == null && h.Kind == HangarKind.Monthly).ToListAsync(ct);
            var ids = rentals.Select(h => h.AircraftId).ToHashSet();
            // Query filters are ignored so an aircraft that has left the fleet still supplies its
            // registration for the ledger text.
            var owners = await db.Aircraft.IgnoreQueryFilters(["Deleted"]).AsNoTracking()
                .Where(a => ids.Contains(a.Id))
                .Select(a => new { a.Id, a.Registration }).ToListAsync(ct);
            var owner = owners.ToDictionary(a => a.Id, a => a.Registration);
            foreach (var h in rentals)
            {
                // Null while the aircraft is still in the fleet.
                var left2 = lefts.TryGetValue(h.AircraftId, out var gone) ? (DateTime?)gone : null;
                var who = owner.TryGetValue(h.AircraftId, out var reg) ? $" for {reg}" : "";
                var fboId = h.FboId;
                Aircraft? plane = null;
                // Rates are looked up only for a hosted hangar with a payment due before any
                // departure date.
                if (fboId != null && h.NextPayUtc <= now && (left2 is null || h.NextPayUtc < left2))
                    plane = await db.Aircraft.AsNoTracking().Include(a => a.Type)
                        .FirstOrDefaultAsync(a => a.Id == h.AircraftId, ct);
                if (plane != null)
                {
                    var rates = await FboDeals.HangarRatesAsync(db, _fuel, _economy, _options, plane, h.AirportIcao, fboId!, now, ct, null);
                    // A hangar at the renter's own FBO ends; it pays no rent to itself.
                    if (rates.Item4 == "OwnFbo")
                    {
                        // The end date is the due date, so no month from that date on is charged;
                        // continue also skips the departure handling below.
                        h.EndedUtc = h.NextPayUtc;
                        continue;
                    }
                    // A rate of zero or less keeps the previous rent.
                    if (rates.Item1 > 0m)
                        h.MonthlyRent = rates.Item1;
                }
                // Months are billed in arrears, capped at 120 per pass. With NextPayUtc Jan 5 and
                // now Mar 10, it bills Jan 5, Feb 5 and Mar 5 and leaves Apr 5. If the aircraft
                // left on Feb 20, it stops after Feb 5.
                for (var months = 0; h.NextPayUtc <= now && (left2 is null || h.NextPayUtc < left2) && months < 120; months++)
                {
                    Book(db, h.CompanyId, LedgerCategory.HangarRent, -h.MonthlyRent,
                        $"Hangar{who} at {h.AirportIcao}, month from {h.NextPayUtc:MMM d}", h.NextPayUtc, h.AircraftId);
                    // The host FBO is paid the same amount the renter was charged.
                    if (h.FboId is { } hostId)
                        await FboDeals.PayOwnerAsync(db, hostId, h.CompanyId, h.AirportIcao, h.MonthlyRent, "a monthly hangar", h.NextPayUtc, ct);
                    // AddMonths clamps to the month's last day, so a Jan 31 due date becomes Feb
                    // 28 and then stays on the 28th.
                    h.NextPayUtc = h.NextPayUtc.AddMonths(1);
                }
                // Setting EndedUtc drops the rental from the open-rental query on later passes.
                if (left2 is not null)
                {
                    var endedOn = left2.Value;
                    h.EndedUtc = endedOn;
                    _logger.LogInformation("Hangar at {Icao} ended: its aircraft left the fleet on {Left:yyyy-MM-dd}", h.AirportIcao, endedOn);
                }
            }

            if (On)
            {
                // Owned FBOs whose offerings are not yet set get them from
                // their tier on the live quote.
                var owned = await db.OwnedFbos.Where(f => f.SoldUtc == null && !f.OfferingsSet).ToListAsync(ct);
                foreach (var fbo in owned)
                {
                    var quote = await _fuel.QuoteAsync(fbo.AirportIcao, ct);
                    // PremiumChain is used when the quote lists no FBO at that airport.
                    var tier = quote.Prices.FirstOrDefault(p => p.Fbo.AirportIcao == fbo.AirportIcao)?.Fbo.Tier ?? FboTier.PremiumChain;
                    Apply(fbo, OfferingsOf(fbo, tier));
                }
            }

            // Owners: their fields' staff and upkeep, every month.
            var owned2 = await db.OwnedFbos.Where(f => f.SoldUtc == null && f.NextPayUtc <= now).ToListAsync(ct);
            foreach (var fbo in owned2)
            {
                // This is the same capped catch-up as the hangar loop, without a departure limit.
                for (var months = 0; fbo.NextPayUtc <= now && months < 120; months++)
                {
                    Book(db, fbo.CompanyId, LedgerCategory.FboCosts, -fbo.MonthlyCost,
                        $"{fbo.Name} at {fbo.AirportIcao}: staff and rent, month from {fbo.NextPayUtc:MMM d}", fbo.NextPayUtc);
                    fbo.NextPayUtc = fbo.NextPayUtc.AddMonths(1);
                }
            }

            // Nights catch up first, then contracts.
            await BillRentalsAsync(db, now, ct);
            await ContractsCatchUpAsync(db, now, ct);

            // Every change in this pass is written by this one call, so an exception before it
            // writes nothing.
            await db.SaveChangesAsync(ct);
        }
        // Runs after the context is disposed, once this pass's entries are saved.
        await SettleAsync(ct);
    }
}
