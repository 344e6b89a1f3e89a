/*
 * Reads and changes the save database's flight sessions, opening a fresh, short-lived context for
 * every call. Lookups read without tracking. Discarding, clearing stray marks and the held-flight
 * review first take the shared GameLock, so their read and write happen under one lock. Storing a
 * recording takes no lock: it replaces any earlier recording for the session in a single save. A
 * review reads the session once without the lock to choose its path, then rereads it under the
 * lock, so a second review of the same flight finds it no longer Held and gets it back unchanged.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// Tracked flights: the sessions opened for a simulator flight, their discarding,
/// their recordings, and the review of held or flagged flights.
/// </summary>
public sealed partial class FlightSessionService
{
    private IDbContextFactory<SaveDbContext> _saves;
    private ITripService _trips;
    private IFlightRecorder _recorder;
    private GameLock _game;
    private EconomyOptions _economy;
    private BelveRo.Core.Tracking.TrackingOptions _tracking;
    private FlightSessionOptions _options;
    private TimeProvider _time;
    private ILogger<FlightSessionService> _logger;
    /// <summary>
    /// _news is only called through ?., so when no news log was given the review's company message
    /// is skipped; the other nullable dependencies also stay null unless supplied.
    /// </summary>
    private CompanyNewsLog? _news;
    private IPilotService? _pilot;
    private BelveRo.Core.Inflight.InflightOptions? _inflight;
    private BelveRo.Core.Reputation.ReputationOptions? _reputation;
    private BelveRo.Core.Operators.OperatorOptions? _operators;
    private BelveRo.Core.Fleet.FleetOptions? _fleet;
    private OperatorRelationStore? _standings;

    // Invariant culture for the times written into notes.
    private static readonly System.Globalization.CultureInfo Text = System.Globalization.CultureInfo.InvariantCulture;

    // The review board's filter: a held flight or a flagged one.
    private static readonly System.Linq.Expressions.Expression<Func<FlightSession, bool>> FlaggedOrHeld
        = s => s.Status == FlightSessionStatus.Held || (s.Status != FlightSessionStatus.Abandoned
            && s.Status != FlightSessionStatus.Open && s.Problems != null && s.ReviewedUtc == null);

    public const string TakenBack = "Taken back on review";
    private const string ClockNote = "The PC's clock ran ";

    /// <summary>
    /// Only the first nine parameters are required; every later one defaults to null, and
    /// operatorBooks is stored as _operators.
    /// </summary>
    public FlightSessionService(
        IDbContextFactory<SaveDbContext> saves,
        ITripService trips,
        IFlightRecorder recorder,
        GameLock game,
        EconomyOptions economy,
        BelveRo.Core.Tracking.TrackingOptions tracking,
        FlightSessionOptions options,
        TimeProvider time,
        ILogger<FlightSessionService> logger,
        CompanyNewsLog? news = null,
        IPilotService? pilot = null,
        BelveRo.Core.Inflight.InflightOptions? inflight = null,
        BelveRo.Core.Reputation.ReputationOptions? reputation = null,
        BelveRo.Core.Operators.OperatorOptions? operatorBooks = null,
        BelveRo.Core.Fleet.FleetOptions? fleet = null,
        OperatorRelationStore? standings = null)
    {
        _saves = saves;
        _trips = trips;
        _recorder = recorder;
        _game = game; _economy = economy; _tracking = tracking; _options = options;
        _time = time; _logger = logger; _news = news;
        _operators = operatorBooks;
        _pilot = pilot;
        _inflight = inflight;
        _reputation = reputation;
        _fleet = fleet;
        _standings = standings;
    }

    /// <summary>
    /// Each read asks the injected TimeProvider again, so two reads in one method can differ
    /// slightly, as with UploadedUtc and RecordingUploadedUtc in StoreRecordingAsync.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>The session in flight right now, or null.</summary>
    public async Task<FlightSession?> CurrentAsync(CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // There is no ordering, so if more than one session were InFlight, the database decides
        // which one comes back.
        return await db.FlightSessions.AsNoTracking()
            .FirstOrDefaultAsync(s => s.Status == FlightSessionStatus.Open, ct);
    }

    /// <summary>One session by its id, or null.</summary>
    public async Task<FlightSession?> GetAsync(Guid sessionId, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        return await db.FlightSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == sessionId, ct);
    }

    /// <summary>The most recently opened sessions, newest first.</summary>
    public async Task<IReadOnlyList<FlightSession>> RecentAsync(int count, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // A count of zero gives an empty list.
        return await db.FlightSessions.AsNoTracking()
            .OrderByDescending(s => s.OpenedUtc)
            .Take(count)
            .ToListAsync(ct);
    }

    /// <summary>
    /// Drops an in-flight session without a result: the block-out is undone, so the flight
    /// counts as never having departed. A session that is no longer in flight comes back as it is.
    /// </summary>
    public async Task<FlightSession?> DiscardAsync(Guid sessionId, CancellationToken ct = default)
    {
        // The lock is held until the method returns, so no other locked operation can change this
        // session between its read and the save.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var session = await db.FlightSessions.FirstOrDefaultAsync(s => s.Id == sessionId, ct);
        if (session is null)
            return null;
        // A held, finished or already discarded session comes back untouched, so a second discard
        // of the same id changes nothing.
        if (session.Status != FlightSessionStatus.Open)
            return session;

        // UndoBlockOutAsync runs while the status still reads InFlight; BlockOutUtc is read only
        // after it, so the note and problem text reflect the session as that call left it.
        await UndoBlockOutAsync(db, session, ct);
        session.Status = FlightSessionStatus.Abandoned;
        session.ResultNote = session.BlockOutUtc is null
            ? "Discarded before the aircraft left the stand: nothing changed."
            : "Discarded: the flight counts as never having departed.";
        // With an empty trace, LeftTheStand can only answer from BlockOutUtc, so a session without
        // a block-out gets no Problems text.
        if (LeftTheStand(session, []) is { } moved)
            session.Problems = $"Discarded with no result, though {moved}.";
        await CloseAsync(db, session, Now, ct);
        if (session.Streamed)
            await db.FlightStreamChunks.Where(c => c.SessionId == session.Id).ExecuteDeleteAsync(ct);
        _logger.LogInformation("Flight session {Id} discarded", session.Id);
        return session;
    }

    /// <summary>
    /// Clears the in-flight mark of aircraft that neither an open session nor an unfinished
    /// crew leg is flying; returns how many were cleared.
    /// </summary>
    public async Task<int> ClearStrayInFlightMarksAsync(CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Neither query runs on its own: the Contains calls below turn both into subqueries of the
        // one aircraft query.
        var flying = db.FlightSessions.Where(s => s.Status == FlightSessionStatus.Open).Select(s => s.AircraftId);
        var crewed = db.CrewLegs
            .Where(l => l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled)
            .Select(l => l.AircraftId);
        // For example, an aircraft still marked in flight whose only session was discarded and
        // whose crew legs are all Completed or Abandoned is stray and gets its mark cleared.
        var stray = await db.Aircraft
            .Where(a => a.InFlightSinceUtc != null && !flying.Contains(a.Id) && !crewed.Contains(a.Id))
            .ToListAsync(ct);
        // With nothing stray, no save is made and nothing is logged.
        if (stray.Count == 0)
            return 0;
        foreach (var aircraft in stray)
            aircraft.InFlightSinceUtc = null;
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Cleared the in-flight mark of {Count} aircraft no flight is flying: {Registrations}",
            stray.Count, string.Join(", ", stray.Select(a => a.Registration)));
        return stray.Count;
    }

    /// <summary>
    /// Why the aircraft must have left the stand — its recorded block-out, else the first
    /// trace sample airborne or moving — or null when nothing shows it moving.
    /// </summary>
    private static string? LeftTheStand(FlightSession session, IReadOnlyList<SimSample> trace)
    {
        // A recorded block-out wins over the trace; otherwise the first airborne sample, or the
        // first one rolling at 5 kt or more, gives the time. For example, ground samples at 2 kt
        // and then 6 kt pick the 6 kt one. Times are printed in invariant culture with a Z for
        // UTC.
        if (session.BlockOutUtc is { } blockOut)
            return $"its live positions showed it leaving the stand at {blockOut.ToString("HH:mm:ss", Text)}Z";
        var moving = trace.FirstOrDefault(s => !s.OnGround || s.GroundSpeedKt >= 5);
        return moving is null
            ? null
            : $"its trace shows it moving at {moving.WallUtc.ToString("HH:mm:ss", Text)}Z";
    }

    /// <summary>A recording uploaded by the app (ignored for a streamed session).</summary>
    public Task<bool> SaveRecordingAsync(Guid sessionId, byte[] data, CancellationToken ct = default)
        => StoreRecordingAsync(sessionId, data, fromApp: true, ct);

    /// <summary>A recording assembled from the session's stream.</summary>
    public Task<bool> SaveStreamRecordingAsync(Guid sessionId, byte[] data, CancellationToken ct = default)
        => StoreRecordingAsync(sessionId, data, fromApp: false, ct);

    private async Task<bool> StoreRecordingAsync(Guid sessionId, byte[] data, bool fromApp, CancellationToken ct)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var session = await db.FlightSessions.FirstOrDefaultAsync(s => s.Id == sessionId, ct);
        // Nothing is written when the session is missing or wanted no recording, or when an app
        // upload arrives for a streamed session. The stream path passes fromApp false, so Streamed
        // never blocks it.
        if (session is null || !session.RecordingWanted || (fromApp && session.Streamed))
            return false;
        // At most one recording per session is kept: the old row is removed and the new one added
        // in the same SaveChangesAsync, so both changes commit together.
        if (await db.FlightRecordings.FirstOrDefaultAsync(r => r.SessionId == sessionId, ct) is { } previous)
            db.FlightRecordings.Remove(previous);
        db.FlightRecordings.Add(new FlightRecordingData
        {
            SessionId = session.Id,
            CompanyId = session.CompanyId,
            Data = data,
            UploadedUtc = Now,
        });
        session.RecordingUploadedUtc = Now;
        await db.SaveChangesAsync(ct);
        return true;
    }

    /// <summary>
    /// Flight review: the held/flagged flights waiting for a captain's call, by
    /// oldest finish — for the review board.
    /// </summary>
    public async Task<IReadOnlyList<FlightSession>> ForReviewAsync(CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // In SQLite, a null FinishedUtc sorts before every time in ascending order, so such
        // sessions head the list.
        return await db.FlightSessions.AsNoTracking()
            .Where(FlaggedOrHeld)
            .OrderBy(s => s.FinishedUtc)
            .ToListAsync(ct);
    }

    /// <summary>One session by its id, or null.</summary>
    public async Task<FlightSession?> FindAsync(Guid sessionId, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        return await db.FlightSessions.AsNoTracking().FirstOrDefaultAsync(s => s.Id == sessionId, ct);
    }

    /// <summary>A session's uploaded recording, or null while none was stored.</summary>
    public async Task<FlightRecordingData?> RecordingAsync(Guid sessionId, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        return await db.FlightRecordings.AsNoTracking().FirstOrDefaultAsync(r => r.SessionId == sessionId, ct);
    }

    /// <summary>A session's stored position trace, or null while none was written.</summary>
    public async Task<FlightTraceData?> TraceAsync(Guid sessionId, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        return await db.FlightTraces.AsNoTracking().FirstOrDefaultAsync(r => r.SessionId == sessionId, ct);
    }

    /// <summary>
    /// A captain's call on one held or flagged flight. Approving a flagged flight
    /// clears its flag. For a held flight, approve releases the hold and applies the logged
    /// result; reject voids the log with the reason noted. Either way, it leaves the
    /// review list.
    /// </summary>
    public async Task<FlightSession?> ReviewAsync(
        Guid sessionId, bool approve, string? reviewer, string? note, CancellationToken ct = default)
    {
        // This read only chooses the path; it uses its own context outside the lock, and the held
        // path rereads the row below.
        var found = await FindAsync(sessionId, ct);
        if (found is null)
            return null;
        // Whenever IsFlagged is true, the flag path is taken whatever the Status; rejecting a flag
        // returns null and changes nothing.
        if (IsFlagged(found))
            return approve
                ? await ClearFlagAsync(found, reviewer, note, ct)
                : null;
        // Both conditions must hold: the session is Held and already has a FlightLogId.
        if (found is not { Status: FlightSessionStatus.Held, FlightLogId: { } logId })
            return null; // not held, or nothing saved yet
        // These usings end only when the method returns, so the company scope, the lock and the
        // context cover every step below.
        using var _ = CompanyScope.For(found.CompanyId);
        using var __ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        // FirstAsync throws if the row has disappeared since the unlocked read.
        var session = await db.FlightSessions.FirstAsync(s => s.Id == sessionId, ct);
        if (session.Status != FlightSessionStatus.Held)
            return session; // already reviewed

        // This is built on both paths but used only on reject; a note of "  late gear " gives
        // "Held for review and rejected: late gear".
        var reason = "Held for review and rejected" + (string.IsNullOrWhiteSpace(note) ? "" : $": {note.Trim()}");
        // The log toggles and learns its VoidReason in one breath.
        if (!approve)
        {
            // The voided outcome and its reason are saved together before ApplyAsync is called, so
            // the stored log already reads Voided when the result is applied.
            var log = await db.FlightLogs.FirstAsync(l => l.Id == logId, ct);
            log.Outcome = FlightOutcome.Voided;
            log.VoidReason = reason;
            await db.SaveChangesAsync(ct);
        }
        // ApplyAsync runs for both approval and rejection; only checkrides pass their grading
        // samples, and all others pass an empty list.
        await ApplyAsync(session, logId, session.Purpose == FlightPurpose.Checkride
            ? await GradingSamplesAsync(db, session.Id, ct)
            : [], ct);
        // ResultNote is not set here: the log and news lines use whatever value it holds after
        // ApplyAsync.
        session.Status = approve ? FlightSessionStatus.Settled : FlightSessionStatus.Rejected;
        session.ReviewedUtc = Now;
        session.ReviewedBy = reviewer;
        // A blank note is stored as null; any other note is trimmed.
        session.ReviewNote = string.IsNullOrWhiteSpace(note) ? null : note.Trim();
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Flight session {Id} {Decision} by {Reviewer}: {Note}",
            session.Id, approve ? "approved" : "rejected", reviewer, session.ResultNote);
        // The message text depends only on approve, so a rejected flight's news reports the void
        // ahead of its ResultNote.
        _news?.Add(session.CompanyId, approve
            ? $"Your held flight was approved: {session.ResultNote}"
            : $"Your held flight was rejected and voided. {session.ResultNote}", Now);
        return session;
    }
}
