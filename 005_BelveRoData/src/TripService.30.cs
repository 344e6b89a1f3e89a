/*
 * Loads a trip with its legs and client, then either clears a client cancellation that has fallen
 * due but can no longer apply, or records it; both paths save.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService(
    IDbContextFactory<SaveDbContext> factory, IClock clock,
    IRosterCascadeService roster, ITimesheetCascadeService timesheets,
    ClientCancelOptions? ccOptions = null, IAlertService? alerts = null) : ITripService
{
    public async Task<bool> RecordClientCancelAsync(Guid tripId, CancellationToken ct = default)
    {
        // If the options are missing or disabled, nothing is loaded or changed.
        if (ccOptions is not { Enabled: true }) return false;
        await using var db = await factory.CreateDbContextAsync(ct);
        var trip = await db.Trips.Include(t => t.Legs).Include(t => t.Client)
            .FirstOrDefaultAsync(t => t.Id == tripId, ct);
        // Trips with no cancellation time, or with a time still after Now, are left untouched.
        if (trip is not { ClientCancelsAtUtc: { } at } || at > Now) return false;
        var due = trip.ClientCancelDue ?? "plans";
        // The deadline counts as passed when the trip is not cancellable, has no company, or
        // departs at or before the cancellation time.
        var deadline = !ClientCancels.Cancellable(trip) || trip.CompanyId is null
            || TripRules.DepartsUtc(trip) <= at;
        // A null due defaults to "plans", so MustGoAsync also runs for it.
        if (deadline ||
            (due is "plans" or "budget" && await MustGoAsync(db, trip, clock, ct)) ||
            (trip.IsCrewTrip && await db.CrewLegs.AnyAsync(l => l.TripId == trip.Id && l.BlockOutUtc != null, ct)))
        {
            ClientCancels.Clear(trip);
            await db.SaveChangesAsync(ct);
            return false;
        }
        await ClientCancelAsync(db, trip, due, at, ct);
        await db.SaveChangesAsync(ct);
        return true;
    }
}
