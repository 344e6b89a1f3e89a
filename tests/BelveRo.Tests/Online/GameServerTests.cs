/*
 * The stand-in server (stubs/GameServer) run in-process, reached through 001's own clients as the
 * desktop program and the agent reach it: the account, the company, remote calls, a shared flight's
 * page, devices and the company hub.
 */
using System.Net;
using System.Net.Http.Json;
using BelveRo.Contracts;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Sharing;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Online;
using BelveRo.Tests.Data;
using Microsoft.AspNetCore.Http.Connections;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BelveRo.Tests.Online;

/// <summary>
/// A WebApplicationFactory over the server's Program. Every test in a class that takes it as a
/// fixture shares one server and one data directory, so each test makes its own account and company
/// to stay apart from the others.
/// </summary>
public sealed class GameServerHost : WebApplicationFactory<Program>
{
    /// <summary>
    /// A temporary folder for the server's data, deleted in DisposeAsync.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("belvero-server-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.UseSetting("GameServer:DataDirectory", _dir);
        // Copies the closed-port weather URLs into the host settings, so the server never reads
        // the public feeds.
        foreach (var (key, value) in BelveRo.Tests.Data.TestGame.OnThisMachine) builder.UseSetting(key, value);
    }

    /// <summary>A new account, signed in as the desktop signs in.</summary>
    public async Task<(SessionTokens Tokens, CharterApi Api)> SignInAsync()
    {
        var accounts = new AccountClient(CreateClient());
        // A fresh GUID gives a new address on every call, so registering never clashes with
        // another test on the same server.
        var email = Guid.NewGuid().ToString("N") + "@test.example";
        await accounts.RegisterAsync(email, "a-password");
        var tokens = new SessionTokens(accounts);
        await tokens.SignInAsync(email, "a-password", remember: false);
        // The API asks the session for an access token on each call and renews the session through
        // the second callback.
        return (tokens, new CharterApi(CreateClient(), async ct => (await tokens.AccessTokenAsync(ct))!, ct => tokens.RenewAsync(null, ct)));
    }

    /// <summary>A signed-in account with a company at KVNY.</summary>
    public async Task<(SessionTokens Tokens, CharterApi Api, CompanyResponse Company)> CompanyAsync()
    {
        var (tokens, api) = await SignInAsync();
        // The six-character GUID suffix keeps company names apart on the shared server.
        return (tokens, api, await api.CreateCompanyAsync(new CreateCompanyRequest("Pacific " + Guid.NewGuid().ToString("N")[..6], "KVNY")));
    }

    /// <summary>The company's pilot owns a Phenom at KVNY and holds its rating, and a world pass has filled the board: the Phenom.</summary>
    public async Task<Aircraft> FlyingAsync(CompanyResponse company)
    {
        Aircraft phenom;
        await using (var save = await SaveAsync())
            phenom = await TestGame.RatedPhenomAsync(save, company.Id, "N" + company.Id.ToString("N")[..4], DateTime.UtcNow);
        // CompanyScope.For decides which company the catch-up runs for until the using block ends;
        // the pass must report no problem.
        using (CompanyScope.For(company.Id))
            Assert.Null((await Services.GetRequiredService<ICatchUpService>().RunAsync()).Problem);
        return phenom;
    }

    /// <summary>A Phenom's flight from KVNY to KBUR, as the sim gives it, starting now.</summary>
    public async Task<List<SimSample>> FlownAsync()
    {
        await using var world = await Services.GetRequiredService<IDbContextFactory<WorldDbContext>>().CreateDbContextAsync();
        var (from, to) = (await world.Airports.SingleAsync(a => a.Icao == "KVNY"), await world.Airports.SingleAsync(a => a.Icao == "KBUR"));
        // A straight two-point route between the airports' coordinates, using their field
        // elevations, with its first sample at the current time.
        return SyntheticFlight.Generate(new SyntheticFlightPlan([(from.Latitude, from.Longitude), (to.Latitude, to.Longitude)],
            from.ElevationFt, to.ElevationFt, 6000, 250, 2000, 7000, 1000, "Phenom 300", "E55P"), DateTime.UtcNow).ToList();
    }

    /// <summary>The company's Phenom ferried from KVNY to KBUR as the desktop flies it: a streamed session, started and finished.</summary>
    public async Task<(FlightSessionResponse Session, FlightSessionResponse Finished)> FerryFlownAsync(SessionTokens tokens, CharterApi api,
        CompanyResponse company)
    {
        var phenom = await FlyingAsync(company);
        var trips = new RemoteServices { Api = api }.Create<ITripService>();
        // A ferry with any blocker would leave no leg to fly, so the test stops here if one is
        // reported.
        Assert.Empty((await trips.CreateFerryAsync("KBUR")).Blockers);
        await trips.DispatchAsync(new OfpSummary(DateTime.UtcNow, "KVNY", "KBUR", null, "E55P", phenom.Registration, 2000, 20, "DCT", 0));
        var flown = await FlownAsync();
        // Passing Hub sends the tracker connection through the in-process handler instead of a
        // network socket.
        await using var tracker = TrackerConnection.Create(Server.BaseAddress, async () => await tokens.AccessTokenAsync(), configure: Hub);
        await tracker.StartAsync();
        await using var flight = new FlightSessionClient(api, tracker, new FlightCheckOptions()) { Stream = true };

        // The session is opened first so its id exists before its OpenedUtc is moved back.
        var session = await flight.StartAsync(phenom.Id, FlightPurpose.Company, "flight-1");
        // The flight was flown in the half hour since it opened, ending now.
        await using (var save = await SaveAsync())
            await save.FlightSessions.Where(s => s.Id == session.Id).ExecuteUpdateAsync(u => u.SetProperty(s => s.OpenedUtc, DateTime.UtcNow.AddMinutes(-30)));
        // Shifts every sample so the last one falls five seconds ago: if the generated flight ends
        // at now plus 25 minutes, back is about 25 minutes 5 seconds, and the flight then runs
        // from about 25 minutes ago to 5 seconds ago, inside the half hour the session is now
        // open.
        var back = flown[^1].WallUtc - DateTime.UtcNow.AddSeconds(-5);
        // Each sample goes through this tracker before it is added, so the client is handed the
        // tracker's current state with each sample.
        var tracked = new FlightTracker(Services.GetRequiredService<TrackingOptions>(), Services.GetRequiredService<EconomyOptions>().Validation);
        foreach (var sample in flown.Select(s => s with { WallUtc = s.WallUtc - back }))
        {
            tracked.Process(sample);
            flight.Add(sample, tracked);
        }
        // FinishAsync is given at most two minutes before it is cancelled.
        using var limit = new CancellationTokenSource(TimeSpan.FromMinutes(2));
        return (session, await flight.FinishAsync(tracked, limit.Token));
    }

    /// <summary>A hub connection over the in-process server.</summary>
    public void Hub(HttpConnectionOptions o)
    {
        // Long polling is the transport that runs over a plain HttpMessageHandler, which is all
        // the in-process server provides.
        o.HttpMessageHandlerFactory = _ => Server.CreateHandler();
        o.Transports = HttpTransportType.LongPolling;
    }

    public async Task<SaveDbContext> SaveAsync() => await Services.GetRequiredService<IDbContextFactory<SaveDbContext>>().CreateDbContextAsync();

    /// <summary>
    /// The base dispose stops the server first; the SQLite pools are then cleared, because pooled
    /// connections keep the files open and the folder could not be deleted while they do.
    /// </summary>
    public override async ValueTask DisposeAsync()
    {
        await base.DisposeAsync();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_dir, recursive: true);
    }
}

