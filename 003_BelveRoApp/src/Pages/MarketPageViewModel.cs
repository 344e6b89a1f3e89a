/*
 * Drives the aircraft market screen, which offers used listings, factory-new types and nearby
 * rentals. LoadAsync fetches the cash balance, listings, types, rental offers and the player's
 * location concurrently, then builds three unfiltered row lists. Filter cuts those lists down by
 * the search text and dropdowns and pages them. It then refills the Used, New and Rentals
 * collections, the flattened Listings feed, the header count and the map. Every filter or sort
 * change resets paging before filtering, and every change to delivery, payment method or lease
 * term asks for a fresh quote. The comparison panel is rebuilt from a capped list of picked rows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Tracking;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// The aircraft market: used aircraft to buy, finance or lease, new aircraft to order from the
/// factory, and aircraft nearby to rent.
/// </summary>
public sealed partial class MarketPageViewModel(
    ToastService toasts,
    IFleetService fleet,
    FleetOptions options,
    ICharterBoardService board,
    ICompanyService companies,
    IFlightLogStore logs,
    Microsoft.Extensions.Logging.ILogger<MarketPageViewModel> logger,
    ILedgerService ledger,
    CabinOptions cabin)
    : PageViewModel
{
    /// <summary>
    /// Matches the listing's entries when it is updated: rows by identity, headings and the
    /// like by value.
    /// </summary>
    private static readonly IEqualityComparer<object> SameListing = EqualityComparer<object>.Create(
            (a, b) => a is MarketRow || b is MarketRow
                ? a == b
                : Equals(a, b),
            o => o is MarketRow ? System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o) : o.GetHashCode());
    /// <summary>
    /// Built on the first Filter and reused after that, so every rebuild of the rentals heading
    /// gets the same list instance.
    /// </summary>
    private IReadOnlyList<Rule>? _rentalPoints;

    /// <summary>
    /// Every rental row from the last load, ordered by distance. Filter only narrows this list and
    /// never reorders it.
    /// </summary>
    private IReadOnlyList<MarketRow> _allRentals = [];

    /// <summary>
    /// Whether the selection is a rental rather than an aircraft for sale: a rental has no
    /// delivery to arrange and no payment method, so the screen reshapes around that.
    /// </summary>
    [ObservableProperty]
    public partial bool SelectedIsRental { get; set; }

    /// <summary>
    /// Every used listing from the last load, unfiltered. Filter derives the visible Used
    /// collection from it.
    /// </summary>
    private IReadOnlyList<MarketRow> _allUsed = [];
    /// <summary>
    /// Every factory-new type from the last load, unfiltered.
    /// </summary>
    private IReadOnlyList<MarketRow> _allNew = [];
    /// <summary>
    /// The current pick. After a reload it is matched back to a rebuilt row with IsSameItem, and it
    /// drives the highlight, the map marker and the quote.
    /// </summary>
    private MarketRow? _selected;

    /// <summary>Filters the listings.</summary>
    [ObservableProperty]
    public partial string Search { get; set; } = "";

    /// <summary>A note on the last action.</summary>
    [ObservableProperty]
    public partial string Status { get; set; } = "";

    /// <summary>The selected aircraft, named.</summary>
    [ObservableProperty]
    public partial string SelectedTitle { get; set; } = "";

    /// <summary>Whether there is a selected listing.</summary>
    [ObservableProperty]
    public partial bool HasSelection { get; set; }

    [ObservableProperty]
    public partial string SelectedKind { get; set; } = "";

    /// <summary>The selected aircraft, including the sim model it is listed with.</summary>
    [ObservableProperty]
    public partial string SelectedName { get; set; } = "";

    [ObservableProperty]
    public partial string SelectedDetail { get; set; } = "";

    /// <summary>The note shown when the selected aircraft has no sim model.</summary>
    [ObservableProperty]
    public partial string SelectedNoModelNote { get; set; } = "";

    [ObservableProperty]
    public partial string SelectedWhere { get; set; } = "";

    [ObservableProperty]
    public partial string SelectedPrice { get; set; } = "";

    /// <summary>
    /// Switches BuyLabel between "Buy it" for a used listing and "Order it" for a new one.
    /// </summary>
    [ObservableProperty]
    public partial bool SelectedIsUsed { get; set; }

    /// <summary>The airport the aircraft is delivered to.</summary>
    [ObservableProperty]
    public partial string DeliverTo { get; set; } = "";

    /// <summary>Whether the buyer collects the aircraft rather than having it delivered.</summary>
    [ObservableProperty]
    public partial bool CollectMyself { get; set; }

    /// <summary>
    /// Cleared when a reload finds the picked aircraft gone.
    /// </summary>
    [ObservableProperty]
    public partial string QuoteText { get; set; } = "";

    /// <summary>How the aircraft is paid for.</summary>
    [ObservableProperty]
    public partial string Method { get; set; } = "Cash";

    /// <summary>How long a lease or lease to buy runs.</summary>
    [ObservableProperty]
    public partial int LeaseYears { get; set; }

    /// <summary>Filter: a floor on the seats.</summary>
    [ObservableProperty]
    public partial string SeatFilter { get; set; } = "Any seats";

    /// <summary>Filter: whether and where there is a sim model to fly.</summary>
    [ObservableProperty]
    public partial string SimFilter { get; set; } = "Any sim model";

    /// <summary>Filter: a floor on the aircraft's own range, in nm.</summary>
    [ObservableProperty]
    public partial string RangeFilter { get; set; } = "Any range";

    /// <summary>Filter: a ceiling on the aircraft's age in years.</summary>
    [ObservableProperty]
    public partial string AgeFilter { get; set; } = "Any age";

    /// <summary>
    /// A ceiling on the asking price. Rentals are exempt from it in Filter.
    /// </summary>
    [ObservableProperty]
    public partial string PriceFilter { get; set; } = "Any price";

    /// <summary>
    /// Applies to used and new rows only. Rentals keep their distance order whatever is picked
    /// here.
    /// </summary>
    [ObservableProperty]
    public partial string Sort { get; set; } = "Nearest first";

    /// <summary>
    /// The airfield treated as "you": the origin for every distance, the "You" pin on the map and
    /// the default DeliverTo. It is set on each load from DefaultDestinationAsync.
    /// </summary>
    private string _here = "";

    /// <summary>Each airfield's position, for distances and the map.</summary>
    private IReadOnlyDictionary<string, (double Lat, double Lon)> _positions = new Dictionary<string, (double Lat, double Lon)>();

    /// <summary>Only the aircraft this company can pay for, or put down a loan or lease deposit on, with the cash on hand.</summary>
    [ObservableProperty]
    public partial bool AffordableOnly { get; set; }

    /// <summary>Up to this many offers can be set against one another at once.</summary>
    private const int MaxCompared = 3;

    /// <summary>
    /// Oldest first. When the list is full, the head is the row dropped to make room for a new one.
    /// </summary>
    private readonly List<MarketRow> _compared = [];

    [ObservableProperty]
    public partial string CompareTitle { get; set; } = "";

    /// <summary>"Show 40 more" beneath each list. A market that opens with the whole pre-owned
    /// fleet in one scroll is too much to consider.</summary>
    private const int Page = 40;

    /// <summary>
    /// How many filtered used rows are shown. It grows by Page with each ShowMore and goes back to
    /// Page on any filter change.
    /// </summary>
    private int _usedShown = Page;
    private int _rentalsShown = Page;

    /// <summary>
    /// Empty when every kept used row is shown. Filter then leaves the "show more" entry out of
    /// Listings.
    /// </summary>
    [ObservableProperty]
    public partial string MoreText { get; set; } = "";

    [ObservableProperty]
    public partial string MoreRentalsText { get; set; } = "";

    /// <summary>
    /// The rentals in hand, keyed by the aircraft each offer is for, so renting a row keeps the
    /// offer's own rates and owner rather than re-deriving them.
    /// </summary>
    private readonly Dictionary<Guid, RentalOffer> _rentalOffers = [];

    /// <summary>
    /// The ledger balance captured at load. Every row's affordability flags are computed against
    /// this snapshot, so they only change on the next load.
    /// </summary>
    private decimal _cash;

    /// <summary>Each quote says which number it was cut from, so a slow one can't overwrite a newer pick.</summary>
    private int _quoteVersion;

    [ObservableProperty]
    public partial string QuoteNote { get; set; } = "";

    /// <summary>
    /// These fixed strings describe the page to the shell that hosts it.
    /// </summary>
    public override string Title => "Aircraft market";
    public override string Section => "Aircraft";
    public override string Icon => "IconCartOutline";
    public override string Subtitle => "Buy, finance or lease aircraft";
    public override string Placeholder => "";

    public ObservableCollection<MarketRow> Used { get; } = [];
    public ObservableCollection<MarketRow> New { get; } = [];
    public ObservableCollection<MarketRow> Rentals { get; } = [];
    /// <summary>
    /// The one flat feed the list shows: headings, rows, "show more" entries and a closing gap, all
    /// rebuilt by Filter.
    /// </summary>
    public ResettableCollection<object> Listings { get; } = [];

    /// <summary>
    /// Read from the filtered Rentals. Filter raises its change after refilling that collection.
    /// </summary>
    public string RentalsEmpty => Rentals.Count == 0
        ? $"Nothing to rent within {options.RentalSearchNm:N0} nm of you right now."
        : "";

    /// <summary>Only a lease has a term to choose, so the term picker is shown there and nowhere else.</summary>
    public bool ShowsTerm => Method is "Lease" or "LeaseToBuy";

    /// <summary>
    /// The term choices come straight from the fleet options, and LoadAsync picks the default from
    /// them.
    /// </summary>
    public IReadOnlyList<int> LeaseTerms => options.LeaseTermYears;

    /// <summary>What the market shows where the picker is empty.</summary>
    public EmptyState? PickView => HasSelection ? null : new EmptyState(
        "IconCartOutline",
        "Pick an aircraft on the left to see its price, how to pay for it and where it's delivered.");

    /// <summary>
    /// What the Buy button does for this kind of selection: Rent it, Lease it or Lease to buy
    /// for a lease, Order it for a new aircraft, Buy it otherwise.
    /// </summary>
    public string BuyLabel => SelectedIsRental ? "Rent it"
        : Method == "Lease" ? "Lease it"
        : Method == "LeaseToBuy" ? "Lease to buy"
        : SelectedIsUsed ? "Buy it" : "Order it";

    /// <summary>The class options for the dropdown.</summary>
    public IReadOnlyList<string> ClassFilters { get; } =
        ["Any class", .. Enum.GetValues<AircraftClass>().Select(ClassProfiles.DisplayName)];

    /// <summary>The price options for the dropdown.</summary>
    public IReadOnlyList<string> PriceFilters { get; } =
        ["Any price", "Up to $5M", "Up to $10M", "Up to $20M", "Up to $40M"];

    /// <summary>The order options for the dropdown.</summary>
    public IReadOnlyList<string> Sorts { get; } =
        ["Nearest first", "Type", "Price, low first", "Price, high first", "Newest", "Fewest hours"];

    /// <summary>The seat options for the dropdown.</summary>
    public IReadOnlyList<string> SeatFilters { get; } =
        ["Any seats", "4 or more", "6 or more", "8 or more", "12 or more"];

    /// <summary>The sim-model options for the dropdown.</summary>
    public IReadOnlyList<string> SimFilters { get; } =
        ["Any sim model", "In MSFS 2024", "Add-on", "Has a sim model"];

    /// <summary>The range options for the dropdown.</summary>
    public IReadOnlyList<string> RangeFilters { get; } =
        ["Any range", "500 nm or more", "1,000 nm or more", "2,000 nm or more", "3,000 nm or more", "5,000 nm or more"];

    /// <summary>The age options for the dropdown.</summary>
    public IReadOnlyList<string> AgeFilters { get; } =
        ["Any age", "Up to 5 years old", "Up to 10 years old", "Up to 20 years old", "Up to 30 years old"];

    /// <summary>
    /// Whether one aircraft passes the range and age filters. A range an aircraft type doesn't
    /// carry, or an aircraft with no year on file, doesn't pass a range or age floor: no
    /// information is no answer.
    /// </summary>
    internal static bool RangeAndAge(string range, string age, double rangeNm, int? year, int thisYear)
    {
        // Any text not in the dropdown, including "Any range", maps to 0, meaning no floor.
        var minRange = range switch
        {
            "500 nm or more" => 500,
            "1,000 nm or more" => 1000,
            "2,000 nm or more" => 2000,
            "3,000 nm or more" => 3000,
            "5,000 nm or more" => 5000,
            _ => 0,
        };
        // int.MaxValue stands for no ceiling, so the year check below is skipped.
        var maxAge = age switch
        {
            "Up to 5 years old" => 5,
            "Up to 10 years old" => 10,
            "Up to 20 years old" => 20,
            "Up to 30 years old" => 30,
            _ => int.MaxValue,
        };
        // With a floor set, a range of 0 (type unknown) always fails. For example, a floor of
        // 1,000 nm rejects an 850 nm aircraft.
        if (minRange != 0 && rangeNm < minRange) return false;
        // Without an age ceiling, a missing year doesn't matter.
        if (maxAge == int.MaxValue) return true;
        // A null or non-positive year fails any ceiling. For example, with "Up to 10 years old"
        // and an aircraft built 13 years before thisYear, 13 > 10 fails; one built 10 years before
        // passes.
        return year is { } built && built > 0 && thisYear - built <= maxAge;
    }

    /// <summary>Cells for the selected listing.</summary>
    public ObservableCollection<Fact> SelectedCells { get; } = [];

    /// <summary>
    /// Matched against ClassProfiles.DisplayName of a row's class, so a row with no class fails any
    /// class other than "Any class".
    /// </summary>
    [ObservableProperty]
    public partial string ClassFilter { get; set; } = "Any class";

    public override bool QuietWhenReadOnly => true;

    /// <summary>The offers being set against each other, up to <see cref="MaxCompared"/>.</summary>
    public ObservableCollection<CompareLine> CompareLines { get; } = [];

    /// <summary>
    /// BuyLabel depends on this flag, so its binding has to be told.
    /// </summary>
    partial void OnSelectedIsRentalChanged(bool value) => OnPropertyChanged(nameof(BuyLabel));

    /// <summary>
    /// A new search could leave the shown slice past the end of the result, so paging starts over
    /// at one page for both lists.
    /// </summary>
    partial void OnSearchChanged(string value)
    {
        _usedShown = _rentalsShown = Page;
        Filter();
    }

    /// <summary>
    /// PickView is derived from HasSelection and has to be re-raised with it.
    /// </summary>
    partial void OnHasSelectionChanged(bool value) => OnPropertyChanged(nameof(PickView));

    /// <summary>
    /// A new destination changes the ferry part of the quote.
    /// </summary>
    async partial void OnDeliverToChanged(string value) => await QuoteAsync();

    async partial void OnCollectMyselfChanged(bool value) => await QuoteAsync();

    /// <summary>
    /// The Buy button's label and the term picker's visibility both follow the payment method,
    /// besides the quote.
    /// </summary>
    async partial void OnMethodChanged(string value)
    {
        OnPropertyChanged(nameof(BuyLabel));
        OnPropertyChanged(nameof(ShowsTerm));
        await QuoteAsync();
    }

    /// <summary>
    /// The lease term changes the lease figures in the quote.
    /// </summary>
    async partial void OnLeaseYearsChanged(int value) => await QuoteAsync();

    /// <summary>
    /// This and the other filter and sort handlers below do the same as a search change: reset both
    /// pages, then filter.
    /// </summary>
    partial void OnSeatFilterChanged(string value)
    {
        _usedShown = _rentalsShown = Page;
        Filter();
    }

    partial void OnSimFilterChanged(string value)
    {
        _usedShown = _rentalsShown = Page;
        Filter();
    }

    partial void OnRangeFilterChanged(string value)
    {
        _usedShown = _rentalsShown = Page;
        Filter();
    }

    partial void OnAgeFilterChanged(string value)
    {
        _usedShown = _rentalsShown = Page;
        Filter();
    }

    partial void OnClassFilterChanged(string value)
    {
        _usedShown = _rentalsShown = Page;
        Filter();
    }

    partial void OnPriceFilterChanged(string value)
    {
        _usedShown = _rentalsShown = Page;
        Filter();
    }

    partial void OnSortChanged(string value)
    {
        _usedShown = _rentalsShown = Page;
        Filter();
    }

    /// <summary>
    /// Compares against each row's Affordable flag, which was fixed at load against the cash
    /// snapshot.
    /// </summary>
    partial void OnAffordableOnlyChanged(bool value)
    {
        _usedShown = _rentalsShown = Page;
        Filter();
    }

    /// <summary>Marks one offer for comparison, or takes it off the comparison.</summary>
    [RelayCommand]
    private void ToggleCompare(MarketRow row)
    {
        if (row.RentalId is not null) return; // rentals aren't compared
        // Remove returns true only when the row was already compared, so the same command toggles
        // it off.
        if (_compared.Remove(row))
        {
            row.IsCompared = false;
        }
        else
        {
            // A full comparison drops its oldest offer. For example, with A, B and C compared,
            // adding D removes A, leaving B, C, D.
            if (_compared.Count >= MaxCompared)
            {
                _compared[0].IsCompared = false;
                _compared.RemoveAt(0);
            }
            _compared.Add(row);
            row.IsCompared = true;
        }
        // Rebuilt from scratch on every change rather than patched.
        BuildComparison();
    }

    [RelayCommand]
    private void ClearCompare()
    {
        // Flags are cleared on the rows first, so no row stays marked after the list is emptied.
        foreach (var c in _compared) c.IsCompared = false;
        _compared.Clear();
        BuildComparison();
    }

    /// <summary>
    /// One line per fact, each offer a column, so the lines sit level whichever is longer.
    /// </summary>
    private void BuildComparison()
    {
        // Values follow _compared order, so the nth value on every line belongs to the same offer.
        CompareLine Line(string label, Func<MarketRow, string> value)
            => new(label, _compared.Select(value).ToList());

        CompareLines.Clear();
        // A single pick gets a prompt rather than a one-column table.
        CompareTitle = _compared.Count == 0 ? "" : _compared.Count == 1 ? "Pick another aircraft to compare" : $"Comparing {_compared.Count}";
        // With nothing compared, CompareLines stays empty after the Clear above.
        if (_compared.Count == 0) return;

        // The offer's own name, set against the facts under it.
        CompareLines.Add(Line("", r => r.Title));
        CompareLines.Add(Line("Price", r => r.Price));
        CompareLines.Add(Line("Class", r => r.Class is { } c ? ClassProfiles.DisplayName(c) : "—"));
        CompareLines.Add(Line("In the sim", r => r.InTheSim.Length > 0 ? r.InTheSim : "—"));
        // A zero from an unknown type shows as a dash rather than "0".
        CompareLines.Add(Line("Seats", r => r.Pax > 0 ? $"{r.Pax}" : "—"));
        CompareLines.Add(Line("Range", r => r.RangeNm > 0 ? $"{r.RangeNm:N0} nm" : "—"));
        // Rentals never reach the comparison, so a row with no ListingId here is a factory-new
        // type. It shows "new" in place of the year it was given.
        CompareLines.Add(Line("Built", r => r.ListingId is not null ? $"{r.Year}" : "new"));
        CompareLines.Add(Line("Hours", r => r.ListingId is not null ? $"{r.Hours:N0}" : "0"));
        // Formatted with no decimals, so for example 87.6 shows as "88%".
        CompareLines.Add(Line("Condition", r => $"{r.Condition:0}%"));
        CompareLines.Add(Line("Where", r => r.Location));
        // Affordable is the same flag the AffordableOnly filter reads: cash, a loan down payment
        // or a lease deposit within the cash on hand.
        CompareLines.Add(Line("Pay now", r => r.Affordable ? "cash, loan or lease" : "out of reach"));
    }

    // "Show 40 more": advance the shown slice, which ShowMap renders.
    [RelayCommand]
    private void ShowMore()
    {
        // The used list grows by one page. Filter re-applies the current filters, and the map
        // follows the larger slice.
        _usedShown += Page;
        Filter();
    }

    [RelayCommand]
    private void ShowMoreRentals()
    {
        // The rentals list pages separately from the used list, with its own count.
        _rentalsShown += Page;
        Filter();
    }

    /// <summary>What renting is, in three rules, shown under the rentals' heading.</summary>
    public IReadOnlyList<Rule> RentalPoints =>
    [
        new Rule(
            "What",
            options.RentOutEnabled && options.RentOutPlayerRenters
                ? "operators' idle aircraft, listed ones, and other players' (tagged Player)"
                : "operators' idle aircraft, and listed ones"),
        new Rule("Price", "by the flight hour, dry, with a daily minimum"),
        new Rule("Good for", "one trip, or trying a type before you buy"),
    ];

    /// <summary>The market screen's help: its rules.</summary>
    public override RuleList HowItWorks => Rules;

    /// <summary>The numbers behind the market, as rules.</summary>
    public RuleList Rules => new([
        new Rule(
            "Delivery",
            $"Used aircraft are ferried to the airport you choose, for a fee by distance: "
            + $"{FerryTime(options.FerryHours[0], 0)} to {FerryTime(options.FerryHours[1], 0)} "
            + $"up to {options.FerryRangeNm:N0} nm, "
            + $"{options.FerryBeyondRangeHours[0] / 24d:0.#} to {options.FerryBeyondRangeHours[1] / 24d:0.#} days beyond."),
        new Rule("New aircraft", $"Delivered in {options.NewDeliveryDays} days."),
        new Rule("Aircraft loan", $"{options.LoanDownPaymentPercent:0}% down, over {options.LoanTermYears} years, secured on the aircraft."),
        new Rule(
            "Lease",
            $"{options.LeaseMonthlyPercentOfValue:0.##}% of the value a month, with a {options.LeaseDepositMonths}-month deposit"
            + (options.LeaseCreditMonths > 0 ? $"; needs {options.LeaseCreditMonths} months of payments within your credit available." : ".")),
        new Rule("Condition", "Wears with flying, every night outside, hard landings and overspeeds, and sets the value."),
        new Rule(
            "Renting",
            $"Operators' idle and listed aircraft{(options.RentOutEnabled && options.RentOutPlayerRenters ? ", and other players' at their own rates" : "")}, by the flight hour, dry: the fuel is yours."),
        new Rule(
            "A rental",
            $"A day costs at least {options.RentalDailyMinimumHours:0.#} hours; the deposit is {options.RentalDepositDays} days' minimum. Return the aircraft within {options.RentalMaxDays} days."),
    ]);

    /// <summary>
    /// A failed load is logged and reported in Status rather than thrown to the navigation code.
    /// </summary>
    public override async Task OnNavigatedToAsync()
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Loading the aircraft market failed");
            Status = $"Couldn't load the market: {ex.Message}";
        }
    }

    private async Task LoadAsync()
    {
        // Only an unset term is defaulted, so a term the user chose survives reloads. The default
        // is 5 years when offered, else the first term, else 0 when there are none.
        if (LeaseYears == 0)
            LeaseYears = options.LeaseTermYears.FirstOrDefault(y => y == 5, options.LeaseTermYears.FirstOrDefault());
        // All six fetches start before any await, so they run concurrently; the positions lookup
        // below has to wait because it needs their airfields.
        var cashTask = ledger.BalanceAsync();
        var listingsTask = fleet.ListingsAsync();
        var typesTask = board.TypesAsync();
        var rentalsTask = fleet.RentalOffersAsync();
        var hereTask = DefaultDestinationAsync();
        var newTypesTask = fleet.NewTypesAsync();
        _cash = await cashTask;
        // Cleared before the rental rows are rebuilt, so offers no longer on the market drop out
        // of the map.
        _rentalOffers.Clear();
        var listings = await listingsTask;
        var types = await typesTask;
        var rentals = await rentalsTask;
        _here = await hereTask;
        // One lookup covers every listing's and rental's airfield plus _here, with duplicates
        // removed.
        _positions = await board.PositionsAsync(listings.Select(l => l.LocationIcao)
            .Concat(rentals.Select(o => o.LocationIcao))
            .Append(_here).Distinct());

        // Null when either airfield has no known position. Otherwise the great-circle distance is
        // rounded to whole nautical miles.
        double? DistanceFrom(string icao)
            => _positions.TryGetValue(_here, out var from) && _positions.TryGetValue(icao, out var to)
                ? Math.Round(GeoMath.DistanceNm(from.Lat, from.Lon, to.Lat, to.Lon))
                : null;

        // Paid in cash, or a loan's down payment, or a lease's deposit, out of what's on hand.
        bool CanPay(decimal price)
            => price <= _cash
               || price * options.LoanDownPaymentPercent / 100m <= _cash
               || price * options.LeaseMonthlyPercentOfValue / 100m * options.LeaseDepositMonths <= _cash;

        // Adds the note only when the cabin feature is on and the class's rules include a galley.
        string GalleyNote(AircraftType t)
            => cabin.Enabled && CabinRules.GalleyIncluded(t.Class, cabin) ? " · galley included" : "";

        // Ends with " · " because it is prefixed to the registration. It is empty for an unknown
        // type, so the detail then starts at the registration.
        string TypeLine(AircraftType? t)
            => t is null ? "" : $"{ClassProfiles.DisplayName(t.Class)} · {t.MaxPax} pax · {t.RangeNm:N0} nm{GalleyNote(t)} · ";

        // A listing whose type isn't known goes by the type name it was listed under.
        _allUsed = listings.Select(l =>
        {
            // A type missing from the catalogue leaves class null and seats and range 0. Such a
            // row fails any class, seat or range floor.
            var type = types.GetValueOrDefault(l.TypeName);
            var nearest = DistanceFrom(l.LocationIcao);
            return new MarketRow(
                l.Id,
                null,
                type?.DisplayName ?? l.TypeName,
                $"{TypeLine(type)}{l.Registration} · built {l.YearBuilt} · {l.AirframeHours:N0} h · condition {l.ConditionPercent:0}%",
                $"{l.LocationIcao}{(nearest is { } n ? $" · {n:N0} nm from you" : "")} · {l.Seller}",
                Usd(l.AskingPrice),
                $"listed until {l.ExpiresUtc:MMM d}",
                null,
                l.AskingPrice > _cash,
                l.AskingPrice,
                type?.Class,
                l.YearBuilt,
                l.AirframeHours,
                CanPay(l.AskingPrice),
                type?.MaxPax ?? 0,
                type?.RangeNm ?? 0,
                l.ConditionPercent,
                l.LocationIcao,
                l.Registration,
                l.Seller,
                nearest,
                AircraftLabels.SimModel(l.TypeName),
                false,
                AircraftLabels.HasNoModel(l.TypeName));
        }).ToList();

        var newTypes = await newTypesTask;
        _allNew = newTypes.Select(t =>
        {
            // The price is given in millions. For example, 4.5 becomes 4,500,000, and a type with
            // no price listed becomes 0.
            var price = (t.JetCardPriceMillionsUsd ?? 0m) * 1_000_000m;
            return new MarketRow(
                null,
                t.JetCardName,
                t.DisplayName,
                $"{ClassProfiles.DisplayName(t.Class)} · {t.MaxPax} pax · {t.RangeNm:N0} nm{GalleyNote(t)}",
                "from the factory",
                Usd(price),
                $"{options.NewDeliveryDays} days",
                null,
                price > _cash,
                price,
                t.Class,
                AppClock.UtcNow.Year,
                0,
                CanPay(price),
                t.MaxPax ?? 0,
                t.RangeNm ?? 0,
                100,
                "factory",
                "",
                "",
                null,
                AircraftLabels.SimModel(t.JetCardName),
                false,
                AircraftLabels.HasNoModel(t.JetCardName));
        }).ToList();

        // Rows were just rebuilt, so the compared rows would no longer match anything shown.
        ClearCompare();

        // Sorted by distance once, here. The Sort dropdown never touches rentals.
        _allRentals = rentals.OrderBy(o => o.DistanceNm).Select(o =>
        {
            var type = types.GetValueOrDefault(o.TypeName);
            // Keyed by the aircraft's id. If two offers share an id, the later one replaces the
            // earlier.
            _rentalOffers[o.OperatorAircraftId] = o;
            // The price value is 0 because rentals are priced by the hour. Affordability is judged
            // on the deposit, and condition is reported only for players' aircraft, with 100 for
            // the rest.
            return new MarketRow(
                null,
                null,
                type?.DisplayName ?? o.TypeName,
                $"{o.Registration} · {(o.IsListing ? $"for sale by {o.OperatorName}" : o.IsPlayer ? $"{o.OperatorName}'s" : o.OperatorName)}",
                $"{o.LocationIcao} · {o.DistanceNm:N0} nm from you",
                $"{Usd(o.HourlyRate)}/h",
                $"dry · at least {Usd(o.DailyRate)} a day",
                o.OperatorAircraftId,
                o.Deposit > _cash,
                0m,
                type?.Class,
                o.YearBuilt,
                o.AirframeHours,
                o.Deposit <= _cash,
                o.Seats ?? type?.MaxPax ?? 0,
                type?.RangeNm ?? 0,
                o.IsPlayer ? o.ConditionPercent : 100,
                o.LocationIcao,
                o.Registration,
                "",
                o.DistanceNm,
                AircraftLabels.SimModel(o.TypeName),
                o.IsPlayer,
                AircraftLabels.HasNoModel(o.TypeName));
        }).ToList();

        // Keep what was picked, whichever list it's in. A pick that's gone (sold, or no longer
        // offered) falls back to the first listing.
        var picked = _selected;
        if (picked is not null)
        {
            // Searches all three rebuilt lists, so a pick that moved between lists is still found.
            _selected = _allUsed.Concat(_allNew).Concat(_allRentals).FirstOrDefault(r => r.IsSameItem(picked));
            // A vanished pick clears the detail panel. The fallback below then picks a new row.
            if (_selected is null) { HasSelection = false; QuoteText = ""; }
        }
        // Only an empty destination is defaulted, so a chosen one survives reloads. Setting it
        // triggers a quote through OnDeliverToChanged.
        if (DeliverTo.Length == 0) DeliverTo = _here;

        // Filter runs before choosing a fallback, so that choice respects the current filters.
        Filter();

        // Takes the first visible row, preferring used, then new, then rentals. With nothing
        // visible, the selection stays empty.
        if (_selected is null)
        {
            var first = Used.Concat(New).Concat(Rentals).FirstOrDefault();
            if (first is not null)
                await SelectAsync(first);
        }
        else await QuoteAsync();
    }

    /// <summary>
    /// Throws when no company exists. The caller's catch turns that into the load-failure status.
    /// </summary>
    private async Task<string> DefaultDestinationAsync()
    {
        var company = await companies.GetAsync() ?? throw new InvalidOperationException("There's no company yet.");
        // The primary aircraft's airfield, else where the pilot is, else the home base.
        return (await logs.PrimaryAircraftAsync())?.LocationIcao ?? company.PilotLocationIcao ?? company.HomeBaseIcao;
    }

    private void Filter()
    {
        // Trimmed so that stray spaces neither block matches nor count as a search.
        var q = Search.Trim();
        // Any unknown option, including "Any price", maps to decimal.MaxValue, which every price
        // passes.
        var maxPrice = PriceFilter switch
        {
            "Up to $5M" => 5_000_000m,
            "Up to $10M" => 10_000_000m,
            "Up to $20M" => 20_000_000m,
            "Up to $40M" => 40_000_000m,
            _ => decimal.MaxValue,
        };
        // The search matches the title, the detail line or the location line, ignoring case. All
        // the other filters must hold as well.
        bool Keep(MarketRow r) =>
            (q.Length == 0 || r.Title.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Detail.Contains(q, StringComparison.OrdinalIgnoreCase)
                || r.Where.Contains(q, StringComparison.OrdinalIgnoreCase))
            && (ClassFilter == "Any class" || r.Class is { } c && ClassProfiles.DisplayName(c) == ClassFilter)
            && (r.RentalId is not null || r.PriceValue <= maxPrice)
            && (!AffordableOnly || r.Affordable)
            && SeatFilter switch
            {
                "4 or more" => r.Pax >= 4,
                "6 or more" => r.Pax >= 6,
                "8 or more" => r.Pax >= 8,
                "12 or more" => r.Pax >= 12,
                _ => true,
            }
            && RangeAndAge(RangeFilter, AgeFilter, r.RangeNm, r.Year, AppClock.UtcNow.Year)
            && SimFilter switch
            {
                "In MSFS 2024" => r.InTheSim.StartsWith("MSFS 2024", StringComparison.Ordinal),
                "Add-on" => r.InTheSim.Contains("Add-on", StringComparison.Ordinal),
                "Has a sim model" => r.InTheSim.Length > 0 && !r.InTheSim.StartsWith("No sim", StringComparison.Ordinal),
                _ => true,
            };
        // A row with no known distance sorts last under "Nearest first", and ties are broken by
        // price.
        IEnumerable<MarketRow> Order(IEnumerable<MarketRow> rows) => Sort switch
        {
            "Nearest first" => rows.OrderBy(r => r.DistanceNm ?? double.MaxValue).ThenBy(r => r.PriceValue),
            "Type" => rows.OrderBy(r => r.Title, StringComparer.OrdinalIgnoreCase).ThenBy(r => r.PriceValue),
            "Price, low first" => rows.OrderBy(r => r.PriceValue),
            "Price, high first" => rows.OrderByDescending(r => r.PriceValue),
            "Newest" => rows.OrderByDescending(r => r.Year).ThenBy(r => r.Hours),
            "Fewest hours" => rows.OrderBy(r => r.Hours),
            _ => rows,
        };

        // Sorting runs on every kept row before the page is taken, so the page holds the top rows
        // of the whole result.
        Used.Clear();
        var keptUsed = Order(_allUsed.Where(Keep)).ToList();
        foreach (var r in keptUsed.Take(_usedShown)) Used.Add(r);
        // For example, with 95 kept and 40 shown this reads "Show 40 more (55 not shown)". After
        // one ShowMore, 80 are shown and it reads "Show 15 more (15 not shown)".
        MoreText = keptUsed.Count > _usedShown ? $"Show {Math.Min(Page, keptUsed.Count - _usedShown)} more ({keptUsed.Count - _usedShown} not shown)" : "";

        // New types are filtered and sorted but never paged.
        New.Clear();
        foreach (var r in Order(_allNew.Where(Keep))) New.Add(r);

        Rentals.Clear();
        // Filtered in their load order, nearest first, and paged with their own count.
        var keptRentals = _allRentals.Where(Keep).ToList();
        foreach (var r in keptRentals.Take(_rentalsShown)) Rentals.Add(r);
        MoreRentalsText = keptRentals.Count > _rentalsShown ? $"Show {Math.Min(Page, keptRentals.Count - _rentalsShown)} more ({keptRentals.Count - _rentalsShown} not shown)" : "";
        OnPropertyChanged(nameof(RentalsEmpty));

        // The same highlight for the one you've picked, whichever list it's in.
        foreach (var row in Used.Concat(New).Concat(Rentals)) row.IsSelected = row == _selected;

        // A heading over each list, "show more" under a list that has more to show, and the
        // renting rules under the rentals' heading.
        {
            // The headings are rebuilt every time. Only the rows and the "show more" entries
            // depend on the filter.
            List<object> items = [new MarketSection("Used aircraft", true, null, "", true), .. Used];
            if (MoreText.Length > 0) items.Add(new MarketMore(MoreText, ShowMoreCommand));
            items.Add(new MarketSection("New from the factory", false, null, "", false));
            items.AddRange(New);
            // The rentals heading carries the renting rules and the empty-list message.
            items.Add(new MarketSection("For rent nearby", false, _rentalPoints ??= RentalPoints, RentalsEmpty, false));
            items.AddRange(Rentals);
            if (MoreRentalsText.Length > 0) items.Add(new MarketMore(MoreRentalsText, ShowMoreRentalsCommand));
            items.Add(new MarketGap(24));
            // Handing over the whole new sequence, with SameListing as the match, lets rows that
            // are still present be recognised as the same entries.
            Listings.Update(items, SameListing);

            // The count, and what it's narrowed to.
            var total = _allUsed.Count + _allNew.Count + _allRentals.Count;
            // Counts the rows on screen, paging included. For example, with 120 listings and 37
            // rows shown, the header reads "37 / 120 listings".
            var kept = Used.Count + New.Count + Rentals.Count;
            HeaderCount = kept == total ? $"{total} listings" : $"{kept} / {total} listings";
        }
        // Runs after the collections are final, so the pins match the rows in the list.
        ShowMap(); // the shown slice, which is what's on screen
    }

    /// <summary>
    /// The airfields the shown used aircraft and rentals sit at, the selected one marked, and
    /// where you are.
    /// </summary>
    private void ShowMap()
    {
        // New types are left out: their location has no position, since they come from the
        // factory. Rows with an empty location are skipped, and the pick's pin is flagged.
        var scene = MapScenes.Places(
            Used.Concat(Rentals)
                .Where(r => r.Location.Length > 0)
                .Select(r => new MapPlace(r.Location, r.Title + " · " + r.Price + (r.RentalId is not null ? " (rent)" : ""), r == _selected)),
            _positions, _here, "You");
        // Replaces the map view as a whole on every filter.
        Earth = EarthLayers.View(scene);
    }

    /// <summary>The selected deal's terms, one fact a line.</summary>
    public ObservableCollection<Fact> QuoteFacts { get; } = [];

    /// <summary>The ferry time: in hours when there are any, else in days.</summary>
    internal static string FerryTime(double hours, int days)
        => hours > 0 ? Formats.TimeLeft(TimeSpan.FromHours(hours))
        : $"{days} day{(days == 1 ? "" : "s")}";

    /// <summary>"Needs $3.6M of credit available; you have $1.2M." for a lease that exceeds it.</summary>
    private string CreditNeeded(decimal monthly, decimal available)
        => options.LeaseCreditMonths > 0
            ? $" Needs {Usd(monthly * options.LeaseCreditMonths)} of credit available; you have {Usd(available)}."
            : "";

    /// <summary>
    /// Every price on the screen goes through the one shared formatter.
    /// </summary>
    private static string Usd(decimal v) => BelveRo.Core.Economy.Usd.Text(v);
}
