/*
 * Runs the active-trip page. Each load turns the empty-leg rotation, reads the active trip,
 * settles a due no-show and reads the trip again. It then fills the header, leg rows, diversion
 * choice and next-step line, and loads the cards in parallel. Planning saves the flight number and
 * opens a prefilled SimBrief link in the browser. Fetching pulls the latest OFP, checks it against
 * the next leg and keeps it, with that leg's id, in _ofp and _ofpLegId until dispatch or a load
 * that finds a different next leg. The no-show timer runs only while the page is both navigated to
 * and not hidden.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
using BelveRo.Data.Views;
using BelveRo.Online;

namespace BelveRo.App.Pages;

/// <summary>
/// The active trip: the charter and its legs, the dispatch for the next leg through SimBrief,
/// and flying it.
/// </summary>
public sealed partial class TripPageViewModel : PageViewModel
{
    public override async Task OnNavigatedToAsync()
    {
        // _shown is set before the awaited load so that leaving the page during LoadAsync clears
        // it, and the timer is then not started for a page that is gone.
        _shown = true;
        UpdateTracking();
        SyncEarth(false);
        await LoadAsync();
        // Only if the page is still the one on screen once the load is done.
        if (_shown)
        {
            _noShowTimer.Start();
        }
    }

    public override void OnNavigatedFrom()
    {
        // The no-show timer runs only while this page is on screen.
        _shown = false;
        _openTrip = null;
        _noShowTimer.Stop();
    }

    /// <summary>
    /// The quiet reload: with minute set, LoadAsync stops early when there was no trip before or
    /// after, and redoes only the time lines when the legs and the weather are unchanged.
    /// </summary>
    internal async Task MinuteAsync() => await LoadAsync(minute: true);

    /// <summary>
    /// Hiding stops the timer but leaves _shown alone, so OnShown restarts it only for a page that
    /// is still the navigated one; the hidden span itself is not used.
    /// </summary>
    public override void OnHidden() => _noShowTimer.Stop();

    public override void OnShown(TimeSpan hidden)
    {
        if (_shown)
        {
            _noShowTimer.Start();
        }
    }

    /// <summary>
    /// Whether the stored weather is old enough to be read again. Used by the quiet minute
    /// refresh.
    /// </summary>
    public static bool WeatherDue(DateTime readUtc, DateTime nowUtc, WeatherOptions o)
        => AirportWeatherCards.Due(readUtc, nowUtc, o);

    /// <summary>
    /// The trip's leg states as one string: what a quiet reload compares, so the flight preview
    /// is redone only when the flying actually changed.
    /// </summary>
    private static string LegState(Core.Domain.Trip? t)
        => t is null ? "" :
        $"{t.Id}|{t.Status}|{t.DivertedAtIcao}|{t.WeatherLog?.Length}|" +
        string.Join(",", t.Legs.Select(l => $"{l.Id}:{l.Status}:{l.FromIcao}>{l.ToIcao}:{l.FlightNumber}:{l.OfpGeneratedUtc?.Ticks}"));

    /// <summary>
    /// Whether a trip has run past its no-show grace or its cutoff.
    /// </summary>
    internal static bool NoShowDue(Core.Domain.Trip trip, DateTime nowUtc, PenaltyOptions penalties)
        => Core.Trips.TripRules.IsNoShow(trip, nowUtc, penalties)
            || Core.Trips.TripRules.IsPastCutoff(trip, nowUtc, penalties);

    /// <summary>
    /// Nothing escapes this method: the outer catch turns any failure into a Message, while the
    /// empty-leg turn and the no-show settle each catch their own failures so the trip still loads.
    /// </summary>
    private async Task LoadAsync(bool minute = false)
    {
        try
        {
            // Empty legs move on their own hours: the turn comes first, so what's offered below
            // is the rotation's.
            try
            {
                // Each returned string is one turn's note, joined with spaces; a null or empty
                // list leaves Message as it was.
                IReadOnlyList<string>? turned = await _emptyLegs.AdvanceAsync();
                if (turned is { Count: > 0 })
                {
                    Message = string.Join(" ", turned);
                }
            }
            catch (ServerUnreachableException)
            {
                // The next reload tries again.
            }
            catch (Exception e)
            {
                _logger.LogWarning(e, "The empty legs' turn failed; the trip is read all the same");
            }

            // Taken from the previous load's trip, before it is replaced, for the quiet-minute
            // comparisons below.
            string before = LegState(_trip);
            bool hadTrip = _trip is not null;
            _trip = await _trips.GetActiveTripAsync();
            // A booking opened by its id is read from the bookings, unless it is the trip in hand.
            if (_openTrip is { } opened && _trip?.Id != opened)
                _trip = (await _trips.BookingsAsync()).FirstOrDefault(b => b.Trip.Id == opened)?.Trip ?? _trip;
            // The grace ran out with no show: settle it and read the changed trip again.
            if (_trip is not null && NoShowDue(_trip, AppClock.UtcNow, _economy.Penalties))
            {
                try
                {
                    // A null result means nothing was settled, and the trip read above is kept.
                    Core.Trips.TripSettlement? noShow = await _trips.CheckNoShowAsync();
                    if (noShow is not null)
                    {
                        Message = noShow.Note;
                        // Settling changes the trip and may end it, so _trip can be null from here
                        // on.
                        _trip = await _trips.GetActiveTripAsync();
                    }
                }
                catch (ServerUnreachableException)
                {
                    // The next reload settles it.
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "The no-show check failed; the trip is shown all the same");
                }
            }

            UpdateCanGiveToCrew();
            // No trip before and none now: nothing to refresh on a quiet minute.
            if (minute && _trip is null && !hadTrip)
            {
                return;
            }

            // The fetched plan is tied to a leg: once that's no longer the next one, it goes.
            if (_ofp is not null && (_trip is null
                || Core.Trips.TripRules.NextLeg(_trip) is not { } nextLeg
                || nextLeg.Id != _ofpLegId))
            {
                // For example, a plan kept for leg 7 while the next leg is now 8 is dropped. A
                // plan whose check found no leg has a null _ofpLegId, which differs from any leg
                // id, so it is dropped on the next load.
                ForgetFetchedOfp();
            }

            HasTrip = _trip is not null;
            if (_trip is null)
            {
                // With no trip, the trip panels are cleared and only history, empty legs and the
                // tracker are loaded before the load ends.
                ShowHappening(null);
                ShowLate(null);
                ShowConfirmation(null);
                Assistant = null;
                await LoadHistoryAsync();
                await LoadEmptyLegsAsync();
                await RefreshFlightAsync();
                return;
            }

            // These steps run on every load with a trip, quiet minutes included; only the cards
            // below are skipped when nothing changed.
            Show(_trip);
            await LoadHappeningAsync();
            await LoadLateAsync();
            await LoadConfirmationAsync();
            await LoadAssistantAsync();
            // On a quiet minute with nothing about the legs changed and the weather still fresh,
            // only the time-dependent lines are redone.
            if (minute && LegState(_trip) == before
                && !WeatherDue(_weatherAt, AppClock.UtcNow, _weatherOptions))
            {
                // Only the stats and the actual times depend on the clock, so they are all a quiet
                // minute redoes.
                ShowStats(_trip);
                ShowActualTimes();
                return;
            }

            // The cards load together rather than one after another.
            try
            {
                // If any card throws, WhenAll waits for the rest and then rethrows; the finally
                // still starts the stand load, and the outer catch reports the failure as a failed
                // load.
                await Task.WhenAll(LoadFuelStopsAsync(), LoadServicesAsync(),
                    ShowPlanAsync(_trip, Core.Trips.TripRules.NextLeg(_trip), _ofp),
                    LoadDossierAsync(_trip),
                    LoadWeatherSafelyAsync(_trip), RefreshFlightAsync());
            }
            finally
            {
                StartStandLoad();
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Loading the trip failed");
            Message = "Couldn't load the trip: " + e.Message;
        }
    }

    private async Task RefreshFlightAsync()
    {
        try
        {
            // A tracker failure is only logged, so it never shows as a failed trip load.
            await _flight.LoadAsync(_trip);
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "The tracker couldn't be brought up to date");
        }
    }

    private void Show(Core.Domain.Trip t)
    {
        // The stored ClientName stands in when the trip has no client record.
        string client = t.Client?.Name ?? t.ClientName;
        Header = t.IsFerry
            ? $"Positioning flight {Core.Trips.Itinerary.Route(t, " → ")}  ·  no passengers"
            : $"{Core.Trips.Itinerary.Route(t, " → ")}  ·  {client}  ·  {t.Type}  ·  {t.Pax} pax";
        CanStrand = !t.IsFerry;
        ShowSendBack = !t.IsFerry;
        // A null blocker means the trip can be sent back; otherwise the blocker's text replaces
        // the no-cost note and the button is disabled.
        string? sendBackBlocker = Core.Trips.TripRules.SendBackBlocker(t, AppClock.UtcNow, _economy.Penalties);
        CanSendBack = sendBackBlocker is null;
        SendBackNote = sendBackBlocker ?? "No cost: it goes back to the Charter board, Booked.";
        ShowSchedule(t);
        // Three cases: a ferry shows its cost side only, a freelance trip shows the pilot's share
        // of the operator's price, and an own charter shows price, extras and minimum class.
        Money = t.IsFerry
            ? $"No revenue: fuel, maintenance and fees are the company's. {t.DistanceNm:N0} nm, about {t.EstimatedBlockHours:0.0} h block."
            : t.IsFreelance
            ? $"Freelance for {t.OperatorName} in {t.OperatorAircraftRegistration}, {AircraftLabels.Name(t.OperatorAircraftType)}  ·  your pay {t.PilotSharePercent:0}% of the {Usd(t.Price)} charter = {Usd(FreelancePay(t))}"
            : $"Price {Usd(t.Price)}" + string.Concat(Extras(t).Select(e => $" + {e}")) + $"  ·  wants {Core.Charters.ClassProfiles.WithArticle(t.MinClass)} or larger";
        Briefing = t.Briefing;
        WeatherLog = t.WeatherLog;
        ShowClient(t, ClientText.Facts(t.Client));

        // The rows are rebuilt from scratch on every Show, in Sequence order, so nothing from the
        // previous trip or load survives.
        Legs.Clear();
        foreach (var l in t.Legs.OrderBy(l => l.Sequence))
        {
            // The first matching arm wins: Dispatched and Completed legs never reach the
            // client-ready check.
            string time = l.Status switch
            {
                LegStatus.Dispatched => $"OFP alternate {l.OfpAlternateIcao ?? "none"}, ramp fuel {l.OfpPlannedRampFuelLb:N0} lb, block {l.OfpPlannedBlockMinutes:N0} min",
                LegStatus.Flown => $"Landed at {l.ArrivalIcao} {l.CompletedUtc:HH:mm}Z",
                _ when Core.Trips.TripRules.WaitsForClient(t, l) => $"Client ready {Z(l.WindowStartUtc.Value)}",
                _ when l.IsOccupied && l.WindowStartUtc is not null => "Leaves when you're ready",
                _ => "",
            };
            // Stop is one-based and a null Stop counts as 1, so Stop 2 picks the second itinerary
            // leg; Math.Max keeps Stop 0 at index 0, and a Stop past the itinerary's end gives
            // null. Repositioning legs get no itinerary leg.
            var rules = l.IsOccupied
                ? Core.Trips.Itinerary.Of(t).ElementAtOrDefault(Math.Max(0, (l.Stop ?? 1) - 1))
                : null;
            bool isNext = TripRules.NextLeg(t)?.Id == l.Id;
            // Only the next leg can be in flight, so only its row can show live progress.
            var flying = isNext ? InFlight(t, l) : null;
            // end means this flown leg covers the whole itinerary leg with no fuel stop, so it
            // carries that leg's distance and block time.
            bool end = rules is not null && l.FromIcao == rules.FromIcao && l.ToIcao == rules.ToIcao;
            // last means the leg reaches the itinerary leg's destination. An active leg hasn't got
            // there yet, and a completed one counts only if it actually arrived there rather than
            // somewhere else.
            bool last = rules is not null && l.ToIcao == rules.ToIcao && l.Status != LegStatus.Dispatched
                && (l.Status != LegStatus.Flown || l.ArrivalIcao == rules.ToIcao);
            // For a whole leg, a block text such as 1:30 becomes 1h 30m. Legs that split an
            // itinerary leg read "fuel stop" or "on to" its destination, and a repositioning leg
            // shows the trip's repositioning distance when it is above zero.
            string bar = end ? $"{rules!.DistanceNm:N0} nm · {HoursMinutes(rules.BlockHours * 60).Replace(":", "h ")}m"
                : rules is not null ? (last ? "on to " + rules.ToIcao : "fuel stop")
                : t.RepositionNm > 0 && !l.IsOccupied ? $"{t.RepositionNm:N0} nm" : "";
            Legs.Add(new LegRow(
                $"{l.Sequence}",
                l.FromIcao + " → " + l.ToIcao + (l.FlightNumber is null ? "" : "  #" + l.FlightNumber),
                l.IsOccupied ? t.IsFerry ? "Positioning, no passengers" : $"{t.ClientName} · {t.Pax} pax" : "Repositioning (unpaid)",
                flying?.Label ?? l.Status.ToString(),
                flying is not null ? $"Left {l.BlockOutUtc:HH:mm}Z" + (flying.EtaUtc is { } left ? $", ETA {left:HH:mm}Z" : "") : time,
                l.FromIcao,
                l.ToIcao,
                bar,
                // The leg that reaches the itinerary leg's destination carries its price.
                last && !t.IsFerry && !t.IsFreelance ? Usd(rules!.Price) : "",
                flying is not null ? "Info" : l.Status switch { LegStatus.Dispatched => "Accent", LegStatus.Flown => "Good", _ => isNext ? "Info" : "Muted" },
                isNext,
                l.FlightNumber ?? ""));
        }

        // A diversion waits for the pilot's choice, which also holds back dispatch and clears the
        // next-step line.
        AwaitingDecision = t.DivertedAtIcao is not null;
        DecisionText = !AwaitingDecision
            ? ""
            : t.IsFerry ? $"You landed at {t.DivertedAtIcao}, not at {t.DestinationIcao}. End here (the jet stays at {t.DivertedAtIcao}) or continue to {t.DestinationIcao}."
            : $"You landed at {t.DivertedAtIcao} with the client, not at {t.Legs.Where(l => l.IsOccupied && l.Status == LegStatus.Flown).MaxBy(l => l.Sequence)?.ToIcao ?? t.DestinationIcao} or the filed alternate. " +
              $"End here: paid minus {_economy.Penalties.DiversionPercent:0}%. Continue: fly on, paid minus {_economy.Penalties.AlternatePercent:0}%. " +
              $"Strand: you pay {_economy.Penalties.CancelAfterIntermediateLandingPercent + _economy.Penalties.RecoveryCostPercent:0}% of the price.";

        var next = TripRules.NextLeg(t);
        // Only a Booked next leg with no pending diversion asks for dispatch.
        NeedsDispatch = next is not null && next.Status == LegStatus.Pending && !AwaitingDecision;
        UpdatePlanOption(next);
        // SimBrief asks for an identity only when planning is possible and none is stored.
        NeedsSimBrief = CanPlan && AccountSettings.Load().SimBriefIdentity.Length == 0;
        // The flight number box is reset from the next leg on every Show, and any old error is
        // cleared.
        FlightNumber = next?.FlightNumber ?? "";
        FlightNumberError = "";
        ShowNextStep(t, next);
        FollowLeg(t, next);
    }

    private void ShowNextStep(Core.Domain.Trip t, TripLeg? next)
    {
        var flying = next is null ? null : InFlight(t, next);
        // The crew reminders apply only to a dispatched leg not yet flying; empty ones are
        // dropped, and they come before the trip's start blockers.
        IEnumerable<string> reminders = flying is null && next is not null && next.Status == LegStatus.Dispatched
            ? new[] { FirstOfficerBlock, ReliefBlock }.Where(b => b.Length > 0)
            : [];
        IReadOnlyList<string> blockers = next is not null && flying is null
            ? [.. reminders, .. TripRules.StartBlockers(t, next, AppClock.UtcNow)]
            : [];
        // A leg is ready to fly only when it is dispatched, not already in flight and nothing
        // blocks it.
        ReadyToFly = next is not null && next.Status == LegStatus.Dispatched && flying is null && blockers.Count == 0;
        // The line is picked in order: nothing during a diversion or with no next leg, then
        // in-flight progress, then plan, then the first blocker, then go fly.
        NextStep = next is null || AwaitingDecision
            ? ""
            : flying is not null
            ? InFlightLine(next, flying, _flight.IsTracking || _flight.AwaitingCompletion || _flight.IsRemote)
            : next.Status == LegStatus.Pending
            ? $"Next: plan leg {next.Sequence}, {next.FromIcao} → {next.ToIcao}, in SimBrief, then fetch its OFP."
            : blockers.Count > 0
            ? blockers[0]
            : $"Leg {next.Sequence} is dispatched. Start tracking at {next.FromIcao} and fly it.";
    }

    /// <summary>Where the leg the flight is on has got to, for the next-step line.</summary>
    internal static string InFlightLine(TripLeg leg, Core.Trips.LegInFlight flying, bool tracking)
    {
        // The time and place left are given until the leg has landed.
        string progress = $"{Core.Trips.LegProgress.Span(flying.Flown)} since block-out at {leg.FromIcao}" +
            (flying.Motion != LegMotion.Landed && flying.Left is { } left && flying.EtaUtc is { } eta
                ? $", about {Core.Trips.LegProgress.Span(left)} to {leg.ToIcao} (ETA {eta:HH:mm}Z)" : "");
        // The remaining time and ETA appear only before landing and only when both are known; a
        // landed leg gets the shutdown instruction instead of progress.
        string where = flying.Motion switch
        {
            LegMotion.TaxiingOut => $"Leg {leg.Sequence} is taxiing out: {progress}.",
            LegMotion.Landed => $"Leg {leg.Sequence} has landed at {leg.ToIcao}: park, set the brake and shut down, then complete the flight.",
            _ => $"Leg {leg.Sequence} is airborne: {progress}.",
        };
        // When the app is not following the flight, a hint to resume it on the Flight step is
        // added.
        return tracking ? where : where + " The app isn't tracking it: resume the flight on the Flight step.";
    }

    [RelayCommand(CanExecute = nameof(CanPlan))]
    private async Task PlanInSimBriefAsync()
    {
        try
        {
            // The number is saved before anything opens; a non-null result is the reason it was
            // refused, and planning stops there.
            string? badNumber = await _trips.SetNextLegFlightNumberAsync(FlightNumber);
            if (badNumber is not null)
            {
                FlightNumberError = badNumber;
                return;
            }

            FlightNumberError = "";
            // A null link ends the command without a message.
            string? link = await _trips.SimBriefLinkAsync();
            if (link is null)
            {
                return;
            }

            _logger.LogInformation("Opening SimBrief: {Url}", link);
            // UseShellExecute makes the link open in the default browser, not as an executable.
            Process.Start(new ProcessStartInfo(link) { UseShellExecute = true });
            Message = "SimBrief opened in your browser with this leg filled in. Choose the alternate and generate the OFP there, then fetch it here.";
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Opening SimBrief failed");
            Message = "Couldn't open SimBrief: " + e.Message;
        }
    }

    [RelayCommand]
    private void RandomFlightNumber()
    {
        // A generated number replaces whatever was refused, so the old error goes too.
        FlightNumber = FlightNumbers.Random(Random.Shared);
        FlightNumberError = "";
    }

    [RelayCommand]
    private void SaveSimBrief()
    {
        string identity = SimBriefIdentity.Trim();
        // Blank input is ignored and leaves the stored identity as it was.
        if (identity.Length == 0)
        {
            return;
        }

        var account = AccountSettings.Load();
        account.SimBriefIdentity = identity;
        account.Save();
        SimClientService.SimBriefSaved(identity);
        NeedsSimBrief = false;
        SimBriefIdentity = "";
        OfpProblems = "";
        _toasts.Show("SimBrief identity saved", "Generate the OFP in SimBrief, then fetch it. Settings can change it later.");
        _logger.LogInformation("SimBrief identity saved on the dispatch card ({Kind})",
            identity.All(char.IsAsciiDigit) ? "pilot ID" : "username");
    }

    /// <summary>
    /// The start check's line: where, and in what aircraft when that's known.
    /// </summary>
    internal static string StartLine(string icao, string registration, string typeName)
    {
        // Both parts give "registration, type", one part gives that part alone, and neither part
        // leaves out the "in" clause entirely.
        string plan = registration.Length == 0 ? typeName
            : typeName.Length == 0 ? registration : registration + ", " + typeName;
        return $"Start the sim at {icao}, on a stand{(plan.Length == 0 ? "" : $", in {plan}")}.";
    }

    [RelayCommand(CanExecute = nameof(CanPlan))]
    private async Task FetchOfpAsync()
    {
        // Dropped first, so a failed fetch never leaves an older plan on show.
        ForgetFetchedOfp();
        string identity = AccountSettings.Load().SimBriefIdentity;
        try
        {
            _ofp = await _simBrief.FetchLatestAsync(identity, FlightPageViewModel.LatestOfpPath);
            OfpText = $"{_ofp.OriginIcao} → {_ofp.DestinationIcao} (alternate {_ofp.AlternateIcao ?? "none"})  ·  {_ofp.AircraftIcao} {_ofp.Registration}  ·  ramp fuel {_ofp.PlannedRampFuelLb:N0} lb  ·  block {_ofp.PlannedBlockMinutes:N0} min"
                + (_ofp.GeneratedUtc is { } made ? $"  ·  generated {Z(made)}" : "")
                + (_ofp.Route.Length > 0 ? "\n" + _ofp.Route : "");

            // Check it against the trip's next leg.
            var check = await _trips.CheckOfpAsync(_ofp);
            // A null check leaves the plan shown with no leg id and OfpOk false, so it can't be
            // dispatched, and the next load drops it.
            if (check is not null)
            {
                // A fetch that only finds the plan this leg is already dispatched with hasn't
                // seen a new OFP, and says so.
                if (check.Value.Leg.Status == LegStatus.Dispatched && IsThePlanItHas(_ofp, check.Value.Leg))
                {
                    ForgetFetchedOfp();
                    OfpWarnings = "That's the plan this leg is dispatched with: SimBrief has nothing newer. "
                        + "Generate a new one there, then fetch it again.";
                    return;
                }

                // The leg id ties the plan to this leg; LoadAsync drops the plan once another leg
                // becomes next.
                _ofpLegId = check.Value.Leg.Id;
                OfpProblems = string.Join("\n", check.Value.Check.Errors);
                OfpWarnings = string.Join("\n", check.Value.Check.Warnings);
                OfpOk = check.Value.Check.Ok;
                if (_trip is not null)
                {
                    // The plan is drawn against the leg the check matched, using the trip as last
                    // loaded.
                    await ShowPlanAsync(_trip, check.Value.Leg, _ofp);
                    // An alternate without a weather card gets its weather pulled now.
                    if (_ofp.AlternateIcao is { } alternate
                        && WeatherCards.All(c => c.Icao != alternate))
                    {
                        await LoadWeatherSafelyAsync(_trip);
                    }
                }

                // Fuel and readiness are looked at only for a plan that was matched to a leg.
                await OfferPlanFuelAsync(_ofp);

                await LoadReadinessAsync();
            }
        }
        catch (Core.Dispatch.OfpException e)
        {
            // The plan reader's own message is shown as it is; any other failure is logged and
            // prefixed.
            OfpProblems = e.Message;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "OFP fetch failed");
            OfpProblems = "Couldn't read the OFP: " + e.Message;
        }
    }

    [RelayCommand(CanExecute = nameof(OfpOk))]
    private async Task DispatchLegAsync()
    {
        // Dispatch needs a fetched plan; without one the command does nothing.
        if (_ofp is null)
        {
            return;
        }

        // Read before the dispatch and the reload, so the title and the step switch reflect the
        // leg as it was.
        bool again = CanUpdatePlan;
        try
        {
            // With no fill-to-plan offered, the plan's fuel is asked for as it stands.
            var check = await _trips.DispatchAsync(_ofp, fillToPlan: !CanFillToPlan || FillToPlan);
            if (check.Ok)
            {
                ForgetFetchedOfp();
            }
            else
            {
                // A refused dispatch disables the command and clears the plan's lines; the errors
                // go to Message.
                OfpOk = false;
                OfpProblems = OfpWarnings = OfpText = "";
            }

            string title = again ? "Flight plan updated" : "Leg dispatched";
            Message = check.Ok
                ? title + "." + (check.Fuel is { } fuel ? " " + fuel : "") + CourierLines(check.Warnings)
                : string.Join(" ", check.Errors);
            _dispatched = (check.Ok, Message);
            if (check.Ok)
            {
                _toasts.Show(title, check.Fuel ?? "Start tracking on the stand when you're ready.");
            }

            // An updated plan hands back to the flight it replaced.
            if (check.Ok && again)
            {
                _requestedStep = "Flight";
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Dispatching the leg failed");
            Message = "Couldn't dispatch the leg: " + e.Message;
            _dispatched = (false, Message);
        }
        // The reload runs after success and failure alike, so the legs and cards show the
        // dispatch's outcome.
        await LoadAsync();
    }

    /// <summary>The dispatch note's courier half, when pieces went on, for the status lines.</summary>
    internal static string CourierLines(IEnumerable<string> warnings)
        => string.Concat(warnings.Where(w => w.Contains(" on ahead by courier to ", StringComparison.Ordinal))
            .Select(w => " " + w));

    /// <summary>Drops the fetched OFP and what was shown about it.</summary>
    private void ForgetFetchedOfp()
    {
        // The leg id is cleared with the plan, so no later load matches a stale id.
        _ofp = null;
        _ofpLegId = null;
        OfpOk = false;
        OfpProblems = OfpWarnings = OfpText = "";
        PlanFuelText = "";
        CanFillToPlan = false;
        // Fill-to-plan is preset for the next plan, but stays hidden until a fetched plan offers
        // fuel again.
        FillToPlan = true;
    }
}
