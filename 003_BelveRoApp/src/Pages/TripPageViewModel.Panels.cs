/*
 * Runs one trip page's panels, each loaded into page state and redrawn on every reload. Happening
 * cards come from the trip's own list first and then from boards; page buttons and tablet orders
 * both answer them through DecideAsync, so each answer gets the same toast. The late card drives
 * the notice history, the picked announce time, the remedies and the ask to move, keeping the
 * player's picks across reloads. Relief pilots and riders are read and saved through _trips. For
 * the next unstarted leg, a stand is drawn in the background, and every copy of that leg is kept
 * on the chosen stand.
 */
using System.IO;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Ramp;
using BelveRo.Contracts;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Happenings;
using BelveRo.Core.Inflight;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

/// <summary>One trip's sheet: the stops on the left, the strip and the briefing on the right.</summary>
public sealed partial class TripPageViewModel : PageViewModel
{
    /// <summary>The clock to shame against: the live tracker's for THIS leg, else a saved one
    /// (a flight the host flew and the client flew in after).</summary>
    internal static FlightTimes? FlownFor(TripLeg leg, FlightTimes? tracked) =>
        leg is null ? null
        : tracked?.LegId == leg.Id ? tracked
        : leg.BlockOutUtc is { } blockOut ? new FlightTimes(leg.Id, null, blockOut, null, null, null)
        : null;

    /// <summary>The client's message, shown once it's done.</summary>
    private void ReadClientMessage()
    {
        // Status is null when there is no _clientMessages, and then nothing is shown.
        var status = _clientMessages?.Status(AppClock.UtcNow);
        // Any state other than Concluded clears the field, so an unfinished message never lingers on
        // the page.
        ClientMessageDone = status is { State: ActionState.Concluded } ? status : null;
    }
    /// <summary>Put a happening card on the trip page: its words, the time left, one button per
    /// choice.</summary>
    internal void ShowHappening(HappeningCard card)
    {
        _happening = card;
        HasHappening = card is not null;
        if (card is null) { HappeningChoices.Clear(); return; }
        HappeningTitle = card.Title;
        HappeningText = card.Text;
        HappeningDefault = card.DefaultText;
        // A card past its deadline also reads as under a minute. For example, 90 seconds left is
        // 1.5 minutes, and Ceiling makes it "2 min to answer".
        var left = card.AnswerByUtc - AppClock.UtcNow;
        HappeningTimeLeft = left.TotalMinutes < 1 ? "under a minute to answer"
            : $"{Math.Ceiling(left.TotalMinutes):0} min to answer";
        // The buttons rebuild only when the card itself changed: LoadAsync runs again on
        // every tool press, and rebuilt buttons would throw away the clicks in between.
        if (HappeningChoices.Count != card.Options.Count || _happeningToasted != card.Id)
        {
            HappeningChoices.Clear();
            foreach (var o in card.Options)
                HappeningChoices.Add(new HappeningChoiceRow(
                    o.Choice.ToString(), o.Label, o.Effect, o.Choice == card.Default));
        }
        // Toast once, when the card surfaces — not every time anything refreshes.
        if (_happeningToasted != card.Id)
        {
            // The id is stored before the toast, so later refreshes of the same card skip both the
            // toast and the button rebuild.
            _happeningToasted = card.Id;
            _toasts.Show(card.Title, $"{card.Text} {card.DefaultText}", null, "Open");
        }
    }

    /// <summary>The pop-out questions before a choice leaves the trip: counting someone OFF the
    /// plane, or running the trip somewhere it wasn't going.</summary>
    internal static string? AnswerQuestion(HappeningCard card, HappeningOption option)
    {
        // Returns the confirmation text for the two risky choices, or null when the choice needs
        // no prompt.
        if (card.Kind == HappeningKind.ExtraPassenger && option.Choice == HappeningChoice.Decline)
            return option.Effect + " Leave without them?";
        if (RerouteRules.Rewrites(card.Kind) && option.Choice == HappeningChoice.Accept)
            return option.Effect + " Take it?";
        return null;
    }

    /// <summary>Take a happening choice, asking first where the choice needs it.</summary>
    [RelayCommand]
    private async Task AnswerHappeningAsync(string? choice)
    {
        // A null or unrecognised choice string is ignored without any message.
        if (_happening is null || !Enum.TryParse<HappeningChoice>(choice, out var c)) return;
        var option = _happening.Options.FirstOrDefault(o => o.Choice == c);
        string? question;
        // If the card has no option for the choice, no question is asked and the decision still
        // goes ahead; declining the prompt ends here.
        if (option is not null && (question = AnswerQuestion(_happening, option)) is not null && !Confirm(question)) return;
        await DecideAsync(_happening, c);
        // The reload picks up the next card, or clears the buttons when the card was the last one.
        await LoadAsync(false);
    }

