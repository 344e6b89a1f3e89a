/*
 * Finds a free arrival stand for a trip leg by reading the sim's stand list, the pilot's aircraft
 * and nearby traffic through the ramp link, ranking the stands with StandPicker, and storing a
 * changed pick on the leg through the trip service. LookAsync bounds the whole read with
 * ChooseWithin and turns failures and timeouts into a StandMiss instead of a stand. Stand lists
 * and airport maps are cached per ICAO code as shared tasks, so callers at the same place share
 * one read, and a failed or empty read is dropped and started again on the next call. PickAsync
 * stores a stand the pilot chose by hand, which later looks keep while it is free. The static
 * helpers build ChosenStand values and the card's sentence.
 */
using System.Collections.Concurrent;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Airports;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Ramp;
using BelveRo.Data;
using BelveRo.Sim.Ramp;

namespace BelveRo.App.Ramp;

/// <summary>
/// Picks a simulator stand at a trip leg's ARRIVAL airport: the free one that
/// fits the pilot's own aircraft best, with the FBO meeting the flight as a
/// ranking bonus. The sim's ATC gives the stand; this app only names it to the
/// pilot.
///
/// <para>Off when the stand gate is off, when the sim isn't connected, or when
/// the place has no registered stands. The whole read is bounded by
/// <see cref="ChooseWithin"/>; any failure just means no stand: this is a
/// nicety, never in the way of the charter. A stand kept from before is
/// honoured while it is free and fits (or nothing else fits).</para>
///
/// <para>A leg's stand lives in the trip itself (<see cref="TripLeg.ArrivalStandJson"/>),
/// which is what this app shows.</para>
/// </summary>
public sealed class StandService
{
    /// <summary>
    /// How long the whole read may take before the flight carries on without a
    /// stand (see the class summary): the ground link may be hung rather than
    /// failed.
    /// </summary>
    internal TimeSpan ChooseWithin { get; set; } = TimeSpan.FromSeconds(10);

