/*
 * Builds the aircraft-screen fleet list: every aircraft in the save, oldest first, joined with its
 * active flag, trip status, rent-out details and fitted value. All lookups share one database
 * context opened per call. For active aircraft it also prices resale and notes where the
 * paid-price guard holds proceeds down.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;

namespace BelveRo.Data;

/// <summary>
/// The player's fleet: the aircraft a save holds, composed with who is renting each out and
/// whether each is committed to a charter, and the resale figures behind the aircraft screen.
/// </summary>
public sealed partial class FleetService : IFleetService
{
    public async Task<IReadOnlyList<FleetAircraft>> FleetAsync(CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var aircraft = await db.Aircraft.AsNoTracking().Include(a => a.Type)
            .OrderBy(a => a.CreatedUtc).ToListAsync(ct);
        var loans = await db.Loans.AsNoTracking()
            .Where(l => l.Status == LoanStatus.Active && l.AircraftId != null).ToListAsync(ct);
        var active = await FleetQueries.ActiveAircraftAsync(db, ct, false);
        var onTrip = await AircraftOnTripsAsync(db, ct);
        var rentOut = await RentOutInfoAsync(db, aircraft, onTrip, ct);
        var fittedValue = await FleetQueries.FittedValuesAsync(
            db, Now, _cabin, _options, ct);
        var now = Now;
        // Proceeds are worked out at the type's sale rate; where the guard on the paid price
        // lowers them, the capped figure and the time the guard holds until are recorded.
        var caps = new Dictionary<Guid, (decimal Proceeds, DateTime HoldsUntil)>();
        foreach (var a in aircraft.Where(a => a.DeletedUtc == null))
        {
            // The sale rate is the base percentage plus a shift looked up by the type's
            // JetCardName, or by null when the type is absent.
            var salePercentOfValue = _options.SalePercentOfValue + await SaleShiftAsync(db, a.Type?.JetCardName, ct);
            var value = fittedValue.GetValueOrDefault(a.Id);
            var proceeds = ResaleGuard.Proceeds(
                ValueOf(a), value, salePercentOfValue,
                a.PaidUsd, a.GuardFromUtc ?? a.CreatedUtc, now, _options);
            // Pricing again with no paid price gives the unguarded figure. The guard binds only
            // when the guarded figure is lower, and the `!` expects a hold time to exist then.
            if (proceeds < ResaleGuard.Proceeds(ValueOf(a), value, salePercentOfValue, null, a.GuardFromUtc ?? a.CreatedUtc, now, _options))
                caps[a.Id] = (proceeds, ResaleGuard.HoldsUntil(a.PaidUsd, a.GuardFromUtc ?? a.CreatedUtc, _options)!.Value);
        }
        // Aircraft missing from the rent-out or fitted-value lookups get their type's default.
        return aircraft.Select(a => ToFleetAircraft(a, fittedValue, loans, active, onTrip, rentOut, caps)).ToList();
    }
}
