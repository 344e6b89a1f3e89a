/*
 * Brings the simulated world and the player's company up to date in one serialized pass. The four
 * public entry points all lead into a private RunAsync. It can read the weather ahead, then takes
 * the shared GameLock and an in-process semaphore, then runs RunStepsAsync on the thread pool.
 * RunStepsAsync walks a fixed sequence: world steps go through WorldStep, and company steps go
 * through RunCompanyStep, which filters by the CompanyStep mask. Both end in Step, which reports
 * progress, times the work, and logs and swallows any failure other than cancellation. Headlines
 * gather in one list, returned with the board's problem message.
 */
using Microsoft.Extensions.Logging;
using BelveRo.Core.Trips;

namespace BelveRo.Data;


/// <summary>
/// Catch-up, as building blocks and a whole. The world half refreshes the events, the board, the operators, the crew
/// markets, tenders, contracts, jet cards, agreements, roadshows, managed aircraft, disruptions, weather,
/// event airports and the newswire; the company half settles deliveries, salaries, facilities, Wi-Fi plans,
/// the bank's calendar, empty-leg buyers, bookings, the day's happenings, the trips' timing and contract flights.
/// <para><see cref="RunAsync(CancellationToken)"/> runs everything; <see cref="RunWorldAsync"/> and
/// <see cref="RunCompanyAsync(CancellationToken)"/> run one half; <see cref="RunCompanyAsync(CompanyStep, Action{CompanyStep, bool}?, CancellationToken)"/>
/// runs a subset of the company half.</para>
/// <para>A step that throws is logged and skipped so one broken row or a flaky refresh can't stall the rest;
/// world steps that keep failing get a running count (<see cref="FailingWorldSteps"/>).</para>
/// <para>Every catch-up runs under one <see cref="GameLock"/>; world passes first read the weather ahead,
/// off the lock.</para>
/// </summary>
public sealed class CatchUpService : ICatchUpService
{
    /// <summary>
    /// The services passed in unconditionally are always used; the nullable ones are optional, and
    /// every step that needs one is skipped while it is null.
    /// </summary>
    private CharterBoardService    _board;
    private FinanceService         _finance;
    private FleetService           _fleet;
    private CrewService            _crew;
    private FacilityService        _facilities;
    private EmptyLegService        _emptyLegs;
    private TenderService          _tenders;
    private WeatherJobService      _weatherJobs;
    private TripService            _trips;
    private ILogger<CatchUpService> _logger;
    private TimeProvider?          _time;
    private CabinService?          _cabin;
    private NewsRoom?              _newsRoom;
    private ContractService?       _contracts;
    private OperatorBooksService?  _operatorBooks;
    private DisruptionService?     _disruptions;
    private EventCrowdService?     _crowds;
    private SubcharterService?     _subcharters;
    private OperatorRelationStore? _relations;
    private AgreementService?      _agreements;
    private RoadshowService?       _roadshows;
    private JetCardService?        _jetCards;
    private FirmLifeService?       _firmLife;
    private ManagementService?     _management;
    private OperatorLifeService?   _operatorLife;
    private OperatorReactionService? _operatorReactions;
    private CrewFlightService?     _crewFlights;
    private EventService?          _events;
    private readonly GameLock _game;                                      // the catch-up lock; shared via DI
    private readonly SemaphoreSlim _gate;                                // no overlap in this process
    /// <summary>
    /// Consecutive-failure counts keyed by world step label; a success removes the entry, so only
    /// steps whose latest run failed appear here.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, int> _worldFailures;