public sealed class GameServerTests(GameServerHost server) : IClassFixture<GameServerHost>
{
    [Fact]
    public async Task ARegisteredAccountSignsInAndIsAskedForItsCompany()
    {
        var (tokens, api) = await server.SignInAsync();

        Assert.True(tokens.SignedIn);
        // A new account has no company yet, so the company read returns null.
        Assert.Null(await api.CompanyAsync());
    }

    [Fact]
    public async Task ANewCompanyIsTheAccountsOwnAndOnlyOne()
    {
        var (_, api, company) = await server.CompanyAsync();

        Assert.Equal((company.Id, "KVNY", 0), ((await api.CompanyAsync())!.Id, company.HomeBaseIcao, company.Aircraft));
        // A second company for the same account is refused with CompanyExists.
        var again = await Assert.ThrowsAsync<CharterApiException>(() => api.CreateCompanyAsync(new CreateCompanyRequest("Another", "KVNY")));
        Assert.Equal(ErrorCodes.CompanyExists, again.Code);
    }

    [Fact]
    public async Task TheBoardIsReadAndAJobBookedThroughRemoteServices()
    {
        var (_, api, company) = await server.CompanyAsync();
        await server.FlyingAsync(company);
        var services = new RemoteServices { Api = api };

        var jobs = (await services.Create<ICharterBoardService>().ListAsync("SOCAL")).Jobs;
        // The first job the Phenom may take: the others answer with what blocks them.
        AcceptResult? booked = null;
        // The loop stops at the first booking with no blockers, so booked holds either that
        // booking or the last refusal, which the next assertion rejects.
        foreach (var job in jobs)
            if ((booked = await services.Create<ITripService>().BookAsync(job.Job.Id)).Blockers.Count == 0) break;

        Assert.Empty(booked!.Blockers);
        // Exactly one booking is listed, and it is the trip just booked.
        Assert.Equal(booked.Trip!.Id, Assert.Single(await services.Create<ITripService>().BookingsAsync()).Trip.Id);
    }