    /// <summary>
    /// Target is the card's id: the trip in hand's card answers only when the target names it.
    /// </summary>
    internal async Task<(bool Ok, string Message)> AnswerHappeningFromTabletAsync(string? choice, string? target)
    {
        var card = choice is not null && target is not null ? await _trips.HappeningAsync(default) : null;
        if (card is null || card.Id.ToString() != target) return (false, "No such order");
        // The refusal lists the card's own choices in lower case, joined with "or".
        if (!Enum.TryParse(choice, out HappeningChoice c))
            return (false, $"The order only means {string.Join(" or ", card.Options.Select(o => o.Choice.ToString().ToLowerInvariant()))}");
        return await DecideAsync(card, c);
    }

    /// <summary>The time the client is told, in words.</summary>
    public string LateAtText => LateCardText.AtText(_late, LateAtUtc);

    /// <summary>The no-show warning for the time picked, or nothing.</summary>
    public string LateNoShow =>
        _late is { } late && LateNotices.NoShowWarning(late, LateAtUtc) is { } warning ? warning : "";

    internal Task RefreshLateAsync() => LoadLateAsync();

    /// <summary>
    /// A failed read is only logged at debug level; the null card then hides the late panel.
    /// </summary>
    private async Task LoadLateAsync()
    {
        LateCard? card = null;
        try { card = await _trips.LateCardAsync(null, default); }
        catch (Exception e) { _logger.LogDebug(e, "Reading the trip's late card failed"); }
        var before = _late;
        ShowLate(card);
        await NoticeLateAsync(before);
    }

    /// <summary>The trip's late card: what was told so far, the forecast, the remedies and the
    /// ask to move the client's own time.</summary>
    internal void ShowLate(LateCard? card)
    {
        // The same trip late at the same stop: the time the player picked stays.
        var keepAt = _late?.TripId == card?.TripId && _late?.Late?.Stop == card?.Late?.Stop
            && LateAtUtc != default;
        _late = card;
        var forecast = card?.Late;
        // Told is the notice already sent for the stop now forecast late; it decides whether this
        // is a first notice or an update.
        var told = forecast is null ? null : card!.Sent.FirstOrDefault(n => n.Stop == forecast.Stop);
        // The panel shows when there is a forecast, or when at least one notice was sent even with
        // no forecast left.
        HasLate = card is not null && (card.Late is not null || card.Sent.Count > 0);
        LateRows.Clear();
        LateSent.Clear();
        if (card is null || !HasLate)
        {
            LateRemedies.Clear();
            CanSendLate = false;
            return;
        }
        foreach (var sent in card.Sent)
        {
            // Any result other than "kept" or "broken" is still pending and reads as "Told", with
            // no tone.
            var outcome = sent.Result switch { "kept" => "Kept", "broken" => "Broken", _ => "Told" };
            var tone = sent.Result switch { "broken" => "Bad", "kept" => "Good", _ => "" };
            LateSent.Add(new LateRow(outcome, string.Create(LateInv,
                $"{sent.ToName} at {sent.SentUtc:HH:mm}Z: landing at {sent.ToIcao} by {sent.AnnouncedUtc:HH:mm}Z{RemedyWords(sent)} · {sent.LeadName}, {sent.SharePercent:0}% of the late's cost off if kept"),
                tone));
            if (!string.IsNullOrEmpty(sent.Reply)) LateSent.Add(new LateRow("Reply", sent.Reply, ""));
            if (!string.IsNullOrEmpty(sent.Line)) LateSent.Add(new LateRow("At the stop", sent.Line, ""));
        }
        // Notices were sent but nothing is forecast late any more, so the history stays with no
        // remedies and no sending.
        if (card.Late is not { } late)
        {
            LateTitle = "Running late: told";
            LateRemedies.Clear();
            CanSendLate = false;
            return;
        }
        LateTitle = string.Create(LateInv, $"Running late: forecast {late.MinutesLate} min after the deadline at {late.ToIcao}");
        foreach (var row in LateCardText.Rows(card)) LateRows.Add(row);
        LateTold = told is null ? ""
            : string.Create(LateInv, $"Told {told.AnnouncedUtc:HH:mm}Z: an update sends a later time, once (−1 loyalty).");
        // After a notice, the suggested time is the told time plus 15 minutes: told 14:20Z gives
        // 14:35Z. Before one, it is the card's default, else the forecast.
        if (!keepAt) LateAtUtc = told is not null ? told.AnnouncedUtc.AddMinutes(15) : card.DefaultUtc ?? late.ForecastUtc;
        // Sending is allowed only when the card reports no Blocked reason.
        CanSendLate = card.Blocked is null;
        // The picked remedy key is read before the list is cleared, so the choice survives the
        // rebuild.
        var picked = LateRemedies.FirstOrDefault(r => r.IsPicked)?.Key;
        LateRemedies.Clear();
        // Remedies are offered only with the first notice; an update gets none.
        if (told is null)
        {
            foreach (var remedy in card.Remedies)
            {
                var row = LateCardText.Remedy(card, remedy);
                // A remembered pick comes back only if that remedy is still available.
                row.IsPicked = remedy.Key == picked && remedy.Available;
                // One remedy at a time: picking one unpicks the others.
                row.PropertyChanged += (_, e) =>
                {
                    // Unpicking the others fires this handler for each of them, but it returns at
                    // once because their IsPicked is false, so there is no loop.
                    if (e.PropertyName != nameof(LateRemedyRow.IsPicked) || !row.IsPicked) return;
                    foreach (var other in LateRemedies.Where(o => !ReferenceEquals(o, row))) other.IsPicked = false;
                };
                LateRemedies.Add(row);
            }
        }
        CanAskMove = told is null && card.MoveOdds is not null;
        LateMove = told is not null ? ""
            : card.MoveOdds is { } odds ? "Ask them to move their time too: " + odds
            : card.MoveBlocked ?? "";
        // Clearing LateAskMove when asking is impossible stops a stale tick from riding on the
        // next send.
        if (!CanAskMove) LateAskMove = false;
        // LateAtText and LateNoShow are computed from _late and LateAtUtc, so they are raised here
        // by hand.
        OnPropertyChanged(nameof(LateAtText));
        OnPropertyChanged(nameof(LateNoShow));
    }

