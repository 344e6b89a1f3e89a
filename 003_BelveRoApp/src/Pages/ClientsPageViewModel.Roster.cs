/*
 * Runs the client roster page: it loads every known client into a sorted, filtered list and fills
 * a drawer for one chosen client with chips, lines, trips, contracts, calendar, complaint and
 * assistant blocks. OnNavigatedToAsync drives one whole pass. It starts the client list, readiness
 * and rival-offer loads together, sorts the rows into _all, filters them, fills the business
 * cards, loads firms, then shows the wanted client and maybe a firm. Each slow load carries the
 * pass number from NextLoad and drops its result once Superseded reports a newer pass; the drawer
 * uses its own counter, _showing, the same way. Answering a complaint or a rival's offer calls the
 * service, then redraws or reloads so the page shows the new state.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Economy;
using BelveRo.Core.Reputation;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>The client roster: the people who fly you - who they are, what they value,
/// what they've done to you and how loyal they are, over the tracking sort, the view whose name a chipped link
/// opens (a client's card, a firm's page), or one named by its bare id, in the drawer.</summary>
public sealed partial class ClientsPageViewModel : PageViewModel
{
    /// <summary>
    /// Drawer lists for the shown client; ShowAsync clears every one of them at the start of each
    /// show before refilling.
    /// </summary>
    public ObservableCollection<Chip> InterestChips { get; } = new();
    public ObservableCollection<KnownLine> KnownLines { get; } = new();
    public ObservableCollection<KnownLine> IntelLines { get; } = new();
    /// <summary>
    /// Computed from the count, so the binding only updates when
    /// OnPropertyChanged(nameof(HasIntel)) is raised, which ShowAsync does in its finally block;
    /// the other Has* flags work the same way.
    /// </summary>
    public bool HasIntel => IntelLines.Count > 0;
    public ObservableCollection<KnownLine> LifeLines { get; } = new();
    public bool HasLife => LifeLines.Count > 0;
    public ObservableCollection<TieLine> TieLines { get; } = new();
    public ObservableCollection<KnownLine> MemoryLines { get; } = new();
    public bool HasMemory => MemoryLines.Count > 0;
    public ObservableCollection<ClientTripRow> Trips { get; } = new();
    public ObservableCollection<ClientTripRow> OpenJobs { get; } = new();
    public ObservableCollection<ClientTripRow> Contracts { get; } = new();
    public bool HasContracts => Contracts.Count > 0;
    public ObservableCollection<ClientTripRow> Calendar { get; } = new();
    public bool HasCalendar => Calendar.Count > 0;
    public bool HasTies => TieLines.Count > 0;
    public bool HasTrips => Trips.Count > 0;
    public bool HasOpenJobs => OpenJobs.Count > 0;
    /// <summary>
    /// Choices for the Who filter; Pick keeps at most one picked group label here, swapping out the
    /// previous one.
    /// </summary>
    public ObservableCollection<string> WhoChoices { get; } = new();

    /// <summary>What a chipped link over several people left on the bar - their ids in the list's sort, the line under them.</summary>
    private void Pick(IReadOnlyList<System.Guid> ids, string label)
    {
        // Picking group "B" after group "A" removes "A", so an earlier pick doesn't pile up on the
        // list.
        if (_picked is { } held && held.Label != label) WhoChoices.Remove(held.Label);
        // Held as a set for quick membership checks when filtering; duplicate ids collapse into
        // one.
        _picked = (new HashSet<System.Guid>(ids), label);
        if (!WhoChoices.Contains(label)) WhoChoices.Add(label);
        // Who is set before Filter so the roster is filtered by the new group straight away.
        Who = label;
        Filter();
    }

    /// <summary>
    /// Any Sort value other than the two named ones falls to the default: clients not lost come
    /// first (false sorts before true), then higher loyalty, then name, so a lost client at loyalty
    /// 80 lists after an active one at 10.
    /// </summary>
    private List<ClientListRow> Sorted(IEnumerable<ClientListRow> rows) =>
        Sort switch
        {
            "By name"                => rows.OrderBy(r => r.Name).ToList(),
            "By trips with you"      => rows.OrderByDescending(r => r.Summary.TripsFlown).ThenBy(r => r.Name).ToList(),
            _                        => rows.OrderBy(r => r.IsLost).ThenByDescending(r => r.LoyaltyValue).ThenBy(r => r.Name).ToList()
        };

    /// <summary>The view whose name a chipped link carries - opens that card, first firm, or the firm's page.</summary>
    public override void OpenView(string view)
    {
        // A firm link is the prefix followed by a Guid; the firm is only stored here and opened
        // once OnNavigatedToAsync has loaded the firms. If the rest doesn't parse, the view falls
        // through to the checks below.
        if (view.StartsWith(FirmLinkPrefix, StringComparison.Ordinal) && System.Guid.TryParse(view[FirmLinkPrefix.Length..], out var firm))
        {
            _wantedFirm = firm;
            return;
        }
        // The firms list needs no id, so it switches at once.
        if (view == FirmsView)
        {
            View = FirmsView;
            return;
        }
        // A business group's people, by their ids.
        if (DrawChips.ReadClientsView(view) is (var ids, var label))
        {
            // Pick sets the Who filter and refilters right away, before the drawer changes.
            Pick(ids, label);
            // The first id in the group's order becomes the client the next pass opens.
            _wanted = ids[0];
            // Leaves the firm views so the opened client's drawer is actually visible.
            if (View is FirmsView or FirmView) View = "Clients";
        }
        else if (System.Guid.TryParse(view, out var id))
        {
            // A bare Guid is taken as one client's id; a view matching none of these branches
            // changes nothing.
            _wanted = id;
            if (View is FirmsView or FirmView) View = "Clients";
        }
    }

    public override async System.Threading.Tasks.Task OnNavigatedToAsync()
    {
        // One pass builds wholly or none of it: the person a chip points at has to be showing by the time the drawer
        // opens, and every slow load is told when an older one of its own has been overtaken, so none of them lands
        // on what the next pass is showing.
        _loyaltyByTrip = null; // fetched fresh below - a quote taken or a move flown since is needed, not one from before
        // The number every Superseded check below compares against.
        var load = NextLoad();
        // All three loads start before any await, so they run side by side.
        var known = _clients.KnownAsync();
        var ready = ReadyAsync(load);
        var offers = LoadRivalOffersAsync(load);
        Observe(ready, offers);
        try
        {
            var rows = await known;
            // An overtaken pass returns without touching the page, leaving it to the newer one.
            if (Superseded(load)) return;
            CardPrints.Know(rows);
            // Sorted once here; Filter and FillCards both work from _all.
            _all = Sorted(rows.Select(ListRow));
            Message = "";
        }
        catch (Exception ex)
        {
            // Checked before logging so only the current pass reports its failure.
            if (Superseded(load)) return;
            _logger.LogError(ex, "Loading the clients failed");
            Message = "Couldn't load your clients: " + ex.Message;
            // An empty list on failure keeps the later _all! uses from meeting null, and Filter
            // still runs to clear the roster.
            _all = new();
        }
        Filter();
        // FillCards waits for readiness, which was started alongside the client list.
        await ready;
        if (Superseded(load)) return;
        FillCards();
        // LoadRivalOffersAsync catches its own failures, so awaiting it can't stop the firms and
        // drawer from loading.
        await offers;
        await LoadFirmsAsync(load);
        if (Superseded(load)) return;
        // Order of choice: a chipped link's client, else the one already showing, else the first
        // row; with an empty roster this is null and ShowAsync leaves the drawer empty.
        var wanted = _wanted ?? _shown ?? _all!.FirstOrDefault()?.Id;
        // Cleared so a later pass doesn't reopen the linked client over the player's own choice.
        _wanted = null;
        await ShowAsync(wanted);
        // A chipped link to a firm's page opens that firm once the page has loaded; otherwise a firm already
        // open on the Firm view is shown again.
        if (_wantedFirm is { } firm)
        {
            // Cleared before showing so the link opens its firm only once.
            _wantedFirm = null;
            await ShowFirmAsync(firm);
        }
        else if (View == FirmView && _shownFirm is { } opened) await ShowFirmAsync(opened);
    }

    /// <summary>
    /// A null row clears the drawer through ShowAsync.
    /// </summary>
    [RelayCommand]
    private Task SelectAsync(ClientListRow? row) => ShowAsync(row?.Id);

    /// <summary>Asks for the carrier's open approaches to its clients. Polite - a failure just leaves the list
    /// off the page - and gone when the world is newer than the page (the toolbar's rebuild).</summary>
    private async Task LoadRivalOffersAsync(int load)
    {
        // Starts empty so a missing _rivals or a failed read leaves no offers showing.
        IReadOnlyList<RivalOfferRow> read = Array.Empty<RivalOfferRow>();
        if (_rivals is not null)
        {
            try { read = (await _rivals.ListAsync()).Select(RivalOfferRow.From).ToList(); }
            catch (Exception ex) { _logger.LogWarning(ex, "Loading the rivals' offers failed"); }
        }
        // Even an empty or failed read replaces the list, as long as this pass is still current.
        if (Superseded(load)) return;
        RivalOffers.Clear();
        foreach (var row in read) RivalOffers.Add(row);
        // HasRivalOffers is computed from the list, so it is raised by hand after refilling.
        OnPropertyChanged(nameof(HasRivalOffers));
    }

    /// <summary>
    /// The three buttons share one path and differ only in the answer sent.
    /// </summary>
    [RelayCommand] private Task MatchOfferAsync(RivalOfferRow? offer) => AnswerOfferAsync(offer, RivalAnswer.Match);
    [RelayCommand] private Task SweetenOfferAsync(RivalOfferRow? offer) => AnswerOfferAsync(offer, RivalAnswer.Sweeten);
    [RelayCommand] private Task LetGoOfferAsync(RivalOfferRow? offer) => AnswerOfferAsync(offer, RivalAnswer.LetGo);

    private async Task AnswerOfferAsync(RivalOfferRow? offer, RivalAnswer answer)
    {
        // A null offer or no _rivals does nothing at all, not even a reload.
        if (offer is null || _rivals is null) return;
        string said;
        // Both the service's own line and a failure's text end up in said, shown after the reload.
        try { said = (await _rivals.DecideAsync(offer.Id, answer)).Message; }
        catch (Exception ex) { _logger.LogError(ex, "Answering a rival's offer failed"); said = "Couldn't answer the offer: " + ex.Message; }
        // A full pass rather than a local edit, so the offers, loyalty readings and drawer all
        // reflect the answer.
        await OnNavigatedToAsync();
        // After the reload, not before: a wiped bar would otherwise wipe the answer's own line.
        Message = said;
    }

    /// <summary>
    /// Leaves this page for the charter board.
    /// </summary>
    [RelayCommand] private void OpenBoard() => _navigator.To<CharterBoardPageViewModel>();
    [RelayCommand]
    private async Task OpenCardAsync(BusinessCard? card)
    {
        // Switches back to the client view first so the card's client is visible once shown.
        if (card is null) return; View = "Clients";
        await ShowAsync(card.Id);
    }

    /// <summary>
    /// Builds a card for each client who handed one over or for whom SawOwnCard holds; those with
    /// SawOwnCard first, then the most recently received card (no date counts as oldest via
    /// DateTime.MinValue), then higher loyalty.
    /// </summary>
    private void FillCards()
    {
        Cards.Clear();
        // The status chip checks dormancy first, so a dormant client shows "Won't fly with you"
        // even if SawOwnCard is true; an empty role falls back to the group line, and 1 trip reads
        // "1 trip" while 3 read "3 trips".
        foreach (var c in _all!.Select(r => r.Summary).Where(s => s.CardCollectedUtc is not null || SawOwnCard(s))
                     .OrderByDescending(s => SawOwnCard(s)).ThenByDescending(s => s.CardCollectedUtc ?? DateTime.MinValue)
                     .ThenByDescending(s => s.Loyalty))
            Cards.Add(new BusinessCard(c.Id, CardDesigns.For(c.Id, c.Company, c.Name), c.Name,
                                       c.Role.Length == 0 ? Group(c.Group) : RoleLine(c.Role, c.Industry),
                                       c.HomeIcao.Length > 0 ? c.HomeIcao : "", Tones.ClientGroup(c.Group),
                                       c.IsDormant ? new Chip("Won't fly with you", "Bad", "IconClose") :
                                       SawOwnCard(c) ? new Chip($"Loyal · {c.Loyalty:0}", "Good", "IconHeart") :
                                       new Chip($"Loyalty lapsed · {c.Loyalty:0}", "Warn"),
                                       "“" + (c.CardWords ?? LoyalWords.Say(null, c.Id, c.Group)) + "”",
                                       (c.CardCollectedUtc is { } got ? "Card received " + got.ToString("d MMM yyyy", Formats.Usd)
                                            : "Loyal before the cards began") + $"  ·  {c.TripsFlown} trip{(c.TripsFlown == 1 ? "" : "s")} with you", PlayChip(c.Id)));
        // Groups are built from Cards, so this must come after the loop.
        FillCardGroups();
        // Blank when there are no cards; otherwise "1 card", "2 cards".
        CardsCount = Cards.Count == 0 ? "" : $"{Cards.Count} card{(Cards.Count == 1 ? "" : "s")}";
        // The empty state appears only with no cards, naming the loyalty threshold _reputation.LoyalAt.
        CardsEmptyView = Cards.Count == 0
            ? new EmptyState("IconHeart", $"No business cards yet. Fly a client well, trip after trip: at loyalty {_reputation.LoyalAt:0} they book you directly and give you their card.")
            : null;
    }

    /// <summary>
    /// Only Vip is spelled out; any other group uses its enum name, as in "{group} client".
    /// </summary>
    private static string Group(BelveRo.Core.Domain.ClientGroup group) => group == BelveRo.Core.Domain.ClientGroup.Vip ? "VIP client" : $"{group} client";

    private async Task ShowAsync(System.Guid? id)
    {
        // Each call takes a new number; every await below compares it with _showing so a slower,
        // older show never fills the drawer of a newer one.
        var show = ++_showing;
        // Marks only the matching row selected; a null id unselects every row.
        foreach (var row in _all!) row.IsSelected = id is { } x && row.Id == x;
        _shown = id;
        // Everything is cleared before any early return, so switching clients never leaves the
        // last one's lines on screen.
        foreach (var list in new System.Collections.IList[] { HeaderChips, Stats, InterestChips, KnownLines, TieLines,
            MemoryLines, Trips, OpenJobs, Contracts, Calendar, Plays, IntelLines, LifeLines }) list.Clear();
        HasCard = false;
        Complaint(null);
        ShowGestures(null);
        Assistant = null;
        SelectedCard = null; NoCardNote = CardQuote = CardRole = "";
        // A null id ends with an empty drawer and HasCard false.
        if (id is not { } clientId) return;
        try
        {
            var card = await _clients.CardAsync(clientId);
            if (card is null || show != _showing) return;    // the client has gone, or another was asked for meanwhile
            await LoyaltyByTripAsync();                       // the drawer's per-trip reading, once per open
            // Checked again because the loyalty fetch awaited.
            if (show != _showing) return;
            Fill(card); Ties(card);
            // What they remember of you, in the people's own words, freshest last.
            foreach (var line in MemoryRows(card.Memory)) MemoryLines.Add(line);
            Complaint(card.Complaint);
            // What the people and the town say, and what schedule they keep.
            foreach (var row in card.Intel ?? Array.Empty<BelveRo.Core.Clients.IntelRow>())
                IntelLines.Add(new KnownLine(row.Label, row.Text, row.Label is "Coming up" or "Prepare", "", false));
            foreach (var row in card.Life ?? Array.Empty<BelveRo.Core.Clients.IntelRow>())
                LifeLines.Add(new KnownLine(row.Label, row.Text, false, "", false));
            // Rapport is added only when it has text.
            if (card.Rapport is { Length: > 0 } rapport) IntelLines.Add(new KnownLine("Rapport", rapport, false, "", false));
            ShowGestures(card.Gestures);
            // The place is appended except for second homes, and any kind not listed falls to the
            // "Second home" chip.
            foreach (var date in card.Calendar ?? Array.Empty<BelveRo.Core.Clients.ClientDate>())
                Calendar.Add(new ClientTripRow(date.WhenUtc.ToString("ddd dd MMM", Formats.Usd),
                    date.Title + (date.AirportIcao is { } place && date.Kind != BelveRo.Core.Clients.ClientDateKind.SeasonMove ? "  ·  " + place : ""), "",
                    date.Kind switch { BelveRo.Core.Clients.ClientDateKind.TeamGame => new Chip("Their team", "Info"),
                                       BelveRo.Core.Clients.ClientDateKind.Event => new Chip("They follow it", "Info"),
                                       BelveRo.Core.Clients.ClientDateKind.Business => new Chip("Business", "Info"),
                                       BelveRo.Core.Clients.ClientDateKind.Family => new Chip("Family", "Info"),
                                       BelveRo.Core.Clients.ClientDateKind.Appointment => new Chip("Appointment", "Muted"),
                                       _ => new Chip("Second home", "Muted") }, null));
            // The remaining blocks load one after another, each given the show number so a newer
            // show stops them landing.
            await ContractsAsync(clientId, show);
            await PlaysAsync(clientId, show);
            await LoadRegularAsync(clientId, show);
            await JetCardAsync(clientId, show);
            await LoadManagedAsync(clientId, show);
            await AssistantAsync(card, show);
            // HasCard is set only if no newer show began during the sub-loads.
            if (show != _showing) return;
            HasCard = true;
        }
        catch (Exception ex) { _logger.LogError(ex, "Loading the client failed"); Message = "Couldn't load the client: " + ex.Message; }
        finally
        {
            // Raised in finally so the Has* flags match the cleared or filled lists even after an
            // early return or an error.
            OnPropertyChanged(nameof(HasTies)); OnPropertyChanged(nameof(HasMemory));
            OnPropertyChanged(nameof(HasTrips)); OnPropertyChanged(nameof(HasOpenJobs)); OnPropertyChanged(nameof(HasContracts));
            OnPropertyChanged(nameof(HasCalendar)); OnPropertyChanged(nameof(HasIntel));
            OnPropertyChanged(nameof(HasLife)); OnPropertyChanged(nameof(HasPlays));
        }
    }

    /// <summary>This client's standing delegated work for their managed travellers (Assistant card). Guarded; a
    /// model without a trip ledger leaves the card off. Guarded by <paramref name="show"/> so a card asked for
    /// later isn't overwritten by this slower one.</summary>
    private async Task AssistantAsync(ClientCard card, int show)
    {
        // Without _trips, or for a client who isn't booked, the Assistant card stays off.
        if (_trips is null || !card.Booked) return;
        var vm = new AssistantCardViewModel(_trips, card.Client.Id, null, _logger);
        await vm.LoadAsync();
        if (show != _showing) return;
        // Kept only when the loaded card has content; otherwise the block stays hidden.
        Assistant = vm.HasCard ? vm : null;
    }

    /// <summary>The client's own contracts on the books with them: the pattern they fly (origin, destinations and the
    /// every-n spacing), when it runs, the flights already flown off it, and what it's worth a trip. Guarded; a
    /// model without a contract ledger leaves it empty. Guarded by <paramref name="show"/> so a colleague's contract doesn't
    /// land on this card.</summary>
    private async Task ContractsAsync(System.Guid clientId, int show)
    {
        if (_contracts is null) return;
        try
        {
            var now = AppClock.UtcNow;
            // Every contract is fetched, then narrowed to this client below.
            var all = (await _contracts.ListAsync()).Contracts;
            if (show != _showing) return;
            // Only this client's contracts that are mine or offered to me; others on the ledger
            // are skipped.
            foreach (var view in all.Where(v => v.Contract.ClientId == clientId && (v.IsMine || v.IsOfferedToMe)))
            {
                var c = view.Contract;
                // Anywhere reads "X season", Pattern uses its first pattern line or origin →
                // destination, and every other kind shows a round trip with ⇄.
                var route = c.Kind switch
                {
                    // The season has no order: the place they fly it is its whole shape.
                    BelveRo.Core.Domain.ContractKind.Season => c.OriginIcao + " season",
                    BelveRo.Core.Domain.ContractKind.Shuttle => view.Pattern.FirstOrDefault() ?? c.OriginIcao + " → " + c.DestinationIcao,
                    _ => c.OriginIcao + " ⇄ " + c.DestinationIcao
                };
                // An offer outranks status; active contracts show progress such as "3 of 10
                // flown", and other statuses are spelled in words, red only when Broken.
                var tone = view.IsOfferedToMe
                    ? new Chip(c.RenewalOfContractId is null ? "Offered to you" : "Renewal offered", "Direct")
                    : c.Status == BelveRo.Core.Domain.ContractStatus.Active
                        ? new Chip($"{c.FlownCount} of {c.Occurrences} flown", "Info")
                        : new Chip(Words(c.Status.ToString()), c.Status == BelveRo.Core.Domain.ContractStatus.Ended ? "Bad" : "Muted");
                // The shown end is the day before EndsUtc, so an end of 01 Jul 00:00 reads 30 Jun;
                // offer times are UTC, marked with Z.
                var span = view.IsOfferedToMe && c.OfferExpiresUtc is { } offerInto
                    ? $"Yours until {offerInto.ToString("ddd dd MMM HH:mm", Formats.Usd)}Z"
                    : c.StartsUtc.ToString("dd MMM", Formats.Usd) + " – " + c.EndsUtc.AddDays(-1).ToString("dd MMM yyyy", Formats.Usd);
                // A failure partway keeps the rows already added and only logs a warning.
                Contracts.Add(new ClientTripRow(span,
                    route + "  ·  " + view.Tag,
                    Usd.Text(c.PricePerOccurrence) + "/flight", tone,
                    new Chip(BelveRo.Core.Contracts.ContractRules.KindName(c.Kind), "Info", "IconRefresh"), null));
            }
        }
        catch (Exception ex) { _logger.LogWarning(ex, "The client's contracts failed to load"); }
    }

    /// <summary>Fills the card's complaint block for a complaint (null hides it).</summary>
    private void Complaint(ClientComplaintView? c)
    {
        // The flags are set even for null, so hiding a complaint also turns off its buttons.
        HasComplaint = c is not null;
        // Only a pending complaint can be answered.
        CanAnswerComplaint = c is { Answer: BelveRo.Core.Domain.ComplaintAnswer.Open };
        // Kept for AnswerComplaintAsync; null there makes the answer commands do nothing.
        _complaintId = c?.Id;
        if (c is null) return;
        ComplaintLine = c.Line;
        RefundText = $"Refund {Usd.Text(c.Refund)} now  ·  +{c.RefundLoyalty:0} loyalty";
        CreditText = $"Credit {Usd.Text(c.Credit)} on their next flight  ·  +{c.CreditLoyalty:0} loyalty";
        // A credit with money left and an end date shows what's left; otherwise it reads "used"
        // when nothing is left, else "now lapsed".
        ComplaintNote = c.Answer switch
        {
            BelveRo.Core.Domain.ComplaintAnswer.Open   => "Answer by " + c.AnswerByUtc.ToString("ddd dd MMM HH:mm", Formats.Usd) + "Z. Doing nothing is the default.",
            BelveRo.Core.Domain.ComplaintAnswer.Refund  => "You refunded them " + Usd.Text(c.Refund) + ".",
            BelveRo.Core.Domain.ComplaintAnswer.Credit =>
                c.CreditLeft > decimal.Zero && c.CreditUntilUtc is { } until
                    ? $"You gave them a credit: {Usd.Text(c.CreditLeft)} left for their next flight, until {until.ToString("dd MMM yyyy", Formats.Usd)}."
                    : "You gave them a credit of " + Usd.Text(c.Credit) + (c.CreditLeft <= decimal.Zero ? ", used" : ", now lapsed") + ".",
            _ => "Nothing was done about it."
        };
    }

    /// <summary>
    /// All three answers go through one path that sends the answer and redraws the card.
    /// </summary>
    [RelayCommand] private Task RefundComplaintAsync() => AnswerComplaintAsync(BelveRo.Core.Domain.ComplaintAnswer.Refund);
    [RelayCommand] private Task CreditComplaintAsync() => AnswerComplaintAsync(BelveRo.Core.Domain.ComplaintAnswer.Credit);
    [RelayCommand] private Task IgnoreComplaintAsync() => AnswerComplaintAsync(BelveRo.Core.Domain.ComplaintAnswer.Nothing);

    private async Task AnswerComplaintAsync(BelveRo.Core.Domain.ComplaintAnswer answer)
    {
        // Without a complaint showing, the commands do nothing.
        if (_complaintId is not { } id) return;
        try
        {
            Message = await _clients.AnswerComplaintAsync(id, answer) ?? ""; // voids quietly move on (used, stale, lapsed)
            await ShowAsync(_shown);               // the card reflects the answer and redraws the complaint's note
        }
        catch (Exception ex) { _logger.LogError(ex, "Answering the complaint failed"); Message = "Couldn't answer the complaint: " + ex.Message; }
    }

    /// <summary>
    /// Opens the charter board on its Contracts view.
    /// </summary>
    [RelayCommand] private void OpenContracts() => _navigator.To<CharterBoardPageViewModel>("Contracts");
}
