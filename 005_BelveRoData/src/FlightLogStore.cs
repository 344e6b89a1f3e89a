/*
 * Stores and reads one save's flight log through a context factory, opening a fresh SaveDbContext
 * for each call and disposing it before the call returns, with every read untracked. SaveAsync
 * writes at most one row per recording file and fills in a missing company id. The read methods
 * drop crew hops unless asked for them and cap how many rows they take; they then return the rows,
 * group block hours by aircraft and month, or pass each row to FlightDebriefs.BuildAsync.
 * DebriefAsync adds an FBO welcome and regional news to the built debrief; if a service is absent
 * or a lookup finds nothing, the base debrief is returned unchanged.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Reputation;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// Per-save access to the log of flown hops (the battery, not the WorldState blob).
/// Where the log ROWS live — battery at the company's HOME.
/// </summary>
public sealed class FlightLogStore : IFlightLogStore
{
    /// <summary>
    /// Upper bounds for the count clamps in RecentAsync and DebriefsAsync: a count of 5000 reads
    /// 1000 logs or 50 debriefs, and a count of 0 or less still reads one row.
    /// </summary>
    private const int MostLogs = 1000;
    private const int MostDebriefs = 50;

    // Kept beside the rows: the battery table is the source, the helpers
    // in Core do the maths.
    private IDbContextFactory<SaveDbContext> _saveFactory;
    /// <summary>
    /// Optional collaborators, passed as given to FlightDebriefs.BuildAsync; a null _fuel turns off
    /// the FBO welcome and a null _board turns off the region lookup.
    /// </summary>
    private ReputationOptions? _reputation;
    private CrewOptions? _crew;
    private TrackingOptions? _tracking;
    private FuelService? _fuel;
    private CharterBoardService? _board;

    public FlightLogStore(IDbContextFactory<SaveDbContext> saveFactory, ReputationOptions? reputation = null, CrewOptions? crew = null, TrackingOptions? tracking = null, FuelService? fuel = null, CharterBoardService? board = null)
    {
        _saveFactory = saveFactory;
        _reputation = reputation;
        _crew = crew;
        _tracking = tracking;
        _fuel = fuel;
        _board = board;
    }

    public async Task<FlightLog> SaveAsync(
        FlightLog log, CancellationToken ct = default)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);

        // Idempotent landing: a recovery reset can re-drive a save, running a hop
        // landing twice, and nothing stopped the second SaveAsync writing a
        // second row. One log per recording file.
        string? file = log.RecordingFile;
        // A log with no recording file skips the duplicate check, so every call for such a log
        // adds a new row.
        if (file is not null)
        {
            FlightLog? saved = await db.FlightLogs.AsNoTracking()
                .FirstOrDefaultAsync(f => f.RecordingFile == file, ct);
            if (saved is not null) return saved; // already landed — keep the original
        }
        // An empty company id is filled from the save's single company; SingleOrDefaultAsync gives
        // Guid.Empty when there is no company and throws when there is more than one.
        if (log.CompanyId == Guid.Empty)
            log.CompanyId = await db.Companies.AsNoTracking()
                .Select(c => c.Id).SingleOrDefaultAsync(ct);

        // The caller's own instance is the row that gets added and returned; on the duplicate path
        // above, a different, untracked instance comes back instead.
        db.FlightLogs.Add(log);
        await db.SaveChangesAsync(ct);
        return log;
    }

    public async Task<IReadOnlyList<FlightLog>> RecentAsync(
        int count, CancellationToken ct = default, bool includeCrew = false)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        // The crew filter runs before Take, so a request for 10 gets up to 10 non-crew logs rather
        // than 10 rows with crew hops removed afterwards.
        return await db.FlightLogs.AsNoTracking()
            // Untracked AND bounded: only the newest MostLogs are ever read.
            // Crew hops are on this table but not ON the books — filtered before the
            // Take, so the category stays intact.
            .Where(f => includeCrew || f.Purpose != FlightPurpose.Crew)
            // Newest first by the stored record's creation time.
            .OrderByDescending(f => f.CreatedUtc)
            .Take(Math.Clamp(count, 1, MostLogs))
            .ToListAsync(ct);
    }

    /// <summary>
    /// The flight log back out of the battery — net block hours per aircraft
    /// per month, for hops blocked out since the given time.
    /// </summary>
    public async Task<IReadOnlyList<FlownHours>> FlownHoursAsync(
        DateTime sinceUtc, bool validOnly, CancellationToken ct = default)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);

        // The rows read where they are, then grouped in memory.
        IQueryable<FlightLog> q = db.FlightLogs.AsNoTracking()
            // A crew hop flies frames that are NOT in the company's fleet — its
            // hours are not company hours.
            .Where(f => f.Purpose != FlightPurpose.Crew)
            .Where(f => f.BlockOutUtc >= sinceUtc && f.BlockInUtc != null
                && (!validOnly || f.Outcome == FlightOutcome.Valid));

        // Only the three needed columns are fetched, and the filtering is done in memory. A hop
        // with a block-in at or before its block-out is dropped. Each hop counts wholly in its
        // block-out month: out 31 March 23:00, in 1 April 01:30 adds 2.5 hours to March. Sums are
        // rounded to three decimals, so 1h20m gives 1.333.
        var groups = (await q.Select(f => new
            { f.AircraftId, Out = f.BlockOutUtc!.Value, In = f.BlockInUtc!.Value })
                .ToListAsync(ct))
            .Where(f => f.In > f.Out)
            .GroupBy(f => (f.AircraftId, f.Out.Year, f.Out.Month))
            .Select(g => new FlownHours(
                g.Key.AircraftId, g.Key.Year, g.Key.Month, g.Count(),
                Math.Round(g.Sum(f => (f.In - f.Out).TotalHours), 3)))
            .ToList();

        return groups;
    }

    /// <summary>
    /// One flown flight as the debrief shows it: the log queried by
    /// <b>key</b> and the debrief BUILT here from the log's own stored pay and
    /// condition, with the FBO welcome and what happened while it flew.
    /// </summary>
    public async Task<FlightDebrief?> DebriefAsync(Guid flightLogId, CancellationToken ct = default)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        FlightLog? log = await db.FlightLogs.AsNoTracking()
            .FirstOrDefaultAsync(f => f.Id == flightLogId, ct);
        if (log is null) return null;
        // The debrief is always built first. The welcome and the news only replace fields on
        // copies made with "with", so without a welcome the FBO fields stay as BuildAsync set
        // them.
        FlightDebrief debrief = await FlightDebriefs.BuildAsync(db, log, _reputation, _crew, _tracking, ct);
        (string Name, string Detail, bool Milestone)? welcome = await WelcomeAsync(db, log, ct);
        if (welcome is { } w)
            debrief = debrief with
            {
                FboWelcome = w.Name,
                FboWelcomeDetail = w.Detail.Length > 0 ? w.Detail : null,
                FboMilestone = w.Milestone
            };
        // What else happened in the world while the flight ran,
        // read in the region of the arrival airport.
        // The region comes from the charter board when one is available.
        string? region = _board is not null && !string.IsNullOrEmpty(log.ArrivalIcao)
            ? await _board.RegionIdAsync(log.ArrivalIcao, ct)
            : null;
        // The region is null when no board is set or the arrival ICAO is empty, and CompanySince
        // is still called with that null region.
        WhileYouFlew? watched = await CompanySince.ReadAsync(db, log, region, ct);
        var lines = watched?.Lines;
        // News is attached only when it has at least one line; a null result or an empty list
        // leaves the debrief as it was.
        return lines is { Count: > 0 }
            ? debrief with { WhileYouFlew = watched }
            : debrief;
    }

    /// <summary>
    /// The most recent flights <b>read back out of the battery</b>, newest
    /// first, each turned into the same debrief that was presented the moment
    /// the flight landed.
    /// </summary>
    public async Task<IReadOnlyList<FlightDebrief>> DebriefsAsync(
        int count, CancellationToken ct = default, bool includeCrew = false)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        List<FlightLog> logs = await db.FlightLogs.AsNoTracking()
            // Crew rotations are not this company's charter history.
            .Where(f => includeCrew || f.Purpose != FlightPurpose.Crew)
            .OrderByDescending(f => f.CreatedUtc)
            .Take(Math.Clamp(count, 1, MostDebriefs))
            .ToListAsync(ct);

        var debriefs = new List<FlightDebrief>(logs.Count);
        // The debriefs are built one at a time on the shared context, keeping the newest-first
        // order. Unlike DebriefAsync, no welcome or news is added here.
        foreach (FlightLog log in logs)
            debriefs.Add(await FlightDebriefs.BuildAsync(db, log, _reputation, _crew, _tracking, ct));

        return debriefs;
    }

    public async Task<Aircraft?> PrimaryAircraftAsync(CancellationToken ct = default)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        return await FleetQueries.ActiveAircraftAsync(db, ct);
    }

    public async Task<Aircraft?> AircraftAsync(Guid aircraftId, CancellationToken ct = default)
    {
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        // The aircraft's type is loaded with it, so callers can read it without another query; an
        // unknown id gives null.
        return await db.Aircraft.AsNoTracking().Include(a => a.Type)
            .FirstOrDefaultAsync(a => a.Id == aircraftId, ct);
    }

    /// <summary>The airframe's ICAO from its reference name (JetCardName), null if unknown.</summary>
    public async Task<string?> TypeIcaoAsync(string jetCardName, CancellationToken ct = default)
    {
        // A blank name returns null without opening a context. If several types share a name, the
        // first row the database returns is used.
        if (string.IsNullOrWhiteSpace(jetCardName)) return null;
        await using SaveDbContext db = await _saveFactory.CreateDbContextAsync(ct);
        return await db.AircraftTypes.AsNoTracking()
            .Where(t => t.JetCardName == jetCardName).Select(t => t.Icao)
            .FirstOrDefaultAsync(ct);
    }

    // -- the fleet's home welcome ----------------------------------------------

    // A landing that refuelled at an FBO: the refuel stop logged at block-in,
    // its arrival counts before and after this hop, and the welcome built from
    // the FBO's name. Null when the flight stopped at none, the programme is off,
    // the flight did not complete, or the arrival added nothing.
    private async Task<(string Name, string Detail, bool Milestone)?> WelcomeAsync(
        SaveDbContext db, FlightLog log, CancellationToken ct)
    {
        // The whole welcome depends on the fuel service's loyalty options. A missing service,
        // facilities block or loyalty block, or a disabled one, gives no welcome.
        Core.Facilities.FboLoyaltyOptions? o = _fuel?.Facilities?.Loyalty;
        if (o is null || !o.Enabled || log.Outcome != FlightOutcome.Valid
            || log.BlockInUtc is not DateTime blockIn) return null;
        // The anchor stop is the refuel logged at this hop's block-in, first by FBO id.
        FboUse? stop = await db.FboUses.AsNoTracking()
            .Where(u => u.Kind == FboUseKind.Fuel && u.AircraftId == log.AircraftId
                && u.AtUtc == blockIn)
            .OrderBy(u => u.FboId).FirstOrDefaultAsync(ct);
        // The refuel must match the hop's block-in timestamp exactly, so a refuel logged at any
        // other instant is not found.
        if (stop is null || string.IsNullOrEmpty(stop.FboId)) return null;
        ((int all, int window), (int allBefore, int before)) = await FboLoyaltyReads.ArrivalsAtAsync(
            db, stop.CompanyId, stop.FboId, blockIn, o, ct, stop.AirportIcao);
        // If the all-time arrival count did not grow with this hop, no welcome is given.
        if (all == allBefore) return null;
        string? name;
        try
        {
            // _fuel is not null here because o was read from it. The quote lists FBO prices at the
            // stop's airport, and the name comes from the matching FBO, with its display override
            // taking precedence.
            Core.Fuel.Fbo? fbo = (await _fuel!.QuoteAsync(stop.AirportIcao, ct))
                .Prices.FirstOrDefault(p => p.Fbo.Id == stop.FboId)?.Fbo;
            name = fbo?.DisplayNameOverride ?? fbo?.Name;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            return null; // the welcome is presentation — it never costs a real debrief
        }
        // An FBO that is missing from the quote, or that has no name, gives no welcome.
        if (name is null) return null;
        // Welcome receives the all-time count plus the tiers of the window count and the earlier
        // count, all worked out from the same options o.
        return Core.Facilities.FboLoyalty.Welcome(name, stop.AirportIcao,
            all, Core.Facilities.FboLoyalty.TierOf(window, o),
            Core.Facilities.FboLoyalty.TierOf(before, o), o);
    }
}
