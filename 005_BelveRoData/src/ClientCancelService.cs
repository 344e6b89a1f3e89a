/*
 * Due trips are read once, in a short-lived context, and each is then handled on its own. A trip
 * with a company goes to TripService.CancelDueAsync inside that company's scope; a trip without
 * one goes to OperatorsAsync, which opens its own context per trip. Only calls that return true
 * are counted, and RunAsync returns that count.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>Calls off accepted trips whose client cancellation is due. A trip that belongs to a company
/// is handed to the trip service inside that company's scope. A trip without a company is cancelled here:
/// the operator keeps a fee scaled by the notice given, owed amounts are credited back, and the booking
/// may be listed again for the client. Each trip runs under the shared game lock. A failure on one trip
/// is logged, and the remaining trips are still processed.</summary>
public sealed class ClientCancelService(
    IDbContextFactory<SaveDbContext> saves,
    ClientCancelOptions options,
    TripService trips,
    OldJobsClearance clearance,
    ILogger<ClientCancelService> logger,
    GameLock? game = null,
    ClientLivesOptions? lives = null,
    MarketEventLog? marketEvents = null,
    MarketTotals? marketTotals = null)
{
    private readonly GameLock _game = game ?? new();
    /// <summary>
    /// The query takes the oldest due trips first, so with 250 due, 200 are handled now and the
    /// rest wait for a later pass.
    /// </summary>
    private const int MostAPass = 200;

    public async Task<int> RunAsync(DateTime now, CancellationToken ct = default)
    {
        // When disabled, the pass returns 0 before any database work.
        if (!options.Enabled) return 0;

        List<(Guid Id, Guid? CompanyId, TripStatus Status)> ids;
        await using (var db = await saves.CreateDbContextAsync(ct))
        {
            // Ignoring the "Company" filter lets one query see trips of every company and trips
            // with none. Tracking is off because only ids leave this context.
            var due = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(t => t.ClientCancelsAtUtc != null && t.ClientCancelsAtUtc <= now)
                .OrderBy(t => t.ClientCancelsAtUtc).Take(MostAPass)
                .Select(t => new { t.Id, t.CompanyId, t.Status })
                .ToListAsync(ct);
            ids = due.Select(t => (t.Id, (Guid?)t.CompanyId, t.Status)).ToList();
        }

        var calledOff = 0;
        foreach (var (id, companyId, _) in ids)
        {
            try
            {
                // The lock is held for one trip at a time and released at the end of each
                // iteration, even when the trip throws, so other work can run between trips.
                using var _ = await _game.EnterAsync(ct);
                if (companyId is { } company)
                {
                    using var scope = CompanyScope.For(company);
                    if (await trips.CancelDueAsync(id, ct)) calledOff++;
                }
                else if (await OperatorsAsync(id, now, ct)) calledOff++;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Cancellation is not caught here, so it ends the whole pass instead of being
                // logged per trip.
                logger.LogError(ex, "Calling off trip {Trip} failed", id);
            }
        }

        if (calledOff > 0) logger.LogInformation("Clients called off {Count} trips", calledOff);
        return calledOff;
    }

    /// <summary>Cancels a trip that has no company. A trip that is no longer accepted, no longer
    /// cancellable, already departed, or that must still go for a plans or budget reason, has its
    /// pending cancellation cleared instead.</summary>
    private async Task<bool> OperatorsAsync(Guid id, DateTime now, CancellationToken ct)
    {
        await using var db = await saves.CreateDbContextAsync(ct);
        var job = await db.Trips
            .Include(t => t.Legs)
            .Include(t => t.Client)
            .FirstOrDefaultAsync(t => t.Id == id && t.CompanyId == null, ct);
        // The trip may be gone, or may have gained a company since the read; either way it is
        // skipped and not counted.
        if (job is null)
            return false;
        var reason = job.ClientCancelDue ?? "plans";
        var dueAt = job.ClientCancelsAtUtc ?? now;
        // Item1 of the first leg's times is compared with now to tell whether the trip has
        // departed. The checks short-circuit, so MustGoAsync is only awaited for the plans and
        // budget reasons, once every earlier check has passed.
        var stale = job.Status != TripStatus.Accepted || !ClientCancels.Cancellable(job)
            || LiveFlights.Times(job, Itinerary.Of(job)[0], 0).Item1 <= now
            || (reason is "plans" or "budget" && await TripService.MustGoAsync(db, job, lives, ct));
        if (stale)
        {
            // Clearing the pending cancellation and saving it keeps a stale trip from matching the
            // due query on every later pass.
            ClientCancels.Clear(job);
            await db.SaveChangesAsync(ct);
            return false;
        }
        var hoursDue = ClientCancels.NoticeHours(job, dueAt);
        var fee = ClientCancels.Fee(job.Price, ClientCancels.FeePercent(hoursDue, reason, options));
        await clearance.CreditBackAsync(db, job, ct);
        marketTotals?.OnSaved(db, b => b.NpcCalledOff(job, now));
        // The fee is added only when it is positive and the operator row is found, but it is
        // logged either way.
        if (fee > 0 && job.OperatorId is { } operatorId)
        {
            var op = await db.Operators.FirstOrDefaultAsync(o => o.Id == operatorId, ct);
            if (op is not null)
            {
                op.Cash += fee;
                op.WindowRevenue += fee;
            }
        }
        // The client's intent is released only when it points at this trip.
        if (job.Client is { } operatorClient && lives?.IntentOn == true
            && operatorClient.IntentTripId == job.Id)
            ClientIntents.Released(operatorClient, now);
        if (job.AgendaEntryId is { } entryId)
            if (await db.ClientAgendaEntries.FirstOrDefaultAsync(e => e.Id == entryId, ct) is { } entry)
                entry.Status = AgendaStatus.Dropped;
        // All three conditions must hold before a copy is listed, and the copy needs a region for
        // its market event.
        if (ClientCancels.RebookTakes(job)
            && ClientCancels.Rebooks(job, reason, hoursDue, options)
            && job.RegionId is { } back)
        {
            var relisted = ClientCancels.Rebooked(job,
                ClientCancels.RebookAfterDays(job, options), null, now, now);
            db.Trips.Add(relisted);
            marketEvents?.Add(db, back, +1, 0, 0, now);
            marketTotals?.OnSaved(db, b => b.Posted(relisted, now));
            if (job.Client is { } consumedClient && lives?.IntentOn == true)
                ClientIntents.Requested(consumedClient, relisted, now);
        }
        db.Trips.Remove(job);
        // One save writes the removal, the credits, the operator's cash, the agenda status and any
        // relisting together.
        await db.SaveChangesAsync(ct);
        logger.LogInformation("{Operator}'s booking {Route} called off by {Client} ({Reason}): {Fee} kept",
            job.OperatorName, Itinerary.Route(job, "->"), job.ClientName, reason, fee);
        return true;
    }
}