    /// <summary>
    /// The longest the kept-stand read at the FBO may take: past it the usual
    /// pick decides, so a slow link never holds the flight.
    /// </summary>
    internal TimeSpan KeptWithin { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// How long <see cref="ChooseAsync"/> waits for the sim when the link was
    /// not running yet, instead of judging at once. The wait polls the link,
    /// so a connect that lands mid-wait gets the real judgement, while a sim
    /// that never comes back costs only this long.
    /// </summary>
    internal TimeSpan SimConnectWait { get; set; } = TimeSpan.FromSeconds(3);

    /// <summary>
    /// Step of the sim-connect wait: with the 3 s wait the loop sleeps at most twelve times (0, 250
    /// … 2750 ms) before judging.
    /// </summary>
    private static readonly TimeSpan SimConnectPoll = TimeSpan.FromMilliseconds(250);

    /// <summary>Other aircraft closer than this to the pilot's own are the pilot's own.</summary>
    internal const double OwnWithinM = 15d;

    /// <summary>
    /// Card line used when no span could be worked out and nothing was chosen, so the pilot is told
    /// to load the flight.
    /// </summary>
    internal const string LoadFirstLine = "Load your sim flight with this aircraft in MSFS 2024, and a stand that fits its wingspan is picked. Meanwhile, the list shows the stands.";

    /// <summary>
    /// The operator service is optional; without it the stand kept at the FBO always reads as none.
    /// </summary>
    public StandService(IRampLink link, IAirportService airports, ITripService trips,
        FacilityOptions options, IStandGate gate, ILogger<StandService> logger,
        IOperatorService? operators = null)
    {
        _link = link;
        _airports = airports;
        _trips = trips;
        _options = options;
        _gate = gate;
        _logger = logger;
        _operators = operators;
    }

    private IRampLink _link;
    private IAirportService _airports;
    private ITripService _trips;
    private FacilityOptions _options;
    private ILogger<StandService> _logger;
    private IOperatorService? _operators;

    /// <summary>On while the stand gate is.</summary>
    public bool On => _gate.On;

    /// <summary>The stand board's re-read threshold, from the same option.</summary>
    public double RecheckNm => _options.Stands.RecheckNm;

    private IStandGate _gate;
    /// <summary>
    /// Holds tasks rather than results so concurrent callers at one place share a single read; keys
    /// ignore case, so "eddm" and "EDDM" meet the same entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<SimStandList?>> _stands = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Map reads per place, shared with the chart through MapAsync and Kept; Forget does not clear
    /// this one.
    /// </summary>
    private readonly ConcurrentDictionary<string, Task<StandMap?>> _maps = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A stand for the aircraft the pilot has in the sim, at this leg's ARRIVAL.
    /// Never throws: no option, no sim, no stand board: no stand.
    /// </summary>
    public async Task<StandChoice?> ChooseAsync(TripLeg leg, AircraftClass? cls, CancellationToken ct = default) =>
        (await LookAsync(leg, cls, ct)).Choice;

    /// <summary>
    /// Like <see cref="ChooseAsync"/>, but when no suggestion is there, says
    /// why (<see cref="StandMiss"/>), so the stand card can tell the pilot
    /// what to do. The read is bounded by <see cref="ChooseWithin"/>.
    /// </summary>
    public async Task<StandLook> LookAsync(TripLeg leg, AircraftClass? cls, CancellationToken ct = default)
    {
        // With the gate off there is neither a stand nor a miss, so the card has nothing to tell
        // the pilot to fix.
        if (!On) return new StandLook(null, StandMiss.None);
        // The linked source ends on the caller's cancel or after ChooseWithin, whichever comes
        // first.
        using var bound = CancellationTokenSource.CreateLinkedTokenSource(ct);
        bound.CancelAfter(ChooseWithin);
        try { return await LookWithinAsync(leg, cls, bound.Token); }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // The bound, not the pilot: the ground link hung or answered late.
            _logger.LogInformation("No stand for {Icao} yet: the ground link didn't answer within {Seconds:0} s",
                leg.ToIcao, ChooseWithin.TotalSeconds);
            // Only the bound's timeout becomes NoAnswer; a cancel from the caller's own token is
            // rethrown by the filter.
            return new StandLook(null, StandMiss.NoAnswer);
        }
    }

