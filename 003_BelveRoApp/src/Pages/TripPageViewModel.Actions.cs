/*
 * Drives the trip page's actions: offering fuel to the fetched plan, answering a diversion,
 * cancelling, sending a trip back to bookings, quoting and offering empty legs, listing settled
 * trips with fee waivers, choosing which step to show, and building the manifest. Most commands
 * share one pattern: they refuse while a flight is tracked or remote, ask through a destructive
 * Yes/No dialog, call the trips or empty-leg service, put the outcome or the exception text into
 * Message, then reload the page. The loaded _trip and _flight state are read by every command.
 * OpenView stores a requested step that the next FollowLeg call uses once, and _stepFor remembers
 * the state key that step was chosen for.
 */
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Dialogs;
using BelveRo.Core.Clients;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Happenings;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>The trip: dispatch, flight, receipt, and the empty-leg sale.</summary>
public sealed partial class TripPageViewModel : PageViewModel
{
    /// <summary>
    /// Offers to fill the trip's jet to the fetched OFP's planned ramp fuel; freelance trips and plans
    /// without a ramp figure get no offer.
    /// </summary>
    private async Task OfferPlanFuelAsync(OfpSummary ofp)
    {
        // The offer is reset before any early return, so a note or button left from an earlier OFP
        // never outlives the new one; FillToPlan starts ticked each time.
        PlanFuelText = "";
        CanFillToPlan = false;
        FillToPlan = true;
        // `is not > 0` is also true for a null ramp figure, so a plan without one returns here
        // along with freelance trips and an unloaded trip.
        if (_trip is not { IsFreelance: false } || ofp.PlannedRampFuelLb is not > 0) return;
        try
        {
            // This is the first aircraft set on any leg; when no leg has one it is null and any
            // jet passes the next check.
            var tripAircraft = _trip.Legs.Select(l => l.AircraftId).FirstOrDefault(id => id is not null);
            var jet = await _fuel.JetFuelAsync();
            // && binds tighter than ||, so this returns when there is no jet, or when the trip is
            // assigned to a different aircraft than the jet the fuel service reports.
            if (jet is null || tripAircraft is not null && tripAircraft != jet.AircraftId) return;
            // The note is shown even when no fill is returned; the button is enabled only when
            // PlanFuel yields a fill.
            var (fill, note) = FuelPageViewModel.PlanFuel(jet, ofp.PlannedRampFuelLb.Value, _economy.Fuel);
            PlanFuelText = note;
            CanFillToPlan = fill is not null;
        }
        catch (Exception ex)
        {
            // A failure is only logged, and the reset values stay, so the page simply shows no
            // offer.
            _logger.LogWarning(ex, "The plan's fuel couldn't be worked out");
        }
    }

    [RelayCommand]
    private void GoFly() => Step = "Flight";