    public CatchUpService(CharterBoardService board, FinanceService finance, FleetService fleet, CrewService crew,
        FacilityService facilities, EmptyLegService emptyLegs, TenderService tenders, WeatherJobService weatherJobs,
        TripService trips, ILogger<CatchUpService> logger, TimeProvider? time = null, GameLock? game = null,
        CabinService? cabin = null, NewsRoom? newsRoom = null, ContractService? contracts = null,
        OperatorBooksService? operatorBooks = null, DisruptionService? disruptions = null,
        EventCrowdService? crowds = null, SubcharterService? subcharters = null, OperatorRelationStore? relations = null,
        AgreementService? agreements = null, RoadshowService? roadshows = null, JetCardService? jetCards = null,
        FirmLifeService? firmLife = null, ManagementService? management = null, OperatorLifeService? operatorLife = null,
        OperatorReactionService? operatorReactions = null, CrewFlightService? crewFlights = null,
        EventService? events = null)
    {
        _board = board; _finance = finance; _fleet = fleet; _crew = crew; _facilities = facilities;
        _emptyLegs = emptyLegs; _tenders = tenders; _weatherJobs = weatherJobs; _trips = trips; _logger = logger; _time = time;
        _cabin = cabin; _newsRoom = newsRoom; _contracts = contracts; _operatorBooks = operatorBooks; _disruptions = disruptions;
        _crowds = crowds; _subcharters = subcharters; _relations = relations;
        _agreements = agreements; _roadshows = roadshows; _jetCards = jetCards; _firmLife = firmLife; _management = management; _operatorLife = operatorLife; _operatorReactions = operatorReactions; _crewFlights = crewFlights;
        _events = events;
        // Without an injected lock each instance makes its own GameLock, which then serializes
        // only this instance's passes rather than everyone using the shared one.
        this._game = game ?? new GameLock();
        // A one-slot semaphore: a second pass on this instance waits until the first releases it
        // in the finally block.
        _gate = new SemaphoreSlim(1, 1); _worldFailures = new();
    }

    /// <summary>Broadcast during a pass only — each step's label, then <see cref="string.Empty"/> when the
    /// pass ends. The weather read-ahead runs before the first label, off the game lock.</summary>
    public event Action<string>? Progress;

    /// <summary>
    /// True only from gate acquisition until the finally block; a caller cancelled while still
    /// waiting for either lock never sees it set.
    /// </summary>
    public bool IsRunning { get; private set; }
    /// <summary>
    /// Set only after every step has been attempted; a cancelled pass leaves the previous value in
    /// place.
    /// </summary>
    public DateTime? LastRunUtc { get; private set; }

    /// <summary>World steps that threw this process, by name, with their consecutive-failure count — reset
    /// when the step next succeeds.</summary>
    public IReadOnlyDictionary<string, int> FailingWorldSteps => _worldFailures;

    /// <summary>Everything — the world half and the whole company half.</summary>
    public Task<CatchUpResult> RunAsync(CancellationToken ct = default) => RunAsync(true, CompanyStep.All, null, ct);

    /// <summary>World only — the board, the operators, crew markets, tenders, contracts, weather, news; no company step.</summary>
    public Task<CatchUpResult> RunWorldAsync(CancellationToken ct = default) => RunAsync(true, CompanyStep.None, null, ct);

    /// <summary>Company only — deliveries, salaries, facilities, the bank, bookings, timing.</summary>
    public Task<CatchUpResult> RunCompanyAsync(CancellationToken ct = default) => RunAsync(false, CompanyStep.All, null, ct);

    /// <summary>A subset of the company half: only the steps <paramref name="steps"/> names, in the same fixed
    /// order, nothing else — and <paramref name="ran"/> reports each step that ran and whether it found any
    /// work of its own.</summary>
    public Task<CatchUpResult> RunCompanyAsync(CompanyStep steps, Action<CompanyStep, bool>? ran = null,
        CancellationToken ct = default) => RunAsync(false, steps, ran, ct);