    /// <summary>
    /// Steps in order: start the link, wait for the sim, read the stands, the pilot's aircraft and
    /// the FBO's kept stand side by side, place the FBO, gather traffic, rank, then keep or re-pick
    /// and store only a change.
    /// </summary>
    private async Task<StandLook> LookWithinAsync(TripLeg leg, AircraftClass? cls, CancellationToken ct)
    {
        try
        {
            // A link that was not running yet gets SimConnectWait for the sim
            // to connect before the miss is named.
            var wasRunning = _link.Running;
            // The start runs on the thread pool and is waited with WaitAsync, so a start that
            // never returns is dropped when the bound ends; a false start means NoAnswer.
            if (!(await Task.Run(() => _link.StartAsync(ct), ct).WaitAsync(ct)))
                return new StandLook(null, StandMiss.NoAnswer);
            // Only a link that was just started gets the polling wait; one already running without
            // a sim answers NoSim at once.
            if (!wasRunning)
                for (var waited = TimeSpan.Zero; !_link.SimConnected && waited < SimConnectWait;
                     waited += SimConnectPoll)
                    await Task.Delay(SimConnectPoll, ct);
            if (!_link.SimConnected)
                return new StandLook(null, StandMiss.NoSim);

            // The three reads start before any await so they overlap; the shared stand read itself
            // is never cancelled, only waited on.
            var standsRead = StandsOf(leg.ToIcao);
            var userRead = _link.UserAsync(ct);
            // The stand kept at the FBO, read alongside the stands.
            var keptRead = leg.ArrivalFboId is { } keptFbo
                ? KeptStandAsync(keptFbo, ct)
                : Task.FromResult<ChosenStand?>(null);
            var stands = await standsRead.WaitAsync(ct);
            // A null list and an empty list are told apart: no answer versus a place with no
            // stands. StandsOf reads both again next time.
            if (stands is null)
                return new StandLook(null, StandMiss.NoAnswer);
            if (stands.Stands.Count == 0)
                return new StandLook(null, StandMiss.NoStands);

            // The pilot's aircraft may be null; then no traffic is asked for and the span rests on
            // the class alone.
            var user = await userRead.WaitAsync(ct);

            // Where the pilot meets the FBO, as a ranking bonus; an airport
            // without its map costs only the bonus.
            (double, double)? fboPoint = null;
            string? fboName = null;
            var fboMarked = false;
            var fboId = leg.ArrivalFboId;
            if (fboId is not null)
            {
                try
                {
                    var map = await MapAsync(leg.ToIcao).WaitAsync(ct);
                    if (map is not null)
                    {
                        // A failed ground read still carries the runways, so
                        // the place's presence is told apart from its ground.
                        fboMarked = !map.GroundFailed;
                        if (map.Fbos.FirstOrDefault(f => f.FboId == fboId) is { } mine)
                        {
                            fboPoint = (mine.Latitude, mine.Longitude);
                            fboName = mine.Name;
                        }
                    }
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    _logger.LogDebug(ex, "No FBO place at {Icao}", leg.ToIcao);
                }
            }

            // Other aircraft on the ground around the place, without the
            // pilot's own, while the pilot is near enough for the sim to see them.
            IReadOnlyList<(double, double)> neighbour = Array.Empty<(double, double)>();
            if (user is not null)
            {
                // Traffic is asked for only within 197,000 m of the place's reference point, with
                // a radius of the pilot's distance plus TrafficRadiusM: 10,000 m away with 2,000 m
                // gives 12,000 m.
                var distance = StandPicker.Metres(user.Latitude, user.Longitude, stands.Latitude, stands.Longitude);
                if (distance < 197_000d)
                {
                    var traffic = await _link.TrafficAsync(
                        distance + _options.Stands.TrafficRadiusM, ct).WaitAsync(ct);
                    // Entries with fewer than two values are skipped; the first two are latitude
                    // and longitude, and anything within OwnWithinM of the pilot counts as the
                    // pilot's own aircraft.
                    neighbour = [.. traffic
                        .Where(p => p.Length >= 2)
                        .Select(p => (p[0], p[1]))
                        .Where(p => StandPicker.Metres(p.Item1, p.Item2, user.Latitude, user.Longitude)
                            > OwnWithinM)];
                }
            }

            // Business jets and turboprops are flagged for Rank; every other class, and a null
            // class, are not.
            var businessClass = cls is AircraftClass.VeryLightJet or AircraftClass.LightJet or AircraftClass.MidsizeJet
                or AircraftClass.SuperMidsizeJet or AircraftClass.UltraLongRangeJet or AircraftClass.Turboprop;

            // A null span means no fit can be judged: no new stand is then picked, and the card
            // falls back to LoadFirstLine.
            var spanFor = StandPicker.SpanFor(user?.WingspanM, cls, _options.Stands);
            var ranked = StandPicker.Rank(stands.Stands, spanFor, fboPoint, neighbour, businessClass, _options.Stands);

            var kept = ChosenStand.FromJson(leg.ArrivalStandJson);
            // A stored stand from another airport is ignored, so an old leg's pick never carries
            // over to a new arrival.
            kept = kept is not null && kept.IsAt(leg.ToIcao) ? kept : null;
            // The kept stand's current row, or null when the stand is not in today's list, which
            // forces a fresh pick.
            var keptRow = kept is null ? null : ranked.FirstOrDefault(r => Same(r, kept));
            string? advice = null;
            var anyFits = StandPicker.AnyFits(ranked);

            // A stand kept for another FBO yields to this FBO's nearer stand.
            var keep = kept is not null && !kept.ByHand && kept.FboId != leg.ArrivalFboId;
            ChosenStand? chosen;
            // A free hand pick always stays, even if too small. An automatic pick stays if it fits
            // or nothing fits, unless it belongs to another FBO while this FBO's point and a span
            // are both known: then it falls through to a fresh pick.
            if (keptRow is not null && keptRow.Free
                && (kept!.ByHand || ((!keep || fboPoint is null || spanFor is null)
                    && (keptRow.Fits || !anyFits))))
            {
                // When this FBO is absent from a ground layout that did load, the kept stand is
                // re-tagged with the leg's FBO so the store records the change; after a failed
                // ground read it is left as it was.
                chosen = keep && fboPoint is null && fboMarked
                    ? kept with { FboId = leg.ArrivalFboId }
                    : kept;
            }
            else if (spanFor is null)
            {
                chosen = null;
            }
            else
            {
                // Awaited only here: the read is bounded by KeptWithin and its failures read as
                // none, so it cannot fail the look.
                var keptAtFbo = await keptRead;
                var best = StandPicker.Pick(ranked, keptAtFbo);
                chosen = best is not null ? Chosen(best, leg.ArrivalFboId, false, leg.ToIcao) : null;
                // Advice covers three changes: the kept stand is taken, a fitting stand freed up
                // for a kept one that was too small, or this FBO's stand replaced one kept for
                // another FBO.
                if (kept is not null && keptRow is not null && !keptRow.Free)
                    advice = chosen is null
                        ? kept.Label + " is taken, and every other stand is too"
                        : kept.Label + " is taken: " + chosen.Label;
                else if (kept is not null && keptRow is not null && !keptRow.Fits && anyFits
                    && chosen is not null && !Same(keptRow, chosen))
                    advice = "A stand that fits is free now: " + chosen.Label;
                else if (keep && keptRow is not null && chosen is not null && !Same(keptRow, chosen))
                    advice = $"{chosen.Label} is nearer {fboName}, the FBO meeting you, than {kept!.Label}";
            }

            // Only a changed stand reaches the trip, and the leg shows it once stored.
            var advances = !Equals(chosen, kept)
                && await _trips.SetArrivalStandAsync(leg.Id, chosen, ct) is null;
            if (advances)
                leg.ArrivalStandJson = chosen?.ToJson();

            // Small when the chosen row does not fit, as a hand pick or a kept stand can; fitsFree
            // then names the best free stand that fits, if any.
            var small = chosen is { } picked && ranked.FirstOrDefault(r => Same(r, picked)) is { Fits: false };
            var fitsFree = small && anyFits ? StandPicker.Pick(ranked, null)?.Label : null;
            // The list shows the top ListSize rows, at least one even when the option is zero or
            // negative.
            var view = new StandChoice(leg.ToIcao,
                [.. ranked.Take(Math.Max(1, _options.Stands.ListSize))],
                chosen,
                spanFor is null && chosen is null ? LoadFirstLine : Line(chosen, small, fitsFree),
                advice,
                spanFor is null, ranked);
            return new StandLook(view, StandMiss.None);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Any other failure becomes NoAnswer; cancellation goes on up to LookAsync, which
            // tells the bound from the caller.
            _logger.LogInformation(ex, "No stand chosen for {Icao}", leg.ToIcao);
            return new StandLook(null, StandMiss.NoAnswer);
        }
    }