    [Fact]
    public async Task AFlightStartedStreamedAndFinishedSettlesItsLeg()
    {
        var (tokens, api, company) = await server.CompanyAsync();

        var (session, finished) = await server.FerryFlownAsync(tokens, api, company);

        Assert.Equal((session.Id, true, "Settled", true), (finished.Id, session.Streamed, finished.Status, finished.StreamedUntilUtc is not null));
        await using var saved = await server.SaveAsync();
        Assert.Equal(LegStatus.Flown, (await saved.TripLegs.SingleAsync(l => l.Id == session.LegId)).Status);
    }

    [Fact]
    public async Task ASharedFlightOpensAtItsLinkAndNoLongerOnceTakenDown()
    {
        var (tokens, api, company) = await server.CompanyAsync();
        var flightLogId = (await server.FerryFlownAsync(tokens, api, company)).Finished.FlightLogId!.Value;
        var shares = new RemoteServices { Api = api }.Create<IFlightShareService>();
        var page = server.CreateClient();

        // The share link is absolute; only its path and query are kept so the factory's client,
        // whose base address is the in-process server, can request it.
        var link = new Uri((await shares.SetSharedAsync(flightLogId, true))!.Share!.Link).PathAndQuery;
        var shared = await page.GetFromJsonAsync<SharedFlight>(link);
        await shares.SetSharedAsync(flightLogId, false);

        Assert.Equal((company.Name, "KVNY", "KBUR"), (shared!.Company, shared.FromIcao, shared.ToIcao));
        // After sharing is turned off, the same path answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await page.GetAsync(link)).StatusCode);
    }

