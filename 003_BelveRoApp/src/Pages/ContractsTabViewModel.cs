/*
 * Builds the state for the contracts screen. LoadAsync reads contracts and their terms from the
 * contract service and the fleet from the fleet service. When an agreement service is present, it
 * also reads travel agreements. Each item becomes a ContractCard in Offers or Mine, and each card
 * lists every fleet aircraft as a choice, with those that have no blocker first. The relay
 * commands ask for confirmation, then call the matching service through RunAsync, which shows
 * failures in Message and reloads the lists. The terms kept from the last successful load supply
 * the numbers in the confirmation texts.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using BelveRo.App.Dialogs;
using CommunityToolkit.Mvvm.Input;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Reputation;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// Recurring work in two stacks: offers waiting to be taken (first and alone), and the contracts and
/// travel agreements the principal holds (with each flight's state and its penalties). Accepting a
/// flown contract is two decisions in one action: the term and the aircraft that flies every leg.
/// </summary>
public sealed partial class ContractsTabViewModel : ObservableObject
{
    private readonly IContractService _contracts;
    private readonly IFleetService    _fleet;
    private readonly ITripService     _trips;
    private readonly Navigator        _navigator;
    private readonly ToastService     _toasts;
    private readonly CharterOptions   _options;
    private readonly CabinOptions     _cabin;
    /// <summary>
    /// Optional: when it is null, LoadAsync lists no agreements and every command takes its
    /// contract branch.
    /// </summary>
    private readonly IAgreementService? _agreements;
    private readonly Microsoft.Extensions.Logging.ILogger _logger;

    public ContractsTabViewModel(IContractService contracts, IFleetService fleet, ITripService trips, Navigator navigator,
                                 ToastService toasts, CharterOptions options, CabinOptions cabin,
                                 Microsoft.Extensions.Logging.ILogger logger, IAgreementService? agreements = null)
    {
        _contracts = contracts; _fleet = fleet; _trips = trips; _navigator = navigator; _toasts = toasts;
        _options = options;     _cabin = cabin; _logger = logger; _agreements = agreements;
    }

    /// <summary>
    /// Cleared and refilled on every load: contracts first, then agreements, so agreement cards
    /// always follow contract cards.
    /// </summary>
    public ObservableCollection<ContractCard> Offers { get; } = new();
    public ObservableCollection<ContractCard> Mine   { get; } = new();
    /// <summary>
    /// These are computed and not raised when the collections change, so LoadAsync raises them
    /// itself after refilling.
    /// </summary>
    public bool HasOffers => Offers.Count > 0;
    public bool HasMine   => Mine.Count   > 0;

    /// <summary>
    /// Formats a UTC moment as the short day name, day, month and 24-hour time, using the culture
    /// in Formats.Usd, with a trailing Z to mark UTC.
    /// </summary>
    private static string Stamp(DateTime utc) => utc.ToString("ddd dd MMM HH:mm", Formats.Usd) + "Z";

    /// <summary>
    /// Rebuilds the whole screen from the services. Any failure outside the agreement block leaves
    /// the lists as they were at that point and shows the error in Message.
    /// </summary>
    public async Task LoadAsync()
    {
        try
        {
            // The two reads run one after the other, and the fleet list is shared by every card
            // built in this pass.
            var view  = await _contracts.ListAsync();
            var fleet = await _fleet.FleetAsync();
            // Kept so the later confirmation dialogs can quote the same numbers shown in Rules.
            _terms = view.Terms;
            Rules  = new RuleList([
                new("Offered first", $"A client loyal to you offers its contract to you alone for {view.Terms.DirectOfferHours:0} hours, then tenders it to everyone (Tenders)."),
                new("The price",     $"Each flight pays its route's market rate less {view.Terms.DiscountPercent:0}%, for the steady work."),
                new("Booked ahead",  $"Each flight is booked {view.Terms.BookDaysAhead:0} days ahead with the named aircraft; start it from here or the Charter board, Booked."),
                new("Missed",        $"A flight not flown costs {view.Terms.MissedPenaltyPercent:0}% of its price and the client's loyalty; {view.Terms.EndAfterMissed} missed end the contract."),
                new("Cancelled",     $"With {view.Terms.NoticeHours:0} hours' notice a flight costs {view.Terms.NoticedCancelPenaltyPercent:0}%; with less, it's a miss."),
                new("Renewal",       $"None missed, {view.Terms.RenewalOnTimePercent:0}% on time and the passengers comfortable: the client offers the next term, the same price or a little more.")]);

            var now = AppClock.UtcNow;
            // Both lists are cleared before either is filled, so a card never appears twice after
            // a reload.
            Offers.Clear(); Mine.Clear();
            foreach (var o in view.Contracts.Where(v => v.IsOfferedToMe)) Offers.Add(Card(o, fleet, now, view.Terms));
            foreach (var o in view.Contracts.Where(v => v.IsMine))        Mine.Add(Card(o, fleet, now, view.Terms));

            var agreementsOn = false;
            // A failure here is only logged as a warning, so the contract cards already added
            // still show.
            if (_agreements is not null)
                try
                {
                    var a = await _agreements.ListAgreementsAsync();
                    agreementsOn = a.Enabled;
                    foreach (var o in a.Agreements.Where(v => v.IsOfferedToMe)) Offers.Add(AgreementCard(o, fleet, now));
                    foreach (var o in a.Agreements.Where(v => v.IsMine))        Mine.Add(AgreementCard(o, fleet, now));
                }
                catch (Exception e) { _logger.LogWarning(e, "Travel agreements failed to load"); }

            // Stays true while anything is listed, so held contracts remain reachable even when
            // neither feature is enabled in this world.
            IsAvailable = view.Enabled || agreementsOn || Offers.Count + Mine.Count > 0;
            OnPropertyChanged(nameof(HasOffers)); OnPropertyChanged(nameof(HasMine));
            // The empty state appears only when both lists are empty. Its wording depends on
            // whether contracts are enabled at all.
            EmptyView = (Offers.Count + Mine.Count) == 0
                ? new("IconRefresh", view.Enabled
                    ? "No contracts yet. A client loyal to you offers you its standing order first; others are tendered on the Tenders page."
                    : "Contracts are paused in this world.")
                : null;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Loading contracts failed");
            Message = "Couldn't load contracts: " + e.Message;
        }
    }

    /// <summary>
    /// Builds a contract card. It needs the terms for the miss limit and the current fleet to work
    /// out which aircraft can fly every leg.
    /// </summary>
    private ContractCard Card(ContractView v, IReadOnlyList<FleetAircraft> fleetNow, DateTime now, ContractTerms terms)
    {
        var c = v.Contract;
        // Legs are sorted by departure so the Next and Past rows further down read in time order.
        var legs = v.Occurrences.OrderBy(o => o.DepartsUtc).ToList();
        var chips = new List<Chip>
        {
            new(ContractRules.KindName(c.Kind), "Info", "IconRefresh"),
            v.IsOfferedToMe ? new Chip(c.RenewalOfContractId is null ? "Offered to you" : "Renewal", "Good", "IconHandshake") :
                c.Status switch { ContractStatus.Active => new Chip("Active", "Good", "IconCheck"),
                    ContractStatus.Completed => new Chip("Completed", "Muted", "IconFlagCheckered"),
                    ContractStatus.Ended => new Chip("Ended", "Bad", "IconClose"),
                    _ => new Chip(c.Status.ToString(), "Muted") },
            new(v.Tag, "Muted", "IconCalendar")
        };
        // The countdown chip appears only on an offer that has an expiry, and it is measured from
        // the single now captured at load time.
        if (v.IsOfferedToMe && c.OfferExpiresUtc is { } due) chips.Add(Tones.TimeLeft($"yours for {Formats.TimeLeft(due - now, 0)}", due - now));

        var flown = c.FlownCount;
        // The total uses the agreed Price once it is above zero, otherwise the offer price. The
        // term's end is shown as the day before EndsUtc. Passengers show as one number when min
        // and max match, otherwise as a range such as 4–6.
        var facts = new List<Fact>
        {
            new("Price", $"{Usd.Text(c.PricePerOccurrence)} a flight", $"{c.Occurrences} flights, {Usd.Text(c.Price > 0 ? c.Price : c.OfferPrice)} in all"),
            new("Term", $"{c.StartsUtc:dd MMM} – {c.EndsUtc.AddDays(-1):dd MMM yyyy}", ContractRules.WeeksText(c.Weeks)),
            new("Wants", $"{ClassProfiles.WithArticle(c.MinClass)} or larger",
                (c.PaxMin == c.PaxMax ? $"{c.PaxMax}" : $"{c.PaxMin}–{c.PaxMax}") + " pax"
                + (c.SoftRequirements.Length > 0 ? " · " + CabinRequests.InASentence(c.SoftRequirements) : "")),
        };
        if (v.AircraftRegistration is { } reg) facts.Add(new("Aircraft", reg, AircraftLabels.Name(v.AircraftType ?? "")));
        // "Nothing flown yet" appears only when nothing has been flown, missed, cancelled or
        // waived. Otherwise it reads flown minus late: 5 flown with 1 late gives "4 of 5 flown on
        // time". Empty detail parts are dropped before joining. The tone is Bad on any miss, and
        // Good only when something has flown with no lates.
        if (v.IsMine)
            facts.Add(new("How it went", flown == 0 && c.MissedCount + c.CancelledCount + c.WaivedCount == 0 ? "Nothing flown yet" : $"{flown - c.LateCount} of {flown} flown on time",
                string.Join(" · ", new[] {
                    c.MissedCount > 0 ? $"{c.MissedCount} missed of {terms.EndAfterMissed}" : "",
                    c.CancelledCount > 0 ? $"{c.CancelledCount} cancelled" : "",
                    c.WaivedCount > 0 ? $"{c.WaivedCount} waived for weather" : "",
                    ContractRules.AverageComfort(c) is { } avg ? $"comfort {PassengerComfort.Shown(avg):0.0} of 5" : ""
                }.Where(x => x.Length > 0)),
                Tone: c.MissedCount > 0 ? "Bad" : flown > 0 && c.LateCount == 0 ? "Good" : ""));

        // Rows are built from legs in the same order, which is why the Next and Past filters can
        // index legs with each row's position. Next keeps the first 8 scheduled or
        // notice-cancelled legs, and Past keeps the last 6 of the rest.
        var rows = legs.Select(o => Leg(c, o, terms)).ToList();
        var choices = Choices(c, legs, fleetNow);
        // The company is appended to the title only when it differs from the client name and the
        // name does not already start with it. A client named "X Ltd" with company "X" gets
        // nothing appended. A Charter route shows its first pattern line or a placeholder. Other
        // kinds join the pattern, or fall back to away-game wording when the pattern is empty.
        return new ContractCard
        {
            Id = c.Id,
            Title = c.ClientName + (c.ClientCompany is { } co && co != c.ClientName && !c.ClientName.StartsWith(co, StringComparison.Ordinal) ? $", {co}" : ""),
            TitleRest = c.ClientCompany is { } cc && cc != c.ClientName && !c.ClientName.StartsWith(cc, StringComparison.Ordinal) ? $", {cc}" : "",
            ClientId = c.ClientId, ClientName = c.ClientName,
            Route = c.Kind == ContractKind.Project
                ? $"{v.Pattern.FirstOrDefault() ?? "A client's project"}  ·  from {c.OriginIcao}"
                : v.Pattern.Count > 0
                    ? string.Join("  ·  ", v.Pattern) + " (local time)"
                    : $"Every away game from {c.OriginIcao}",
            Chips = chips,
            Facts = facts,
            Note = v.IsOfferedToMe && c.OfferExpiresUtc is { } until
                ? (c.Kind == ContractKind.Project
                    ? $"Yours alone until {Stamp(until)}; then its flights go to the board as they come."
                    : $"Yours alone until {Stamp(until)}; then the client tenders it.")
                : (c.EndNote ?? c.RenewalNote ?? ""),
            Clash = v.Clash ?? "",
            IsOffer = v.IsOfferedToMe,
            IsActive = v.IsMine && c.Status == ContractStatus.Active,
            Next = rows.Where((r, i) => legs[i].Status is OccurrenceStatus.Scheduled or OccurrenceStatus.Booked).Take(8).ToArray(),
            Past = rows.Where((r, i) => legs[i].Status is not (OccurrenceStatus.Scheduled or OccurrenceStatus.Booked)).TakeLast(6).ToArray(),
            Choices = choices,
            // The contract's own aircraft if it names one, else the first choice.
            Aircraft = choices.FirstOrDefault(x => c.AircraftId is { } a && x.Id == a)
                       ?? choices.FirstOrDefault()
        };
    }

    /// <summary>
    /// Builds an agreement card. Agreements carry no flight rows here, so Next and Past stay empty
    /// and only the facts and aircraft choices matter.
    /// </summary>
    private ContractCard AgreementCard(AgreementView v, IReadOnlyList<FleetAircraft> fleetNow, DateTime now)
    {
        // The class from the rate key is the largest the agreement covers. It drives both the
        // Covers fact and the fit test for each aircraft.
        var cls = ClassProfiles.FromRateKey(v.ClassTag);
        var chips = new List<Chip> { new("Travel agreement", "Info", "IconBriefcaseOutline") };
        chips.Add(v.IsOfferedToMe ? new(v.IsRenewal ? "Renewal" : "Offered to you", "Good", "IconHandshake")
                  : v.Status == AgreementStatus.Active ? new("Active", "Good", "IconCheck")
                  : new(v.Status.ToString(), "Muted"));
        if (v.IsOfferedToMe && v.OfferExpiresUtc is { } due) chips.Add(Tones.TimeLeft($"yours for {Formats.TimeLeft(due - now, 0)}", due - now));
        // Any review that came in under the target marks the card with a warning chip, and the
        // same condition colours the First calls fact.
        if (v.ReviewsUnder > 0) chips.Add(new("Under review", "Warn", "IconAlertCircleOutline",
            "Too few first calls taken at the last review: another ends it"));

        var facts = new List<Fact>
        {
            new("Rate", $"{v.Percent:0.#}% of the market", v.HourlyText ?? $"market {Usd.Text(v.MarketRate)}/h"),
            new("Covers", $"{ClassProfiles.WithArticle(cls)} and smaller", v.Volume),
        };
        // The Term fact appears only when both ends are known, which is not the case for every
        // offer.
        if (v.StartsUtc is { } ft && v.EndsUtc is { } to)
            facts.Add(new("Term", $"{ft:dd MMM yyyy} – {to:dd MMM yyyy}", "12 months"));
        if (v.IsMine)
            facts.Add(new("First calls", v.CallsOffered == 0 ? "None yet" : $"{v.Taken} of {v.CallsOffered} taken",
                v.NextReviewUtc is { } next ? $"next review {next:dd MMM}" : "",
                Tone: v.ReviewsUnder > 0 ? "Warn" : ""));
        // A held agreement shows the block hours left. An offer with block hours shows the amount
        // paid ahead. A held agreement without a remaining figure shows no Block fact.
        if (v.IsMine && v.BlockHoursLeft is { } left)
            facts.Add(new("Block", $"{left:0.#} of {v.BlockHours:0.#} h left", "its business trips are calls on it until they're flown"));
        else if (v.BlockHours > 0 && !v.IsMine)
            facts.Add(new("Block", $"{v.BlockHours:0.#} h paid ahead", "issued as the firm's jet card at the start"));

        // An aircraft whose type is unknown or does not fit the covered class gets a blocker.
        // Because OrderBy is stable, fleet order is kept within the fitting and the blocked
        // groups, so the default choice is the first fitting aircraft in fleet order.
        var choices = fleetNow.Select(a => new TenderAircraftChoice(a.Aircraft.Id, a.Aircraft.Registration + " · " + a.Aircraft.Type?.DisplayName,
                a.Aircraft.Type is { } t && Agreements.Fits(t.Class, cls) ? null : "It needs " + ClassProfiles.WithArticle(cls) + " or larger."))
            .OrderBy(x => x.Blocker is null ? 0 : 1)
            .ToList();

        return new ContractCard
        {
            Id = v.Id,
            Title = v.FirmName,
            Chips = chips,
            Route = $"Head office {v.HqIcao}  ·  first call on its business trips, at your rate",
            Facts = facts,
            Note = v.IsOfferedToMe && v.OfferExpiresUtc is { } u
                ? $"Yours alone until {Stamp(u)}; then the firm tenders it."
                : v.EndNote ?? "",
            IsOffer = v.IsOfferedToMe,
            IsActive = v.IsMine && v.Status == AgreementStatus.Active,
            IsAgreement = true,
            Next = [],
            Past = [],
            Choices = choices,
            Aircraft = choices.FirstOrDefault()
        };
    }

    /// <summary>Each fleet aircraft is a choice for the whole term, or says why it won't do.</summary>
    private IReadOnlyList<TenderAircraftChoice> Choices(Contract c, IReadOnlyList<ContractOccurrence> legs,
        IReadOnlyList<FleetAircraft> fleetNow) =>
        fleetNow.Select(a => (a.Aircraft, Why: a.Aircraft.Type is { } t
                ? ContractRules.AircraftBlockers(c, legs, t, _options,
                        new TailCabin(a.Aircraft.Registration, CabinRules.Seats(a.Aircraft, _cabin), null, false, null, null)).FirstOrDefault()
                : "Its type isn't known."))
            .Select(x => new TenderAircraftChoice(x.Aircraft.Id, x.Aircraft.Registration + " · " + x.Aircraft.Type?.DisplayName, x.Why))
            .OrderBy(x => x.Blocker is null ? 0 : 1).ToList();

    [RelayCommand]
    private async Task AcceptAsync(ContractCard card)
    {
        // An offer cannot be taken without a chosen aircraft. This shows a hint instead of opening
        // the dialog.
        if (card.Aircraft is null) { Message = "Pick one of your aircraft for it."; return; }
        var t = _terms;
        // The terms sentence is empty until a load has stored _terms, so the dialog then shows
        // only the question.
        var terms = t is null ? "" : $"\n\nEach flight is booked {t.BookDaysAhead:0} days ahead; a miss costs {t.MissedPenaltyPercent:0}% of its price, and {t.EndAfterMissed} misses end it.";
        if (card.IsAgreement && _agreements is not null)
        {
            if (!AppDialog.Confirm(
                $"Take {card.Title}'s travel agreement with {card.Aircraft.Name} as its primary?\n\nIts business trips come to you first for a year at your rate. Too few taken at a review is a warning, and two end it.", "Take it", "Cancel")) return;
            await RunAsync(async () =>
            {
                // A null return means success. Any string is a warning shown in place of the
                // success text, and no toast is raised for it.
                var warning = await _agreements.AcceptAgreementAsync(card.Id, card.Aircraft.Id);
                Message = warning ?? "Taken: " + card.Title + "'s travel agreement. You're its preferred operator for the year.";
                if (warning is null) _toasts.Show($"Travel agreement taken", Message, null, "Open");
            }, "Couldn't take the agreement");
            return;
        }
        if (!AppDialog.Confirm($"Take the contract with {card.Title}, flown with {card.Aircraft.Name}?{terms}", "Take it", "Cancel")) return;
        await RunAsync(async () =>
        {
            // An empty issue list means the contract was taken. Otherwise the issues are joined
            // into Message, and there is no toast.
            var issues = await _contracts.AcceptOfferAsync(card.Id, card.Aircraft.Id);
            Message = issues.Count > 0 ? string.Join(" ", issues)
                : $"Taken: the contract with {card.Title}, flown with {card.Aircraft.Name}." + (t is null ? "" : $" Each flight is booked {t.BookDaysAhead:0} days ahead.");
            if (issues.Count == 0) _toasts.Show($"Contract taken", Message, null, "Open");
        }, "Couldn't take the contract");
    }

    [RelayCommand]
    private async Task PassAsync(ContractCard card)
    {
        // The same confirmation is used for contracts and agreements. Only the service call below
        // differs.
        if (!AppDialog.Confirm("Pass on this contract?\n\nThe client tenders it to everyone at once; you can still bid on it (Tenders).", "Pass", "Keep it")) return;
        await RunAsync(async () =>
        {
            if (card.IsAgreement && _agreements is not null) await _agreements.ReleaseAgreementOfferAsync(card.Id);
            else await _contracts.ReleaseOfferAsync(card.Id);
            Message = "Passed: the client tenders it now.";
        }, "Couldn't pass on the contract");
    }

    [RelayCommand]
    private async Task SetAircraftAsync(ContractCard card)
    {
        // Nothing happens when no aircraft is chosen: there is no message and no service call.
        if (card.Aircraft is null) return;
        await RunAsync(async () =>
        {
            // The agreement service returns a single optional warning, so it is wrapped into a
            // list. Both branches then share the message logic.
            var issues = card.IsAgreement && _agreements is not null
                ? (await _agreements.SetAgreementAircraftAsync(card.Id, card.Aircraft.Id) is { } w ? [w] : [])
                : await _contracts.SetAircraftAsync(card.Id, card.Aircraft.Id);
            Message = issues.Count > 0 ? string.Join(" ", issues) : card.Aircraft.Name + " flies it from now on, its bookings too.";
        }, "Couldn't change the aircraft");
    }

    [RelayCommand]
    private async Task EndAsync(ContractCard card)
    {
        if (card.IsAgreement && _agreements is not null)
        {
            if (!AppDialog.Confirm("End this travel agreement early?\n\nNo fee on either side, but each of the firm's travellers you've flown takes it to heart.", "End agreement", "Keep it", warning: true)) return;
            // The agreement's ending message is shown and raised as a toast without a page to
            // open. The contract branch below links the toast to the Ledger instead.
            await RunAsync(async () => { Message = await _agreements.EndAgreementAsync(card.Id); _toasts.Show($"Travel agreement ended", Message, null, "Open"); }, "Couldn't end the agreement");
            return;
        }
        // Ending a contract cancels every remaining flight. Its toast therefore opens the Ledger,
        // where those fees are recorded.
        if (!AppDialog.Confirm("End this contract early?\n\nEvery flight left is cancelled with its own notice: a smaller fee days ahead, a miss's within the notice. The client's loyalty drops once. There's no renewal.",
            "End contract", "Keep it", warning: true)) return;
        await RunAsync(async () =>
        {
            Message = await _contracts.EndAsync(card.Id);
            _toasts.Show($"Contract ended", Message, typeof(LedgerPageViewModel), "Ledger");
        }, "Couldn't end the contract");
    }

    [RelayCommand]
    private async Task CancelFlightAsync(ContractLegRow leg)
    {
        var t = _terms;
        // Before the first successful load there are no terms, so the text falls back to wording
        // without numbers.
        var what = t is null ? "With notice it costs the contract's smaller fee; with less it's a miss."
            : $"With {t.NoticeHours:0} hours' notice it costs {t.NoticedCancelPenaltyPercent:0}% of its price; with less it's a miss, at {t.MissedPenaltyPercent:0}%.";
        if (!AppDialog.Confirm($"Cancel the {leg.When} flight, {leg.Route}?\n\n{what}", "Cancel flight", "Keep it", warning: true)) return;
        await RunAsync(async () =>
        {
            // The service returns the message to show. The toast repeats it under the flight's
            // route.
            Message = await _contracts.CancelOccurrenceAsync(leg.Id);
            _toasts.Show("Flight " + leg.Route + " cancelled", Message, typeof(LedgerPageViewModel), "Ledger");
        }, "Couldn't cancel the flight");
    }

    [RelayCommand]
    private async Task StartFlightAsync(ContractLegRow leg)
    {
        // Only a leg with a booked trip can be started. Without one the command does nothing.
        if (leg.TripId is not { } tripId) return;
        await RunAsync(async () =>
        {
            // The flight flies with the active aircraft: make the contract's aircraft active first.
            var next = Mine.FirstOrDefault(c => c.Next.Contains(leg))?.Aircraft?.Id;
            // The owning card is found by looking for this row among the held cards' Next rows. If
            // no held card lists it, or that card has no aircraft, the active aircraft is left
            // unchanged.
            if (next is { } jetId)
            {
                // The fleet is read again rather than taken from the cards, so the active flag
                // reflects the current state.
                var fleet = await _fleet.FleetAsync();
                var with = fleet.FirstOrDefault(a => a.Aircraft.Id == jetId);
                if (with is not null && !with.IsActive)
                {
                    var note = await _fleet.SetActiveAsync(jetId);
                    // A non-null note from SetActiveAsync is shown as a toast about flying with
                    // the active aircraft instead. The trip is still accepted below.
                    if (note is not null) _toasts.Show("Flying it with your active aircraft instead", note, null, "Open");
                }
            }

            var result = await _trips.AcceptAsync(tripId);
            // With no trip, the blockers are joined into Message and the screen stays put.
            if (result.Trip is null) { Message = string.Join(" ", result.Blockers); return; }
            if (result.TravelNote is { } n) _toasts.Show("Contract flight started", n, null, "Open");
            // The trip page is opened right away, which is why this command passes reload: false
            // to RunAsync.
            _navigator.To<TripPageViewModel>(null);
        }, "Couldn't start the flight", reload: false);
    }

    /// <summary>
    /// A null client id is ignored. Otherwise the clients page is opened with the id as text.
    /// </summary>
    [RelayCommand]
    private void OpenClient(Guid? clientId) { if (clientId is { } id) _navigator.To<ClientsPageViewModel>(id.ToString()); }

    /// <summary>
    /// Shared wrapper for every command that calls a service. It runs the work, reloads both lists
    /// on success unless told not to, and turns any exception into a logged error plus a Message
    /// prefixed with the failure text.
    /// </summary>
    private async Task RunAsync(Func<Task> work, string failed, bool reload = true)
    {
        try
        {
            await work();
            // The reload runs only after the work succeeds, so the cards show the state that the
            // service call changed.
            if (reload) await LoadAsync();
        }
        catch (Exception e)
        {
            // The failure text goes through a structured template placeholder rather than being
            // used as the log message itself.
            _logger.LogError(e, "{Failed}", failed);
            Message = failed + ": " + e.Message;
        }
    }

    /// <summary>
    /// Shows the result or the error of the last action or load. Nothing here clears it.
    /// </summary>
    [ObservableProperty]              private string _message = "";
    [ObservableProperty]              private EmptyState? _emptyView;
    /// <summary>
    /// Starts empty and is filled by each successful load from that load's terms.
    /// </summary>
    [ObservableProperty]              private RuleList _rules = new([]);
    /// <summary>
    /// False until a load decides whether the screen has anything to offer.
    /// </summary>
    [ObservableProperty]              private bool _isAvailable;
    /// <summary>
    /// Null until ListAsync first succeeds. The confirmation texts check for this and fall back to
    /// wording without numbers.
    /// </summary>
    private ContractTerms? _terms;
}
