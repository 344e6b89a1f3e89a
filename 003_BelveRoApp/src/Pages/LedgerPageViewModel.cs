/*
 * Backs the ledger page: on navigation it loads all ledger lines and settled trip results once,
 * builds the balance and 30-day stat cards, then re-filters those cached lists in memory whenever
 * the view, search, period, category or sort changes. Show is the single path that turns the
 * caches into the bound row collections, and every filter and command calls it after changing its
 * state. Paging state lives in _pages and _showAll, which OnNavigatedFrom resets. Export briefly
 * lifts the row cap, renders every filtered row, writes their display text to CSV, then restores
 * the cap.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Data.Views;
using TripResult = BelveRo.Data.TripResult;

namespace BelveRo.App.Pages;

/// <summary>Every dollar in and out, and what each trip turned into. Two views, searched and sorted and filtered by category and period, the shown part hands off to CSV.</summary>
public sealed partial class LedgerPageViewModel(ILedgerService ledger, ILogger<LedgerPageViewModel> logger) : PageViewModel
{
    [ObservableProperty] private string _balance = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _view = "Trips";
    [ObservableProperty] private string _search = "";
    public IReadOnlyList<string> Periods { get; } = ["30 days", "90 days", "12 months", "All time"];
    [ObservableProperty] private string _period = "All time";
    [ObservableProperty] private string _kind = "All";
    [ObservableProperty] private string _sortBy = "When";
    [ObservableProperty] private bool _sortDescending = true;

    /// <summary>
    /// Rows per page; Show caps the visible rows at this times _pages, so after two ShowMore calls
    /// up to 900 rows appear.
    /// </summary>
    private const int ShownRows = 300;
    private bool _showAll;
    private int _pages = 1;
    [ObservableProperty] private string _tripsMore = "";
    [ObservableProperty] private string _entriesMore = "";
    [ObservableProperty] private string _shownText = "";
    /// <summary>
    /// Filled only by OnNavigatedToAsync; Show filters these cached lists without reloading, so
    /// changes made elsewhere appear only after the next navigation.
    /// </summary>
    private IReadOnlyList<LedgerLine> _lines = [];
    private IReadOnlyList<TripResult> _results = [];

    public override string Title => "Ledger";
    public override string Section => "Money";
    public override string Icon => "IconBookOpenVariant";
    public override string Subtitle => "Every dollar in and out, and each trip's result";
    public override string Placeholder => "";
    public ObservableCollection<LedgerRow> Entries { get; } = [];
    public ObservableCollection<TripPnlRow> Trips { get; } = [];
    public ObservableCollection<Stat> Stats { get; } = [];
    public bool HasTrips => Trips.Count > 0;
    public bool HasEntries => Entries.Count > 0;
    /// <summary>
    /// Tells apart a ledger with no settled trips from one whose trips are all hidden by the search
    /// or filters.
    /// </summary>
    public string TripsEmpty => Trips.Count > 0 ? "" : _results.Count == 0 ? "No trips settled yet: each shows its revenue, costs and net here." : "No trip matches the search and filters.";
    public string EntriesEmpty => Entries.Count > 0 ? "" : _lines.Count == 0 ? "No money has moved yet." : "No entry matches the search and filters.";

    public override void OpenView(string view)
    {
        // Any view name other than these two is ignored.
        if (view is "Trips" or "Entries") View = view;
    }

    /// <summary>
    /// Entry choices list only the category names present in the loaded lines, sorted and
    /// deduplicated, so they change after each load; OnViewChanged and the loader raise the change
    /// for this list.
    /// </summary>
    public IReadOnlyList<string> KindChoices => View == "Trips"
        ? ["All", "Profit", "Loss", "Delivered", "Late", "Positioning"]
        : ["All", "Money in", "Money out",
            .. _lines.Select(l => CategoryName(l.Entry.Category)).Distinct().Order()];

    [RelayCommand]
    private void SortOn(string column)
    {
        // Clicking the current column flips direction; a new column always starts descending.
        if (SortBy == column) SortDescending = !SortDescending;
        else (SortBy, SortDescending) = (column, true);
        Show();
    }

    public string SortMark(string column) => SortBy != column ? "" : SortDescending ? " ↓" : " ↑";
    public string WhenHead => "Settled" + SortMark("When");
    public string EntryWhenHead => "When (UTC)" + SortMark("When");
    public string RevenueHead => "Revenue" + SortMark("Revenue");
    public string NetHead => "Net" + SortMark("Net");
    public string AmountHead => "Amount" + SortMark("Amount");

    [RelayCommand]
    private void ShowMore()
    {
        _pages++;
        Show();
    }

    [RelayCommand]
    private void ShowAll()
    {
        _showAll = true;
        Show();
    }

    /// <summary>
    /// Only paging resets on leaving the page; search, period, category and sort are kept for the
    /// next visit.
    /// </summary>
    public override void OnNavigatedFrom()
    {
        _showAll = false;
        _pages = 1;
    }

    public override async Task OnNavigatedToAsync()
    {
        try
        {
            // Both reads are started before either is awaited, so they run at the same time.
            var read = ledger.LinesAsync();
            var resultsRead = ledger.TripResultsAsync();
            Observe([resultsRead]);
            _lines = await read;
            _results = await resultsRead;
            // the latest line holds the running balance
            Balance = Usd(_lines.Count == 0 ? 0m : _lines[^1].Balance);
            var now = AppClock.UtcNow;
            var from = now.AddDays(-30);
            // Only lines from the last 30 days whose category Statements.InProfitAndLoss accepts
            // feed the earned and spent cards.
            var recent = _lines.Where(l => l.Entry.OccurredUtc >= from && Core.Reports.Statements.InProfitAndLoss(l.Entry.Category)).ToList();
            var net = _results.Sum(r => r.Pnl.Net);
            Stats.Clear();
            // The final flag marks the card when the latest balance is negative.
            Stats.Add(new("Balance", Balance, $"{_lines.Count:N0} entries", false,
                _lines.Count > 0 && _lines[^1].Balance < 0));
            var earned = recent.Where(l => l.Entry.Amount > 0).Sum(l => l.Entry.Amount);
            // Outflows are summed as negatives and then negated, so amounts of -200 and -50 give a
            // spent figure of 250.
            var spent = -recent.Where(l => l.Entry.Amount < 0).Sum(l => l.Entry.Amount);
            Stats.Add(new("Earned, 30 days", Usd(earned), "capital and loans left out", earned > 0, false));
            Stats.Add(new("Spent, 30 days", Usd(spent), "running costs, not purchases", false, false));
            // A net of exactly zero sets neither the positive nor the negative flag.
            Stats.Add(new("Trips, net", Signed(net), $"{_results.Count} settled · excise nets to zero", net > 0, net < 0));
            // A net of zero is worded as money made, not lost.
            Sky = new(_results.Count == 0 ? "No trip settled yet"
                : net >= 0 ? $"{Usd(net)} net from {PageSky.Count(_results.Count, "trip")}"
                : $"{Usd(-net)} lost on {PageSky.Count(_results.Count, "trip")}",
                $"{Balance} in the bank after {_lines.Count:N0} entries", [.. Stats]);
            Summary = "";
            HeaderCount = $"{_lines.Count} entries · {_results.Count} trips";
            OnPropertyChanged(nameof(KindChoices));
            Show();
        }
        catch (Exception e)
        {
            logger.LogError(e, "Loading the ledger failed");
            Summary = "Couldn't load the ledger: " + e.Message;
        }
    }

    /// <summary>
    /// All time, and any value not listed, gives null, which Show treats as having no start cutoff.
    /// </summary>
    private DateTime? PeriodStart => Period switch
    {
        "30 days" => AppClock.UtcNow.AddDays(-30),
        "90 days" => AppClock.UtcNow.AddDays(-90),
        "12 months" => AppClock.UtcNow.AddMonths(-12),
        _ => null,
    };

    /// <summary>
    /// Splits the search on spaces and requires every word to appear, ignoring case, in at least
    /// one of the given texts; a blank search matches everything. For example "kjfk late" matches a
    /// trip whose route contains KJFK and whose outcome contains Late.
    /// </summary>
    private bool Matches(params string?[] texts)
    {
        var words = Search.Trim();
        return words is null || words.Length == 0 || words.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .All(w => texts.Any(t => t?.Contains(w, StringComparison.OrdinalIgnoreCase) == true));
    }

    /// <summary>A trip with no client and no revenue only moved the aircraft.</summary>
    private static bool IsPositioning(TripResult r) =>
        string.IsNullOrWhiteSpace(r.Trip.ClientName) && r.Pnl.Revenue == 0;

    private void Show()
    {
        var from = PeriodStart;
        // Show all lifts the cap entirely; otherwise the cap grows by ShownRows with each page.
        var limit = _showAll ? int.MaxValue : ShownRows * _pages;
        if (View == "Trips")
        {
            // When a period is set, a trip with no SettledUtc fails the comparison and is left
            // out.
            IEnumerable<TripResult> rows = _results
                .Where(r => from is null || r.Trip.SettledUtc >= from)
                .Where(r => Matches(Itinerary.Route(r.Trip, " → "), r.Trip.ClientName, r.Trip.Outcome.ToString()))
                .Where(r => Kind switch
                {
                    "Profit" => r.Pnl.Net >= 0 && !IsPositioning(r),
                    "Loss" => r.Pnl.Net < 0,
                    "Delivered" => r.Trip.Outcome.ToString().StartsWith("Delivered", StringComparison.Ordinal) && !IsPositioning(r),
                    "Late" => r.Trip.Outcome.ToString().Contains("Late", StringComparison.Ordinal),
                    "Positioning" => IsPositioning(r),
                    _ => true,
                });
            // Any other column, including When or a column kept from the entries view, sorts by
            // settled time.
            rows = (SortBy, SortDescending) switch
            {
                ("Revenue", true) => rows.OrderByDescending(r => r.Pnl.Revenue),
                ("Revenue", _) => rows.OrderBy(r => r.Pnl.Revenue),
                ("Net", true) => rows.OrderByDescending(r => r.Pnl.Net),
                ("Net", _) => rows.OrderBy(r => r.Pnl.Net),
                (_, false) => rows.OrderBy(r => r.Trip.SettledUtc),
                _ => rows.OrderByDescending(r => r.Trip.SettledUtc),
            };
            // The full filtered list is kept so its count can be compared with the capped rows
            // below.
            var shown = rows.ToList();
            Trips.Clear();
            foreach (var r in shown.Take(limit))
            {
                var p = r.Pnl;
                var pos = IsPositioning(r);
                // Relies on every result having SettledUtc set. Cost columns are negated to show
                // as outflows, and the last value is the total cost: fuel 1,000, maintenance 200
                // and fees 50 with no penalties give -1,250.
                Trips.Add(new(Dates.ShortTime(r.Trip.SettledUtc!.Value), Itinerary.Route(r.Trip, " → "),
                    r.Trip.ClientName, pos ? "Positioning" : Formats.Words(r.Trip.Outcome.ToString()),
                    Usd(p.Revenue), Usd(-p.Fuel), Usd(-p.Variable), Usd(-p.Fees),
                    Usd(-(p.Penalties + p.Other)), Signed(p.Net), p.Net >= 0,
                    pos ? "Muted" : p.Net >= 0 ? "Good" : "Bad",
                    Usd(-(p.Fuel + p.Variable + p.Fees + p.Penalties + p.Other))));
            }
            TripsMore = Trips.Count < shown.Count ? $"Showing the newest {Trips.Count:N0} of {shown.Count:N0} trips." : "";
            ShownText = shown.Count == _results.Count ? $"{shown.Count:N0} trips" : $"{shown.Count:N0} of {_results.Count:N0} trips";
        }
        else
        {
            // Assumes _lines is in time order, as the loader does when it reads the balance from
            // the last line.
            IEnumerable<LedgerLine> rows = _lines
                .Where(l => from is null || l.Entry.OccurredUtc >= from)
                .Where(l => Matches(CategoryName(l.Entry.Category), l.Entry.Description))
                .Where(l => Kind switch
                {
                    "All" => true,
                    "Money in" => l.Entry.Amount >= 0,
                    "Money out" => l.Entry.Amount < 0,
                    _ => CategoryName(l.Entry.Category) == Kind,
                });
            // Ascending time keeps the stored order and descending reverses it; Amount is the only
            // other sort this view applies.
            rows = (SortBy, SortDescending) switch
            {
                ("Amount", true) => rows.OrderByDescending(l => l.Entry.Amount),
                ("Amount", _) => rows.OrderBy(l => l.Entry.Amount),
                (_, false) => rows,
                _ => rows.Reverse(),
            };
            var shown = rows.ToList();
            Entries.Clear();
            foreach (var l in shown.Take(limit))
            {
                Entries.Add(new(Dates.ShortTime(l.Entry.OccurredUtc), CategoryName(l.Entry.Category),
                    AircraftLabels.InText(l.Entry.Description), Signed(l.Entry.Amount), l.Entry.Amount >= 0, Usd(l.Balance)));
            }
            // The text is empty when every filtered row fits under the cap.
            EntriesMore = Entries.Count < shown.Count ? $"Showing the newest {Entries.Count:N0} of {shown.Count:N0} entries." : "";
            ShownText = shown.Count == _lines.Count ? $"{shown.Count:N0} entries" : $"{shown.Count:N0} of {_lines.Count:N0} entries";
        }
        // These properties are computed, not generated, so they must be raised here for the
        // bindings to refresh after each rebuild.
        OnPropertyChanged(nameof(HasTrips));
        OnPropertyChanged(nameof(HasEntries));
        OnPropertyChanged(nameof(TripsEmpty));
        OnPropertyChanged(nameof(EntriesEmpty));
        OnPropertyChanged(nameof(WhenHead));
        OnPropertyChanged(nameof(EntryWhenHead));
        OnPropertyChanged(nameof(RevenueHead));
        OnPropertyChanged(nameof(NetHead));
        OnPropertyChanged(nameof(AmountHead));
    }

    /// <summary>
    /// The category choices differ between views, so the list is refreshed and Kind reset to All.
    /// Setting Kind only runs Show when its value changes, so the explicit Show covers the case
    /// where it was already All.
    /// </summary>
    partial void OnViewChanged(string value)
    {
        OnPropertyChanged(nameof(KindChoices));
        Kind = "All";
        Show();
    }

    partial void OnSearchChanged(string value) => Show();
    partial void OnPeriodChanged(string value) => Show();
    partial void OnKindChanged(string value) => Show();

    [RelayCommand]
    private void ExportCsv()
    {
        var save = new Microsoft.Win32.SaveFileDialog
        {
            FileName = $"Charter Inc {View.ToLowerInvariant()} {AppClock.UtcNow:yyyy-MM-dd}.csv", Filter = "CSV file (*.csv)|*.csv",
        };
        if (save.ShowDialog() != true) return;
        // Only _showAll is read back afterwards; Show rebuilds the collections from the caches
        // when the cap is restored.
        var (filter, trips, entries) = (_showAll, Trips.ToList(), Entries.ToList());
        // Lifting the cap makes Show fill the collections with every filtered, sorted row, so the
        // export matches the screen's filters but not its paging.
        _showAll = true;
        Show();
        var csv = new System.Text.StringBuilder();
        if (View == "Trips")
        {
            csv.AppendLine("Settled (UTC),Route,Client,Outcome,Revenue,Fuel,Maintenance,Fees,Other,Net");
            // Rows are written from their display strings; the Other column takes the row's
            // Penalties field, which Show filled with penalties plus other costs.
            foreach (var r in Trips)
                csv.AppendLine(string.Join(',', CsvText(r.When), CsvText(r.Route), CsvText(r.Client),
                    CsvText(r.Outcome), CsvAmount(r.Revenue), CsvAmount(r.Fuel), CsvAmount(r.Variable),
                    CsvAmount(r.Fees), CsvAmount(r.Penalties), CsvAmount(r.Net)));
        }
        else
        {
            csv.AppendLine("When (UTC),Category,Description,Amount,Balance");
            foreach (var r in Entries)
                csv.AppendLine(string.Join(',', CsvText(r.When), CsvText(r.Category), CsvText(r.Description), CsvAmount(r.Amount), CsvAmount(r.Balance)));
        }
        // Restores the caller's paging before the write, so the screen is back to normal even if
        // writing fails.
        _showAll = filter;
        Show();
        // UTF8Encoding(true) writes a byte order mark. Only IO and access errors are caught; any
        // other exception propagates.
        try { File.WriteAllText(save.FileName, csv.ToString(), new System.Text.UTF8Encoding(true)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            logger.LogError(e, "Exporting the ledger failed");
            Summary = "Couldn't write the file: " + e.Message;
        }
    }

    /// <summary>
    /// Text starting with =, +, -, @, tab or carriage return gets a leading apostrophe so
    /// spreadsheets read it as text; text holding a comma, quote or line break is then quoted with
    /// inner quotes doubled. For example Smith, "Ace" becomes "Smith, ""Ace""". An empty string
    /// passes through unchanged.
    /// </summary>
    internal static string CsvText(string s)
    {
        var safe = s.Length > 0 && s[0] is '=' or '+' or '-' or '@' or '\t' or '\r' ? "'" + s : s;
        return safe.IndexOfAny([',', '"', '\n', '\r']) < 0 ? safe : "\"" + safe.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Turns a formatted money string back into a plain invariant number, so -$1,250 becomes -1250,
    /// when Formats.Usd can parse it; otherwise the text goes through CsvText, which would prefix a
    /// leading minus with an apostrophe.
    /// </summary>
    internal static string CsvAmount(string s) =>
        decimal.TryParse(s, System.Globalization.NumberStyles.Currency, Formats.Usd, out var v)
            ? v.ToString(System.Globalization.CultureInfo.InvariantCulture) : CsvText(s);

    /// <summary>
    /// These labels are also the entry filter choices and what Kind is matched against, so renaming
    /// one changes the filter list. A defined value with no label shows its enum name; an undefined
    /// numeric value shows Other.
    /// </summary>
    public static string CategoryName(LedgerCategory c) => c switch
    {
        LedgerCategory.StartingCapital => "Capital",
        LedgerCategory.CharterRevenue => "Charter revenue",
        LedgerCategory.Fuel => "Fuel",
        LedgerCategory.VariableCost => "Maintenance",
        LedgerCategory.Fees => "Fees",
        LedgerCategory.FixedCost => "Fixed costs",
        LedgerCategory.Penalty => "Penalty",
        LedgerCategory.ExciseCollected => "Excise collected",
        LedgerCategory.ExciseRemitted => "Excise remitted",
        LedgerCategory.PilotPay => "Pilot pay",
        LedgerCategory.AircraftPurchase => "Aircraft bought",
        LedgerCategory.LoanProceeds => "Loan",
        LedgerCategory.LoanPrincipal => "Loan principal",
        LedgerCategory.LoanInterest => "Loan interest",
        LedgerCategory.LoanFee => "Late fee",
        LedgerCategory.OverdraftInterest => "Overdraft interest",
        LedgerCategory.AircraftSale => "Aircraft sold",
        LedgerCategory.AircraftDelivery => "Delivery",
        LedgerCategory.AircraftFerry => "Ferry",
        LedgerCategory.LeasePayment => "Lease",
        LedgerCategory.LeaseDeposit => "Lease deposit",
        LedgerCategory.LeaseCharge => "Lease charge",
        LedgerCategory.AircraftRental => "Aircraft rental",
        LedgerCategory.MaintenanceWork => "Maintenance work",
        LedgerCategory.CrewPay => "Crew pay",
        LedgerCategory.CrewTravel => "Crew travel",
        LedgerCategory.HangarRent => "Hangar",
        LedgerCategory.FboIncome => "FBO income",
        LedgerCategory.FboCosts => "FBO costs",
        LedgerCategory.FboPurchase => "FBO bought",
        LedgerCategory.FboSale => "FBO sold",
        LedgerCategory.RentalIncome => "Rental income",
        LedgerCategory.CabinInstall => "Cabin fit-out",
        LedgerCategory.CabinPlanFee => "Wi-Fi plan",
        LedgerCategory.TripServiceIncome => "Services paid by clients",
        LedgerCategory.TripServiceCost => "Services and cleaning",
        LedgerCategory.Subcharter => "Sub-charters",
        LedgerCategory.FboContract => "FBO contract",
        LedgerCategory.DeIcing => "De-icing",
        LedgerCategory.Acquisition => "Operator bought",
        LedgerCategory.JetCardBalance => "Jet card balance",
        _ => Enum.IsDefined(c) ? c.ToString() : "Other",
    };

    private static string Usd(decimal v) => Core.Economy.Usd.Text(v);
    /// <summary>
    /// Three format sections cover positive, negative and zero, and the digits are rounded to whole
    /// dollars: 1234.4 gives +$1,234, -80 gives -$80 and zero gives $0.
    /// </summary>
    private static string Signed(decimal v) => v.ToString("+$#,0;-$#,0;$0", Formats.Usd);
}