    [Fact]
    public async Task AStreamedFlightTheServerDoubtsKeepsItsStreamAsItsRecording()
    {
        var (tokens, api, company) = await server.CompanyAsync();
        var phenom = await server.FlyingAsync(company);
        var session = await api.StartFlightAsync(new StartFlightRequest(phenom.Id, nameof(FlightPurpose.Company), "doubted", Stream: true));
        await using var tracker = TrackerConnection.Create(server.Server.BaseAddress, async () => await tokens.AccessTokenAsync(), configure: server.Hub);
        await tracker.StartAsync();
        // Only the first 50 samples moving at 5 kt or more go up, encoded as one batch over the
        // tracker hub.
        await tracker.SamplesAsync(session.Id, new SampleBatch(SampleBatches.Encode((await server.FlownAsync()).Where(s => s.GroundSpeedKt >= 5).Take(50))));

        // Its report says it never left the stand, which its stream belies.
        var report = FlightReports.Of(new FlightTracker(server.Services.GetRequiredService<TrackingOptions>(), server.Services.GetRequiredService<EconomyOptions>().Validation).Result);
        // The report comes from a tracker that processed no samples, so it describes a flight that
        // never moved; the server sees the stream contradict it and asks for a recording.
        var finished = await api.FinishFlightAsync(session.Id, new FinishFlightRequest(report, ""));

        Assert.True(finished.RecordingWanted);
        await using var saved = await server.SaveAsync();
        Assert.True(await saved.FlightRecordings.AnyAsync(r => r.SessionId == session.Id));
    }

    [Fact]
    public async Task AGameRefusalArrivesAsItsException()
    {
        var (_, api, _) = await server.CompanyAsync();

        // The server's refusal arrives on the client as an InvalidOperationException with the same
        // message; a new company has no aircraft.
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(
            () => new RemoteServices { Api = api }.Create<IFuelService>().ClearOrderAsync());

        Assert.Equal("No aircraft to fuel.", refused.Message);
    }

    [Fact]
    public async Task ALinkedDevicesTokenIsAccepted()
    {
        var (_, api, company) = await server.CompanyAsync();
        var link = await api.AskForDeviceLinkAsync(new DeviceLinkRequest("PC", "agent"));
        // Claiming before approval returns nothing.
        Assert.Null(await api.ClaimDeviceLinkAsync(link.Secret));
        await api.ApproveDeviceLinkAsync(link.Code, await api.DeviceLinkTermsAsync(link.Code));

        var claim = await api.ClaimDeviceLinkAsync(link.Secret);
        // The agent's API uses the claimed token as it stands and has no renew callback.
        var agent = new CharterApi(server.CreateClient(), _ => Task.FromResult(claim!.Token));

        Assert.Equal(company.Id, claim!.CompanyId);
        Assert.True((await agent.SettingsAsync()).TryGetProperty("Economy", out _));
        // The listing holds exactly one device, and that device is flagged as the caller.
        Assert.True(Assert.Single((await agent.DevicesAsync()).Devices).IsThis);
    }

    [Fact]
    public async Task ANewsLineReachesTheCompanyHub()
    {
        var (tokens, _, company) = await server.CompanyAsync();
        // TrySetResult is used because the loop below can deliver more than one line before the
        // test reads the first.
        var heard = new TaskCompletionSource<CompanyNewsMessage>();
        await using var news = CompanyNewsClient.Create(server.Server.BaseAddress, async () => (await tokens.AccessTokenAsync())!, server.Hub);
        news.News += m => heard.TrySetResult(m);
        await news.StartAsync();

        // The hub puts a connection in its company's group just after the handshake, so a line is told until one is heard.
        for (var i = 0; i < 40 && !heard.Task.IsCompleted; i++)
        {
            // The line is added again every half second, up to 40 times, since one added before
            // the connection joins its group would not be delivered.
            server.Services.GetRequiredService<CompanyNewsLog>().Add(company.Id, "A client wrote to say thanks.", DateTime.UtcNow);
            await Task.WhenAny(heard.Task, Task.Delay(500));
        }

        // Waits at most one second more, so the test fails with a timeout rather than hanging when
        // nothing was heard.
        Assert.Equal("A client wrote to say thanks.", (await heard.Task.WaitAsync(TimeSpan.FromSeconds(1))).Line);
    }
}
