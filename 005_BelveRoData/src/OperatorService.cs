/*
 * Answers the market screens for the viewing company: operator names, regional summaries, single
 * operator profiles with their standing, and a look around a trip's route. Every public read first
 * resolves the viewer through ViewerAsync, which falls back to the only saved company when no
 * scope is set, and each step opens its own short-lived SaveDbContext from the factory. Ramp
 * movements and field landings are held in per-instance caches whose entries expire after Keep and
 * are swept whenever one is refreshed. AroundAsync drives MovesAsync and FboLineAsync, and
 * FboLineAsync relies on ArrivalsAtAsync to count the queue ahead.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Ramp;

namespace BelveRo.Data;

public sealed partial class OperatorService(
    IDbContextFactory<SaveDbContext> saveFactory,
    CharterBoardService board,
    OperatorOptions options,
    TimeProvider time,
    ILogger<OperatorService> logger,
    RankingService? rankings = null,
    FacilityService? facilities = null,
    OperatorRelationStore? standings = null,
    PassOnOptions? passOn = null,
    AroundReads? around = null,
    FacilityOptions? facilityOptions = null) : IOperatorService
{
    /// <summary>
    /// The landings read for a field reaches at least this far past now, so the cached list can
    /// serve any ETA inside it without another read.
    /// </summary>
    private const double ArrivalsAheadHours = 12d;
    private const int ArrivalsBackDays = 2;

    /// <summary>
    /// Per field: when the entry expires, how far ahead its landings reach, and the landings
    /// themselves.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime, DateTime, IReadOnlyList<FieldArrival>)> _fieldArrivals
        = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Per field: when the entry expires, which day it holds, that day's movements, and two further
    /// lists that MovesAsync reads by index and by membership to filter those movements.
    /// </summary>
    private readonly ConcurrentDictionary<string, (DateTime, DateTime, IReadOnlyList<RampMovement>,
        IReadOnlyList<Guid?>, IReadOnlySet<Guid>)> _nextDayMoves = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<Guid, Kept> _profiles = new();
    private readonly ConcurrentDictionary<string, (DateTime Until, AirportRamp Data, IReadOnlyList<Guid?> Owner,
        IReadOnlySet<Guid> Yours, IReadOnlyList<Guid?> MoverOwner)> _ramps = new(StringComparer.OrdinalIgnoreCase);
    private (DateTime At, IReadOnlyList<BusyField> Fields)? _busiest;
    private (DateTime, IReadOnlyList<string>)? _names;
    private readonly ConcurrentDictionary<string, (DateTime Until, RampParking Data)> _parkings
        = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Every cache check and time window compares against this UTC value.
    /// </summary>
    private DateTime Now => time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Cache lifetime from CacheSeconds, never under one second: 0 gives 1s, 30 gives 30s.
    /// </summary>
    private TimeSpan Keep => TimeSpan.FromSeconds(Math.Max(1d, options.Pages.CacheSeconds));

    public async Task<AroundYou?> AroundAsync(Guid? tripId, string fromIcao, string toIcao, DateTime? etaUtc,
        CancellationToken ct = default)
    {
        AroundReads? reads = around;
        // The whole view is off unless the around reads exist and are enabled, and o carries their
        // window and per-field limit.
        if (reads?.Options is not { Enabled: true } o) return null;
        string from = Icao(fromIcao), to = Icao(toIcao);
        // Icao returns an empty string for a code it rejects, so one bad code gives no view at
        // all.
        if (from.Length == 0 || to.Length == 0) return null;

        DateTime now = Now;
        // WithinMinutes below 1 is raised to 1, so the window is never empty; with 90 the window
        // runs from now to now+90 minutes.
        DateTime until = now.AddMinutes(Math.Max(1, o.WithinMinutes));
        IReadOnlyList<RampMovement> departure = AroundYouRules.Next(await MovesAsync(from, now, until, ct), now, until, o.MovesEach);
        // A round trip to the same field would list the same movements twice, so the arrival side
        // is left empty.
        IReadOnlyList<RampMovement> arrival = from == to
            ? []
            : AroundYouRules.Next(await MovesAsync(to, now, until, ct), now, until, o.MovesEach);
        IReadOnlyList<AroundClosure> closures = await reads.ClosuresAsync(from, to, ct);
        // The FBO line needs a trip and an ETA still in the future; a past ETA has no queue to
        // stand in.
        AroundFbo? fbo = tripId is { } trip && etaUtc is { } eta && eta > now
            ? await FboLineAsync(reads, trip, from, to, eta, now, ct)
            : null;
        return new AroundYou(from, to, departure, arrival, closures, fbo, now);
    }

    private static string Icao(string? s)
    {
        // Null becomes empty, and the key is trimmed and upper-cased so lookups and cache keys
        // agree for " kjfk" and "KJFK".
        string key = (s ?? "").Trim().ToUpperInvariant();
        return IsRampKey(key) ? key : "";
    }

    private async Task<IReadOnlyList<RampMovement>> MovesAsync(string icao, DateTime now, DateTime until,
        CancellationToken ct)
    {
        // Today's movements come from RampAsync, and a null list is treated as empty.
        IReadOnlyList<RampMovement> moves = (await RampAsync(icao, ct)).Movements ?? [];
        DateTime tomorrow = now.Date.AddDays(1);
        // The next day is read only when the window crosses midnight: now 22:30 with a 120-minute
        // window ends at 00:30, past tomorrow's 00:00, so tomorrow's movements are added.
        if (until <= tomorrow) return moves;

        // An entry is reused only while unexpired and still for the same tomorrow, so a cache
        // built before midnight is not taken for the new day.
        if (!_nextDayMoves.TryGetValue(icao, out var kept) || kept.Item1 <= now || kept.Item2 != tomorrow)
        {
            (AirportRamp ramp, _, IReadOnlySet<Guid> reliefs, IReadOnlyList<Guid?> legs) =
                await OperatorAsync(icao, tomorrow, ct);
            // The tuple elements come back in a different order than they are kept here, which is
            // why the two lists are named in the deconstruction.
            kept = (now + Keep, tomorrow, ramp.Movements ?? [], legs, reliefs);
            _nextDayMoves[icao] = kept;
            // Enumerating a ConcurrentDictionary while removing from it is allowed, and TryRemove
            // with the pair removes an entry only if its value is unchanged, so a concurrent
            // refresh is not lost.
            foreach (var k in _nextDayMoves)
                if (k.Value.Item1 <= now || k.Value.Item2 != tomorrow) _nextDayMoves.TryRemove(k);
        }

        (Company? company, _) = await ViewerAsync(ct);
        Guid? me = company?.Id;
        // The list at index i belongs to movement i: a movement with no leg always shows, and one
        // with a leg shows only if that leg is not the viewer's company and is not in the set.
        IEnumerable<RampMovement> later = kept.Item3.Where((_, i) => kept.Item4[i] is not { } leg
            || (leg != me && !kept.Item5.Contains(leg)));
        return [.. moves, .. later];
    }

    private async Task<AroundFbo?> FboLineAsync(AroundReads reads, Guid tripId, string from, string to,
        DateTime eta, DateTime now, CancellationToken ct)
    {
        if (facilities is null) return null;
        string? fboId;
        await using (SaveDbContext db = await saveFactory.CreateDbContextAsync(ct))
        {
            // Picks the earliest remaining leg of this trip on this route by Sequence, ignoring
            // completed and cancelled legs, and takes its arrival FBO.
            fboId = await db.TripLegs.AsNoTracking()
                .Where(l => l.TripId == tripId && l.FromIcao == from && l.ToIcao == to
                    && l.Status != LegStatus.Flown && l.Status != LegStatus.Voided)
                .OrderBy(l => l.Sequence).Select(l => l.ArrivalFboId).FirstOrDefaultAsync(ct);
        }
        if (fboId is null) return null;

        IReadOnlyList<FboOffer> fbos = (await facilities.AirportAsync(to, ct)).Fbos;
        FboOffer? fbo = fbos.FirstOrDefault(f => f.FboId == fboId);
        // The leg's FBO must still be offered at the destination; otherwise no line is shown.
        if (fbo is null) return null;

        // Every FBO's share is passed along with its id so the landings read can place arrivals
        // across all of them, not only the trip's.
        List<(string, DateTime)> landings = await ArrivalsAtAsync(to,
            fbos.Select(f => (f.FboId, f.Share)).ToList(), now, eta, ct);
        int before = AroundYouRules.ArrivalsBefore(landings, fboId, now, eta);
        // Free spaces show only when a slots reader exists, returns room for this ETA, and lists
        // this FBO; Capacity 4 with Taken 6 shows 0, not -2.
        if (reads.Slots is { } slots && await slots.RoomAsync(to, eta, tripId, ct) is { } room
            && room.Fbos.FirstOrDefault(f => f.FboId == fboId) is { } free)
            return new AroundFbo(fboId, fbo.Name, before, Math.Max(0, free.Capacity - free.Taken),
                free.HeldByTrip, room.Crowd.Name);
        // Without slot data the line still gives the queue count, with no free count, no hold and
        // no crowd name.
        return new AroundFbo(fboId, fbo.Name, before, null, false, null);
    }

    private async Task<List<(string, DateTime)>> ArrivalsAtAsync(string to,
        IReadOnlyList<(string, double)> shares, DateTime now, DateTime eta, CancellationToken ct)
    {
        // A cached list is also refreshed when it stops short of the ETA, since it would miss
        // landings between its horizon and the ETA.
        if (!_fieldArrivals.TryGetValue(to, out var kept) || kept.Item1 <= now || kept.Item2 < eta)
        {
            // The horizon is the later of now+12h and ETA+1h: now 10:00 with ETA 15:00 reads
            // through 22:00, while ETA 23:30 reads through 00:30.
            DateTime through = eta > now.AddHours(ArrivalsAheadHours)
                ? eta.AddHours(1)
                : now.AddHours(ArrivalsAheadHours);
            kept = (now + Keep, through, await FieldArrivalsAsync(through, to, now, shares, ct));
            _fieldArrivals[to] = kept;
            foreach (var k in _fieldArrivals)
                if (k.Value.Item1 <= now) _fieldArrivals.TryRemove(k);
        }

        (Company? company, _) = await ViewerAsync(ct);
        Guid? me = company?.Id;
        // Keeps other companies' landings between now and just before the ETA; with no viewer me
        // is null, so every landing with a company also passes.
        return [.. kept.Item3.Where(a => a.CompanyId is null || a.CompanyId != me)
            .Where(a => a.LandsUtc >= now && a.LandsUtc < eta)
            .Select(a => (a.FboId, a.LandsUtc))];
    }

    public async Task<IReadOnlyList<string>> NamesAsync(CancellationToken ct = default)
    {
        // The name list is shared for every viewer and kept until NamesKeep runs out.
        if (_names is { } kept && kept.Item1 > Now) return kept.Item2;

        await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
        var names = await db.Operators.AsNoTracking()
            .Select(o => o.Name).Distinct().ToListAsync(ct);
        var old = await db.OperatorFormerNames.AsNoTracking()
            .Select(f => f.Name).Distinct().ToListAsync(ct);
        // Former names join current ones; names under three characters after trimming are dropped,
        // and the rest are made unique and sorted by ordinal comparison.
        List<string> tab = [.. names.Concat(old)
            .Where(n => n.Trim().Length >= 3).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal)];
        _names = (Now + NamesKeep, tab);
        return tab;
    }

    private async Task<(Company? company, string? region)> ViewerAsync(CancellationToken ct)
    {
        Company? company;
        await using (SaveDbContext db = await saveFactory.CreateDbContextAsync(ct))
        {
            Guid? id = db.ScopeCompanyId;
            // Without a scope, taking two ids tells one company from several without counting them
            // all; the pattern matches only when exactly one exists.
            if (id is null && await db.Companies.OrderBy(c => c.Id).Select(c => c.Id).Take(2)
                    .ToListAsync(ct) is [Guid only])
                id = only;
            // The "Company" query filter is ignored so the scoped company is found even when that
            // filter would hide it.
            company = id is { } me
                ? await db.Companies.IgnoreQueryFilters(["Company"]).AsNoTracking()
                    .FirstOrDefaultAsync(c => c.Id == me, ct)
                : null;
        }

        // The region is looked up from the company's home base, and stays null when there is no
        // company.
        string? region = company is null ? null : await board.RegionIdAsync(company.HomeBaseIcao, ct);
        return (company, region);
    }

    private async Task<OperatorStandingCard?> StandingCardAsync(Guid companyId, Guid operatorId,
        CancellationToken ct)
    {
        // Standings are shown only when the store is present and enabled.
        if (standings is not { Enabled: true }) return null;
        DateTime now = Now;
        await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
        var view = await standings.OfAsync(db, companyId, operatorId, now, ct);
        var options = standings.Options;
        // Each record is shown with words for its kind and with its points described against the
        // usual points for that kind.
        List<OperatorStandingRow> rows = [.. (await standings.RecordRowsAsync(db, companyId, operatorId, now, ct))
            .Select(r => new OperatorStandingRow(r.AtUtc, OperatorRelations.KindWords(r.Kind), r.Line,
                OperatorRelations.PointsWords(r.Points, OperatorRelations.PointsFor(r.Kind, options))))];
        // The score is rounded to one decimal, and effects use PartnerFirstHours from
        // PassOnOptions, falling back to a default instance when none is configured.
        return new OperatorStandingCard(view.Standing.ToString(), Math.Round(view.Score, 1), view.SinceUtc,
            options.PartnerAt, options.RivalAt,
            OperatorRelations.Effects(view.Standing, options,
                (passOn ?? new PassOnOptions()).PartnerFirstHours), rows);
    }
}
