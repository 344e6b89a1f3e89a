/*
 * Reads the trip and company without tracking, then bulk-updates matching bid rows while holding
 * the lock.
 */
using Microsoft.EntityFrameworkCore;

using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// The AI tenders' logic, run under the game lock: a trip in negotiation
/// has the player company's bids on it re-stamped with the game's time.
/// </summary>
public sealed partial class TenderService : ITenderService
{
    public async Task TryTendersAsync(Guid tripId, CancellationToken ct = default)
    {
        // The lock stays held until the method returns, covering both the status check and the
        // update.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var trip = await db.Trips.AsNoTracking().SingleOrDefaultAsync(t => t.Id == tripId, ct);
        // A missing trip is null, fails this pattern and also returns.
        if (trip is not { Status: TripStatus.Tendered }) return;

        var now = Now;
        // SingleAsync throws unless exactly one company row exists.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);

        // Runs one UPDATE in the database without loading bids, so SaveChanges isn't needed; zero
        // matches is fine.
        await db.TenderBids
            .Where(b => b.TripId == tripId && b.IsPlayer
                && b.CompanyId == company.Id)
            .ExecuteUpdateAsync(s => s.SetProperty(
                b => b.LastTenderUntilUtc, now), ct);
    }
}
