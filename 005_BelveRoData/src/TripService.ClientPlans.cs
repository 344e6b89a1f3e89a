/*
 * Keeps client trips in step with the client's plans: it decides when a client cancels, queues
 * cancels for trips that are replaced, rebooks a cancelled trip as a new job, and keeps the open
 * confirmation sheet matching the trip. RollPlansAsync combines MustGoAsync and StyleAsync into a
 * cancel time stored on the trip. RebookAsync builds and requotes the replacement job, then hands
 * it to CallOnCardAsync, which offers it to managed owners and then to jet-card holders before the
 * company is told. The sheet methods rewrite the JSON of the unanswered "confirm" contact row. The
 * methods that take a context only change tracked entities and never save, so the caller's
 * SaveChanges persists their work.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.JetCards;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Whether the trip is one the client must go on: the importance of its agenda entry and the
    /// client's home field decide it.
    /// </summary>
    internal static async Task<bool> MustGoAsync(
        SaveDbContext db, Trip trip, ClientLivesOptions? lives, CancellationToken ct)
    {
        // Importance stays null both when the trip has no agenda entry and when the entry id
        // matches no row, because the projection to int? makes FirstOrDefault yield null.
        int? importance = trip.AgendaEntryId is { } entryId
            ? await db.ClientAgendaEntries.AsNoTracking().Where(e => e.Id == entryId)
                .Select(e => (int?)e.Importance).FirstOrDefaultAsync(ct)
            : null;
        // An already loaded Client navigation is used first, so the query runs only when it is
        // missing; a trip with no client ends with a null home field.
        var home = trip.Client?.HomeIcao ?? (trip.ClientId is { } clientId
            ? await db.Clients.AsNoTracking().Where(c => c.Id == clientId)
                .Select(c => c.HomeIcao).FirstOrDefaultAsync(ct)
            : null);
        // With no lives options, an agenda entry needs importance 3 to count as must-go.
        return ClientLifeEvents.MustGoForCancels(trip, importance, home, lives?.LifeEvents.MustGoImportance ?? 3);
    }

    /// <summary>The client's style effect for the given style, or 1 when styles are off or the client is unknown.</summary>
    private async Task<double> StyleAsync(
        SaveDbContext db, Guid? clientId, string style, string effect, CancellationToken ct)
    {
        var styles = _charter.Clients.Styles;
        // Both a disabled style set and a trip without a client give the same neutral 1.
        if (styles is not { Enabled: true } || clientId is not { } id) return 1;
        // Local is searched first so that a client added or changed in this context, but not yet
        // saved, is used instead of its stored row.
        var client = db.Clients.Local.FirstOrDefault(c => c.Id == id)
            ?? await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct);
        return client is null ? 1 : ClientStyles.Effect(client, style, effect, styles, 1, Now);
    }

    /// <summary>Rolls when a client's plans change for this trip, and marks the cancel due at that time.</summary>
    internal async Task RollPlansAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        var o = _cancelRules;
        // Contract, tender, freelance and client-less trips never get a plans roll, and whatever
        // cancel they already carry is left untouched.
        if (o is not { Enabled: true } || trip.IsContract || trip.IsTender || trip.IsFreelance
            || trip.ClientId is null)
            return;
        // The roll takes the must-go result and the client's Steadiness effect on Cancel, so both
        // can move or suppress the cancel time.
        var at = ClientCancels.PlansChangeAtUtc(trip, Now, await MustGoAsync(db, trip, _lifeRules, ct), o,
            _rolls.Random, await StyleAsync(db, trip.ClientId, "Steadiness", "Cancel", ct));
        trip.ClientCancelsAtUtc = at;
        // A null time also clears the due reason, so re-rolling can withdraw a cancel that was set
        // earlier.
        trip.ClientCancelDue = at is null ? null : "plans";
    }

    /// <summary>A trip that replaces a client's earlier plans for those days: open or crewed, and not in the air.</summary>
    internal static async Task<int> QueueClientCancelsAsync(
        SaveDbContext db, IQueryable<Trip> which, string reason, DateTime nowUtc, CancellationToken ct)
    {
        // Because && binds tighter than ||, the captain check applies only to Assigned trips; a
        // null FirstBlockOutUtc keeps out any trip that has already blocked out.
        var rows = await which.Include(t => t.Legs).Where(t =>
                (t.Status == TripStatus.Open || t.Status == TripStatus.Booked || t.Status == TripStatus.Booked && t.CaptainId != null)
                && t.ContractId == null && t.TenderKind == TenderKind.None && !t.IsFreelance
                && t.FirstBlockOutUtc == null)
            .ToListAsync(ct);
        // Rows are loaded first and the count covers only trips that Queue accepted, so a trip
        // Queue refuses is not counted.
        return rows.Count(t => ClientCancels.Queue(t, reason, nowUtc));
    }

    /// <summary>
    /// A cancelled trip, rebooked as a new job for the same client after the notice: requoted on its
    /// class, posted, and offered on the cards; where no one takes it, the company is told it has first
    /// call on the charter board. Null when nothing rebooks.
    /// </summary>
    internal async Task<Trip?> RebookAsync(
        SaveDbContext db, Trip trip, string reason, double notice, Guid? companyId, CancellationToken ct)
    {
        var o = _cancelRules;
        // Null is returned unless the trip can take a rebook, the reason and notice qualify under
        // the options, and the trip has a region.
        if (!ClientCancels.RebookTakes(trip) || !ClientCancels.Rebooks(trip, reason, notice, o)
            || trip.RegionId is null) return null;
        // The first-call window runs RebookFirstHours from now, so 2 hours at 09:00Z gives first
        // call until 11:00Z.
        var job = ClientCancels.Rebooked(trip, ClientCancels.RebookAfterDays(trip, o), companyId, Now,
            Now.AddHours(o!.RebookFirstHours));
        // When no class profile matches the job's minimum class, the job keeps the price Rebooked
        // gave it; without a charter board the country passed is null.
        if (ClassProfiles.Build(await db.AircraftTypes.AsNoTracking().ToListAsync(ct))
                .TryGetValue(job.MinClass, out var profile))
            ClientCancels.Requote(job, profile, _charter, _money,
                _boardTime is null ? null : await _boardTime.CountryAsync(job.OriginIcao, ct),
                await FlownDetoursAsync(job, ct));
        // The new job keeps the old agenda entry, so its own must-go check sees the same
        // importance.
        job.AgendaEntryId = trip.AgendaEntryId;
        db.Trips.Add(job);
        // One posting is logged for the job's region.
        _marketLog?.Add(db, job.RegionId, 1, 0, 0, Now);
        _market?.OnSaved(db, b => b.Posted(job, Now));
        // A job taken through the cards returns straight away, and no first-call news is sent.
        if (await CallOnCardAsync(db, job, JetCardCallSource.Rebook, ct))
            return job;
        // The news goes only to a named company, and the time in it is the first-call deadline set
        // above.
        if (companyId is { } company)
            _news?.Add(company, $"{job.ClientName} would like to go on {job.DepartureWindowStartUtc:dddd d MMM} "
                + $"instead: {Itinerary.Route(job, " → ")} is yours first until {job.FirstCallUntilUtc:HH:mm}Z, on the "
                + "Charter board.", Now);
        return job;
    }

    /// <summary>
    /// The new job, offered first to the managed owners and then on the jet cards. True when someone
    /// takes it.
    /// </summary>
    private async Task<bool> CallOnCardAsync(
        SaveDbContext db, Trip job, JetCardCallSource source, CancellationToken ct)
    {
        // Only a job with a client can be offered.
        if (job.ClientId is not { } clientId) return false;
        var firmId = await db.Clients.AsNoTracking().Where(c => c.Id == clientId).Select(c => c.FirmId)
            .FirstOrDefaultAsync(ct);
        // Owners are tried only when some exist, and the client's firm id is passed on to them.
        if (_management is not null && await _management.OwnersAsync(db, ct) is { Any: true } owners
            && await _management.TryOwnerTripAsync(db, job, owners, ct, null, firmId))
            return true;
        if (_jetCard is null) return false;
        var holders = await _jetCard.HoldersAsync(db, ct);
        if (!holders.Any) return false;
        // Positions come from the charter board when there is one, or else from
        // the world database.
        return await _jetCard.TryCallAsync(db, job, holders, source,
            job.Type is TripType.Executive,
            _boardTime is { } board ? board.PositionsAsync : CoordinatesAsync,
            firmId, ct);
    }


    /// <summary>
    /// Without contacts settings, default confirmation options apply.
    /// </summary>
    private ConfirmationOptions ConfirmOptions => _contacts?.Confirmation ?? new ConfirmationOptions();

    /// <summary>
    /// The confirmation row being worked — live or just answered — projected for the trip editor: the
    /// sheet as it stands, what was changed from it, and, once answered, the sheet as it really went.
    /// Null when there is nothing of this kind (or confirmations are off), which is what a run without
    /// them, or an old save without the table, is.
    /// </summary>
    public async Task<ConfirmationView?> ConfirmationAsync(Guid? tripId = null, CancellationToken ct = default)
    {
        if (_contacts is not { ConfirmOn: true }) return null;
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Without a trip id, the active trip is used, loaded with its legs and client.
        Trip? trip = tripId is { } id
            ? await db.Trips.Include(t => t.Legs).Include(t => t.Client).FirstOrDefaultAsync(t => t.Id == id, ct)
            : await ActiveQuery(db).FirstOrDefaultAsync(ct);
        return trip is not null && Confirmations.Takes(trip)
            ? await ConfirmationViewAsync(db, trip, ct) : null;
    }

    /// <summary>
    /// One trip goes through the batch builder, and its view is read back by the trip id.
    /// </summary>
    private async Task<ConfirmationView?> ConfirmationViewAsync(SaveDbContext db, Trip trip, CancellationToken ct) =>
        (await ConfirmationViewsAsync(db, [trip], ct, true))[trip.Id];

    /// <summary>
    /// An empty or null DataJson gives no sheet.
    /// </summary>
    private static BelveRo.Core.Clients.TripSheet? Sheet(ClientContact c) =>
        string.IsNullOrEmpty(c.DataJson) ? null
            : JsonSerializer.Deserialize<BelveRo.Core.Clients.TripSheet>(c.DataJson, SheetJson);

    /// <summary>The first occupied leg at stop 1 — the one the confirmation sheet describes.</summary>
    internal static TripLeg? SheetLeg(Trip trip) =>
        trip.Legs.Where(l => l.IsOccupied && l.Stop == 1).OrderBy(l => l.Sequence).FirstOrDefault();

    /// <summary>
    /// When the sheet's leg changes its arrival FBO, the open confirmation sheet follows it — as long as
    /// the sheet still shows the old one.
    /// </summary>
    internal static async Task SheetFollowsAsync(
        SaveDbContext db, Trip trip, TripLeg leg, string? before, string fboId, DateTime now, CancellationToken ct)
    {
        // Nothing is done when there was no earlier FBO, when it did not change, or when the leg
        // is not the one the sheet describes.
        if (before is null || fboId == before || SheetLeg(trip)?.Id != leg.Id) return;
        var row = await db.ClientContacts
            .FirstOrDefaultAsync(x => x.TripId == trip.Id && x.Kind == "confirm" && x.Result == null, ct);
        // A sheet that no longer shows the old FBO is left as it is, so a different value already
        // on it is never overwritten.
        if (row is null || Sheet(row) is not { } sheet || sheet.ArrivalFbo != before) return;
        row.DataJson = JsonSerializer.Serialize(sheet with { ArrivalFbo = fboId }, SheetJson);
        row.UpdatedUtc = now;
    }

    /// <summary>The open confirmation sheet takes the trip's planned departure and passenger count when they move.</summary>
    internal static async Task SheetMovesAsync(
        SaveDbContext db, Trip trip, PenaltyOptions penalties, DateTime now, CancellationToken ct)
    {
        var row = await db.ClientContacts
            .FirstOrDefaultAsync(x => x.TripId == trip.Id && x.Kind == "confirm" && x.Result == null, ct);
        if (row is null || Sheet(row) is not { } sheet) return;
        // The planned departure comes from the trip's timings with the given penalties, not from a
        // stored field.
        var departs = TripTimings.Of(trip, now, penalties).PlannedUtc;
        // The row is written only when departure or passenger count differ, so UpdatedUtc changes
        // only on a real change.
        if (departs != sheet.DepartsUtc || trip.Pax != sheet.Pax)
        {
            row.DataJson = JsonSerializer.Serialize(sheet with { DepartsUtc = departs, Pax = trip.Pax }, SheetJson);
            row.UpdatedUtc = now;
        }
    }
}