    /// <summary>
    /// The stand kept for the flight at the FBO, if the FBO's tools can be
    /// asked; a read that takes longer than <see cref="KeptWithin"/> or fails
    /// reads as none.
    /// </summary>
    private async Task<ChosenStand?> KeptStandAsync(string fboId, CancellationToken ct)
    {
        if (_operators is null) return null;
        try
        {
            // WaitAsync throws TimeoutException after KeptWithin; the underlying read is not
            // cancelled by that, only no longer waited on.
            return await _operators.KeptStandAsync(fboId, ct)
                .WaitAsync(KeptWithin, ct);
        }
        catch (TimeoutException)
        {
            _logger.LogDebug("The stand kept at {Fbo} wasn't read in time: the usual pick", fboId);
            return null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogDebug(ex, "The stand kept at {Fbo} couldn't be read", fboId);
            return null;
        }
    }

    /// <summary>
    /// A stand for the arrival: the pilot picks one on the chart; the sim's
    /// ATC then gives the aircraft a parking spot. Stored on the trip leg, so
    /// the chart and the tool's labels find it where the pilot set it.
    /// </summary>
    public async Task<ChosenStand?> PickAsync(TripLeg leg, StandRow row, IReadOnlyList<StandRow>? among = null, CancellationToken ct = default)
    {
        // A taken stand is refused, and so is a too-small one when the given list holds any stand
        // that fits; without a list a free stand is taken even if small.
        if (!row.Free || (!row.Fits && among is not null && StandPicker.AnyFits(among)))
            return null;
        // Marked as by hand, so later looks keep it while it is free, whatever its fit.
        var chosen = Chosen(row, leg.ArrivalFboId, true, leg.ToIcao);
        // A non-null result from the store is treated as a failure: nothing is returned and the
        // leg stays as it was.
        if (await _trips.SetArrivalStandAsync(leg.Id, chosen, ct) is not null) return null;
        leg.ArrivalStandJson = chosen.ToJson();
        return chosen;
    }

