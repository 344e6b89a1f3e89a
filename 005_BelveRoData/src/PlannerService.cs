/*
 * Builds the dispatcher's board and edits the positioning plans on it. LanesAsync takes the board
 * from LanesCoreAsync and, given a start time, adds the flying already flown. StationsAsync lists
 * where a jet will stand and prices each hop from there. ChainAsync prices every hop a walk may
 * need before LanePlan.Chain joins the legs. Positioning plans move through the status strings
 * planned, starting and started. Each change is a conditional ExecuteUpdateAsync on the expected
 * status, and every database call opens its own context from the factory and disposes it in a
 * finally block.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The dispatcher's board: every aircraft's committed flying, and the positioning plans that
/// move a jet to where its next work starts.
/// </summary>
public sealed partial class PlannerService : IPlannerService
{
    private TripService _trips;
    private FleetService _fleet;
    private CrewService _crew;
    private CrewFlightService _crewFlights;
    private CharterBoardService _board;
    /// <summary>
    /// Each method creates its own short-lived SaveDbContext from this factory; no context is
    /// shared between calls.
    /// </summary>
    private IDbContextFactory<SaveDbContext> _saves;
    private EconomyOptions _economy;
    private CharterOptions _charters;
    private TimeProvider _time;
    /// <summary>
    /// Optional: when it is null, Positioning is null and MovePositioningAsync refuses to move any
    /// plan.
    /// </summary>
    private TimeTalkOptions? _talkOptions;
    private CompanyNewsLog? _news;
    /// <summary>
    /// Optional: every log call goes through ?., so a null logger just skips logging.
    /// </summary>
    private Microsoft.Extensions.Logging.ILogger<PlannerService>? _logger;

    /// <summary>How many days back the board reaches.</summary>
    public const int PastDays = 90;

    internal const int MaxFlown = 1500;

    private const int StuckStartMinutes = 10;

    public PlannerService(TripService trips, FleetService fleet, CrewService crew,
        CrewFlightService crewFlights, CharterBoardService board,
        IDbContextFactory<SaveDbContext> saves, EconomyOptions economy,
        CharterOptions charters, TimeProvider time, TimeTalkOptions? talkOptions = null,
        CompanyNewsLog? news = null, Microsoft.Extensions.Logging.ILogger<PlannerService>? logger = null)
    {
        _trips = trips;
        _fleet = fleet;
        _crew = crew;
        _crewFlights = crewFlights;
        _board = board;
        _saves = saves;
        _economy = economy;
        _charters = charters;
        _time = time;
        _talkOptions = talkOptions;
        _news = news;
        _logger = logger;
    }

    /// <summary>The sim's now, the only clock the board trusts.</summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// The whole board. Given <paramref name="fromUtc"/>, the flying already flown from then
    /// (up to <paramref name="toUtc"/>) is added to it.
    /// </summary>
    public async Task<PlannerView> LanesAsync(DateTime? fromUtc = default, DateTime? toUtc = default,
        CancellationToken ct = default)
    {
        // Only the first part of the pair from LanesCoreAsync is used here.
        var (model, _) = await LanesCoreAsync(null, ct);
        var from = fromUtc;
        // Without fromUtc the board is returned as built; otherwise Finish adds the flown
        // work from then, and toUtc is passed on even when it is null.
        return (!from.HasValue) ? model : await Finish(model, from.GetValueOrDefault(), toUtc, ct);
    }

    /// <summary>
    /// The places the jet will stand at -- where it is now, then after each leg still ahead --
    /// each with its hop to <paramref name="toIcao"/> priced: distance, hours and cost.
    /// </summary>
    internal async Task<IReadOnlyList<SheetStation>> StationsAsync(Aircraft jet, LaneChain? chain, string toIcao,
        CancellationToken ct = default)
    {
        var now = Now;
        // The jet's present place, stamped now, is always the first stop, so the list is never
        // empty even when there is no chain.
        var stops = new List<(DateTime from, string icao, string note)> { (now, jet.LocationIcao, "where it is now") };
        // Only legs ending after now count, in order of their end time; each adds a stop at its
        // destination from that end time, with a note telling positioning legs from other legs.
        if (chain is not null)
            stops.AddRange(chain.Legs.Where(l => l.EndUtc > now).OrderBy(l => l.EndUtc)
                .Select(l => (l.EndUtc, l.ToIcao, l.Kind == "positioning"
                    ? "after positioning " + l.FromIcao + " → " + l.ToIcao
                    : "after " + l.FromIcao + " → " + l.ToIcao)));
        // Hops are cached by station airport, so an airport met twice is priced once: standing at
        // A, then after legs ending at B and at A again, asks for two distances, not three.
        var hops = new Dictionary<string, (double distanceNm, double hours, decimal cost)>();
        var stations = new List<SheetStation>(stops.Count);
        foreach (var (from, icao, note) in stops)
        {
            if (!hops.TryGetValue(icao, out var hop))
            {
                // A station at the destination itself is 0 nm without asking the board; a null
                // distance from DistanceNmAsync also becomes 0.
                var distance = icao == toIcao
                    ? 0d
                    : (await _board.DistanceNmAsync(icao, toIcao, ct)).GetValueOrDefault();
                // A zero distance or a jet with no Type skips FlightCosts.Estimate, so that hop
                // carries 0 hours and 0 cost.
                var estimate = distance > 0d && jet.Type is { } type
                    ? FlightCosts.Estimate(distance, type, _economy)
                    : null;
                // Item1 of the estimate is taken as the hours and Item2 as the cost.
                hop = (distance, estimate?.Item1 ?? 0d, estimate?.Item2 ?? 0m);
                hops[icao] = hop;
            }
            // Each station keeps its own time and note but shares the cached hop for its airport.
            stations.Add(new SheetStation(from, icao, hop.distanceNm, hop.hours, hop.cost, note));
        }
        return stations;
    }

    /// <summary>
    /// Builds a "crew" block over the leg's times, labelled with its route, the surnames of the
    /// client and the captain, and the trip id.
    /// </summary>
    private static PlanBlock Crew(CrewTripView trip, LaneLeg leg)
        => new("crew", leg.StartUtc, leg.EndUtc, leg.FromIcao + " → " + leg.ToIcao,
            Surname(trip.ClientName) + " · Capt. " + Surname(trip.CaptainName),
            TripId: trip.TripId);

    /// <summary>
    /// The aircraft's committed path from its present location: its legs chained in time into
    /// one walk. Every hop the walk may need between its places is priced first through
    /// <paramref name="hop"/>.
    /// </summary>
    private static async Task<LaneChain?> ChainAsync(string? start, DateTime now,
        IEnumerable<LaneLeg> legs, IEnumerable<LaneSpan> spans,
        Func<string, string, Task<(double distanceNm, double hours)?>> hop)
    {
        // Materialised once, because the legs are scanned many times below.
        var list = legs.ToList();
        // The places are every leg end plus the start; OfType drops a null start, and Distinct
        // keeps each airport once.
        var places = list.SelectMany(l => new[] { l.FromIcao, l.ToIcao }).Append(start).OfType<string>().Distinct().ToList();
        var known = new Dictionary<(string, string), (double, double)?>();
        foreach (var from in places)
            foreach (var to in places)
                if (from != to && list.Any(l => l.FromIcao == to) && (from == start || list.Any(l => l.ToIcao == from)))
                    known[(from, to)] = await hop(from, to);
        // The chain looks hops up in the cache without waiting; any pair that was not priced
        // returns null.
        return LanePlan.Chain(start, now, list, spans,
            (f, t) => known.GetValueOrDefault((f, t)));
    }

    /// <summary>
    /// Null when there are no talk options or they hold no Positioning section.
    /// </summary>
    private PositioningPlanOptions? Positioning => _talkOptions?.Positioning;

    /// <summary>
    /// The committed positioning plans, planned and not yet flown: what the sheet draws.
    /// </summary>
    public async Task<IReadOnlyList<PositioningPlan>> PositioningPlansAsync(CancellationToken ct = default)
    {
        var db = await _saves.CreateDbContextAsync(ct);
        try
        {
            // Read-only, so it is not tracked; only plans still planned are returned, the earliest
            // first.
            return await db.PositioningPlans.AsNoTracking()
                .Where(p => p.Status == "planned")
                .OrderBy(p => p.PlannedUtc).ToListAsync(ct);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>Drag a planned positioning block to a new time, repricing it there. Only a plan
    /// still <c>planned</c> moves: one already starting is left as it is, and the board says so
    /// instead of lying.</summary>
    public async Task<PositioningResult> MovePositioningAsync(Guid planId, DateTime plannedUtc,
        CancellationToken ct = default)
    {
        var options = Positioning;
        // Missing or disabled options return no plan and a message, without opening the database.
        if (options is not { Enabled: true })
            return new(null, ["Positioning plans are paused in this world: it stays where it is."]);
        var db = await _saves.CreateDbContextAsync(ct);
        try
        {
            var plan = await db.PositioningPlans.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == planId && p.Status == "planned", ct);
            // A plan that is gone, or is no longer planned, gives the same result with no plan.
            if (plan is null) return new(null, ["That positioning plan is no longer there."]);
            // DraftAsync reprices the move at the new time. A null draft returns the plan
            // unchanged, along with DraftAsync's messages.
            var (moved, draft) = await DraftAsync(db, plan.CompanyId, plan.AircraftId, plan.ToIcao,
                plannedUtc, plan.ByFerryCrew, ct, plan.Id);
            if (moved is null) return new(plan, draft);
            // The status is checked again in the WHERE, so a plan that has turned starting since
            // the read is not overwritten; Noticed is reset so the change is noticed again.
            var taken = await db.PositioningPlans
                .Where(p => p.Id == planId && p.Status == "planned")
                .ExecuteUpdateAsync(s => s
                    .SetProperty(p => p.FromIcao, moved.FromIcao)
                    .SetProperty(p => p.PlannedUtc, moved.PlannedUtc)
                    .SetProperty(p => p.BlockHours, moved.BlockHours)
                    .SetProperty(p => p.QuotedFee, moved.QuotedFee)
                    .SetProperty(p => p.Noticed, false)
                    .SetProperty(p => p.UpdatedUtc, Now), ct);
            // Zero rows means the status changed or the row was deleted between the read and this
            // update.
            if (taken == 0)
                return new(null, ["That positioning plan is starting now, or gone: it stays as it is."]);
            // The new values are copied onto the untracked plan, so the caller gets them without
            // another query.
            plan.FromIcao = moved.FromIcao;
            plan.PlannedUtc = moved.PlannedUtc;
            plan.BlockHours = moved.BlockHours;
            plan.QuotedFee = moved.QuotedFee;
            plan.Noticed = false;
            return new(plan, []);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Compare-and-set on Status: the plan moves from one status to another only if it still holds
    /// the first, and the result is true only when exactly one row changed. A null note keeps the
    /// note already stored.
    /// </summary>
    private async Task<bool> TakeAsync(SaveDbContext db, Guid planId, string from, string to,
        string? note, CancellationToken ct)
        => await db.PositioningPlans
            .Where(p => p.Id == planId && p.Status == from)
            .ExecuteUpdateAsync(s => s
                .SetProperty(p => p.Status, to)
                .SetProperty(p => p.Note, p => note ?? p.Note)
                .SetProperty(p => p.UpdatedUtc, Now), ct) == 1;

    /// <summary>
    /// The start of a plan failed: settle the plan out of <c>starting</c>, or it reserves the
    /// jet forever. If even that fails, it is only logged.
    /// </summary>
    private async Task SettleAfterThrowAsync(Guid planId)
    {
        // CancellationToken.None lets the settling run even when the caller's token has been
        // cancelled; any exception is swallowed after it is logged.
        try { await SettleStuckAsync(planId, Now, CancellationToken.None); }
        catch (Exception ex) { _logger?.LogWarning(ex, "The positioning plan {Plan} couldn't be settled after its start failed", planId); }
    }

    /// <summary>
    /// Settle one plan still marked <c>starting</c> by what survived: an aircraft already on its
    /// way (a ferry crew delivering it, or an accepted positioning trip for it) is
    /// <c>started</c>, anything else is back to <c>planned</c>.
    /// </summary>
    private async Task<bool> SettleStuckAsync(Guid id, DateTime now, CancellationToken ct)
    {
        var db = await _saves.CreateDbContextAsync(ct);
        try
        {
            var plan = await db.PositioningPlans.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == id && p.Status == "starting", ct);
            // False when no plan with that id is still starting, for example when it has already
            // been settled.
            if (plan is null) return false;
            var outbound = false;
            Guid? tripId = null;
            // By ferry crew, it counts as on its way when the aircraft stands at the destination
            // with a delivery due at or after the plan's last update.
            if (plan.ByFerryCrew)
                outbound = await db.Aircraft.AsNoTracking().AnyAsync(a =>
                    a.Id == plan.AircraftId && a.LocationIcao == plan.ToIcao
                    && a.DeliveryDueUtc >= plan.UpdatedUtc, ct);
            else
            {
                // Otherwise it looks for an accepted ferry trip to the destination, accepted at or
                // after the plan's last update, with a leg flown by this aircraft; the first id
                // found is taken.
                tripId = await db.Trips.AsNoTracking().Where(t =>
                        t.IsFerry && t.Status == TripStatus.Accepted
                        && t.DestinationIcao == plan.ToIcao && t.AcceptedUtc >= plan.UpdatedUtc
                        && t.Legs.Any(l => l.AircraftId == plan.AircraftId))
                    .Select(t => (Guid?)t.Id).FirstOrDefaultAsync(ct);
                outbound = tripId is not null;
            }
            // Not on its way sends the plan back to planned with its note kept; on its way marks
            // it started, with a note that depends on who flies it.
            var (status, note) = !outbound
                ? ("planned", plan.Note)
                : ("started", plan.ByFerryCrew
                    ? "A ferry crew flies it." : "Your positioning flight: dispatch and fly it.");
            // The same starting guard means that if another settle got there first, no row changes
            // and this returns false; TripId is only overwritten when a trip was found.
            var settled = await db.PositioningPlans
                .Where(p => p.Id == id && p.Status == "starting")
                .ExecuteUpdateAsync(s => s
                    .SetProperty(p => p.Status, status)
                    .SetProperty(p => p.TripId, p => tripId ?? p.TripId)
                    .SetProperty(p => p.Note, note)
                    .SetProperty(p => p.UpdatedUtc, now), ct) == 1;
            // The warning is logged only when this call actually settled the row.
            if (settled)
                _logger?.LogWarning("The positioning plan {Plan} was left starting: {Status} now", id, status);
            return settled;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }
}
