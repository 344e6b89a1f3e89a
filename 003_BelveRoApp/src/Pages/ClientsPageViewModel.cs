/*
 * Backs the clients page: it holds the rolodex rows, the player's own business cards, rival
 * offers, the open client's card plays and the firm, jet-card, managed-aircraft and regular-trip
 * panes as observable state for WPF binding. Only the client, reputation, navigator and logger
 * services are required; every other service may be null, and the readers shown here check their
 * own service and return early, so a missing one hides its feature rather than failing. Reads are
 * async and best-effort: failures are logged and leave empty state. A newer open or load makes an
 * older read's results be dropped, through _showing or Superseded.
 */
using System.Collections.ObjectModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Clients;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;
using BelveRo.Data;

namespace BelveRo.App.Pages;

public sealed partial class ClientsPageViewModel : PageViewModel
{
    private BelveRo.Data.IClientService _clients;
    private BelveRo.Core.Reputation.ReputationOptions _reputation;
    private Navigator _navigator;
    private Microsoft.Extensions.Logging.ILogger<ClientsPageViewModel> _logger;
    /// <summary>
    /// Null when the constructor wasn't given the service. PlaysAsync, ReadyAsync, PlayCardAsync
    /// and LoyaltyByTripAsync all test their service before using it.
    /// </summary>
    private BelveRo.Data.IContractService? _contracts;
    private BelveRo.Data.IReputationService? _standing;
    private BelveRo.Data.ICardPlayService? _cardPlays;
    private BelveRo.Data.IRivalOfferService? _rivals;
    private BelveRo.Data.IUndercutService? _undercut;
    private BelveRo.Data.IAirportService? _airports;
    private BelveRo.Data.IJetCardService? _jetCards;
    private BelveRo.Data.IManagementService? _managedAircraft;
    private BelveRo.Data.ITripService? _trips;

    // The plays the player can try on the open client. Best-effort: the buttons simply don't appear on a quiet save or a failed read, never an error shown over the page.
    public System.Collections.ObjectModel.ObservableCollection<CardPlayItem> Plays { get; } = new();

    public bool HasPlays => Plays.Count > 0;

    /// <summary>
    /// Ids of clients whose next play would be answered yes. ReadyAsync replaces the whole set
    /// rather than editing it, PlayCardAsync removes one id after a play, and PlayChip only reads
    /// it.
    /// </summary>
    private System.Collections.Generic.HashSet<System.Guid> _ready = new();

