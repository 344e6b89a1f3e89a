/*
 * Settles and ends the player's active FBO contract, or returns a notice when none is active, and
 * closes a running hangar rental, billing a dry rental's nights first. Both methods hold the game
 * lock from _game.EnterAsync throughout, open a fresh context and persist every change with one
 * SaveChangesAsync.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;

namespace BelveRo.Data;

public sealed partial class FacilityService : IFacilityService
{
    /// <summary>Settle the player's FBO contract through the current month and end it.
    /// Returns a notice when there is no active contract, otherwise an empty list.</summary>
    public async Task<IReadOnlyList<string>> EndContractAsync(
        CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);

        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var d = await db.FboContracts.FirstOrDefaultAsync(c => c.Status == FboContractStatus.Active, ct);
        if (d is null) return new[] { "You have no FBO contract." };
        var now = Now;

        // Truncates now to midnight UTC on the first of the month, so 17 March 14:00 becomes 1
        // March 00:00, and passes that as the settlement cutoff.
        var current = new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
        await SettleMonthsAsync(db, d, current, ct);
        // Settling may already have changed the status, and then the contract is left as settling
        // set it.
        if (d.Status == FboContractStatus.Active)
        {
            if (d.MonthFromUtc is { } from && from < now)
                await ChargeBackAsync(db, d, from, now.AddTicks(1), now, ct);
            d.Status = FboContractStatus.Ended;
            d.EndedUtc = now;
            d.EndReason = EndedByYou;
        }

        await db.SaveChangesAsync(ct);
        return Array.Empty<string>();
    }

    /// <summary>End a hangar rental that is still running, billing its nights first
    /// when it is a dry rental.</summary>
    public async Task EndHangarAsync(
        Guid rentalId, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);

        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        var h = await db.HangarRentals.SingleOrDefaultAsync(h => h.Id == rentalId, ct);
        // A missing rental or one already ended changes nothing, though the save still runs.
        if (h is not null && h.EndedUtc is null)
        {
            if (h.Kind == HangarKind.Nightly)
            {
                var registration = await db.Aircraft.AsNoTracking()
                                           .Where(a => a.Id == h.AircraftId)
                                           .Select(a => a.Registration)
                                           .FirstOrDefaultAsync(ct) ?? "";
                await FboDeals.BillNightsAsync(db, _fuel, h, Now, registration, ct);
            }
            h.EndedUtc = Now;
        }
        await db.SaveChangesAsync(ct);
    }
}