    /// <summary>
    /// Builds the tail of a sent line: Remedy "car" with MoveAnswer "no" gives ", a car on the
    /// house, their time couldn't move". Unknown values add nothing.
    /// </summary>
    private static string RemedyWords(LateNoticeView notice) =>
        notice.Remedy switch
        {
            "credit" => ", a " + Core.Economy.Usd.Text(notice.RemedyUsd) + " credit",
            "discount" => ", a " + Core.Economy.Usd.Text(notice.RemedyUsd) + " discount",
            "catering" => ", better catering on the house",
            "car" => ", a car on the house",
            _ => "",
        }
        + notice.MoveAnswer switch
        {
            "yes" => ", their time moved",
            "no" => ", their time couldn't move",
            _ => "",
        };

    internal LateCard? LateForTablet => _late;

    /// <summary>Tell the client from the tablet, at the card's own time.</summary>
    internal async Task<(bool Ok, string Message)> TellLateFromTabletAsync()
    {
        // Needs a card that still has a forecast.
        if (_late is not { Late: { } late } card) return (false, "Nothing is forecast late now.");
        // This send uses the card's default or forecast time; the page's picked LateAtUtc,
        // remedies and move ask are not referenced.
        var result = await _trips.SendLateNoticeAsync(card.TripId, late.Stop,
            card.DefaultUtc ?? late.ForecastUtc, null, false, default);
        // The card returned by the send redraws the panel, as if it had just been loaded.
        ShowLate(result.Card);
        return (result.Ok, result.Message);
    }

    /// <summary>Five minutes later, never past the latest time the card allows.</summary>
    [RelayCommand]
    private void LaterTime()
    {
        // With latest at 15:00, 14:55 steps to 15:00, but 14:57 stays because 15:02 is past it.
        // With no LatestUtc there is no cap.
        if (_late?.LatestUtc is { } latest && LateAtUtc.AddMinutes(5) > latest) return;
        LateAtUtc = LateAtUtc.AddMinutes(5);
    }

    /// <summary>Five minutes sooner, while it stays after the stop's due time.</summary>
    [RelayCommand]
    private void SoonerTime()
    {
        // The time must stay strictly after DueUtc: with due 14:00, 14:05 stays put. With no
        // forecast, the button does nothing.
        if (_late?.Late is { } late && LateAtUtc.AddMinutes(-5) > late.DueUtc)
            LateAtUtc = LateAtUtc.AddMinutes(-5);
    }