    /// <summary>Drops the cached stand lists (airport switched: no stale place left past a refresh tick).</summary>
    public void Forget() => _stands.Clear();

    /// <summary>
    /// The airport's own stand map for the chart to draw, read once per airport;
    /// a failed read, or one without the ground layout, is read again next time.
    /// </summary>
    public Task<StandMap?> MapAsync(string icao)
    {
        if (_maps.TryGetValue(icao, out var task))
        {
            // A read still running, or one that gave a map with its ground, is reused; anything
            // else is removed and read again.
            if (!task.IsCompleted || (task.IsCompletedSuccessfully && task.Result is { GroundFailed: false }))
                return task;
            // The pair overload removes the entry only if it still holds this same task, so a
            // newer read stored meanwhile by another caller survives.
            _maps.TryRemove(new KeyValuePair<string, Task<StandMap?>>(icao, task));
        }
        // Under a race the factory may run more than once, but every caller gets the one task the
        // dictionary keeps.
        return _maps.GetOrAdd(icao, ReadMapAsync);
    }

    /// <summary>The airport's map, handed over only if it is already here: never waits for it.</summary>
    public StandMap? Kept(string icao, out Task<StandMap?>? pending)
    {
        // Never starts a read: a finished map is returned, a running read is handed out through
        // pending, and a faulted one gives neither.
        pending = null;
        if (!_maps.TryGetValue(icao, out var task)) return null;
        if (task.IsCompletedSuccessfully) return task.Result;
        if (!task.IsCompleted) pending = task;
        return null;
    }

    /// <summary>The airport's ground layout and runways, each read on its own; either may be missing.</summary>
    private async Task<StandMap?> ReadMapAsync(string icao)
    {
        // Both reads start before either is awaited so they overlap; they take no token because
        // the resulting task is cached and shared.
        var groundRead = Quietly(() => _airports.GroundAsync(icao, default), icao);
        var infoRead = Quietly(() => _airports.InfoAsync(icao, default), icao);
        var ground = await groundRead;
        var info = await infoRead;
        // Null only when both reads failed; a missing ground layout is flagged so MapAsync reads
        // the map again later.
        return ground is null && info is null
            ? null
            : new StandMap(ground?.Layout, ground?.Fbos ?? Array.Empty<FboPlace>(),
                info?.Runways ?? Array.Empty<AirportRunway>(), ground is null);
    }