    /// <summary>Answers the choice after a diversion: go on, or strand the client.</summary>
    [RelayCommand]
    private async Task DecideAsync(string choice)
    {
        // The command parameter must exactly name a DiversionChoice member, because this overload
        // matches case-sensitively.
        var decision = Enum.Parse<DiversionChoice>(choice);
        // Only stranding asks first, since it costs the price plus recovery and earns nothing;
        // going on is recorded straight away.
        if (decision == DiversionChoice.StrandClient
            && !Confirm("Strand the client? You pay the price plus the recovery cost, and earn nothing."))
        {
            return;
        }
        try
        {
            // A null settlement means the trip goes on, so the message turns to planning the
            // onward leg.
            var settlement = await _trips.DecideAsync(decision);
            Message = settlement?.Note
                      ?? "Plan the onward leg to the destination in SimBrief, then fetch the OFP.";
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "The diversion decision failed");
            Message = "Couldn't record the decision: " + ex.Message;
        }
        // The reload runs after success and after failure alike, so the page shows what was
        // actually stored.
        await LoadAsync(false);
    }

    /// <summary>Cancels the trip; BelveRo computes the fee from how close to departure it is.</summary>
    [RelayCommand]
    private async Task CancelTripAsync()
    {
        if (_trip == null)
        {
            return;
        }
        // A tracked or unfinished flight blocks cancelling before the remote check, because it has
        // to be ended on the Flight step first.
        if (_flight.IsTracking || _flight.HasUnfinishedFlight)
        {
            Message = "A flight is being tracked. Finish it on the Flight step first: land and park,"
                      + " or stop it. Before touchdown it counts as never having departed; after"
                      + " touchdown it's saved as landed where it is. Then cancel the trip here.";
            return;
        }
        if (_flight.IsRemote)
        {
            Message = OnAnotherPc;
            return;
        }
        // The notice rule weighs the hours to departure against the contract's two lines, so the question
        // names the terms; a charter with none stays on the kept two-tier rule.
        var clientFlown = _trip.Legs.Any(l => l.IsOccupied && l.Status == LegStatus.Flown);
        var now = AppClock.UtcNow;
        ContractTerms? terms = null;
        try
        {
            // Terms are read only for a contract trip, with a contracts service present, whose
            // client hasn't flown; otherwise terms stay null.
            terms = _trip.IsContract && _contracts != null && !clientFlown
                ? (await _contracts.ListAsync()).Terms : null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The contract's terms for cancelling couldn't be read");
            // When the terms can't be read, a generic warning is asked and the trip is still
            // cancelled; the fee itself is worked out by the trips service.
            if (!Confirm("Cancel this trip?\n\nIt's one of a contract's flights, and its terms couldn't"
                         + " be read just now: cancelling may count as missed."))
            {
                return;
            }
            await CancelNowAsync();
            return;
        }
        // Example: with NoticeHours 48, a departure window 60 h away gives the noticed penalty
        // text, while 30 h away gives the missed text. Without terms, the free-cancel window after
        // accepting or CancelNowFeePercent is quoted instead.
        var summary = clientFlown
            ? "The client has flown and landed short of the destination: cancelling strands them"
              + " (price + recovery cost)."
            : terms is not null
                ? (_trip.DepartureWindowStartUtc - now).TotalHours >= terms.NoticeHours
                    ? $"It's one of a contract's flights: with {terms.NoticeHours:0} hours' notice,"
                      + $" cancelling costs {terms.NoticedCancelPenaltyPercent:0}% of its price."
                    : $"It's one of a contract's flights, under {terms.NoticeHours:0} hours away."
                      + $" Cancelling counts as missed, {terms.MissedPenaltyPercent:0}% of its price, "
                      + $"and {terms.EndAfterMissed} missed end the contract."
            : TripRules.IsFreeCancel(_trip, now, _economy)
                ? $"Cancelling within {_economy.Penalties.FreeCancelMinutes:0} minutes of accepting is free."
                : $"Cancelling now costs {TripRules.CancelNowFeePercent(_trip, now, _economy):0}% of the price.";
        // The summary only informs the question; the charge comes from CancelAsync.
        if (!Confirm("Cancel this trip?\n\n" + summary))
        {
            return;
        }
        await CancelNowAsync();
    }

    /// <summary>
    /// Both confirm paths end here; the toast links to the ledger, where the fee shows.
    /// </summary>
    private async Task CancelNowAsync()
    {
        try
        {
            // The settlement's Note becomes the message and the toast body.
            var settlement = await _trips.CancelAsync();
            Message = settlement.Note;
            _toasts.Show("Trip cancelled", Message, typeof(LedgerPageViewModel), actionLabel: "Ledger");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Cancelling the trip failed");
            Message = "Couldn't cancel the trip: " + ex.Message;
        }
        await LoadAsync(false);
    }

    /// <summary>
    /// Moves a trip that's on a jet but hasn't flown back to the Charter board. No money moves: the fee
    /// and the goodwill hit stay while the client's request is alive again. What's been spent stays
    /// spent, and the dispatch is undone rather than quietly reusable, since a plan cut to the client's
    /// depart time wouldn't fit a clock that has moved on.
    /// </summary>
    [RelayCommand]
    private async Task SendBackAsync()
    {
        if (_trip == null) return;
        // The same guards as cancelling apply, but there are no terms to read: the question's text
        // comes from SendBackQuestion.
        if (_flight.IsTracking || _flight.HasUnfinishedFlight)
        {
            Message = "A flight is being tracked. Finish it on the Flight step first: land and park,"
                      + " or stop it. Then send the trip back here.";
            return;
        }
        if (_flight.IsRemote)
        {
            Message = OnAnotherPc;
            return;
        }
        if (!Confirm(SendBackQuestion(_trip, AppClock.UtcNow, _economy, _happening))) return;
        try
        {
            var result = await _trips.SendBackToBookingsAsync();
            // When the send-back is refused, its problems are joined with spaces into the message;
            // when done, a missing note leaves the message empty.
            Message = result.Done ? result.Note ?? "" : string.Join(" ", result.Problems);
            if (result.Done)
            {
                // The toast opens the Charter board on its Booked view, where the trip now waits.
                _toasts.Show("Back to bookings", Message, typeof(CharterBoardPageViewModel), actionLabel: "Booked", view: "Booked");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Sending the trip back to bookings failed");
            Message = "Couldn't send the trip back: " + ex.Message;
        }
        await LoadAsync(false);
    }

    /// <summary>The confirm text, both states: missed against the live deadline, or the contract's missed terms.</summary>
    internal static string SendBackQuestion(Trip trip, DateTime nowUtc, EconomyOptions economy,
        HappeningCard? open = null)
    {
        // The deadline for restarting the trip is the no-show limit, and percent is the fee
        // charged if it passes.
        var limit = TripRules.NoShowLimitUtc(trip, economy.Penalties);
        var percent = TripRules.MissFeePercent(economy);
        // A contract trip defers to its contract's missed terms; otherwise the fee is worked out,
        // e.g. a fee base of 12,000 at 25% is 3,000, rounded to whole dollars away from zero.
        var fee = trip.IsContract
            ? "as its contract says for a missed flight"
            : $"{percent:0}% of the price ({Usd(Math.Round(TripRules.FeeBase(trip) * percent / 100m, 0, MidpointRounding.AwayFromZero))}) and the client's goodwill, as a no-show";
        var hours = (limit - nowUtc).TotalHours;
        // At 2.46 h left this shows "2.5 h"; at 0.4 h, "24 min"; a deadline already past is
        // clamped to "0 min".
        var countdown = hours >= 1 ? $"{hours:0.#} h" : $"{Math.Max(0, hours * 60):0} min";
        // The deadline is printed with the invariant culture and a Z suffix. When an open
        // happening card is passed, its set-aside note is appended.
        return $"Send {Itinerary.Route(trip, " → ")} back to bookings?\n\nNothing is charged now. Its dispatch"
            + $" is undone and its plan dropped. What was spent stays spent: a first officer's ticket,"
            + $" fuel loaded, a leg flown to the client. The aircraft stays where it is, and what was"
            + $" booked for the client stays booked.\n\nIt waits on the Charter board, Booked. Start it"
            + $" again by {limit.ToString("ddd dd MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture)}Z (in {countdown}), or it's missed: {fee}."
            + (open is null ? "" : $"\n\n{HappeningRules.SetAsideNote(open.Kind, open.Title)}");
    }

    private async Task LoadWeatherSafelyAsync(Trip t)
    {
        // The time is stamped before the read, so it marks the attempt whether or not the read
        // succeeds.
        _weatherAt = AppClock.UtcNow;
        try
        {
            await LoadWeatherAsync(t);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "The trip's weather couldn't be read");
            // On failure the report shows the reason instead of keeping stale weather.
            WeatherReport = "Weather unavailable: " + ex.Message;
        }
    }

    internal static List<string> WeatherAirports(TripLeg leg, string? fetchedAlternate) =>
        AirportWeatherCards.Airports(leg, fetchedAlternate);

    private async Task LoadEmptyLegsAsync()
    {
        // WhereAsync gives the jet's current place and a suggested destination.
        var (where, to) = await _emptyLegs.WhereAsync();
        EmptyLegFrom = where is null ? "" : $"From {where}";
        // The destination is prefilled only if the crew hasn't typed one and the suggestion isn't
        // the place the jet already is.
        if (string.IsNullOrEmpty(EmptyLegTo) && where is not null && where != to) EmptyLegTo = to;
        if (string.IsNullOrEmpty(EmptyLegDeparts))
        {
            // The default departure is 8 hours ahead with minutes zeroed by the format, e.g.
            // 13:47Z becomes 21:00.
            EmptyLegDeparts = AppClock.UtcNow.AddHours(8).ToString("yyyy-MM-dd HH:00", Formats.Usd);
        }
        // The list is rebuilt from the 8 most recent offers; only rows still Offered carry the
        // flag that allows withdrawing.
        var offers = await _emptyLegs.RecentAsync(8);
        EmptyLegs.Clear();
        foreach (var o in offers)
        {
            EmptyLegs.Add(new EmptyLegRow(o.Id,
                o.FromIcao + " → " + o.ToIcao,
                Z(o.DepartsUtc),
                $"{Usd(o.Price)} ({o.DiscountPercent:0}% off {Usd(o.FullPrice)})",
                o.Status == EmptyLegStatus.Offered ? "On offer" : $"{o.Status}{(o.Note is null ? "" : ": " + o.Note)}",
                o.Status == EmptyLegStatus.Offered));
        }
    }

    /// <summary>The empty-leg form's fields, verbatim: a UTC time and a whole-number percentage.</summary>
    private bool TryReadEmptyLeg(out DateTime departs, out decimal discount) =>
        DateTime.TryParseExact(EmptyLegDeparts.Trim(), ["yyyy-MM-dd HH:mm", "yyyy-MM-dd H:mm"],
            Formats.Usd, System.Globalization.DateTimeStyles.AssumeUniversal | System.Globalization.DateTimeStyles.AdjustToUniversal, out departs)
        & decimal.TryParse(EmptyLegDiscount.Trim().TrimEnd('%'), System.Globalization.NumberStyles.Number, Formats.Usd, out discount);

    // The figures next to the button: where it would go, the price there, and how likely anyone is to buy
    // it; deterministic and cheap enough to redo on every keystroke.
    private async Task QuoteEmptyLegAsync()
    {
        // Every call bumps the counter; a quote that returns after a newer call has started is
        // dropped, so a slow answer never overwrites a fresher one.
        var version = ++_emptyLegQuoteVersion;
        // An empty destination clears the quote instead of showing a parse error.
        if (string.IsNullOrWhiteSpace(EmptyLegTo)) { EmptyLegQuote = ""; return; }
        if (!TryReadEmptyLeg(out var departs, out var discount))
        {
            EmptyLegQuote = "Departure as yyyy-MM-dd HH:mm (UTC) and a discount in percent.";
            return;
        }

        try
        {
            var quote = await _emptyLegs.QuoteAsync(EmptyLegTo, departs, discount);
            if (version != _emptyLegQuoteVersion) return;
            // A full price of zero or less means the leg can't be priced, so the blockers are
            // shown in place of figures.
            EmptyLegQuote = quote.FullPrice <= 0
                ? string.Join(" ", quote.Blockers)
                : $"{quote.FromIcao} → {quote.ToIcao}, {quote.DistanceNm:N0} nm, {quote.BlockHours:0.0} h: {Usd(quote.Price)}"
                  + $" ({discount:0}% off the {Usd(quote.FullPrice)} charter). "
                  + $"About {quote.SellChance:P0} chance a buyer books it before sales close, shortly before departure.";
            // Never swallow a warning just because the price still computed.
            if (quote.FullPrice > 0 && quote.Blockers.Count > 0)
            {
                EmptyLegQuote += "  " + string.Join(" ", quote.Blockers);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Empty-leg quote failed");
            // Only the newest call may write its error, for the same reason as the version check
            // above.
            if (version == _emptyLegQuoteVersion) EmptyLegQuote = "Couldn't price it: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task OfferEmptyLegAsync()
    {
        // The same parse as the quote, so the offer uses exactly the figures the quote showed.
        if (!TryReadEmptyLeg(out var departs, out var discount))
        {
            Message = "Departure as yyyy-MM-dd HH:mm (UTC) and a discount in percent.";
            return;
        }

        try
        {
            // A null offer comes with messages explaining the refusal.
            var (offer, messages) = await _emptyLegs.OfferAsync(EmptyLegTo, departs, discount);
            Message = offer is null
                ? string.Join(" ", messages)
                : $"Empty leg {offer.FromIcao} → {offer.ToIcao} on offer at {Usd(offer.Price)}."
                  + " If a buyer books it, it becomes your trip; flying the jet elsewhere first withdraws it.";
            if (offer is not null)
            {
                _toasts.Show($"Empty leg {offer.FromIcao} → {offer.ToIcao} on offer",
                    "At " + Usd(offer.Price) + ". A sale becomes your trip.", actionLabel: "Open");
            }
            // The list is reloaded inside the try, so a failed offer leaves the old list.
            await LoadEmptyLegsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Offering the empty leg failed");
            Message = "Couldn't offer the empty leg: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task WithdrawEmptyLegAsync(Guid id)
    {
        try
        {
            // The list is reloaded only after the withdrawal succeeds.
            await _emptyLegs.WithdrawAsync(id);
            await LoadEmptyLegsAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Withdrawing the empty leg failed");
            Message = "Couldn't withdraw the empty leg: " + ex.Message;
        }
    }

    /// <summary>The recent settled trips, with a waive button on rows whose cancellation fee can still be given back.</summary>
    private async Task LoadHistoryAsync()
    {
        // The 10 most recent settled trips; the list is cleared and rebuilt on every call.
        var history = await _trips.RecentTripsAsync(10);
        History.Clear();
        foreach (var t in history)
        {
            // Example: a charter booked at 10,000 with a 1,500 penalty shows 8,500; a freelance
            // trip at 4,000 with a 35% share shows 1,400, never below zero.
            var result = SettledResult(t);
            // Money uses "+$#,0;-$#,0;$0", so 1500 reads "+$1,500", -250 reads "-$250" and 0 reads
            // "$0". A waive id is set only when the cancels options exist and
            // ClientCancels.Waivable allows it now.
            History.Add(new TripHistoryRow(
                t.SettledUtc is { } settled ? settled.ToString("yyyy-MM-dd HH:mm", Formats.Usd) + "Z" : "",
                Itinerary.Route(t, " → "),
                t.ClientName,
                t.OutcomeNote ?? Formats.Words(t.Outcome!.ToString()),
                result.ToString("+$#,0;-$#,0;$0", Formats.Usd),
                Tones.Outcome(t.Outcome),
                Tones.Money(result),
                t.Outcome switch
                {
                    TripOutcome.DeliveredLate => "Late",
                    TripOutcome.Cancelled when t.ClientCancelReason != null => "Called off",
                    TripOutcome.NoShow => "No-show",
                    _ => t.Outcome.ToString()!
                },
                WaiveTripId: _cancels != null && ClientCancels.Waivable(t, AppClock.UtcNow, _cancels)
                    ? t.Id : null));
        }
    }

    [RelayCommand]
    private async Task WaiveFeeAsync(Guid tripId)
    {
        // The row is looked up by its waive id; if no row carries it, nothing happens.
        var row = History.FirstOrDefault(h => h.WaiveTripId == tripId);
        // The leading plus is trimmed, so the question names the bare amount.
        if (row == null || !Confirm($"Give {row.Client} back the {row.Money.TrimStart('+')} cancellation fee?"
                                    + " They'll remember the goodwill."))
        {
            return;
        }
        try
        {
            var result = await _trips.WaiveCancelFeeAsync(tripId);
            // A non-null result is the service's own message; null means the fee went back, and
            // the default text says so.
            Message = result ?? "The fee is back with " + row.Client + ".";
            // Reloading drops the waive button from a row that is no longer waivable.
            await LoadHistoryAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Giving the fee back failed");
            Message = "Couldn't give the fee back: " + ex.Message;
        }
    }

    /// <summary>The pay a settled trip actually put in your pocket: a charter's booking less its fees; a freelance's tape split.</summary>
    internal static decimal SettledResult(Trip t) => !t.IsFreelance
        ? t.Revenue - t.PenaltyAmount
        : Math.Max(0, Math.Round(t.Revenue * t.PilotSharePercent / 100m, 0, MidpointRounding.AwayFromZero));

    /// <summary>
    /// Every confirm in the page uses this destructive Yes/No dialog.
    /// </summary>
    private static bool Confirm(string text) => AppDialog.Confirm(text, "Yes", "No", warning: true);

    private static string Usd(decimal v) => Core.Economy.Usd.Text(v);

    /// <summary>A date time in the listing's form: UTC, with the Z.</summary>
    private static string Z(DateTime t) => t.ToString("ddd dd MMM HH:mm", Formats.Usd) + "Z";

    private static System.Globalization.CultureInfo Us => Formats.Usd;

    /// <summary>
    /// Setting Step directly leaves _requestedStep alone, so the next state change seen by
    /// FollowLeg can move the page again.
    /// </summary>
    [RelayCommand]
    private void ShowStep(string step) => Step = step;

    /// <summary>
    /// Which single step should be shown for the flight's state: the flight itself from a leg's departure
    /// or a diversion through its end, the trip before any leg has flown, dispatch between legs.
    /// </summary>
    internal static string NaturalStep(Trip t, TripLeg? next, bool tracking)
    {
        // A diversion, a launched next leg or live tracking each puts the trip in flight.
        var inFlight = t.DivertedAtIcao is not null || next?.Status == LegStatus.Dispatched || tracking;
        // Example: a two-leg trip with the first leg flown, the second not launched and nothing
        // tracked gives "Dispatch"; with nothing flown yet it gives "Trip".
        return inFlight ? "Flight" : next is null || !t.Legs.Any(l => l.Status == LegStatus.Flown)
            ? "Trip"
            : "Dispatch";
    }

    public override void OpenView(string view)
    {
        // A trip's id opens that trip on its Trip step; each step answers to an older alias as
        // well; any other view name is ignored.
        if (Guid.TryParse(view, out var tripId)) { _openTrip = tripId; view = "Trip"; }
        var step = view switch
        {
            "Trip" or "Dossier" => "Trip",
            "Dispatch" or "Briefing" => "Dispatch",
            "Flight" => "Flight",
            _ => null
        };
        if (step == null) return;
        Step = step;
        // The step is remembered so that the next FollowLeg shows it once instead of the natural
        // step.
        _requestedStep = step;
    }

    /// <summary>
    /// Opens the step the flight is in, and follows it from there: a state change (a leg's status, a
    /// diversion) moves the crew to that state's step, while anything else, such as a refresh, leaves the
    /// navigation where the crew put it.
    /// </summary>
    internal void FollowLeg(Trip t, TripLeg? next)
    {
        // A remote flight counts as tracking, so the Flight step is chosen while another PC flies.
        var natural = NaturalStep(t, next, _flight.IsTracking || _flight.IsRemote);
        // The step tags mark the steps before the natural one as done.
        TripStepTag = natural == "Trip" ? "" : "Done";
        DispatchStepTag = natural == "Flight" ? "Done" : "";
        // The key changes when the trip, its next leg, that leg's status or the diversion airport
        // changes; anything else, such as a refresh, keeps it equal.
        var key = $"{t.Id}:{next?.Id}:{next?.Status}:{t.DivertedAtIcao}";
        // A requested step wins once and records the current key, so the following refresh doesn't
        // undo it.
        if (_requestedStep is { } step)
        {
            _requestedStep = null;
            _stepFor = key;
            Step = step;
            return;
        }
        // The same state as last time leaves the crew's own navigation in place.
        if (key == _stepFor) return;
        // While the Debrief is on show on the Flight step, a state change of the same trip leaves the
        // crew reading it.
        if (Step == "Flight" && natural != "Flight" && _flight.Debrief != null
            && _stepFor?.StartsWith($"{t.Id}:", StringComparison.Ordinal) == true)
        {
            _stepFor = key;
            return;
        }
        _stepFor = key;
        // A new state moves the page to that state's natural step.
        Step = natural;
    }

    private void ShowManifest()
    {
        var t = _trip;
        if (t == null) return;
        Manifest.Clear();
        // With no next leg the manifest stays empty.
        var leg = TripRules.NextLeg(t);
        if (leg == null) return;
        var boarding = Core.Trips.Boarding.Of(leg, InFlight(t, leg));
        var note = boarding == Core.Trips.BoardingState.WaitingToBoard
            ? Core.Trips.Boarding.WaitingNote(t, leg, AppClock.UtcNow) : "";
        var status = new Chip(Core.Trips.Boarding.Word(boarding), Core.Trips.Boarding.Tone(boarding));
        // The first name is labelled Client only when the client has a name and doesn't book for a
        // group; every other name is a guest.
        var group = t.Client?.Profile.BooksForGroup != true && t.ClientName.Length > 0;
        foreach (var (p, row) in _manifestNames.Select((n, i) => (n, i)))
        {
            // Seat numbers are two digits from 01; all passengers share the boarding chip and the
            // waiting note.
            Manifest.Add(new ManifestRow($"{row + 1:00}", p, row == 0 && group ? "Client" : "Guest",
                status, note));
        }
        // A freelance trip lists passengers only, without any cockpit or crew rows.
        if (t.IsFreelance) return;
        // While passengers wait, the crew shows as at the departure airport; otherwise they share
        // the passengers' status.
        var cockpit = boarding == Core.Trips.BoardingState.WaitingToBoard ? new Chip("At " + leg.FromIcao, "Muted") : status;
        // No captain assigned means you fly as captain.
        if (t.CaptainId == null)
        {
            Manifest.Add(new ManifestRow("", "You", "Captain", cockpit));
        }
        // The first officer row appears only when the text splits into exactly two parts; the
        // first part is the name, and a non-empty FirstOfficerBlock marks them as not aboard.
        var fo = FirstOfficer.Split(" · ");
        if (fo.Length == 2)
        {
            Manifest.Add(FirstOfficerBlock.Length > 0
                ? new ManifestRow("", fo[0], "First officer", new Chip("Not aboard", "Bad"), "", FirstOfficerBlock)
                : new ManifestRow("", fo[0], "First officer", cockpit));
        }
        // Relief seats follow, told whether the relief block is set.
        foreach (var row in ReliefRows(_reliefSeats, _reliefLines, cockpit, ReliefBlock.Length > 0))
        {
            Manifest.Add(row);
        }
        // Riding crew come last, with the cockpit chip.
        foreach (var rider in _riderNames)
        {
            Manifest.Add(new ManifestRow("", rider, "Crew riding", cockpit));
        }
    }
}
