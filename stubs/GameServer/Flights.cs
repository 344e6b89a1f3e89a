/*
 * Stands in for the game server's flight sessions: the flights routes run 005's
 * FlightSessionService under the caller's company, and the tracker hub (MessagePack) takes a
 * flight's positions (Report) or streamed samples (Samples, kept by FlightStreamStore, and run
 * through the flight's ServerCabin when its cabin is on the server). What the
 * tracker hears is the players' live traffic: PlayerFlights is the game's IPlayerFlightSource, and
 * the live map's watchers get its changes ("LiveFlights").
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BelveRo.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Inflight;
using BelveRo.Core.Tracking;
using BelveRo.Data;
using BelveRo.Data.Efb;
using BelveRo.Online;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.GameServer;

internal static class Flights
{
    public static void Map(WebApplication app)
    {
        var flights = app.MapGroup("api/v1/companies/mine/flights").RequireAuthorization();

        flights.MapPost("", (StartFlightRequest body, HttpContext http, FlightSessionService sessions) => Server.ForCompanyAsync(http, async _ =>
        {
            if (!Enum.TryParse<FlightPurpose>(body.Purpose, out var purpose))
                return Server.Problem(400, ErrorCodes.Invalid, $"There's no flight purpose {body.Purpose}.");
            var opened = await sessions.OpenAsync(body.AircraftId, purpose, body.ClientFlightId, http.RequestAborted, body.Stream, body.ServerCabin);
            if (opened.InProgress)
                return Server.Problem(409, ErrorCodes.FlightInProgress, "Another flight is in progress.", blockers: opened.Blockers);
            return opened.Blockers.Count > 0
                ? Server.Problem(409, null, "The flight can't start.", string.Join(" ", opened.Blockers), blockers: opened.Blockers)
                : Results.Json(Response(opened.Session, null));
        }));

        flights.MapGet("current", (HttpContext http, FlightSessionService sessions) => Server.ForCompanyAsync(http, async _ =>
            await sessions.CurrentAsync(http.RequestAborted) is { } session
                ? Results.Json(Response(session, null))
                : Server.Problem(404, ErrorCodes.NoFlight, "No flight is open.")));

        flights.MapGet("{id:guid}", (Guid id, HttpContext http, FlightSessionService sessions) => Server.ForCompanyAsync(http, async _ =>
            await sessions.GetAsync(id, http.RequestAborted) is { } session ? Results.Json(Response(session, null)) : NoSuchFlight()));

        flights.MapPost("{id:guid}/finish", (Guid id, FinishFlightRequest body, HttpContext http, FlightSessionService sessions,
            FlightStreamStore stream, PlayerFlights air) => Server.ForCompanyAsync(http, async _ =>
        {
            if (await sessions.GetAsync(id, http.RequestAborted) is not { } session)
                return NoSuchFlight();
            var streamed = session.Streamed ? await StreamedSamplesAsync(stream, id, http.RequestAborted) : [];
            byte[]? trace;
            try { trace = body.Trace is { Length: > 0 } ? Convert.FromBase64String(body.Trace) : streamed.Count > 0 ? FlightTraceJson.ToBytes(streamed) : null; }
            catch (FormatException) { return Server.Problem(400, ErrorCodes.Invalid, "The trace isn't base64."); }

            var finished = await sessions.FinishAsync(id, ResultOf(body.Report, session.AircraftId), null, trace, http.RequestAborted);
            // A streamed flight's recording is its stream (the app's own upload is refused): kept when the review wants one.
            if (finished?.Session is { Streamed: true, RecordingWanted: true } && streamed.Count > 0)
                await sessions.SaveStreamRecordingAsync(id, SampleBatches.Encode(streamed), http.RequestAborted);
            await TrackerHub.EndedAsync(air, id);
            return finished is null ? NoSuchFlight() : Results.Json(Response(finished.Session, finished.Problems));
        }));

        flights.MapDelete("{id:guid}", (Guid id, HttpContext http, FlightSessionService sessions, PlayerFlights air) => Server.ForCompanyAsync(http, async _ =>
        {
            var discarded = await sessions.DiscardAsync(id, http.RequestAborted);
            await TrackerHub.EndedAsync(air, id);
            return discarded is null ? NoSuchFlight() : Results.Json(Response(discarded, null));
        }));

        flights.MapPut("{id:guid}/recording", (Guid id, HttpContext http, FlightSessionService sessions) => Server.ForCompanyAsync(http, async _ =>
        {
            using var read = new MemoryStream();
            await http.Request.Body.CopyToAsync(read, http.RequestAborted);
            // Not kept (a streamed flight's, or one that wants none) is still an answer for a flight that exists.
            return await sessions.SaveRecordingAsync(id, read.ToArray(), http.RequestAborted) || await sessions.GetAsync(id, http.RequestAborted) is not null
                ? Results.NoContent() : NoSuchFlight();
        }));
    }

    private static IResult NoSuchFlight() => Server.Problem(404, ErrorCodes.NotFound, "No such flight.");

    /// <summary>The company's open flight session, if any.</summary>
    public static async Task<Guid?> OpenSessionAsync(IServiceProvider sp, Guid companyId, CancellationToken ct = default)
    {
        using var scope = CompanyScope.For(companyId);
        return (await sp.GetRequiredService<FlightSessionService>().CurrentAsync(ct))?.Id;
    }

    /// <summary>A streamed flight's samples: the trace its finish is checked against, and its recording.</summary>
    private static async Task<List<SimSample>> StreamedSamplesAsync(FlightStreamStore stream, Guid id, CancellationToken ct)
    {
        List<SimSample> samples = [];
        await foreach (var chunk in stream.ReadAsync(id, ct))
            if (chunk.SampleCount > 0) samples.AddRange(SampleBatches.Decode(chunk.Data, UploadLimits.None));
        return samples;
    }

    /// <summary>The tracker's result as its report carries it (the reverse of 001's FlightReports.Of).</summary>
    private static FlightResult ResultOf(FlightReport report, Guid aircraftId)
    {
        var log = new FlightLog { AircraftId = aircraftId, DepartureIcao = "????", Outcome = Enum.Parse<FlightOutcome>(report.Outcome) };
        foreach (var field in typeof(FlightReport).GetProperties())
            if (field.Name != nameof(FlightReport.Outcome) && typeof(FlightLog).GetProperty(field.Name) is { CanWrite: true } to && to.PropertyType == field.PropertyType)
                to.SetValue(log, field.GetValue(report));
        static (double, double)? At(double? lat, double? lon) => lat is { } a && lon is { } o ? (a, o) : null;
        return new FlightResult(log, report.AtcModel, At(report.BlockOutLatitude, report.BlockOutLongitude), At(report.BlockInLatitude, report.BlockInLongitude))
            { CabinInTrace = report.CabinInTrace };
    }

    public static FlightSessionResponse Response(FlightSession s, IReadOnlyList<string>? problems) => new(
        s.Id, s.AircraftId, s.Purpose.ToString(), s.TripId, s.LegId, s.ClientFlightId, s.Status.ToString(), s.OpenedUtc, s.FinishedUtc,
        s.LastSequence, s.PositionCount, s.LastSampleUtc, s.Phase ?? FlightPhase.Preflight.ToString(), s.Suspended, s.BlockOutUtc, s.FlightLogId, s.LegResult,
        s.ResultNote, s.SettlementOutcome is { } outcome ? new SettlementResponse(outcome, s.SettlementRevenue ?? 0, s.SettlementPenalty ?? 0, s.SettlementNote ?? "") : null,
        problems ?? s.Problems?.Split('\n', StringSplitOptions.RemoveEmptyEntries) ?? [], s.RecordingWanted,
        s.TrackJson is { } track ? JsonSerializer.Deserialize<double[][]>(track)! : [], s.Streamed, s.Streamed ? s.LastSampleUtc : null, s.ServerCabin);
}

/// <summary>The flights the tracker hub hears, as the game's players in the air and the live map's traffic.</summary>
public sealed class PlayerFlights(IHubContext<TrackerHub> hub, TimeProvider time) : IPlayerFlightSource
{
    /// <summary>A flight not heard from for this long is no longer in the air.</summary>
    private static readonly TimeSpan Quiet = TimeSpan.FromMinutes(2);
    public const string Watchers = "live";

    private sealed record Heard(Guid CompanyId, PlayerFlight Flight, DateTime AtUtc);

    private readonly ConcurrentDictionary<Guid, Heard> _flights = new();
    private long _sequence;

    private DateTime Now => time.GetUtcNow().UtcDateTime;

    /// <summary>The flights heard from within the quiet time.</summary>
    private IEnumerable<Heard> Aloft => _flights.Values.Where(f => Now - f.AtUtc < Quiet);

    public IReadOnlyList<(Guid CompanyId, PlayerFlight? Flight)> InTheAir() => [.. Aloft.Select(f => (f.CompanyId, (PlayerFlight?)f.Flight))];

    public LiveFlightsSnapshot Snapshot() => new(Interlocked.Read(ref _sequence), [.. Aloft.Select(Live)], Now);

    private static LiveFlight Live(Heard f) => new(f.Flight.Id, f.Flight.Company, f.Flight.FromIcao, f.Flight.ToIcao, f.Flight.Lat, f.Flight.Lon,
        f.Flight.AltitudeFt, f.Flight.GroundSpeedKt, f.Flight.HeadingDeg, f.Flight.Phase, f.Flight.Suspended, f.AtUtc, f.Flight.CompanyCode);

    public Task HeardAsync(Guid companyId, PlayerFlight flight)
    {
        var heard = _flights[flight.Id] = new Heard(companyId, flight, Now);
        return hub.Clients.Group(Watchers).SendAsync(TrackerHubContract.LiveFlights,
            new LiveFlightsDelta(Interlocked.Increment(ref _sequence), [Live(heard)], [], Now));
    }

    public Task EndedAsync(Guid sessionId)
        => _flights.TryRemove(sessionId, out _)
            ? hub.Clients.Group(Watchers).SendAsync(TrackerHubContract.LiveFlights, new LiveFlightsDelta(Interlocked.Increment(ref _sequence), [], [sessionId], Now))
            : Task.CompletedTask;
}

[Authorize]
public sealed class TrackerHub(Accounts accounts, IDbContextFactory<SaveDbContext> saves, FlightSessionService sessions, FlightStreamStore stream,
    PlayerFlights flights, TrackingOptions tracking, EconomyOptions economy, TimeProvider time, ICabinService cabins, InflightOptions inflight,
    IHubContext<SimHub, ISimReceiver> sim) : Hub, ITrackerReceiver
{
    /// <summary>A streamed flight's tracker, per session, for the phase its samples show.</summary>
    private static readonly ConcurrentDictionary<Guid, FlightTracker> Trackers = new();

    private DateTime Now => time.GetUtcNow().UtcDateTime;

    /// <summary>Work on one of the caller's flight sessions, under its company's scope; a HubException when there's no such.</summary>
    private async Task<T> WithSessionAsync<T>(Guid sessionId, Func<Company, FlightSession, Task<T>> work)
    {
        var company = await accounts.CompanyOfAsync(Context.User!.Account(), Context.ConnectionAborted) ?? throw new HubException("No such flight");
        using var scope = CompanyScope.For(company.Id);
        return await work(company, await sessions.GetAsync(sessionId, Context.ConnectionAborted) ?? throw new HubException("No such flight"));
    }

    public Task<ReportAck> Report(Guid sessionId, PositionReport[] positions) => WithSessionAsync(sessionId, async (company, session) =>
    {
        if (session.Status == FlightSessionStatus.Open && positions.Length > 0)
            session = await RecordAsync(company, session, [.. positions.Select(p => new FlightPosition(p.Sequence, p.WallUtc, Now, p.Latitude, p.Longitude, p.AltitudeFt,
                p.GroundSpeedKt, p.HeadingDeg, p.OnGround, Enum.TryParse<FlightPhase>(p.Phase, out var phase) ? phase : FlightPhase.Parked, p.Suspended))]);
        return new ReportAck(session.LastSequence, session.Status.ToString());
    });

    public Task<SampleAck> Samples(Guid sessionId, SampleBatch batch) => WithSessionAsync(sessionId, async (company, session) =>
    {
        var mark = await stream.MarkAsync(session.Id, Context.ConnectionAborted);
        if (session.Status != FlightSessionStatus.Open)
            return new SampleAck(mark.LastSampleUtc, mark.Samples, session.Status.ToString());
        if (!session.Streamed)
            throw new HubException("This flight isn't streamed: its positions go as reports");

        List<SimSample> samples;
        try { samples = batch.Samples.Length == 0 ? [] : SampleBatches.Decode(batch.Samples, UploadLimits.None); }
        catch (FormatException e) { throw new HubException("The batch can't be read: " + e.Message); }
        var fresh = samples.Where(s => mark.LastSampleUtc is not { } held || s.WallUtc > held).ToList();
        if (fresh.Count == 0 && batch.Events is not { Count: > 0 })
            return new SampleAck(mark.LastSampleUtc, mark.Samples, session.Status.ToString());

        await stream.AppendAsync(new FlightStreamChunk
        {
            SessionId = session.Id, CompanyId = session.CompanyId, Sequence = mark.Sequence + 1,
            Data = fresh.Count == 0 ? [] : SampleBatches.Encode(fresh), SampleCount = fresh.Count,
            LastSampleUtc = fresh.Count == 0 ? mark.LastSampleUtc : fresh[^1].WallUtc,
            EventsJson = batch.Events is { Count: > 0 } events ? JsonSerializer.Serialize(events) : null,
        }, Context.ConnectionAborted);

        if (fresh.Count > 0)
        {
            // Each sample as a position, with the phase a tracker fed the flight's samples gives.
            var tracker = Trackers.GetOrAdd(session.Id, _ => new FlightTracker(tracking, economy.Validation));
            // A flight whose cabin runs on the server: its run takes each sample on the way to the tracker.
            if (session.ServerCabin && !ServerCabin.Runs.ContainsKey(session.Id))
            {
                var run = new CabinRun(inflight, tracking, time);
                run.Start(await cabins.InflightLegAsync(session.AircraftId, Context.ConnectionAborted));
                ServerCabin.Runs.TryAdd(session.Id, new ServerCabin(Context.User!.Account(), session.Id, run, tracker));
            }
            var cabin = ServerCabin.Runs.GetValueOrDefault(session.Id);
            List<FlightPosition> positions = [];
            foreach (var s in fresh)
            {
                if (cabin is not null) cabin.Take(s);
                else tracker.Process(s);
                positions.Add(new FlightPosition(session.LastSequence + positions.Count + 1, s.WallUtc, Now, s.Latitude, s.Longitude, s.AltitudeFt,
                    s.GroundSpeedKt, s.HeadingTrueDeg, s.OnGround, tracker.Phase, tracker.IsSuspended));
            }
            await RecordAsync(company, session, positions);
            if (cabin is not null) await sim.Clients.Group(SimHub.Group(cabin.Account)).Cabin(cabin.Message());
        }
        return new SampleAck(fresh.Count > 0 ? fresh[^1].WallUtc : mark.LastSampleUtc, mark.Samples + fresh.Count, session.Status.ToString());
    });

    /// <summary>Records positions on the session (FlightSessionService.RecordAsync) and tells the players in the air.</summary>
    private async Task<FlightSession> RecordAsync(Company company, FlightSession session, IReadOnlyList<FlightPosition> positions)
    {
        session = await sessions.RecordAsync(session.Id, positions, null, positions.Count, Context.ConnectionAborted) ?? session;
        await using var db = await saves.CreateDbContextAsync(Context.ConnectionAborted);
        var leg = session.LegId is { } legId ? await db.TripLegs.AsNoTracking().FirstOrDefaultAsync(l => l.Id == legId, Context.ConnectionAborted) : null;
        await flights.HeardAsync(session.CompanyId, new PlayerFlight(session.Id, company.Name, company.AirlineCode ?? "", leg?.FromIcao ?? "", leg?.ToIcao ?? "",
            session.Latitude ?? 0, session.Longitude ?? 0, (int)(session.AltitudeFt ?? 0), (int)(session.GroundSpeedKt ?? 0), (int)(session.HeadingDeg ?? 0),
            session.Phase ?? "", session.Suspended));
        return session;
    }

    /// <summary>Forgets a closed flight: its tracker, its cabin and its place in the air.</summary>
    public static Task EndedAsync(PlayerFlights flights, Guid sessionId)
    {
        Trackers.TryRemove(sessionId, out _);
        ServerCabin.Runs.TryRemove(sessionId, out _);
        return flights.EndedAsync(sessionId);
    }

    public async Task<LiveFlightsSnapshot> WatchLive()
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, PlayerFlights.Watchers);
        return flights.Snapshot();
    }

    public Task UnwatchLive() => Groups.RemoveFromGroupAsync(Context.ConnectionId, PlayerFlights.Watchers);
}