    /// <summary>
    /// Any exception, cancellation included, becomes null and a debug log line, so one failed read
    /// never takes the other with it.
    /// </summary>
    private async Task<T?> Quietly<T>(Func<Task<T?>> read, string icao) where T : class
    {
        try
        {
            return await read();
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "A read for the stand's map at {Icao} failed", icao);
            return null;
        }
    }

    /// <summary>The place's stands and FBOs for the ramp traffic, or none when either is missing.</summary>
    public async Task<RampGround?> RampGroundAsync(string icao, CancellationToken ct)
    {
        try
        {
            var stands = await StandsOf(icao).WaitAsync(ct);
            // The map is read only for a place that has stands, and the result is null unless both
            // stands and FBOs are present.
            var map = stands?.Stands is { Count: > 0 } ? await MapAsync(icao).WaitAsync(ct) : null;
            return stands?.Stands is { Count: > 0 } && map?.Fbos is { Count: > 0 }
                ? new RampGround(stands.Stands, map.Fbos, stands.Latitude, stands.Longitude)
                : null;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _logger.LogDebug(ex, "The ramp traffic's stands at {Icao} couldn't be read", icao);
            return null;
        }
    }

    /// <summary>The place's reference point, if its stands were already read.</summary>
    public (double, double)? PointOf(string icao) =>
        _stands.TryGetValue(icao, out var task) && task.IsCompletedSuccessfully && task.Result is { } list
            ? (list.Latitude, list.Longitude)
            : null;

    /// <summary>The place's stands, read once; a failed or empty read is read again.</summary>
    private Task<SimStandList?> StandsOf(string icao)
    {
        // The read uses no caller token, so one caller's cancel cannot fault the shared task.
        var task = _stands.GetOrAdd(icao, i => _link.StandsAsync(i, CancellationToken.None));
        // A finished read that failed, gave null or gave no stands is dropped and a new one
        // started at once; a read still running is kept.
        if (task.IsCompleted && !(task.IsCompletedSuccessfully && task.Result is { Stands.Count: > 0 }))
        {
            _stands.TryRemove(new KeyValuePair<string, Task<SimStandList?>>(icao, task));
            task = _stands.GetOrAdd(icao, i => _link.StandsAsync(i, CancellationToken.None));
        }
        return task;
    }

    /// <summary>
    /// Matching of a row to a stored stand is left to StandPicker.IsStand.
    /// </summary>
    internal static bool Same(StandRow r, ChosenStand s) => StandPicker.IsStand(r, s);

    /// <summary>
    /// Copies the row's label, kind, position, heading and radius, with the FBO, the by-hand flag
    /// and the airport.
    /// </summary>
    internal static ChosenStand Chosen(StandRow r, string? fboId, bool byHand, string? icao = null) =>
        new(r.Label, r.Kind, r.Stand.Latitude, r.Stand.Longitude, r.Stand.HeadingTrue,
            r.Stand.RadiusM, fboId, byHand, icao);

    /// <summary>The chart-card words for the stand it sets (see <see cref="ChosenStand"/>).</summary>
    internal static string Line(ChosenStand? s, bool small = false, string? fitsFree = null)
    {
        // No stand gives an empty line.
        if (s is null) return "";
        // The size note is added only for a small stand, naming a free stand that fits when one
        // exists.
        var fit = !small
            ? ""
            : fitsFree is not null
                ? ", smaller than your aircraft: " + fitsFree + " fits and is free"
                : ", smaller than your aircraft: every stand that fits is taken, so park with care";
        return $"Your stand: {s.Label} ({InLine(s.Kind)})" + fit
            + ". Ask the sim's ATC for it on the taxi in, or set it as your arrival in the world map. The sim's marshaller waits at the stand its ATC gives you (character quality Medium or higher).";
    }

    /// <summary>
    /// The kind's name in the middle of a sentence ("a major air carrier
    /// stand", "a Type 1 stand"): lower-cased, except the type numbers and
    /// any other all-caps token keep their case.
    /// </summary>
    internal static string InLine(string kind)
    {
        // Lower-cases only the first letter unless the first word (split at space or comma) is two
        // or more capitals: "GA, small" stays, while "A stand" becomes "a stand".
        if (kind.Length == 0) return kind;
        var first = kind.Split(' ', ',')[0];
        if (first.Length > 1 && first.All(char.IsUpper)) return kind;
        return char.ToLowerInvariant(kind[0]) + kind[1..];
    }
}

/// <summary>
/// The stand card's whole answer for one read. <c>Choice</c> is the stand
/// picture; <c>Miss</c> says why it could not be built, when it could not.
/// </summary>
public sealed record StandLook(StandChoice? Choice, StandMiss Miss);