    // Read with each open, best-effort; a read overtaken by a later open is dropped, and a quiet save shows nothing.
    private async System.Threading.Tasks.Task PlaysAsync(System.Guid clientId, int show)
    {
        if (_cardPlays is null) return;
        try
        {
            var rows = await _cardPlays.ListAsync(clientId);
            // If _showing no longer equals the show this read started with, a later open has taken
            // over, and these rows are dropped instead of landing on another client's card.
            if (show != _showing) return;
            foreach (var row in rows) Plays.Add(new CardPlayItem(row));
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "Reading the card's plays failed");
        }
        finally
        {
            // HasPlays is computed from Plays.Count, so nothing else tells the view it changed.
            // This runs on success, on a dropped read and on failure alike.
            OnPropertyChanged(nameof(HasPlays));
        }
    }

    // A flag on the list: every client whose next card play would be answered yes right now. One batched read per load (asking one each would mean a read per client on the list), best-effort like the per-client Plays; a quiet save or a failed read simply shows none.
    private async System.Threading.Tasks.Task ReadyAsync(int load)
    {
        if (_cardPlays is null) return;
        try
        {
            var ready = await _cardPlays.ReadyAsync();
            // A stale load leaves the current set alone. A fresh set is built and swapped in
            // whole, so PlayChip never sees one half filled; duplicate ids collapse in the
            // HashSet.
            if (!Superseded(load))
            { 
                var lookup = new System.Collections.Generic.HashSet<System.Guid>();
                foreach (var id in ready) lookup.Add(id);
                _ready = lookup;
            }
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "Reading the cards' plays failed");
            // A failed current load clears every flag, so no row keeps a chip from an earlier
            // load. A stale failure changes nothing.
            if (!Superseded(load)) _ready = new System.Collections.Generic.HashSet<System.Guid>();
        }
    }

    // The green chip a client row wears when a quiet read said he'd currently answer a play yes (offering a trip, asking for an introduction or a vouch); null beside everyone else, which is most of them. Built only from _ready, never a fresh read per row.
    private BelveRo.Data.Views.Chip? PlayChip(System.Guid clientId) =>
        _ready.Contains(clientId) ? new("Play ready", "Accent", "", "Open the client to offer a trip, ask for an introduction or a vouch") : null;

    // Press on a card's play: the service answers, and the card shows the answer in its tone; a played card clears the client's list flag.
    [RelayCommand]
    private async System.Threading.Tasks.Task PlayCardAsync(CardPlayItem? item)
    {
        // Nothing happens without the service, a card, a playable card or an open client. The play
        // always targets _shown, the open client, not a client carried on the item.
        if (_cardPlays is null || item is null || !item.CanPlay || _shown is not { } clientId) return;
        try
        {
            var result = await _cardPlays.PlayAsync(clientId, item.Row.Play, item.Row.TenderId);
            item.Answer = result.Line;
            // Not played shows Warn, played with a yes shows Good, and played with a no shows
            // Muted.
            item.AnswerTone = !result.Played ? "Warn" : result.Yes ? "Good" : "Muted";
            if (!result.Played) return;
            // Any played card clears the client's flag, whether the answer was yes or no. A card
            // that wasn't played leaves the flag as it was.
            _ready.Remove(clientId);
            if (result.Yes && item.Row.Play == CardPlay.OfferTrip)
                Message = "The trip is on your Charter board, Direct bookings.";
        }
        catch (System.Exception ex)
        {
            _logger.LogError(ex, "Playing the card failed");
            // The exception's own message is shown to the player on the page's Message line.
            Message = "Couldn't ask them: " + ex.Message;
        }
    }

    /// <summary>
    /// Every service after logger is optional and defaults to null.
    /// </summary>
    public ClientsPageViewModel(BelveRo.Data.IClientService clients,
        BelveRo.Core.Reputation.ReputationOptions reputation, Navigator navigator,
        Microsoft.Extensions.Logging.ILogger<ClientsPageViewModel> logger,
        BelveRo.Data.IContractService? contracts = null, BelveRo.Data.IReputationService? standing = null, BelveRo.Data.ICardPlayService? cardPlays = null, BelveRo.Data.IRivalOfferService? rivals = null, BelveRo.Data.IUndercutService? undercut = null, BelveRo.Data.IAirportService? airports = null, BelveRo.Data.IJetCardService? jetCards = null, BelveRo.Data.IManagementService? managedAircraft = null, BelveRo.Data.ITripService? trips = null)
    {
        _clients = clients;
        _reputation = reputation;
        _navigator = navigator;
        _logger = logger;
        _contracts = contracts;
        _standing = standing;
        _cardPlays = cardPlays;
        _rivals = rivals;
        _undercut = undercut;
        _airports = airports;
        _jetCards = jetCards;
        _managedAircraft = managedAircraft;
        _trips = trips;
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasAssistant))]
    private AssistantCardViewModel? _assistant;
    public bool HasAssistant => Assistant is not null;

    /// <summary>Per trip, the loyalty it moved and where loyalty stood after; read once and kept.</summary>
    private System.Collections.Generic.IReadOnlyDictionary<System.Guid, (double Delta, double After)>? _loyaltyByTrip;
    /// <summary>
    /// Math.Round uses banker's rounding, so a delta of ±0.5 also counts as no change. Example:
    /// delta 0.4, after 62.7 gives a Muted "Loyalty 63". Delta −2.6, after 40.2 gives "Loyalty −3 →
    /// 40" in Warn, drawn with a typographic minus.
    /// </summary>
    internal static BelveRo.Data.Views.Chip? LoyaltyChip(double delta, double after) =>
        System.Math.Round(delta) == 0 ? new BelveRo.Data.Views.Chip($"Loyalty {after:0}", "Muted") :
        new BelveRo.Data.Views.Chip($"Loyalty {(delta > 0 ? "+" : "−")}{System.Math.Abs(delta):0} → {after:0}", delta > 0 ? "Good" : "Warn");
    private async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyDictionary<System.Guid, (double Delta, double After)>> LoyaltyByTripAsync()
    {
        // Once set, the dictionary is returned on every later call without another read, for as
        // long as the field holds it.
        if (_loyaltyByTrip is { } cache) return cache;
        // Without the reputation service the empty result is cached too, so later calls skip this
        // check.
        if (_standing is null) return _loyaltyByTrip = new System.Collections.Generic.Dictionary<System.Guid, (double, double)>();
        try
        {
            var log = (await _standing.StateAsync()).Recent;
            // Only entries carrying a trip, a delta and an after value count. Deltas are summed
            // per trip, and After comes from the latest entry by OccurredUtc. Example: +3 at 10:00
            // (after 50) and −1 at 11:00 (after 49) give (2, 49).
            return _loyaltyByTrip = log.Where(e => e is { TripId: not null, LoyaltyDelta: not null, LoyaltyAfter: not null })
                .GroupBy(e => e.TripId!.Value).ToDictionary(g => g.Key, g =>
                    (g.Sum(e => e.LoyaltyDelta!.Value), g.OrderBy(e => e.OccurredUtc).Last().LoyaltyAfter!.Value));
        }
        catch (System.Exception ex)
        {
            _logger.LogDebug(ex, "The standing changes for the loyalty by trip couldn't be read");
            // A failed read is cached as empty as well, so later calls return no loyalty rather
            // than retry.
            return _loyaltyByTrip = new System.Collections.Generic.Dictionary<System.Guid, (double Delta, double After)>();
        }
    }

    public override string Title => "Clients";
    public override string Section => "Company";
    public override bool QuietWhenReadOnly => true;
    public override string Icon => "IconHandshake";
    public override string Subtitle => "Who you fly, and what you've learned of them";
    public override string Placeholder => "";

    /// <summary>The rolodex cards, already searched and sorted.</summary>
    public ObservableCollection<ClientListRow> Rows { get; } = new();

    private System.Collections.Generic.List<ClientListRow> _all = new();

    [ObservableProperty] private string _search = "";

    /// <summary>The ranking orders the Sort control offers.</summary>
    public IReadOnlyList<string> Sorts { get; } = ["By loyalty", "By name", "By trips with you"];

    /// <summary>
    /// Starts on the first entry of Sorts.
    /// </summary>
    [ObservableProperty] private string _sort = "By loyalty";
    [ObservableProperty] private string _message = "";
    [ObservableProperty] private EmptyState? _emptyView;

    /// <summary>The pane being shown: Cards, Clients (the rolodex proper) or the Firms board.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsCards), nameof(IsClients), nameof(IsFirms), nameof(IsFirm), nameof(IsFirmsTab))]
    private string _view = "Clients";

    /// <summary>Which pane is showing: Cards (his own business cards) or Clients (Lannetro's rolodex).</summary>
    public bool IsCards => View == "Cards";
    /// <summary>
    /// This is the fallback pane. Any View other than Cards, Firms or Firm counts as Clients,
    /// including an unexpected string.
    /// </summary>
    public bool IsClients => View is not "Cards" and not FirmsView and not FirmView;

    // His own business cards.
    public ObservableCollection<BusinessCard> Cards { get; } = new();

    /// <summary>Rival offers on his clients, from the IRivalOfferService read; empty on a quiet save.</summary>
    public ObservableCollection<RivalOfferRow> RivalOffers { get; } = new();
    /// <summary>
    /// Computed from the count, so changes to RivalOffers don't raise it. Like HasPlays, it needs
    /// an explicit OnPropertyChanged after the collection is filled.
    /// </summary>
    public bool HasRivalOffers => RivalOffers.Count > 0;

    public bool HasSelectedCard => SelectedCard is not null;

    [ObservableProperty] private EmptyState? _cardsEmptyView;
    [ObservableProperty] private string _cardsCount = "";
    [ObservableProperty] private bool _hasCard;
    [ObservableProperty] private string _cardName = "";
    /// <summary>
    /// Setting SelectedCard also raises HasSelectedCard, which is computed from it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasSelectedCard))] private BusinessCard? _selectedCard;
    [ObservableProperty] private string _noCardNote = "";
    [ObservableProperty] private string _cardQuote = "";
    [ObservableProperty] private string _cardRole = "";
    [ObservableProperty] private string _listCount = "";
    [ObservableProperty] private string _cardLine = "";
    [ObservableProperty] private string _cardInitials = "";
    [ObservableProperty] private string _cardTone = "Muted";
    [ObservableProperty] private string _cardWords = "";
    [ObservableProperty] private string _cardWordsNote = "";
    [ObservableProperty] private string _interestsNote = "";
    public ObservableCollection<BelveRo.Data.Views.Chip> HeaderChips { get; } = new();
    public ObservableCollection<Stat> Stats { get; } = new();

    [ObservableProperty] private bool _hasComplaint;
    [ObservableProperty] private bool _canAnswerComplaint;
    [ObservableProperty] private string _complaintLine = "";
    [ObservableProperty] private string _complaintNote = "";
    [ObservableProperty] private string _refundText = "";
    [ObservableProperty] private string _creditText = "";
    private System.Guid? _complaintId;

    private System.Guid? _wanted;
    /// <summary>
    /// The client whose card is open. PlayCardAsync plays against it and does nothing while it is
    /// null.
    /// </summary>
    private System.Guid? _shown;
    [ObservableProperty] private string _who = "Everyone";

    private (System.Collections.Generic.HashSet<System.Guid> Ids, string Label)? _picked;
    /// <summary>
    /// Compared with the show argument in PlaysAsync to tell a current read from an overtaken one.
    /// </summary>
    private int _showing;
    /// <summary>
    /// IsClients compares View against these exact strings, so View must use them for the firm
    /// panes to count as anything but Clients.
    /// </summary>
    public const string FirmsView = "Firms";
    public const string FirmView = "Firm";
    public const string FirmLinkPrefix = "firm:";
    public const string NotLearned = "Not learned yet";
    private System.Nullable<System.Guid> _wantedFirm;
    private System.Nullable<System.Guid> _shownFirm;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    private bool _hasFirms;
    [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    private EmptyState? _firmsEmptyView;
    [CommunityToolkit.Mvvm.ComponentModel.ObservablePropertyAttribute]
    private string _firmsCount = "";
    private EarthPlace? _clientPlace;
    [ObservableProperty] private string _firmName = "";
    [ObservableProperty] private string _firmWhat = "";
    [ObservableProperty] private string _firmWhere = "";
    [ObservableProperty] private string _firmNextMark = "";
    [ObservableProperty] private string _firmRisk = "";
    [ObservableProperty] private string _firmMessage = "";
    /// <summary>
    /// Setting FirmMark also raises HasFirmMark.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasFirmMark))]
    private FirmMark? _firmMark;
    private int _firmSeq;
    private BelveRo.Data.FirmView? _firm;
    /// <summary>
    /// Starts as an empty dictionary rather than null, so it can be looked up before anything is
    /// assigned.
    /// </summary>
    private System.Collections.Generic.IReadOnlyDictionary<string, BelveRo.Data.AirportInfo> _firmAt = new System.Collections.Generic.Dictionary<string, BelveRo.Data.AirportInfo>();
    private bool _firmRead;
    private BelveRo.App.Controls.EarthOpening? _firmOpen;
    [ObservableProperty] private bool _hasJetCard;
    [ObservableProperty] private bool _jetCardOffered;
    [ObservableProperty] private string _jetCardText = "";
    [ObservableProperty] private string _jetCardNote = "";
    [ObservableProperty] private System.Collections.Generic.IReadOnlyList<Fact> _jetCardFacts = System.Array.Empty<Fact>();
    private System.Guid? _jetCardId;
    /// <summary>
    /// Holds a jet-card row together with its terms as one value, or null when there is none.
    /// </summary>
    private (JetCardRow Card, JetCardTerms Terms)? _offer;
    [ObservableProperty] private bool _hasManaged;
    [ObservableProperty] private bool _managedOffered;
    [ObservableProperty] private bool _managedHeld;
    [ObservableProperty] private bool _managedForSale;
    [ObservableProperty] private string _managedText = "";
    [ObservableProperty] private string _managedNote = "";
    private System.Guid? _managedId;
    /// <summary>
    /// The regular-trip pane uses the same pattern as the jet-card and managed-aircraft blocks
    /// above: a Has flag, a text, a note and a flag for whether an offer can be made.
    /// </summary>
    [ObservableProperty] private bool _hasRegular;
    [ObservableProperty] private bool _canOfferRegular;
    [ObservableProperty] private string _regularText = "";
    [ObservableProperty] private string _regularNote = "";
    private double _regularDiscount;
}
