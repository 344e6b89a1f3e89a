/*
 * Loads the charter job board in two waves and times each stage. The first wave runs in parallel
 * and reads the job list, the pilot's aircraft, type and pricing data, and pilot and reputation
 * state; region, info, type and factor data are reused when a field already holds them. The jobs
 * are then priced and checked for fuel-stop blockers, the aircraft filter choices are rebuilt, and
 * the list is shown. A second wave fetches motives, airport positions and names, and the list is
 * shown again along with the map. A load counter lets a newer call abandon an older one after each
 * await, and a final log line reports the outcome, the call count and the stage times.
 */
using System.Diagnostics;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Pilot;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Core.Tracking;
using BelveRo.Online;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

public sealed partial class CharterBoardPageViewModel : PageViewModel
{
    /// <summary>Arriving loads the board, and the Booked tab again when it is the one shown.</summary>
    public override Task OnNavigatedToAsync()
    {
        _visiting = true;
        if (IsBookedMode) _ = Bookings.LoadAsync();
        _ = RefreshOverlayAsync();
        return LoadAsync();
    }

    public override void OnNavigatedFrom() => _visiting = false;

    /// <summary>
    /// Failures inside the load are caught and turned into Problem text rather than thrown to the
    /// caller.
    /// </summary>
    private async Task LoadAsync()
    {
        // The line at the end is what says where a slow open lost its time.
        var load = ++_load;
        // Cancelling the previous token asks an older pass's pending reads to stop, so an
        // overtaken pass often ends in the cancelled branch instead of running its reads to the
        // end.
        _loadCancel?.Cancel();
        _loadCancel = new CancellationTokenSource();
        var ct = _loadCancel.Token;
        var clock = Stopwatch.StartNew();
        var calls = 0;
        // Each read the pass makes is counted for the log line.
        Task<T> Counted<T>(Task<T> read) { calls++; return read; }
        // The view is captured once, so the list request and the log line name the same view even
        // if ListView changes during the load.
        var view = ListView;
        // Stage times start at -1, so a stage the pass never reached is logged as -1.
        long readsAt = -1;
        long moreAt = -1;
        long readsSeen = -1;
        long checkedAt = -1;
        long shownAt = -1;
        long moreSeen = -1;
        var jobCount = -1;
        // This value survives only when the pass returns at one of the load checks; every other
        // exit overwrites it.
        var outcome = "superseded";
        try
        {
            // When the field already holds a value, a completed task stands in for the read, so it
            // costs no call.
            var regionsRead = _regions is null ? Counted(RegionsAsync()) : Task.FromResult(_regions);
            var infosRead = _infos is null ? Counted(_pilot.InfosAsync(ct)) : Task.FromResult(_infos);
            var jetRead = Counted(_logs.PrimaryAircraftAsync());
            var listRead = Counted(_board.ListAsync(view, ct));
            var typesRead = _types is null ? Counted(_board.TypesAsync(ct)) : Task.FromResult(_types);
            var factorsRead = _factors is null ? Counted(_aircraftPricing.FactorsAsync(ct)) : Task.FromResult(_factors);
            var pilotRead = Counted(_pilot.StateAsync(ct));
            var repRead = Counted(_reputation.StateAsync(ct));
            // The tail read is handed the aircraft read's task rather than its result, so it can
            // chain onto that read while the others run; it bumps calls through the callback.
            var tailRead = TailAsync(jetRead, () => calls++, ct);
            var reads = new Task[] { regionsRead, infosRead, jetRead, listRead, typesRead, factorsRead, pilotRead, repRead, tailRead };
            var readsPhase = Task.WhenAll(reads);
            // The continuation stamps the moment the reads finished, even if they failed, on
            // whichever thread completes them. readsSeen stamps when this method resumed, and the
            // gap between the two is the "taken up later" figure in the log.
            readsPhase.ContinueWith(_ => readsAt = clock.ElapsedMilliseconds, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            await readsPhase;
            readsSeen = clock.ElapsedMilliseconds;
            if (load != _load) return;
            _infos = infosRead.Result;
            var jet = jetRead.Result;
            var tail = tailRead.Result;
            _requestMarks.Clear();
            // Cruise speed prefers the type's maximum cruise, then the jet-card cruise, and is 0
            // with no aircraft; it feeds the reposition cover below.
            _jetCruiseKtas = jet?.Type?.MaxCruiseKtas ?? jet?.Type?.JetCardCruiseKtas ?? 0;
            _jetId = jet?.Id;
            _jetType = jet?.Type;
            var list = listRead.Result;
            Problem = list.Problem ?? "";
            // These lookups are keyed by job id; a duplicate id makes ToDictionary throw, which
            // ends the pass as failed.
            _away = list.Jobs.ToDictionary(j => j.Job.Id, j => j.AwayNm);
            _clashes = list.Jobs.Where(j => j.Clash is not null).ToDictionary(j => j.Job.Id, j => j.Clash!);
            _relations = list.Jobs.Where(j => j.Relation is not null).ToDictionary(j => j.Job.Id, j => j.Relation!);
            // Only jobs whose fuel stops were already checked get an entry, and its value, even
            // null, is taken as final in the loop below instead of asking again.
            var verdicts = list.Jobs.Where(j => j.FuelStopsChecked).ToDictionary(j => j.Job.Id, j => j.NoFuelStops);
            _bags = list.Jobs.Where(j => j.Luggage is not null).ToDictionary(j => j.Job.Id, j => j.Luggage!);
            // Legs are kept only for jobs with more than one leg.
            _legs = list.Jobs.Where(j => j.Legs is { Count: > 1 }).ToDictionary(j => j.Job.Id, j => j.Legs!);
            var jobs = list.Jobs.Select(j => j.Job).ToList();
            _types = typesRead.Result;
            var factors = _factors = factorsRead.Result;
            // The jet's price factor is looked up by its jet-card name, and it is 1 when that name
            // has no factor or there is no aircraft.
            var pricing = new RowPricing(_economy.Pricing, ClassProfiles.Build(_types.Values), jet?.Type, jet?.Type is { } jetType ? factors.GetValueOrDefault(jetType.JetCardName, 1) : 1);
            var pilot = pilotRead.Result;
            _pilotAt = pilot.Location;
            var rep = repRead.Result;
            // How far a career pilot stands from the jet when they are not at its airport.
            double? pilotFromJet = null;
            // This applies only to a career pilot whose location is known and differs from an
            // owned jet's airport; the distance is set only when both positions come back.
            if (!pilot.IsSandbox && jet is not null && pilot.Location is { } pilotAt && pilotAt != jet.LocationIcao)
            {
                var points = await Counted(_board.PositionsAsync(new[] { pilotAt, jet.LocationIcao }, ct));
                if (points.TryGetValue(pilotAt, out var from) && points.TryGetValue(jet.LocationIcao, out var to))
                    pilotFromJet = GeoMath.DistanceNm(from.Lat, from.Lon, to.Lat, to.Lon);
            }
            // The position read above is another await, so the pass checks again that it is still
            // current.
            if (load != _load) return;
            // The pilot's cut of each freelance job is settled here, once.
            var pilotShare = ReputationRules.PilotShare(_options.Freelance.PilotSharePercent, rep.Pilot, _repOptions);
            foreach (var job in jobs)
            {
                if (job.IsFreelance) job.PilotSharePercent = pilotShare;
                else
                {
                    // Own-fleet jobs are repriced for the jet first, so the reputation bonus on
                    // the next lines is taken from whatever price this step leaves.
                    if (pricing.Jet is not null && AircraftPricing.AppliesTo(job, pricing.Jet)) CharterPricing.ForAircraft(job, pricing.JetFactor);
                    // A job with an agreed price keeps its bonus amount untouched.
                    if (!job.PriceAgreed)
                        job.ReputationBonusAmount = ReputationRules.PayoutBonus(job.Price, rep.Groups[job.ClientGroup], _repOptions);
                    // Reposition cover needs both a reposition origin and a client relation for
                    // the job; otherwise it is 0.
                    job.RepositionCoverAmount = job.RepositionFromIcao is not null && _relations.TryGetValue(job.Id, out var relation)
                        ? RepositionCover.Amount(relation.Loyalty, job.RepositionNm, _jetCruiseKtas, job.HourlyRate, _economy.BlockTime, _options.RepositionCover)
                        : 0;
                }
            }
            HasOwnAircraft = jet is not null;
            IsCareer = !pilot.IsSandbox;
            // Mine and Past are gone without a fleet of one's own, rather than sitting on the
            // bar for selecting would empty to no effect.
            if (!HasOwnAircraft && Mode is "Own" or "Past") Mode = "Freelance";
            var reach = _options.NearbyOriginMaxNm;
            var nowOnly = new HashSet<string>(StringComparer.Ordinal);
            var all = new List<(Trip Job, CharterFit? Fit)>(jobs.Count);
            var fitting = new oq
            {
                owner = this, away = _away, reach = reach, jet = jet, pilotFromJet = pilotFromJet, tail = tail,
                bags = _bags, types = _types ?? new Dictionary<string, AircraftType>(), pilot = pilot!, rep = rep!,
                nowOnly = nowOnly, at = AppClock.UtcNow,
            };
            CharterFit? Fit(Trip j) => fitting.EvaluateFit(j);
            foreach (var job in jobs)
            {
                var fit = Fit(job);
                // Only eligible jobs that carry a fuel-stop note are checked for a blocker.
                if (fit is { IsEligible: true, FuelStopNote: not null })
                {
                    string? blocker;
                    // A verdict that came with the list wins. Otherwise, a freelance job uses the
                    // operator's type and other jobs use the pilot's jet type, and with neither
                    // known no blocker is set. The reads run one job at a time.
                    if (verdicts.TryGetValue(job.Id, out var shared)) blocker = shared;
                    else if ((job.IsFreelance ? (job.OperatorAircraftType is { } name ? _types.GetValueOrDefault(name) : null) : jet?.Type) is { } aircraft)
                        blocker = await Counted(_board.NoFuelStopsAsync(job, aircraft, ct));
                    else blocker = null;
                    // A blocker is recorded on a copy of the fit, with this blocker as its only
                    // entry.
                    if (blocker is not null) fit = fit with { Blockers = [blocker] };
                }
                all.Add((job, fit));
            }
            // No check runs inside the loop above, so a pass overtaken during its fuel-stop reads
            // is dropped here, before any field is written.
            if (load != _load) return;
            _all = all;
            // One timestamp serves every row, so all book verdicts are judged at the same moment.
            var at = AppClock.UtcNow;
            _bookBlockers = all.ToDictionary(x => x.Job.Id, x => fitting.FirstBlocker((x.Job, x.Fit!)));
            _pricing = pricing;
            // The distinct freelance operator types, sorted ordinally, supply the filter's type
            // choices.
            var ferryable = all
                .Where(x => x.Job.IsFreelance).Select(x => x.Job.OperatorAircraftType).OfType<string>()
                .Distinct().Order(StringComparer.Ordinal).ToList();
            var wanted = AircraftFilter;
            // A later load can meet smaller account-held data, and the category picker built from
            // it keeps the choices it had opened with; the one this fleet and its ferryable types
            // no longer stand on is dropped, and what was picked keeps its matching choice up to
            // date as before.
            var choices = ferryable.Select(AircraftLabels.Name).Distinct().ToList();
            // The first two choices are fixed and are never removed; walking backwards keeps
            // RemoveAt from shifting entries not yet visited.
            for (var i = AircraftChoices.Count - 1; i >= 2; i--)
                if (!choices.Contains(AircraftChoices[i])) AircraftChoices.RemoveAt(i);
            // … and each remaining type lives once, in exactly this order.
            for (var i = 0; i < choices.Count; i++)
            {
                // For example, with choices [A, B] and the list at [c0, c1, B, A]: for A, slot 2
                // holds B, and A sits at index 3, so Move(3, 2) gives [c0, c1, A, B]; for B, slot
                // 3 already matches.
                var slot = i + 2;
                if (slot < AircraftChoices.Count && AircraftChoices[slot] == choices[i]) continue;
                var were = AircraftChoices.IndexOf(choices[i]);
                if (were >= 2) AircraftChoices.Move(were, slot);
                else AircraftChoices.Insert(slot, choices[i]);
            }
            // The filter picked before the rebuild survives only while it is still offered;
            // otherwise it falls back to AnyAircraft.
            AircraftFilter = wanted is not null && AircraftChoices.Contains(wanted) ? wanted : AnyAircraft;
            // _positions still holds what an earlier load fetched, so the first showing places the
            // jet from those; it is placed again once fresh positions arrive.
            _jetAt = jet is null || !_positions.TryGetValue(jet.LocationIcao, out var jetPos)
                ? null
                : (jet.LocationIcao, jetPos.Lat, jetPos.Lon);
            Summarize(jet, pilotShare);
            checkedAt = clock.ElapsedMilliseconds;
            jobCount = jobs.Count;
            // _holdMap is raised only around this first Show and is lowered in finally even if
            // Show throws; the second Show below runs without it.
            try { _holdMap = true; Show(); }
            finally { _holdMap = false; }
            shownAt = clock.ElapsedMilliseconds;
            // The targets are every job's airports and reposition origin, plus the jet's airport.
            var positionTargets = jobs.SelectMany(j => BoardEarth.Airports(j)
                .Append(j.RepositionFromIcao ?? ""))
                .Append(jet?.LocationIcao ?? "");
            var motivesRead = MotivesAsync(jobs, () => calls++, ct);
            var positionsRead = Counted(_board.PositionsAsync(positionTargets, ct));
            var namesRead = Counted(_board.NamesAsync(jobs.SelectMany(j => new[] { j.OriginIcao, j.DestinationIcao }.Concat(Itinerary.FuelStops(j))), ct));
            // The second wave is timed the same way as the first: moreAt is stamped when the reads
            // finish and moreSeen when the method resumes.
            var morePhase = Task.WhenAll(new Task[] { motivesRead, positionsRead, namesRead });
            morePhase.ContinueWith(_ => moreAt = clock.ElapsedMilliseconds, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
            await morePhase;
            moreSeen = clock.ElapsedMilliseconds;
            // All three reads were awaited, so a newer pass may have started and taken over.
            if (load != _load) return;
            var motives = motivesRead.Result;
            var positions = positionsRead.Result;
            var names = namesRead.Result;
            // What was not known when the list was first shown arrives here, and the few
            // whose shading depends on it are then placed.
            _motives = motives;
            _positions = positions;
            _names = names;
            // The jet is placed again from the positions just fetched.
            _jetAt = jet is null || !_positions.TryGetValue(jet.LocationIcao, out var jetPosLater)
                ? null
                : (jet.LocationIcao, jetPosLater.Lat, jetPosLater.Lon);
            Show();
            ShowEarth();
            // This counts only the passes that got all the way through.
            LoadsForTest++;
            outcome = "loaded";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Only a cancellation of this pass's own token lands here; an
            // OperationCanceledException from anything else falls to the next catch and counts as
            // failed.
            outcome = "cancelled";
        }
        catch (Exception ex)
        {
            outcome = "failed";
            _logger.LogError(ex, "Loading the charter board failed");
            // The user sees the exception's message through Problem, while the full exception goes
            // to the log.
            Problem = "Couldn't load the board: " + ex.Message;
        }
        finally
        {
            // A pass that finished or failed, or took two seconds or more, is written up
            // at Information; the rest at Debug.
            var ms = clock.ElapsedMilliseconds;
            // The map stage is reported only for a loaded pass and is -1 otherwise; a null view is
            // logged as "near me".
            _logger.Log(outcome is "loaded" or "failed" || ms >= 2000 ? LogLevel.Information : LogLevel.Debug, "Charter board {Outcome} in {Ms} ms with {Calls} calls ({Jobs} jobs, view {View}): the reads {Reads} ms, taken up {ReadsLate} ms later; the jobs checked {Checked} ms; the list shown {Shown} ms; the second reads {More} ms, taken up {MoreLate} ms later; the map and the earth {Map} ms",
                outcome, ms, calls, jobCount, view ?? "near me", readsAt, LegGapSeconds(readsAt, readsSeen), LegGapSeconds(readsSeen, checkedAt), LegGapSeconds(checkedAt, shownAt), LegGapSeconds(shownAt, moreAt), LegGapSeconds(moreAt, moreSeen), outcome == "loaded" ? LegGapSeconds(moreSeen, ms) : -1L);
        }
    }
}