    public bool ShowReliefWays => ReliefBlock.Length > 0;

    private async Task LoadReliefAsync()
    {
        // A failed read leaves an empty seat list rather than the previous one.
        try { _reliefSeats = await _trips.ReliefPilotsAsync(default); }
        catch (Exception e)
        {
            _logger.LogWarning(e, "The relief pilots couldn't be read");
            _reliefSeats = Array.Empty<ReliefSeatView>();
        }
    }

    /// <summary>The relief seats the trip needs, in seat order: aboard with the crew's state,
    /// else marked not aboard with where they are.</summary>
    internal static IEnumerable<ManifestRow> ReliefRows(IReadOnlyList<ReliefSeatView> seats,
        IReadOnlyList<string> lines, Chip crewState, bool blocks) =>
        seats.Where(s => s.Needed > 0 && s.Seat <= s.Needed)
            .OrderBy(s => s.Seat)
            .Select(s => s.Aboard
                ? new ManifestRow("", s.Name, ReliefLabel, crewState, "", "")
                : new ManifestRow("", s.Name, ReliefLabel,
                    new Chip("Not aboard", blocks ? "Bad" : "Warn", "", ""), "",
                    s.Seat - 1 < lines.Count ? lines[s.Seat - 1] : "At " + s.LocationIcao));

    [RelayCommand]
    private async Task SeatReliefPilotAsync()
    {
        // The second item of the returned pair becomes the page message; any exception's text is
        // shown instead and the page is not reloaded.
        try { Message = (await _trips.SetReliefPilotAsync()).Item2; await LoadAsync(false); }
        catch (Exception e) { Message = e.Message; }
    }

    /// <summary>Quick-hire the relief pilot: the line says what happened, and a hire gets a
    /// toast too.</summary>
    [RelayCommand]
    private async Task QuickHireReliefPilotAsync()
    {
        // Without a crew service the command does nothing.
        if (_crewService is null) return;
        try
        {
            var (added, line) = await _crewService.QuickHireReliefAsync();
            Message = line;
            if (added) _toasts.Show("Relief pilot hired", line);
            await LoadAsync(false);
        }
        catch (Exception e) { Message = e.Message; }
    }

    /// <summary>Put who rides onto the leg; the note says how it went.</summary>
    [RelayCommand]
    private async Task SaveRidersAsync()
    {
        if (_riderLeg is not { } leg) return;
        try
        {
            // Sends the crew ids of every row ticked as riding.
            var problems = await _trips.SetRidersAsync(leg,
                RiderChoices.Where(r => r.IsRiding).Select(r => r.CrewId).ToList(), default);
            // Any problems come back as sentences joined by spaces; the ticks stay as they are,
            // and only a clean save reloads the riders.
            RidersNote = problems.Count == 0 ? "Saved: they ride this leg." : string.Join(" ", problems);
            if (problems.Count == 0) await LoadRidersAsync();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Setting the riders failed");
            RidersNote = "Couldn't set who rides: " + e.Message;
        }
    }

    /// <summary>
    /// Picks the key for no target, a target alone, or a target among stands. The OpenStreetMap
    /// credit is added only when a ground layout is shown.
    /// </summary>
    private void ShowStandMapNote() =>
        // The map's key in words, and the ground layout's credit when there is one.
        StandMapNote = (StandTarget is null ? StandMapKeyNone
            : StandMapStands.Count == 0 ? StandMapKeyAlone
            : StandMapKey)
                + (StandMapLayout is null ? "" : " Ground layout © OpenStreetMap contributors.");

    /// <summary>
    /// Both tasks read as completed when no load was started, so callers can always await them.
    /// </summary>
    internal Task StandMapLoad => _standMapLoad ?? Task.CompletedTask;
    internal Task StandLoad => _standLoad ?? Task.CompletedTask;

    /// <summary>The trip's next flight, while stands are on and it is unstarted —
    /// the one leg a stand can be assigned to; null when there isn't one.</summary>
    private TripLeg? StandLegOf(Trip? trip)
    {
        // Stands apply only when the stand service is on, and only to a non-freelance trip that
        // has not diverted.
        var leg = _stands is { On: true } && trip is not null
            && !trip.IsFreelance && trip.DivertedAtIcao is null
            ? TripRules.NextLeg(trip) : null;
        // A leg already under way has no stand to draw.
        return leg is { Status: LegStatus.Pending or LegStatus.Dispatched } ? leg : null;
    }

