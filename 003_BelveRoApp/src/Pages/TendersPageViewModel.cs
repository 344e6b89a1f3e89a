/*
 * Loads tendered trips, recurring contracts and yearly travel agreements from their services,
 * turns each into a TenderRow and files it under Open or Results, with AllRows as the flat list
 * that selection walks. LoadAsync starts every fetch at once and awaits the fleet first. It builds
 * per-row aircraft choices from the fleet, carries unconfirmed bid edits over by row id, and
 * finally reselects the row that was selected before. Bidding and withdrawing pick the agreement,
 * contract or tender service from the row's flags, then reload everything. The map draws from
 * _tenderTrips and _positions, both rebuilt on each load.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Charters;
using BelveRo.Core.Cabin;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class TendersPageViewModel : PageViewModel
{
    private readonly ITenderService _tenders;
    private readonly IFleetService _fleet;
    private readonly Navigator _navigator;
    private readonly CharterOptions _options;
    private readonly ILogger<TendersPageViewModel> _logger;
    private readonly ToastService _toasts;
    private readonly ICharterBoardService _board;
    private readonly CabinOptions _cabin;
    /// <summary>
    /// Optional services: when one is null its fetch is never started, so no recurring or agreement
    /// rows appear.
    /// </summary>
    private readonly IContractService? _contracts;
    private readonly IAgreementService? _agreements;
    /// <summary>Every row, kept so picking one just toggles the flag.</summary>
    private readonly List<TenderRow> AllRows = new();

    /// <summary>
    /// Summarises booked trips, which are counted here but never get a row of their own.
    /// </summary>
    [ObservableProperty]
    private string _bookedNote = "";
    [ObservableProperty] private TenderRow? _selectedTender;
    [ObservableProperty]
    private EmptyState? _emptyView;
    private IReadOnlyList<Trip> _tenderTrips = Array.Empty<Trip>();
    /// <summary>
    /// Airport coordinates by ICAO code, refetched on each load; if that fetch fails, the previous
    /// map is kept.
    /// </summary>
    private IReadOnlyDictionary<string, (double Lat, double Lon)> _positions =
        new Dictionary<string, (double Lat, double Lon)>();
    [ObservableProperty] private string _message = "";

    public TendersPageViewModel(ITenderService tenders, IFleetService fleet, Navigator navigator,
        CharterOptions options, ILogger<TendersPageViewModel> logger, ToastService toasts,
        ICharterBoardService board, CabinOptions cabin, IContractService? contracts = null,
        IAgreementService? agreements = null)
    {
        _tenders     = tenders;
        _fleet       = fleet;
        _navigator   = navigator;
        _options     = options;
        _logger      = logger;
        _toasts      = toasts;
        _board       = board;
        _cabin       = cabin;
        _contracts   = contracts;
        _agreements  = agreements;
    }

    public override string Title    => "Tenders";
    public override string Section  => "Operations";
    public override string Icon     => "IconGavel";
    public override string Subtitle => "Bid on event trips and teams' road trips";
    public override string Placeholder => "";

    public ObservableCollection<TenderRow> Open { get; } = new();
    public ObservableCollection<TenderRow> Results { get; } = new();

    public bool HasOpen => Open.Count > 0;
    public bool HasResults => Results.Count > 0;
    public bool HasSelection => SelectedTender is not null;

    /// <summary>
    /// Highlights by reference, so exactly one row has IsSelected set; a null row clears every
    /// flag, and the map then shows all trips.
    /// </summary>
    [RelayCommand]
    private void Select(TenderRow row)
    {
        foreach (var r in AllRows)
            r.IsSelected = ReferenceEquals(r, row);
        SelectedTender = row;
        // HasSelection is computed from SelectedTender, so its change is raised by hand.
        OnPropertyChanged(nameof(HasSelection));
        ShowMap();
    }

    /// <summary>The selected offer on the earth: its event and teams' trips, with
    /// the same scene as the board map.</summary>
    private void ShowMap()
    {
        var scene = MapScenes.Board(_tenderTrips.Where(t => SelectedTender is null || t.Id == SelectedTender.Id), SelectedTender?.Id, _positions, null);
        Earth = EarthLayers.View(scene, 0.72, 0.30, new System.Windows.Rect(0.45, 0.12, 0.53, 0.36));
    }

    public override RuleList HowItWorks => Rules;
    public override bool QuietWhenReadOnly => true;

    /// <summary>
    /// Built anew on every read, so the rule texts always reflect the current option values.
    /// </summary>
    public RuleList Rules => new RuleList([
        new Rule("Bidding", $"Clients invite bids on event trips and teams' road trips until {_options.Tenders.CloseBeforeDepartureHours:0} h before departure."),
        new Rule("Rivals", $"NPC operators bid near the market price (±{_options.Tenders.NpcPriceSpreadPercent:0}%)."),
        new Rule("The pick", "By the client's profile: price for the price-sensitive, your reputation and the aircraft class for VIPs; loyal clients favour you."),
        new Rule("Won", "Booked on your schedule (Charter board, Booked): start it when you're free, with the aircraft you bid or another that fits."),
        new Rule("Missed", "A booking not started in its departure window is a no-show; cancelling costs the usual fee by notice."),
        new Rule("Recurring", "A client's standing order: a route on a pattern for weeks, bid by the flight. Won, each flight is booked days ahead (Charter board, Contracts)."),
        new Rule("Agreements", "A firm's business travel for a year: its trips in one class and those below go first to the holder, at its bid."),
        new Rule("Agreement bids", $"Sealed, from {_options.Tenders.MinBidPercentOfMarket:0}% of the market."),
        new Rule("Roadshows", "A firm's team through four to six financial centres in two to four days, for a listing or a fundraising."),
        new Rule("Roadshow flights", "Offered first to the firm's agreement holder or preferred operator, then tendered."),
    ]);

    public override async Task OnNavigatedToAsync()
    {
        await RefreshAsync();
    }

    /// <summary>
    /// Clears any old message first; a failure anywhere in LoadAsync ends up as the page message
    /// rather than escaping the navigation.
    /// </summary>
    private async Task RefreshAsync()
    {
        try
        {
            Message = "";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading tenders failed");
            Message = "Couldn't load tenders: " + ex.Message;
        }
    }

    private async Task LoadAsync()
    {
        // All four fetches start before any await, so they run concurrently; the contract and
        // agreement tasks are null when their service is absent.
        var fleetTask = _fleet.FleetAsync();
        var tenders = _tenders.ListAsync();
        var recurring = _contracts?.ListAsync();
        var agreements = _agreements?.ListAgreementsAsync();
        Observe(tenders, recurring, agreements);
        var fleetNow = await fleetTask;
        var now = AppClock.UtcNow;
        // Rows are rebuilt as new objects, so the selection is remembered by id and restored at
        // the end of the load.
        var keep = SelectedTender?.Id;

        // For each aircraft, the first eligibility blocker becomes the choice's blocker. An
        // aircraft with no known type gets no fit and therefore counts as usable. OrderBy is
        // stable, so a fleet of A (blocked), B and C (usable) lists as B, C, A.
        IReadOnlyList<TenderAircraftChoice> ChoicesFor(Trip tender) => fleetNow
            .Select(a => (a.Aircraft, fit: a.Aircraft.Type is { } type
                ? CharterEligibility.Evaluate(tender, type, _options, 0m, new TailCabin(a.Aircraft.Registration, CabinRules.Seats(a.Aircraft, _cabin), null, false, null, null))
                : null))
            .Select(x => new TenderAircraftChoice(x.Aircraft.Id,
                x.Aircraft.Registration + " · " + x.Aircraft.Type?.DisplayName + (x.fit?.FuelStopNote is null ? "" : " · fuel stop"),
                x.fit?.Blockers is { Count: > 0 } blockers ? blockers[0] : null))
            .OrderBy(c => c.Blocker is not null ? 1 : 0)
            .ToList();

        // What the player changed but hasn't confirmed survives the refresh.
        var edited = AllRows.Where(r => r.IsOpen && r.Edited)
            .ToDictionary(r => r.Id, r => (r.BidPrice, aircraft: r.Aircraft?.Id));

        // A failure here aborts the whole load, whereas recurring contracts and agreements failing
        // only log a warning and leave their sections empty.
        var all = await tenders;
        IReadOnlyList<ContractView> recurringRows = Array.Empty<ContractView>();
        // Keeps contracts that are neither IsMine nor IsOfferedToMe, plus IsMine ones won with an
        // award at most seven days old; one awarded eight days ago is dropped.
        if (recurring is not null)
        try
        {
            // Contracts you won stay visible for a week after the award.
            recurringRows = (await recurring).Contracts
                .Where(v => !(v.IsMine || v.IsOfferedToMe)
                    || (v.IsMine && v.MyBid?.Won == true && v.Contract.AwardedUtc >= now.AddDays(-7)))
                .ToList();
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Recurring tenders failed to load"); }
        // Recurring tenders sit on the map with their standing flight.
        _tenderTrips = [.. all.Select(v => v.Tender), .. recurringRows.Select(MapStandIn)];
        // Only airports the itineraries touch are looked up: every leg's origin plus each trip's
        // destination, without repeats.
        try
        {
            _positions = await _board.PositionsAsync(_tenderTrips.SelectMany(t => Itinerary.Of(t).Select(l => l.FromIcao).Append(t.DestinationIcao)).Distinct());
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Tender map airports failed"); }
        // Lists are cleared only after the tenders have arrived, so a failed tender fetch leaves
        // the previous rows on screen.
        Open.Clear();
        Results.Clear();
        AllRows.Clear();

        // For one booking the note reads "1 booking is"; for three it reads "3 bookings are".
        // Booked trips are then left out of the loop below.
        var booked = all.Count(v => v.Tender.Status == TripStatus.Booked);
        BookedNote = booked > 0
            ? $"{booked} booking{(booked == 1 ? " is" : "s are")} on your schedule, won tenders among them: start or cancel them on the Charter board, Booked."
            : "";

        foreach (var v in all.Where(v => v.Tender.Status != TripStatus.Booked))
        {
            var t = v.Tender;
            var legs = Itinerary.Of(t);
            // The title appends the client company only when it differs from the client name and
            // is not its prefix. BidPrice is N0 text, so 125000 becomes "125,000", which BidAsync
            // strips again. Status and RowStatus assume a tendering trip always has a close time.
            var row = new TenderRow
            {
                Id = t.Id,
                Kind = t.IsContract ? "Contract flight" : t.IsTender ? t.TenderKind switch
                {
                    TenderKind.TeamCharter => "Team charter",
                    TenderKind.Roadshow => "Roadshow",
                    _ => "Event group",
                } : "Booking",
                KindChip = t.IsContract ? new Chip("Contract", "Good", "IconRefresh")
                    : !t.IsTender ? new Chip("Booking", "Info", "IconCalendar")
                    : Tones.TenderKind(t.TenderKind),
                ClosesChip = t.Status == TripStatus.Tendered && t.BidClosesUtc is { } c
                    ? Tones.TimeLeft("closes " + Ago(c - now), c - now)
                    : t.Status == TripStatus.Booked ? new Chip("Booked", "Good", "IconCheck") : null,
                Title = t.ClientName + (t.ClientCompany is { } cc && cc != t.ClientName && !t.ClientName.StartsWith(cc, StringComparison.Ordinal) ? ", " + cc : ""),
                Event = t.EventName + (t.EventTier is not null ? (t.EventName is null ? "" : "  ·  ") + t.EventTier + "-tier" : ""),
                ClientId = t.ClientId,
                ClientName = t.ClientName,
                Route = $"{Itinerary.Route(t)}  ·  {t.DistanceNm:N0} nm{(t.IsTender ? " each way" : "")}  ·  {t.Pax} pax",
                Dates = string.Join("  ·  ", legs.Select(l => l.FromIcao + " " + l.WindowStartUtc.ToString("ddd dd MMM HH:mm", Formats.Usd) + "Z")),
                Wants = $"Wants {ClassProfiles.WithArticle(t.MinClass)} or larger",
                Market = t.IsContract ? $"Price {Usd.Text(t.Price)}  ·  one of a contract's flights (Charter board, Contracts)"
                    : t.IsTender
                        ? (t.Status == TripStatus.Booked ? $"Your price {Usd.Text(t.Price)} (market {Usd.Text(t.MarketPrice)})" : $"Market {Usd.Text(t.MarketPrice)}")
                        : $"Price {Usd.Text(t.Price)}  ·  the rest of the trip you took",
                Status = t.Status switch
                {
                    TripStatus.Tendered => $"Closes {t.BidClosesUtc!.Value.ToString("ddd dd MMM HH:mm", Formats.Usd)}Z ({Ago(t.BidClosesUtc.Value - now)})  ·  {v.Bidders} bid{(v.Bidders == 1 ? "" : "s")}"
                        + (v.MyBid is { } b ? $"  ·  your bid {Usd.Text(b.Price)} with {AircraftLabels.Name(b.AircraftType)}" : "")
                        + (v.MyBid?.VouchedByName is { } vb ? $"  ·  {vb} vouches for you" : ""),
                    TripStatus.Booked when t.IsTender => $"Booked: start by {t.DepartureWindowEndUtc.ToString("ddd dd MMM HH:mm", Formats.Usd)}Z",
                    TripStatus.Booked => $"Booked: the client's ready at {t.OriginIcao} from {t.DepartureWindowStartUtc.ToString("ddd dd MMM HH:mm", Formats.Usd)}Z; be there with the aircraft before then",
                    _ => v.Winner is { IsPlayer: true } ? "You won" : $"Won by {v.Winner?.BidderName ?? "nobody"} at {Usd.Text(v.Winner?.Price ?? 0)} (your bid {Usd.Text(v.MyBid?.Price ?? 0)})",
                },
                RowStatus = t.Status == TripStatus.Tendered
                    ? $"Closes {t.BidClosesUtc!.Value.ToString("ddd dd MMM HH:mm", Formats.Usd)}Z  ·  {v.Bidders} bid{(v.Bidders == 1 ? "" : "s")}"
                    : "",
                HasBid = v.MyBid is not null,
                IsOpen = t.Status == TripStatus.Tendered,
                IsBooked = t.Status == TripStatus.Booked,
                RouteShort = Itinerary.Route(t),
                Price = Usd.Text(t.Status == TripStatus.Booked ? t.Price : v.MyBid?.Price ?? t.MarketPrice),
                BidPrice = (v.MyBid?.Price ?? t.MarketPrice).ToString("N0", Formats.Usd),
                Choices = ChoicesFor(t),
            };
            // Preselects the aircraft used in the player's bid if it is still a choice; otherwise
            // the first choice, which is a usable one when any exist, or null for an empty fleet.
            row.Aircraft = row.Choices.FirstOrDefault(c => c.Id == v.MyBid?.AircraftId) ?? row.Choices.FirstOrDefault();
            row.MarkBuilt();
            // The saved edit is applied after the row is fully built, so it overrides both the
            // bid-derived price and the preselected aircraft. If the saved aircraft is no longer a
            // choice, the preselection stays.
            if (row.IsOpen && edited.TryGetValue(row.Id, out var was))
            {
                row.BidPrice = was.BidPrice;
                row.Aircraft = row.Choices.FirstOrDefault(c => c.Id == was.aircraft) ?? row.Aircraft;
            }
            (row.IsOpen ? Open : Results).Add(row);
        }
        // Recurring tenders: one card per winnable contract, bid by the flight.
        foreach (var v in recurringRows)
        {
            // The same preselect-then-restore order as tender rows, keyed by contract id.
            var row = RecurringRow(v, fleetNow, now);
            row.Aircraft = row.Choices.FirstOrDefault(c => c.Id == v.MyBid?.AircraftId) ?? row.Choices.FirstOrDefault();
            row.MarkBuilt();
            if (row.IsOpen && edited.TryGetValue(row.Id, out var was))
            {
                row.BidPrice = was.BidPrice;
                row.Aircraft = row.Choices.FirstOrDefault(c => c.Id == was.aircraft) ?? row.Aircraft;
            }
            (row.IsOpen ? Open : Results).Add(row);
        }

        // Travel agreements: one card per firm's agreement, bid as a percentage of the market.
        if (agreements is not null)
        try
        {
            // Unlike recurring contracts, only agreements that are the player's, offered to the
            // player or open to bids get a card.
            foreach (var v in (await agreements).Agreements
                .Where(v => v.IsMine || v.IsOfferedToMe || v.Status == AgreementStatus.Tendered))
            {
                var row = AgreementRow(v, fleetNow, now);
                // Agreements keep the chosen aircraft as MyAircraftId rather than on a bid.
                row.Aircraft = row.Choices.FirstOrDefault(c => c.Id == v.MyAircraftId) ?? row.Choices.FirstOrDefault();
                row.MarkBuilt();
                if (row.IsOpen && edited.TryGetValue(row.Id, out var was))
                {
                    row.BidPrice = was.BidPrice;
                    row.Aircraft = row.Choices.FirstOrDefault(c => c.Id == was.aircraft) ?? row.Aircraft;
                }
                (row.IsOpen ? Open : Results).Add(row);
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "Travel agreements failed to load"); }
        // Open rows come before results, so the fallback selection below is the first open row
        // whenever there is one.
        foreach (var r in Open.Concat(Results))
            AllRows.Add(r);
        OnPropertyChanged(nameof(HasOpen));
        OnPropertyChanged(nameof(HasResults));
        HeaderCount = Open.Count > 0 ? $"{Open.Count} open" : "";
        // The empty state shows only when all three sources produced no rows.
        EmptyView = AllRows.Count == 0
            ? new EmptyState("IconGavel", "No tenders right now: they come from real events (finals, major events, teams' away games) a few weeks ahead.")
            : null;
        // Falls back to the first row when the kept id is gone, or to null when there are no rows.
        Select(AllRows.FirstOrDefault(r => r.Id == keep) ?? AllRows.FirstOrDefault());
    }

    [RelayCommand]
    private async Task BidAsync(TenderRow row)
    {
        // Dollar signs and commas are removed before parsing, so "$125,000" parses as 125000;
        // NumberStyles.Number still allows a sign, a decimal point and surrounding spaces.
        if (row.Aircraft is null
            || !decimal.TryParse(row.BidPrice.Replace("$", "").Replace(",", ""), NumberStyles.Number, Formats.Usd, out var price))
        {
            Message = "Pick an aircraft and enter a price.";
            return;
        }
        try
        {
            // An agreement bid is a percentage of the market, passed as a double; recurring bids
            // are per flight; everything else goes to the tender service.
            var problems = row.IsAgreement && _agreements is not null
                ? await _agreements.BidAgreementAsync(row.Id, row.Aircraft.Id, (double)price)
                : row.IsRecurring && _contracts is not null
                    ? await _contracts.BidAsync(row.Id, row.Aircraft.Id, price)
                    : await _tenders.BidAsync(row.Id, row.Aircraft.Id, price);
            // The "0.#" format shows 87.5 as "87.5%" and 90 as "90%".
            var what = row.IsAgreement ? $"{price:0.#}% of the market"
                : row.IsRecurring ? Usd.Text(price) + " a flight"
                : Usd.Text(price);
            // Rejections come back as a list of problems and are joined into the message; only a
            // clean bid raises a toast.
            Message = problems.Count > 0
                ? string.Join(" ", problems)
                : "Bid " + what + " placed. The client decides when bidding closes.";
            if (problems.Count == 0)
                _toasts.Show("Bid " + what + " placed on " + row.RouteShort, "The client decides when bidding closes.", null, "Open");
            // Reloads even after rejections, so bidder counts and status refresh; an error in the
            // reload is reported as a bid failure.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Bidding failed");
            Message = "Couldn't place the bid: " + ex.Message;
        }
    }

    [RelayCommand]
    private async Task WithdrawAsync(TenderRow row)
    {
        try
        {
            // Routed by the same row flags as BidAsync.
            if (row.IsAgreement && _agreements is not null)
                await _agreements.WithdrawAgreementBidAsync(row.Id);
            else if (row.IsRecurring && _contracts is not null)
                await _contracts.WithdrawBidAsync(row.Id);
            else
                await _tenders.WithdrawBidAsync(row.Id);
            Message = "Bid withdrawn.";
            // Uses the full Route text, whereas the bid toast uses RouteShort.
            _toasts.Show("Bid withdrawn from " + row.Route, "", null, "Open");
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Withdrawing the bid failed");
            Message = "Couldn't withdraw the bid: " + ex.Message;
        }
    }

    /// <summary>A recurring tender as a row: the standing order, the route pattern with
    /// times in the client's own clock, and the expected money per flight.</summary>
    private TenderRow RecurringRow(ContractView v, IReadOnlyList<FleetAircraft> fleetNow, DateTime now)
    {
        // The flights are sorted by departure, so legs[0] and legs[^1] are the first and last
        // flights in the Dates line.
        var c = v.Contract;
        var legs = v.Occurrences.OrderBy(o => o.DepartsUtc).ToList();
        // A null close time makes the lifted comparison false, so such a contract is never open.
        var open = c.Status == ContractStatus.Tendered && c.BidClosesUtc > now;
        var kind = ContractRules.KindName(c.Kind);
        // Here an aircraft of unknown type is blocked with a message, unlike ChoicesFor, where it
        // counts as usable. Usable aircraft are listed first.
        var choices = fleetNow.Select(a => (a.Aircraft, fit: a.Aircraft.Type is { } t
                ? ContractRules.AircraftBlockers(c, legs, t, _options, new TailCabin(a.Aircraft.Registration, CabinRules.Seats(a.Aircraft, _cabin), null, false, null, null))
                    .FirstOrDefault() : "Its type isn't known."))
            .Select(x => new TenderAircraftChoice(x.Aircraft.Id,
                $"{x.Aircraft.Registration} · {x.Aircraft.Type?.DisplayName}", x.fit))
            .OrderBy(x => x.Blocker is not null ? 1 : 0).ToList();
        string Stamp(DateTime utc) => utc.ToString("ddd dd MMM HH:mm", Formats.Usd) + "Z";
        // Counts as lost whenever a winner exists, unless that winner is the player, has a company
        // and holds the player's own bid id. A player winner with no company therefore reads as
        // lost.
        var lostToRival = v.Winner is { } w
            && !(w.IsPlayer && w.CompanyId is not null && v.MyBid?.Id == w.Id);
        // The pax range collapses to one number when min equals max: 8–8 shows "8", while 6–10
        // stays "6–10". A closed contract with neither a company nor an operator name reads
        // "Nobody took it."
        var row = new TenderRow
        {
            Id = c.Id,
            Kind = "Recurring " + kind.ToLowerInvariant(),
            KindChip = new Chip(kind, "Info", "IconRefresh", "A recurring contract: bid by the flight"),
            PatternChip = new Chip(TenderRow.ShortPattern(v.Tag), "Muted", "IconCalendar", v.Tag),
            ClosesChip = open && c.BidClosesUtc is { } c2
                ? Tones.TimeLeft("closes " + Ago(c2 - now), c2 - now) : null,
            Title = c.ClientName + (c.ClientCompany is { } cc && cc != c.ClientName && !c.ClientName.StartsWith(cc, StringComparison.Ordinal) ? ", " + cc : "")
                + "  ·  " + v.Tag,
            ClientId = c.ClientId,
            ClientName = c.ClientName,
            Route = v.Pattern.Count > 0
                ? string.Join("  ·  ", v.Pattern) + " (local time)"
                : $"Every away game from {c.OriginIcao}, {legs.Count} flights known",
            Dates = legs.Count > 0
                ? $"First flight {legs[0].FromIcao} {Stamp(legs[0].DepartsUtc)}  ·  last {legs[^1].FromIcao} {Stamp(legs[^1].DepartsUtc)}  ·  {legs.Count} flights"
                : "",
            Wants = $"Wants {ClassProfiles.WithArticle(c.MinClass)} or larger  ·  " + (c.PaxMin == c.PaxMax ? $"{c.PaxMax}" : $"{c.PaxMin}–{c.PaxMax}") + " pax",
            Market = $"The client's price {Usd.Text(v.ExpectedPerFlight)} a flight  ·  {Usd.Text(c.OfferPrice)} in all",
            Status = open
                ? $"Closes {Stamp(c.BidClosesUtc!.Value)} ({Ago(c.BidClosesUtc.Value - now)})  ·  {v.Bidders} bid{(v.Bidders == 1 ? "" : "s")}"
                    + (v.MyBid is { } b ? $"  ·  your bid {Usd.Text(b.Price)} a flight with {AircraftLabels.Name(b.AircraftType)}" : "")
                : c.CompanyId is not null || c.TakenByOperatorName is not null
                    ? (!lostToRival
                        ? "You won: it's on your Charter board, Contracts."
                        : $"Won by {c.TakenByOperatorName ?? v.Winner?.BidderName ?? "another operator"} at {Usd.Text(v.Winner?.Price ?? 0)} a flight (your bid {Usd.Text(v.MyBid?.Price ?? 0)})")
                    : "Nobody took it.",
            RowStatus = open ? $"Closes {Stamp(c.BidClosesUtc!.Value)}  ·  {v.Bidders} bid{(v.Bidders == 1 ? "" : "s")}" : "",
            HasBid = v.MyBid is not null,
            IsOpen = open,
            IsRecurring = true,
            RouteShort = c.Kind == ContractKind.Season ? c.OriginIcao + " season" : c.OriginIcao + " ⇄ " + c.DestinationIcao,
            Price = Usd.Text(v.MyBid?.Price ?? v.ExpectedPerFlight) + "/flight",
            BidPrice = (v.MyBid?.Price ?? v.ExpectedPerFlight).ToString("N0", Formats.Usd),
            Choices = choices,
        };
        return row;
    }

    /// <summary>A recurring contract as a trip, for the map.</summary>
    private static Trip MapStandIn(ContractView v)
    {
        var t = ContractRules.StandIn(v.Contract, v.Occurrences);
        t.Id = v.Contract.Id;
        return t;
    }

    [RelayCommand]
    private void OpenClient(Guid? clientId)
    {
        // A null id does nothing; otherwise the clients page receives the id as a string.
        if (clientId is not null) _navigator.To<ClientsPageViewModel>(clientId.Value.ToString());
    }

    /// <summary>
    /// Turns a remaining span into "in …" for the close chips and status lines.
    /// </summary>
    private static string Ago(TimeSpan t) => "in " + Formats.TimeLeft(t);
}
