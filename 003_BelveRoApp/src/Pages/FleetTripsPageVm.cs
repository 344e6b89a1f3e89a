/*
 * Drives the fleet trips screen. A one-minute timer runs only while the page is navigated to and
 * shown. Each tick re-reads the crew trips and rebuilds the cards, and a failed read keeps the old
 * cards. The hand-over card works as a chain: opening it records the trip, loading the choices
 * fills the aircraft, captain and first officer lists with default picks, and every change of pick
 * re-quotes the pairing, which alone sets CanHandOver. Quick hire, recall, cancel and diversion
 * calls go to the same services and end by reloading the choices or the trips, so the lists always
 * come back from the service rather than from local edits.
 */
using System.Globalization;
using System.Linq;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>The crews' trips, polled each minute while shown, with the hand-over card
/// that gives a trip to a crew and the calls that recall, cancel or decide one.</summary>
public sealed partial class FleetTripsPageViewModel : PageViewModel
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly ICrewFlightService _crews;
    private readonly ToastService _toasts;
    private readonly Navigator _navigator;
    private readonly ILogger<FleetTripsPageViewModel> _logger;
    /// <summary>
    /// Starts and stops with navigation and with hide and show, so the poll runs only while the
    /// page is in front.
    /// </summary>
    private readonly DispatcherTimer _minute = new() { Interval = TimeSpan.FromMinutes(1) };
    /// <summary>
    /// True from navigation to the page until navigation away. OnShown checks it, so showing the
    /// window again never restarts the poll for a page that is no longer current.
    /// </summary>
    private bool _shown;

    /// <summary>Null when not supplied; quick hire then does nothing.</summary>
    private readonly ICrewService? _crewService;

    public FleetTripsPageViewModel(ICrewFlightService crews, ToastService toasts,
        Navigator navigator, ILogger<FleetTripsPageViewModel> logger,
        ICrewService? crewService = null)
    {
        _crews = crews;
        _toasts = toasts;
        _navigator = navigator;
        _logger = logger;
        _crewService = crewService;
        // The tick handler awaits the reload, and LoadCrewsAsync catches its own failures, so a
        // failed poll leaves the timer running for the next minute.
        _minute.Tick += async (_, _) => await LoadCrewsAsync();
        EmptyView = new EmptyState("IconAccountGroup",
            "No crew is flying. Give one a booking or a board job.",
            "Open the Charter board", new RelayCommand(() => _navigator.To<CharterBoardPageViewModel>()));
    }

    public override string Title => "Fleet trips";
    public override string Section => "Operations";
    public override string Icon => "IconAccountGroup";
    public override string Subtitle => "Your crews' trips";
    public override string Placeholder => "";

    public EmptyState EmptyView { get; }

    /// <summary>The empty line shows when no crew trip is listed and the hand-over card
    /// is closed.</summary>
    public bool ShowEmpty => !HasCrewTrips && !HandOverOpen;

    public override async Task OnNavigatedToAsync()
    {
        _shown = true;
        await LoadCrewsAsync();
        // Only once the await has carried us back to the UI thread: a Stop before then
        // — the tab hidden while we're still reading — found nothing to stop and got
        // crossed out when the Start landed, leaving the board watching a hidden window
        // forever.
        if (_shown) _minute.Start();
    }
    /// <summary>Stop the tab pollers while the tab is hidden too — the crew poll
    /// otherwise runs for the whole session.</summary>
    public override void OnNavigatedFrom() { _shown = false; _minute.Stop(); }
    /// <summary>
    /// Hiding stops the poll but leaves _shown set, which is what lets OnShown resume it.
    /// </summary>
    public override void OnHidden() => _minute.Stop();
    public override void OnShown(TimeSpan hidden)
    {
        if (!_shown) return;
        _minute.Start();
        // A hide at least one interval long has missed a tick, so the trips are read at once
        // instead of at the next tick. For example, a 90 s hide reloads now, while a 20 s hide
        // waits for the timer.
        if (hidden >= _minute.Interval) _ = LoadCrewsAsync();
    }

    /// <summary>Deep link from the mail: the hand-over card opens on the reported leg.</summary>
    public override void OpenView(string view)
    {
        // Expects "Crew:", then a trip id, then optionally ":aircraft id" and ":captain id".
        // view[5..] drops the five-character prefix. An optional part that doesn't parse becomes
        // null, while a bad trip id drops the link.
        if (!view.StartsWith("Crew:", StringComparison.Ordinal)) return;
        var parts = view[5..].Split(':');
        if (!Guid.TryParse(parts[0], out var id)) return;
        var aircraft = parts.Length > 1 && Guid.TryParse(parts[1], out var a) ? a : (Guid?)null;
        var captain = parts.Length > 2 && Guid.TryParse(parts[2], out var c) ? c : (Guid?)null;
        // The task is discarded; failures inside the choice load and the quote land on the
        // problems line there.
        _ = OpenHandOverAsync(id, aircraft, captain);
    }

    public bool CanQuickHireCaptain => QuickHireCaptainOffer.Length > 0;
    public bool CanQuickHireFirstOfficer => QuickHireFirstOfficerOffer.Length > 0;

    public async Task OpenHandOverAsync(Guid tripId, Guid? aircraftId = null, Guid? captainId = null)
    {
        // The trip id is set before loading, since LoadChoicesAsync and every later quote return
        // early while it is null.
        _handOverTrip = tripId;
        HandOverOpen = true;
        // The deep-linked captain is picked only if the reloaded list holds them with no problems;
        // otherwise the default pick from LoadChoicesAsync stands.
        await LoadChoicesAsync(aircraftId);
        // A deep link from the mail opens on the captain who was asked.
        if (captainId is { } id && HandOverCaptains.FirstOrDefault(r => r.Id == id && r.Ok) is not null)
            await ChooseCaptainAsync(id);
    }

    [RelayCommand]
    private void CloseHandOver()
    {
        // Resets every piece of hand-over state, so a reopened card never shows the picks, quote
        // or offers of an earlier trip.
        HandOverOpen = false;
        _handOverTrip = null;
        foreach (var list in new[] { HandOverAircraft, HandOverCaptains, HandOverFirstOfficers })
            list.Clear();
        HandOverLegs.Clear(); HandOverMoney.Clear(); HandOverNotes.Clear();
        HandOverProblems = ""; HandOverNet = "";
        CanHandOver = false;
        QuickHireCaptainOffer = ""; QuickHireFirstOfficerOffer = "";
    }

    [RelayCommand]
    private async Task ChooseAircraftAsync(Guid id) => await LoadChoicesAsync(id);

    /// <summary>A sheet's "Hire one" button. Hire goes in and the choices reload, so
    /// the picker names them without another trip to the board: a hired captain is
    /// picked, while a hired first officer is picked beside the captain already chosen.</summary>
    [RelayCommand]
    private async Task QuickHireSeatAsync(string seat)
    {
        // Needs the crew service and a chosen aircraft, since the hire is made for that aircraft's
        // id; otherwise the button does nothing.
        if (_crewService is null || HandOverAircraft.FirstOrDefault(r => r.IsChosen) is not { } aircraftRow) return;
        try
        {
            // Any seat value other than "Captain" hires a first officer.
            var captain = seat == "Captain";
            var (ok, note) = await _crewService.QuickHireAsync(aircraftRow.Id, captain, _handOverTrip);
            // A refused hire shows its note on the problems line and leaves the picks as they are.
            if (!ok) { HandOverProblems = note; return; }

            _toasts.Show("Day pilot hired", note);
            // Ids listed before the reload; afterwards the hired pilot is the usable row missing
            // from this set.
            var before = (captain ? HandOverCaptains : HandOverFirstOfficers).Select(r => r.Id).ToHashSet();
            // Remembered because LoadChoicesAsync resets the captain pick to the first usable
            // captain.
            var keptCaptain = HandOverCaptains.FirstOrDefault(r => r.IsChosen)?.Id;
            await LoadChoicesAsync(aircraftRow.Id);
            var hired = (captain ? HandOverCaptains : HandOverFirstOfficers)
                .FirstOrDefault(r => !before.Contains(r.Id) && r.Ok);

            if (captain && hired is not null) await ChooseCaptainAsync(hired.Id);
            else
            {
                // Restores the earlier captain only if they are still listed and usable. The flags
                // are set directly, and the quote runs again when a hired first officer was found.
                if (keptCaptain is { } kept && HandOverCaptains.Any(r => r.Id == kept && r.Ok))
                    foreach (var r in HandOverCaptains) r.IsChosen = r.Id == kept;
                if (hired is not null)
                    await (hired.IsChosen ? QuoteHandOverAsync() : ChooseFirstOfficerAsync(hired.Id));
            }
        }
        catch (Exception ex) { HandOverProblems = ex.Message; }
    }

    /// <summary>Choosing a captain: the seats stand or fall with them, and a first
    /// officer can't double as the captain — picking one as captain takes them out of
    /// the first officer's seat.</summary>
    [RelayCommand]
    private async Task ChooseCaptainAsync(Guid id)
    {
        // Also clears the same person from the first officer list, so one pilot never fills both
        // seats, then re-quotes.
        foreach (var r in HandOverCaptains) r.IsChosen = r.Id == id;
        foreach (var r in HandOverFirstOfficers.Where(r => r.Id == id)) r.IsChosen = false;
        await QuoteHandOverAsync();
    }
    [RelayCommand]
    private async Task ChooseFirstOfficerAsync(Guid id)
    {
        // Toggles: tapping the chosen first officer clears the seat, while tapping another moves
        // the pick to them. At most one row stays chosen.
        foreach (var r in HandOverFirstOfficers) r.IsChosen = r.Id == id && !r.IsChosen;
        await QuoteHandOverAsync();
    }

    private async Task LoadChoicesAsync(Guid? aircraftId)
    {
        // No trip means no choices: the card was closed or never opened.
        if (_handOverTrip is not { } tripId) return;
        try
        {
            var c = await _crews.ChoicesAsync(tripId, aircraftId);
            HandOverRoute = c.Route;
            HandOverNeedsFirstOfficer = c.NeedsFirstOfficer;
            // The returned AircraftId, not the argument, decides which aircraft row is marked
            // chosen.
            Fill(HandOverAircraft, c.Aircraft, c.AircraftId);
            // Default picks: the first usable captain, then, only if the trip needs a first
            // officer, the first usable one who is not that captain. A fresh load therefore
            // already forms a pairing to quote.
            var captain = c.Captains.FirstOrDefault(c => c.Ok)?.Id;
            Fill(HandOverCaptains, c.Captains, captain);
            Fill(HandOverFirstOfficers, c.FirstOfficers,
                c.NeedsFirstOfficer
                    ? c.FirstOfficers.FirstOrDefault(c => c.Ok && c.Id != captain)?.Id
                    : null);
            // Problems are joined with spaces into one line. The quote below overwrites it once it
            // reaches the service.
            HandOverProblems = string.Join(" ", c.Problems);
            // Standing hires name the seats they can add.
            var captainOffer = c.QuickHireCaptain ?? "";
            var officerOffer = c.QuickHireFirstOfficer ?? "";
            QuickHireCaptainOffer = captainOffer;
            QuickHireFirstOfficerOffer = officerOffer;
            // Quotes the default pairing straight away; with no chosen aircraft or captain, the
            // quote only clears the plan.
            await QuoteHandOverAsync();
        }
        catch (Exception ex) { HandOverProblems = ex.Message; }
    }

    /// <summary>Price the pairing: its legs, what it pays and costs, and the notes and
    /// problems the quote brings.</summary>
    private async Task QuoteHandOverAsync()
    {
        // Clears the old plan and disables hand-over before anything else, so a pick that can't be
        // quoted never leaves an earlier price or an enabled button showing.
        HandOverLegs.Clear(); HandOverMoney.Clear(); HandOverNotes.Clear();
        CanHandOver = false; HandOverNet = "";
        if (_handOverTrip is not { } tripId
            || HandOverAircraft.FirstOrDefault(r => r.IsChosen) is not { } aircraft
            || HandOverCaptains.FirstOrDefault(r => r.IsChosen) is not { } captain)
            return;
        // A null first officer quotes the pairing without one.
        var fo = HandOverFirstOfficers.FirstOrDefault(r => r.IsChosen)?.Id;
        try
        {
            var q = await _crews.QuoteAsync(tripId, aircraft.Id, captain.Id, fo);
            // Each leg becomes a row: the route, the block times with the departure weekday, the
            // report time and fuel, the alternate when one is set, and "after a rest" when a leg
            // other than the first opens a new duty.
            foreach (var l in q.Legs)
                HandOverLegs.Add(new PlanRow(
                    $"{l.FromIcao} → {l.ToIcao}",
                    string.Create(Inv, $"out {l.BlockOutUtc:ddd HH:mm}Z · in {l.BlockInUtc:HH:mm}Z"),
                    string.Create(Inv, $"report {l.ReportUtc:HH:mm}Z · {l.FuelGal:N0} gal")
                    + (l.AlternateIcao is { } a ? $" · alternate {a}" : "")
                    + (l.NewDuty && l.Sequence > 1 ? " · after a rest" : "")));
            // Money rows appear only when the quote has legs. Income shows as is and every cost is
            // negated, and tickets and nights away are listed only when above zero.
            if (q.Legs.Count > 0)
            {
                HandOverMoney.Add(new PlanRow("The trip pays", Usd(q.Price), ""));
                HandOverMoney.Add(new PlanRow("The crew's pay", Usd(-q.CrewPay), ""));
                if (q.Travel > 0) HandOverMoney.Add(new PlanRow("Their tickets to the aircraft", Usd(-q.Travel), ""));
                if (q.NightsAway > 0) HandOverMoney.Add(new PlanRow("Nights away", Usd(-q.NightsAway), ""));
                HandOverMoney.Add(new PlanRow("Fuel", Usd(-q.Fuel), ""));
                HandOverMoney.Add(new PlanRow("Fees", Usd(-q.Fees), ""));
                HandOverMoney.Add(new PlanRow("Maintenance", Usd(-q.Maintenance), ""));
                // Puts the quote's Net and NetIfYouFly side by side.
                HandOverNet = $"Net {Usd(q.Net)}; flown by you, {Usd(q.NetIfYouFly)}";
            }
            foreach (var n in q.Notes) HandOverNotes.Add(n);
            HandOverProblems = string.Join(" ", q.Problems);
            // The quote's Ok flag alone enables the hand-over button.
            CanHandOver = q.Ok;
        }
        catch (Exception ex) { HandOverProblems = ex.Message; }
    }

    [RelayCommand]
    private async Task HandOverAsync()
    {
        // Uses the same picks as the last quote, but the service decides again, so a refusal here
        // lands on the problems line even after a good quote.
        if (_handOverTrip is not { } tripId
            || HandOverAircraft.FirstOrDefault(r => r.IsChosen) is not { } aircraft
            || HandOverCaptains.FirstOrDefault(r => r.IsChosen) is not { } captain)
            return;
        var fo = HandOverFirstOfficers.FirstOrDefault(r => r.IsChosen)?.Id;
        try
        {
            var r = await _crews.HandOverAsync(tripId, aircraft.Id, captain.Id, fo);
            if (!r.Ok) { HandOverProblems = string.Join(" ", r.Problems); return; }
            // A note containing "queued" is shown alone. Otherwise the toast names the route and
            // the captain, mentions the first officer when one was picked, and appends any note.
            _toasts.Show(r.Note is { } q && q.Contains("queued", StringComparison.Ordinal)
                ? q
                : $"{HandOverRoute} is with {captain.Name}{(fo is not null ? " and their first officer" : "")} now."
                  + (r.Note is { } n ? " " + n : ""));
            // Closes before the reload, so the card is emptied and ShowEmpty can reflect the fresh
            // list.
            CloseHandOver();
            await LoadCrewsAsync();
        }
        catch (Exception ex) { HandOverProblems = ex.Message; }
    }

    /// <summary>The three crew calls. Each reply goes to the message line, and the
    /// trips are re-read after.</summary>
    [RelayCommand]
    private Task RecallCrewAsync(Guid tripId) => CrewCallAsync(async () =>
        await _crews.RecallAsync(tripId) ?? "The trip is yours again: fly it from the Trip page.");

    /// <summary>
    /// A null reply, or a reply with a null Note, gives the can't-be-cancelled line.
    /// </summary>
    [RelayCommand]
    private Task CancelCrewTripAsync(Guid tripId) => CrewCallAsync(async () =>
        (await _crews.CancelAsync(tripId))?.Note ?? "That trip can't be cancelled now.");

    /// <summary>Arg is "tripId|choice", the choice named as a DiversionChoice.</summary>
    [RelayCommand]
    private Task DecideCrewAsync(string? arg)
    {
        // Example: "<trip guid>|DivertOntoAlternate" splits into two parts. Any other count, a bad
        // Guid or an unknown choice name makes the command do nothing, with no reload.
        var parts = (arg ?? "").Split('|');
        if (parts.Length != 2 || !Guid.TryParse(parts[0], out var tripId)
            || !Enum.TryParse<DiversionChoice>(parts[1], out var choice))
            return Task.CompletedTask;
        // With no note back, the fallback depends on the choice: DivertOntoAlternate gets the
        // flies-on line, and every other choice gets the no-choice line.
        return CrewCallAsync(async () =>
            (await _crews.DecideAsync(tripId, choice))?.Note
            ?? (choice == DiversionChoice.ContinueToDestination
                ? "The crew flies on to the destination." : "There's no choice to make on that trip now."));
    }

    private async Task CrewCallAsync(Func<Task<string>> call)
    {
        // Whatever the call returns or throws ends up on the message line.
        try { Message = await call(); }
        catch (Exception ex) { Message = ex.Message; }
        // Runs after failures too, so the cards are re-read after every call.
        await LoadCrewsAsync();
    }

    internal async Task LoadCrewsAsync()
    {
        IReadOnlyList<CrewTripView> trips;
        // An unreachable server returns quietly, leaving the cards as they were.
        try { trips = await _crews.TripsAsync(); }
        catch (Online.ServerUnreachableException) { return; }   // the server card tells the story
        catch (Exception ex)
        {
            // A blip or a half-written row must not hide the crews' trips until restart
            // — keep the last look on screen and say so in the log.
            _logger.LogWarning(ex, "The crews' trips couldn't be read; the last ones stay");
            return;
        }

        // Cards are replaced only after a successful read, so a failed poll never empties the
        // list.
        CrewTrips.Clear();
        foreach (var c in trips) CrewTrips.Add(Card(c));
        HasCrewTrips = CrewTrips.Count > 0;
    }

    /// <summary>
    /// Amount formatting is left to Core.Economy.Usd.Text.
    /// </summary>
    private static string Usd(decimal v) => Core.Economy.Usd.Text(v);
}

/// <summary>One pick in a choice list (captain, first officer, or the spare aircraft):
/// what the line shows, the reason it can't serve, and whether it's the pick.</summary>
public sealed partial class CrewChoiceRow(Guid id, string name, string detail, string problems) : ObservableObject
{
    public Guid Id { get; } = id;
    public string Name { get; } = name;
    public string Detail { get; } = detail;
    public string Problems { get; } = problems;
    /// <summary>
    /// Usable only when the joined problem text is empty.
    /// </summary>
    public bool Ok => Problems.Length == 0;
    [ObservableProperty] private bool _isChosen;
}