    /// <summary>Start drawing the stand for the trip's next leg. A leg change (or no leg at
    /// all) closes the last leg's book first; a draw already running for this leg is left
    /// to finish.</summary>
    private void StartStandLoad()
    {
        // The marshaller held for an older leg is let go when the next leg changed or there is
        // none.
        if (_marshaller?.LegId is { } kept && StandLegOf(_trip)?.Id != kept)
            _marshaller.Gone();
        var leg = StandLegOf(_trip);
        if (leg is null) { HasStand = false; StandMissed = false; return; }
        // The client's own watch: a delay or a gate change lands as it happens,
        // not when somebody next presses the tool.
        if (leg.Status is LegStatus.Pending or LegStatus.Dispatched) Watch(leg);
        // The leg is the SAME one the panel's showing: a refresh to resume the draw it
        // just broke, or a boarding with the door already shut, never
        // a wipe back to "looking". In every other case the panel forgets first.
        var resume = HasStand && _standLeg?.Id == leg.Id;
        // On a resume, the newest copy of the leg replaces the old one without resetting the
        // panel.
        if (resume) _standLeg = leg;
        // A leg that has left keeps its shown stand, unless the stand had been missed, in which
        // case it is drawn again.
        if (LegProgress.HasLeft(leg) && resume && !StandMissed) return;
        // Already working on this one's draw: don't start a second.
        if (_standLoad is { IsCompleted: false } && _standLoadFor == leg.Id) return;
        if (!resume) ShowLooking(leg);
        _standLoadFor = leg.Id;
        // The task is kept so StandLoad can be awaited and so the check above can see it.
        _standLoad = LoadStandAsync(leg, again: false);
    }

    /// <summary>Book a stand and show it: a fresh draw and the one still current.</summary>
    private async Task LoadStandAsync(TripLeg leg, bool again)
    {
        try
        {
            var look = await _stands.LookAsync(leg, _standClass);
            // A re-plan while this read: the new stop's own load has the panel.
            if (_trip is null || TripRules.NextLeg(_trip)?.Id != leg.Id) return;
            // A miss is shown on a first draw, or when the panel holds another leg or nothing. A
            // redraw that finds no stand keeps the stand already shown.
            if (look.Choice is not { } choice) { if (!again || _standLeg?.Id != leg.Id
                || StandRows.Count == 0 && StandTarget is null) ShowMiss(leg, look.Miss); return; }
            ShowStand(choice, leg);
            // The stand moved while the crew waited: name it.
            if (again && choice.Moved is { } moved)
            {
                Message = $"Your stand at {leg.ToIcao} moved: {moved}.";
                _toasts.Show($"Your stand at {leg.ToIcao} moved", $"{moved}.");
            }
        }
        catch (Exception ex)
        {
            // No stand for this airport.
            _logger.LogInformation(ex, "No stand for {Icao}", leg.ToIcao);
        }
    }

    /// <summary>Show a drawn stand on the strip, and keep every copy of the leg on the page
    /// in step with it.</summary>
    internal void ShowStand(StandChoice choice, TripLeg leg)
    {
        // Copies go first, so a refresh that re-reads the trip's leg sees the same stand.
        KeepOnPage(leg);
        _standLeg = leg;
        Show(choice.Rows, choice.All ?? choice.Rows, choice.Chosen, choice.Icao, choice.NoSpan, false);
        StandLine = (choice.Moved is { } moved ? moved + ". " : "") + choice.Line;
        // The turnaround visual reacts too: a gate change lands as the
        // sub-line reads, not a page press away.
        StandChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Card-driving tabs (the turnaround card) hear the stand's
    /// draw and the same-leg refreshes: one moment of the leg in every view of it.</summary>
    public event EventHandler? StandChanged;

    /// <summary>Keep a popped-out copy and the strip's copy on one leg name in step, so the
    /// strip's refresh re-reads the leg the draw chose on.</summary>
    private void KeepOnPage(TripLeg leg)
    {
        var findLeg = _trip?.Legs.FirstOrDefault(l => l.Id == leg.Id);
        // Only the stand data is copied into the trip's own leg object, and only when it is a
        // different instance.
        if (findLeg is not null && !ReferenceEquals(findLeg, leg)) findLeg.ArrivalStandJson = leg.ArrivalStandJson;
        // The panel's held leg is brought into step the same way when it is a separate copy of the
        // same id.
        if (_standLeg is not null && _standLeg.Id == leg.Id && !ReferenceEquals(_standLeg, leg))
            _standLeg.ArrivalStandJson = leg.ArrivalStandJson;
    }
}