    /// <summary>
    /// Shared by all public entry points: world selects the world steps, company masks the company
    /// steps, and ran is handed through to RunCompanyStep.
    /// </summary>
    private async Task<CatchUpResult> RunAsync(bool world, CompanyStep company, Action<CompanyStep, bool>? ran,
        CancellationToken ct)
    {
        // Runs before either lock is taken, so a slow forecast read does not keep others waiting;
        // cancellation here throws before any lock is held.
        if (world) await PrefetchWeatherAsync(ct);      // forecast read-ahead, off the lock

        // One line of work at a time, with everyone else's — requests, background — waiting their turn.
        using var _ = await _game.EnterAsync(ct);
        // Always taken after the game lock; if this wait is cancelled, the using scope still
        // releases the game lock, and no closing empty Progress is sent because the try has not
        // begun.
        await _gate.WaitAsync(ct);
        IsRunning = true;
        try
        {
            // The steps below talk to SQLite (blocking I/O) interleaved with awaits, so they run on the pool;
            // the caller just waits, and the terminal Progress("") below signals the end.
            return await Task.Run(() => RunStepsAsync(world, company, ran, ct), ct);
        }
        finally { IsRunning = false; _gate.Release(); Progress?.Invoke(""); }
    }

    private async Task<CatchUpResult> RunStepsAsync(bool world, CompanyStep company, Action<CompanyStep, bool>? ran,
        CancellationToken ct)
    {
        // Times the whole pass for the closing log line; Step keeps a separate stopwatch per step.
        var total = System.Diagnostics.Stopwatch.StartNew();
        // Headlines are appended in step order; problem is written only by the board step below.
        var news = new List<string>(); string? problem = null;

        // If the board refresh throws, Step swallows it and problem stays null in the result.
        // The events first: the market, the tenders and the event airports read them.
        if (world && _events != null) await WorldStep("Events", () => _events.RefreshAsync(ct));
        if (world) await WorldStep("Running the world market", async () =>
            problem = (await _board.RefreshAsync(ct)).Problem);
        if (world && _operatorBooks != null) await WorldStep("The operators' books", () => _operatorBooks.RunAsync(ct));
        // The standings move before anything that reads how an operator feels.
        if (world && _relations is { Enabled: true }) await WorldStep("Operator standings", () => _relations.PassAsync(ct));
        // These monthly passes run only when the service is present and switched on; a null
        // service and a switched-off one are skipped alike.
        if (world && _firmLife is { On: true }) await WorldStep("The firms' month", () => _firmLife.MonthAsync(ct));
        if (world && _operatorLife is { On: true }) await WorldStep("The operators' month", () => _operatorLife.MonthAsync(ct));
        if (world && _operatorReactions is { On: true }) await WorldStep("The operators' answers", () => _operatorReactions.MonthAsync(ct));
        if (world) await WorldStep("Pilots for hire", () => _crew.RefillCrewAsync(ct));
        if (world) await WorldStep("Operators' crew moves", () => _board.ActivateAsync(ct));
        if (world && _crewFlights != null) await WorldStep("Hired crews' flights",
            () => _crewFlights.RunDueAsync((_time ?? TimeProvider.System).GetUtcNow().UtcDateTime, ct));

        // Deliveries and the aircraft market: in a world pass they share one step, which counts as a world
        // step when deliveries aren't asked for.
        var deliveries = company.HasFlag(CompanyStep.Deliveries);
        // Worked cases: RunAsync has Deliveries in its mask, so one step calls CatchUpAsync(true,
        // true) and is not counted as a world step; RunWorldAsync passes None, so
        // CatchUpAsync(false, true) runs as a counted world step; a company pass calls
        // CatchUpAsync(true, false) through the mask.
        if (world) await Step(deliveries ? "Deliveries and the aircraft market" : "The aircraft market",
            () => _fleet.CatchUpAsync(deliveries, true, ct), !deliveries);
        else await RunCompanyStep(CompanyStep.Deliveries, "Deliveries", () => _fleet.CatchUpAsync(true, false, ct));

        // In a full pass these company steps sit between the aircraft market and the tenders, so
        // salaries, facilities and the bank settle before offers refresh.
        await RunCompanyStep(CompanyStep.Salaries, "Salaries", () => _crew.TickAsync(ct));
        await RunCompanyStep(CompanyStep.Facilities, "Hangars and FBOs", () => _facilities.TickAsync(ct));
        if (_cabin != null) await RunCompanyStep(CompanyStep.WifiPlans, "Wi-Fi plans", () => _cabin.CatchUpAsync(ct));
        await RunCompanyStep(CompanyStep.Bank, "The bank's calendar", () => _finance.CatchUpAsync(ct));
        // Empty-leg headlines land in the list ahead of any tender or contract headlines from the
        // same pass.
        await RunCompanyStep(CompanyStep.EmptyLegs, "Empty-leg buyers", async () =>
            news.AddRange(await _emptyLegs.AdvanceAsync(ct)));
        // Offers, disruptions, weather and news refresh only in world passes, each optional
        // service adding its headlines in the order written.
        if (world)
        {
            await WorldStep("Tenders", async () => news.AddRange(await _tenders.RefreshAsync(ct)));
            if (_contracts != null) await WorldStep("Contracts", async () => news.AddRange(await _contracts.RefreshAsync(ct)));
            if (_jetCards != null) await WorldStep("Jet cards", async () => news.AddRange(await _jetCards.LapseAsync(ct)));
            if (_agreements != null) await WorldStep("Travel agreements", async () => news.AddRange(await _agreements.RefreshAsync(ct)));
            if (_roadshows != null) await WorldStep("Roadshows", async () => news.AddRange(await _roadshows.RefreshAsync(ct)));
            if (_management != null) await WorldStep("Managed aircraft", async () => news.AddRange(await _management.OffersAsync(ct)));
            if (_disruptions != null) await WorldStep("Disruptions", async () => news.AddRange(await _disruptions.RefreshAsync(false, ct)));
            // Runs after the read-ahead at the start of the pass, inside the scope WorldStep opens
            // with WeatherReads.FromHeld.
            await WorldStep("Weather", async () => news.AddRange(await _weatherJobs.RefreshAsync(false, ct)));
            if (_crowds != null) await WorldStep("Event airports", () => _crowds.PriceOpenJobsAsync(ct));
            if (_newsRoom != null) await WorldStep("The newswire", () => _newsRoom.RunAsync(false, ct));
        }
        // Bookings, then the day's happenings, then the trips' timing.
        await RunCompanyStep(CompanyStep.Bookings, "Bookings", () => BookingsAsync(news, ct));
        await RunCompanyStep(CompanyStep.Happenings, "The day's happenings", async () =>
            news.AddRange(await _trips.LifeOnceAsync(ct)));
        await RunCompanyStep(CompanyStep.Timing, "The trips' timing", async () =>
            news.AddRange(await _trips.ScanTripLatenessAsync(ct)));
        // Contract flights come last and need the contract service, which also supplies the
        // world-side Contracts refresh above.
        if (_contracts != null) await RunCompanyStep(CompanyStep.ContractFlights, "Contract flights", async () =>
            news.AddRange(await _contracts.AdvanceAsync(ct)));

        // An injected TimeProvider controls this stamp; otherwise the system clock is used.
        LastRunUtc = (_time ?? TimeProvider.System).GetUtcNow().UtcDateTime;
        // Example: RunWorldAsync (world, None) gives "World catch-up", RunAsync gives "Catch-up",
        // and either RunCompanyAsync gives "Company catch-up".
        var part = world
            ? company == CompanyStep.None ? "World catch-up" : "Catch-up"
            : "Company catch-up";
        // World passes log at Information and company-only passes at Debug; headlines follow a
        // colon, joined by spaces, or nothing is appended when there are none.
        _logger.Log(world ? LogLevel.Information : LogLevel.Debug, "{Part} done in {Ms} ms{News}", part, total.ElapsedMilliseconds,
            news.Count == 0 ? "" : ": " + string.Join(" ", news));
        return new CatchUpResult(news, problem);

        // A company step: runs only when the mask asks for it, and — when a caller asked (ran is non-null) —
        // reports whether its own subject had anything in it, by whether WorkTally saw work during the step.
        async Task RunCompanyStep(CompanyStep step, string name, Func<Task> work)
        {
            // A step outside the mask returns without sending progress and without calling ran.
            if (!company.HasFlag(step)) return;
            if (ran == null)
            {
                await Step(name, work);
                return;
            }
            // The tally covers just this step; ran gets true when WorkTally counted any work, even
            // if the step then threw and Step swallowed the exception.
            using var w = WorkTally.Begin();
            await Step(name, work);
            ran(step, w.Work > 0);
        }
    }

