/*
 * Stands in for the game server's flight sessions: the flights routes run 005's
 * FlightSessionService under the caller's company, and the tracker hub (MessagePack) takes a
 * flight's positions (Report) or streamed samples (Samples, kept by FlightStreamStore). What the
 * tracker hears is the players' live traffic: PlayerFlights is the game's IPlayerFlightSource, and
 * the live map's watchers get its changes ("LiveFlights").
 */
using System.Collections.Concurrent;
using System.Text.Json;
using BelveRo.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;
using BelveRo.Data;
using BelveRo.Online;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace BelveRo.GameServer;

internal static partial class Flights
{
    public static void AddGame(IServiceCollection services) => services.TryAddSingleton<FlightStreamStore>();

    public static void Map(WebApplication app)
    {
    }

    /// <summary>The company's open flight session, if any.</summary>
    public static async Task<Guid?> OpenSessionAsync(IServiceProvider sp, Guid companyId, CancellationToken ct = default)
    {
        using var scope = CompanyScope.For(companyId);
        await using var db = await sp.GetRequiredService<IDbContextFactory<SaveDbContext>>().CreateDbContextAsync(ct);
        return await db.FlightSessions.Where(s => s.Status == FlightSessionStatus.Open).Select(s => (Guid?)s.Id).FirstOrDefaultAsync(ct);
    }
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

    public IReadOnlyList<(Guid CompanyId, PlayerFlight? Flight)> InTheAir()
        => [.. _flights.Values.Where(f => Now - f.AtUtc < Quiet).Select(f => (f.CompanyId, (PlayerFlight?)f.Flight))];

    public LiveFlightsSnapshot Snapshot()
        => new(Interlocked.Read(ref _sequence), [.. _flights.Values.Where(f => Now - f.AtUtc < Quiet).Select(Live)], Now);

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
public sealed class TrackerHub(Accounts accounts, IDbContextFactory<SaveDbContext> saves, FlightStreamStore stream, PlayerFlights flights,
    TrackingOptions tracking, EconomyOptions economy, TimeProvider time) : Hub, ITrackerReceiver
{
    /// <summary>A streamed flight's tracker, per session, for the phase its samples show.</summary>
    private static readonly ConcurrentDictionary<Guid, FlightTracker> Trackers = new();

    private DateTime Now => time.GetUtcNow().UtcDateTime;

    /// <summary>The caller's open session, read and changed under its company's scope; a HubException when it has none such.</summary>
    private async Task<T> WithSessionAsync<T>(Guid sessionId, Func<SaveDbContext, FlightSession, Task<T>> work)
    {
        var company = await accounts.CompanyOfAsync(Context.User!.Account(), Context.ConnectionAborted) ?? throw new HubException("No such flight");
        using var scope = CompanyScope.For(company.Id);
        await using var db = await saves.CreateDbContextAsync(Context.ConnectionAborted);
        var session = await db.FlightSessions.FirstOrDefaultAsync(s => s.Id == sessionId, Context.ConnectionAborted) ?? throw new HubException("No such flight");
        return await work(db, session);
    }

    public Task<ReportAck> Report(Guid sessionId, PositionReport[] positions) => WithSessionAsync(sessionId, async (db, session) =>
    {
        var fresh = positions.Where(p => p.Sequence > session.LastSequence).OrderBy(p => p.Sequence).ToList();
        if (session.Status != FlightSessionStatus.Open || fresh.Count == 0)
            return new ReportAck(session.LastSequence, session.Status.ToString());

        db.FlightTrackPoints.AddRange(fresh.Select(p => new FlightTrackPoint
        {
            SessionId = session.Id, CompanyId = session.CompanyId, WallUtc = p.WallUtc, ReceivedUtc = Now, Latitude = p.Latitude,
            Longitude = p.Longitude, AltitudeFt = p.AltitudeFt, GroundSpeedKt = p.GroundSpeedKt, HeadingDeg = p.HeadingDeg, OnGround = p.OnGround, Phase = p.Phase,
        }));
        var last = fresh[^1];
        session.LastSequence = last.Sequence;
        session.PositionCount += fresh.Count;
        session.LastReportUtc = Now;
        Place(session, last.WallUtc, last.Latitude, last.Longitude, last.AltitudeFt, last.GroundSpeedKt, last.HeadingDeg, last.Phase, last.Suspended);
        await db.SaveChangesAsync(Context.ConnectionAborted);
        await HeardAsync(db, session);
        return new ReportAck(session.LastSequence, session.Status.ToString());
    });

    public Task<SampleAck> Samples(Guid sessionId, SampleBatch batch) => WithSessionAsync(sessionId, async (db, session) =>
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
            var tracker = Trackers.GetOrAdd(session.Id, _ => new FlightTracker(tracking, economy.Validation));
            foreach (var s in fresh) tracker.Process(s);
            var last = fresh[^1];
            session.LastSampleUtc = last.WallUtc;
            Place(session, last.WallUtc, last.Latitude, last.Longitude, last.AltitudeFt, last.GroundSpeedKt, last.HeadingTrueDeg, tracker.Phase.ToString(), tracker.IsSuspended);
            await db.SaveChangesAsync(Context.ConnectionAborted);
            await HeardAsync(db, session);
        }
        return new SampleAck(fresh.Count > 0 ? fresh[^1].WallUtc : mark.LastSampleUtc, mark.Samples + fresh.Count, session.Status.ToString());
    });

    private static void Place(FlightSession session, DateTime at, double lat, double lon, double altitude, double speed, double heading, string phase, bool suspended)
    {
        (session.LastPointUtc, session.Latitude, session.Longitude, session.AltitudeFt) = (at, lat, lon, altitude);
        (session.GroundSpeedKt, session.HeadingDeg, session.Phase, session.Suspended) = (speed, heading, phase, suspended);
    }

    /// <summary>The session as a player in the air: its company, and its leg's airports.</summary>
    private async Task HeardAsync(SaveDbContext db, FlightSession session)
    {
        var company = await db.Companies.AsNoTracking().FirstAsync(c => c.Id == session.CompanyId, Context.ConnectionAborted);
        var leg = session.LegId is { } legId ? await db.TripLegs.AsNoTracking().FirstOrDefaultAsync(l => l.Id == legId, Context.ConnectionAborted) : null;
        await flights.HeardAsync(session.CompanyId, new PlayerFlight(session.Id, company.Name, company.AirlineCode ?? "", leg?.FromIcao ?? "", leg?.ToIcao ?? "",
            session.Latitude ?? 0, session.Longitude ?? 0, (int)(session.AltitudeFt ?? 0), (int)(session.GroundSpeedKt ?? 0), (int)(session.HeadingDeg ?? 0),
            session.Phase ?? "", session.Suspended));
    }

    /// <summary>Forgets a closed flight: its tracker and its place in the air.</summary>
    public static Task EndedAsync(PlayerFlights flights, Guid sessionId)
    {
        Trackers.TryRemove(sessionId, out _);
        return flights.EndedAsync(sessionId);
    }

    public async Task<LiveFlightsSnapshot> WatchLive()
    {
        await Groups.AddToGroupAsync(Context.ConnectionId, PlayerFlights.Watchers);
        return flights.Snapshot();
    }

    public Task UnwatchLive() => Groups.RemoveFromGroupAsync(Context.ConnectionId, PlayerFlights.Watchers);
}