    /// <summary>Missed bookings, subcharters, jet-card calls and ends, managed aircraft, then no-shows.</summary>
    private async Task BookingsAsync(List<string> news, CancellationToken ct)
    {
        // Results append as they arrive, so missed bookings precede subcharter and jet-card notes;
        // a throw here ends the rest of this method for the pass, since Step wraps it whole.
        news.AddRange((await _trips.SettleDueTripsAsync(ct)).Select(s => s.Note));
        if (_subcharters != null) news.AddRange(await _subcharters.ReconcileAsync(ct));
        // Jet-card calls are committed only when both services exist, because the commit is handed
        // the subcharter service.
        if (_subcharters != null && _jetCards != null) news.AddRange(await _jetCards.CommitCallsAsync(_subcharters, ct));
        if (_jetCards != null) news.AddRange(await _jetCards.EndsAsync(ct));
        if (_management != null) news.AddRange(await _management.StepAsync(ct));
        // At most one no-show note per pass; a null result adds nothing.
        var noShow = await _trips.CheckNoShowAsync(ct);
        if (noShow != null) news.Add(noShow.Note);
    }

    /// <summary>Read the weather ahead so the locked weather steps read from cache instead of fetching.
    /// Best effort, off the lock.</summary>
    private async Task PrefetchWeatherAsync(CancellationToken ct)
    {
        var ahead = _board.RefreshInterval;          // tracks the board's refresh cadence
        try
        {
            // Disruptions are read ahead first; if that throws, the weather-job read-ahead is
            // skipped for this pass and only a warning is logged.
            if (_disruptions != null) await _disruptions.PrefetchAsync(ahead, ct);
            await _weatherJobs.PrefetchAsync(ahead, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
        catch (Exception ex) { _logger.LogWarning(ex, "Catch-up: the weather couldn't be read ahead"); }
    }

    /// <summary>A world step, run under a held weather-read scope and counted in <see cref="FailingWorldSteps"/>.</summary>
    private async Task WorldStep(string name, Func<Task> work)
    {
        // The scope from WeatherReads.FromHeld lasts until the step completes, covering every call
        // the step's work makes.
        using var held = BelveRo.Core.Weather.WeatherReads.FromHeld();
        await Step(name, work, true);
    }

    private async Task Step(string name, Func<Task> work, bool world = false)
    {
        // Labels get a trailing ellipsis; the bare empty string is kept for the end-of-pass signal
        // in RunAsync.
        Progress?.Invoke(name + "…");
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Any OperationCanceledException propagates out of the whole pass, while every other
        // exception is logged and the pass moves on.
        try
        {
            await work();
            // A success clears the step's count, so its next failure starts again at one.
            if (world) _worldFailures.TryRemove(name, out _);
            // Steps slower than 500 ms log at Information, faster ones at Debug.
            if (sw.ElapsedMilliseconds > 500) _logger.LogInformation("Catch-up: {Step} took {Ms} ms", name, sw.ElapsedMilliseconds);
            else _logger.LogDebug("Catch-up: {Step} took {Ms} ms", name, sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            // Example: a world step failing three passes in a row logs first with no suffix, then
            // "(2 runs in a row)", then "(3 runs in a row)"; company steps pass 0 and never show a
            // count.
            var runs = world ? _worldFailures.AddOrUpdate(name, 1, (_, n) => n + 1) : 0;
            _logger.LogError(ex, "Catch-up step failed: {Step}{Runs}", name, runs > 1 ? $" ({runs} runs in a row)" : "");
        }
    }
}
