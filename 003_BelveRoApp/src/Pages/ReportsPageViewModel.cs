/*
 * Fills the reports page from two services. On each arrival it reloads the list of months that
 * have reports, picks the month to show and reads today's balance sheet. Every change of month
 * reloads that month's report and, when it is listed, the month before it, and turns them into
 * rows for the profit and loss, cash flow, per-aircraft costs, headline stats and the month-end
 * sheet. Today's sheet and the selected month's closing sheet are kept in fields, so the
 * side-by-side comparison can be rebuilt whenever either one changes. A counter of month loads
 * lets a slow, outdated load drop its results instead of overwriting a newer month.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// Reports: the month's profit and loss, cash flow and what flying cost each tail.
/// </summary>
public sealed partial class ReportsPageViewModel : PageViewModel
{
    readonly IReportService _reports;
    readonly IFinanceService _finance;
    readonly ILogger<ReportsPageViewModel> _logger;

    public ReportsPageViewModel(IReportService reports, IFinanceService finance,
        ILogger<ReportsPageViewModel> logger)
    {
        _reports = reports;
        _finance = finance;
        _logger = logger;
    }

    public override string Title => "Reports";
    public override string Section => "Money";
    public override string Icon => "IconChartBar";
    public override string Subtitle => "Monthly profit, cash flow and cost per hour";
    public override string Placeholder => "";

    public override RuleList HowItWorks => new([
        new Rule("Cost per flight hour",
            "the month's fuel, maintenance and fees for each aircraft, over its block hours."),
        new Rule("Fuel", "by fuel burned."),
        new Rule("Maintenance", "the per-hour charge, plus work beyond the reserve."),
        new Rule("Not per tail", "crew, hangars and financing: they're in the profit and loss, not in any aircraft's hour."),
        new Rule("Excise", "collected from clients and remitted, so it nets to zero in the cash flow.")]);

    /// <summary>A month such as "2026-08", to open on that month.</summary>
    public override void OpenView(string view)
    {
        // Accepts only a 7-character text with a dash at index 4, a numeric year before the dash
        // and a month from 1 to 12 after it; anything else leaves the earlier request as it was.
        // The month is only remembered here: it takes effect on the next navigation, and only if
        // the report list contains it.
        if (view.Length == 7 && view[4] == '-' &&
            int.TryParse(view[..4], out var year) && int.TryParse(view[5..], out var month) &&
            month is >= 1 and <= 12)
            _wanted = new MonthChoice(year, month);
    }

    public ObservableCollection<MonthChoice> Months { get; } = [];
    public ObservableCollection<StatementRow> Pnl { get; } = [];
    public ObservableCollection<StatementRow> CashFlow { get; } = [];
    public ObservableCollection<TailRow> Tails { get; } = [];

    /// <summary>The balance sheet as it stands today: assets, liabilities, equity.</summary>
    public ObservableCollection<StatementRow> Sheet { get; } = [];

    /// <summary>The sheet at the end of the selected month.</summary>
    public ObservableCollection<StatementRow> MonthSheet { get; } = [];

    [ObservableProperty] private string _monthSheetTitle = "";

    /// <summary>
    /// Setting this starts a load through OnMonthChanged, and the generated setter raises that only
    /// when the value differs, so assigning the same month again does nothing.
    /// </summary>
    [ObservableProperty] private MonthChoice? _month;

    async partial void OnMonthChanged(MonthChoice? value)
    {
        // Changes made while the month list is being rebuilt are ignored, because
        // OnNavigatedToAsync loads the chosen month itself once the list is in place. Errors are
        // caught here because an async void handler has no caller to pass them to.
        if (_refilling) return;
        try
        {
            await LoadMonthAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading the month's report failed");
            Status = "Couldn't load the month: " + ex.Message;
        }
    }

    [RelayCommand]
    void OlderMonth()
    {
        // The commands treat Months as newest first, so a higher index is an older month. Nothing
        // happens with no selection or at the end of the list, and each move goes through the
        // Month setter, so it loads that month.
        var i = Month is null ? -1 : Months.IndexOf(Month);
        if (i >= 0 && i + 1 < Months.Count) Month = Months[i + 1];
    }

    [RelayCommand]
    void NewerMonth()
    {
        var i = Month is null ? -1 : Months.IndexOf(Month);
        if (i > 0) Month = Months[i - 1];
    }

    public ObservableCollection<Stat> Stats { get; } = [];
    [ObservableProperty] private string _monthName = "";
    [ObservableProperty] private string _previousName = "";

    /// <summary>Today's sheet next to the sheet at the end of the selected month, line by line.</summary>
    public ObservableCollection<SheetCompareRow> SheetCompare { get; } = [];
    [ObservableProperty] private string _thenName = "";

    public ObservableCollection<CashStep> CashSteps { get; } = [];
    [ObservableProperty] private string _tailsEmpty = "";
    [ObservableProperty] private string _status = "";

    /// <summary>
    /// Set only while Months is cleared and refilled.
    /// </summary>
    bool _refilling;
    /// <summary>
    /// A month asked for through OpenView, held until the next navigation either uses it or drops
    /// it.
    /// </summary>
    MonthChoice? _wanted;
    /// <summary>
    /// Each load takes its own number from this counter and discards its results if a newer load
    /// has started since.
    /// </summary>
    int _monthLoad;

    /// <summary>
    /// Kept so that the comparison and each line's previous-month figure can be rebuilt without
    /// reading the services again.
    /// </summary>
    BalanceSheet? _now;
    BalanceSheet? _then;
    MonthlyReport? _previous;

    public override async Task OnNavigatedToAsync()
    {
        try
        {
            var months = (await _reports.MonthsAsync()).Select(m => new MonthChoice(m.Year, m.Month)).ToList();

            // The requested month wins if it has a report, then the current selection if it is
            // still listed, then the first, newest month. With no months at all the result is
            // null, which LoadMonthAsync shows as an empty page.
            MonthChoice? choose = _wanted is { } w && months.Contains(w) ? w
                : Month is not null && months.Contains(Month) ? Month
                : months.FirstOrDefault();
            // Cleared either way, so a request for a month without a report does not linger into
            // later visits.
            _wanted = null;

            // The list is rebuilt only when its contents differ, which keeps the list and its
            // selection untouched on a return visit with no new months.
            if (!months.SequenceEqual(Months))
            {
                _refilling = true;
                try
                {
                    Months.Clear();
                    foreach (var m in months) Months.Add(m);
                }
                finally { _refilling = false; }
            }

            // An unchanged month raises no change notification, so it has to be reloaded directly
            // to pick up new figures.
            if (choose == Month) await LoadMonthAsync();
            else Month = choose;

            var state = await _finance.StateAsync();
            Sheet.Clear();
            // Negative cash is floored at zero here, and an overdraft gets its own liability line
            // below.
            Sheet.Add(new StatementRow("Cash", Usd(Math.Max(0, state.Sheet.Cash))));
            Sheet.Add(new StatementRow("Aircraft owned (market value)", Usd(state.Sheet.AircraftValue)));
            if (state.Sheet.Deposits > 0) Sheet.Add(new StatementRow("Lease deposits held", Usd(state.Sheet.Deposits)));
            Sheet.Add(new StatementRow("Total assets", Usd(state.Sheet.Assets), true));
            Sheet.Add(new StatementRow("Loans", Usd(state.Sheet.Loans)));
            if (state.Sheet.Overdraft > 0) Sheet.Add(new StatementRow("Overdraft", Usd(state.Sheet.Overdraft)));
            if (state.Sheet.AccruedInterest > 0)
                Sheet.Add(new StatementRow("Overdraft interest accrued", Usd(state.Sheet.AccruedInterest)));
            Sheet.Add(new StatementRow("Total liabilities", Usd(state.Sheet.Liabilities), true));
            Sheet.Add(new StatementRow("Equity", Signed(state.Sheet.Equity), true));
            // Stored before rebuilding the comparison. If the month load above finished before
            // today's sheet was known, its comparison was skipped, and this call redoes it against
            // the month sheet it kept.
            _now = state.Sheet;
            CompareSheets(_then, Month);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Loading reports failed");
            Status = "Couldn't load reports: " + ex.Message;
        }
    }

    async Task LoadMonthAsync()
    {
        // Taken before any await, so after the awaits this load can tell whether a newer one
        // began.
        var load = ++_monthLoad;

        // With no month there are no reports yet, so the month's rows are emptied and a status
        // line is shown instead.
        if (Month is not { } month)
        {
            Pnl.Clear(); CashFlow.Clear(); Tails.Clear();
            MonthSheet.Clear(); MonthSheetTitle = "";
            Stats.Clear(); Sky = null;
            TailsEmpty = "";
            Status = "No money has moved yet.";
            return;
        }

        // The first day of the month stepped back one month, so month 1 gives month 12 of the year
        // before.
        var before = new DateTime(month.Year, month.Month, 1).AddMonths(-1);
        // Both reads are started before either is awaited, so they run together. The month before
        // is read only if it appears in Months; otherwise p stays null and every previous-month
        // column is blank.
        var gone = _reports.MonthAsync(month.Year, month.Month);
        var beforeRead = Months.Any(m => m.Year == before.Year && m.Month == before.Month)
            ? _reports.MonthAsync(before.Year, before.Month)
            : null;
        Observe(beforeRead);
        var r = await gone;
        var p = beforeRead is null ? null : await beforeRead;

        // A newer load started during the awaits, so its results take over and this one leaves
        // every collection as it is.
        if (load != _monthLoad) return;
        // Set before the rows below are built, because Change reads it to fill each line's
        // previous figure.
        _previous = p;

        MonthName = new DateTime(month.Year, month.Month, 1).ToString("MMM yyyy", Formats.Usd);
        PreviousName = p is null ? "" : before.ToString("MMM yyyy", Formats.Usd);

        Pnl.Clear();
        CashFlow.Clear();
        Tails.Clear();
        Status = "";

        MonthSheet.Clear();
        // A null closing sheet leaves both the title and MonthSheet empty, and it also blanks the
        // month column of the comparison below.
        MonthSheetTitle = r.SheetAtEnd is null ? "" : $"Balance sheet at the end of {month}";
        if (r.SheetAtEnd is { } sheet)
        {
            MonthSheet.Add(new StatementRow("Cash", Usd(Math.Max(0, sheet.Cash))));
            MonthSheet.Add(new StatementRow("Aircraft owned (market value then)", Usd(sheet.AircraftValue)));
            if (sheet.Deposits > 0) MonthSheet.Add(new StatementRow("Lease deposits held", Usd(sheet.Deposits)));
            MonthSheet.Add(new StatementRow("Total assets", Usd(sheet.Assets), true));
            MonthSheet.Add(new StatementRow("Loans", Usd(sheet.Loans)));
            if (sheet.Overdraft > 0) MonthSheet.Add(new StatementRow("Overdraft", Usd(sheet.Overdraft)));
            MonthSheet.Add(new StatementRow("Total liabilities", Usd(sheet.Liabilities), true));
            MonthSheet.Add(new StatementRow("Equity", Signed(sheet.Equity), true));
        }

        Stats.Clear();
        Stats.Add(new Stat("Revenue", Usd(r.Revenue.Sum(l => l.Amount)), month.ToString()));
        Stats.Add(new Stat("Operating profit", Signed(r.OperatingProfit), "",
            r.OperatingProfit > 0, r.OperatingProfit < 0));
        Stats.Add(new Stat("Net income", Signed(r.NetIncome),
            "after financing",
            r.NetIncome > 0, r.NetIncome < 0));
        Stats.Add(new Stat("Closing cash", Usd(r.ClosingCash), "from " + Usd(r.OpeningCash),
            false, r.ClosingCash < 0));

        // Hours are summed across all tails. The cost-per-hour stat is skipped when none were
        // flown, which also avoids dividing by zero; for example, 30,000 in fuel, maintenance and
        // fees over 12.5 block hours gives 2,400 an hour.
        var flown = r.Tails.Sum(t => t.BlockHours);
        if (flown > 0)
            Stats.Add(new Stat("Cost per hour",
                Usd(r.Tails.Sum(t => t.Fuel + t.Maintenance + t.Fees) / (decimal)flown),
                $"{flown:0.0} block hours"));

        // The month's result, against the one before it.
        var fit = r.NetIncome >= 0 ? $"{Usd(r.NetIncome)} made in {month}" : $"{Usd(-r.NetIncome)} lost in {month}";
        var fix = p is null ? "after the loans' interest" : "after the loans' interest; " + Signed(p.NetIncome) + " in " + PreviousName;
        // Only the first four stats are passed on, leaving out the cost per hour.
        Sky = new(fit, fix, [.. Stats.Take(4)]);

        // Each section's lines are followed by its total. A line's previous figure comes from the
        // first line of the same category in the month before, while each total uses the previous
        // month's own total.
        foreach (var line in r.Revenue)
            Pnl.Add(new StatementRow(LedgerPageViewModel.CategoryName(line.Category),
                Signed(line.Amount),
                Previous: Change(line.Category, x => x.Revenue)));
        Pnl.Add(new StatementRow("Revenue", Signed(r.Revenue.Sum(l => l.Amount)), true,
            p is null ? "" : Signed(p.Revenue.Sum(l => l.Amount))));
        foreach (var line in r.OperatingCosts)
            Pnl.Add(new StatementRow(LedgerPageViewModel.CategoryName(line.Category),
                Signed(line.Amount),
                Previous: Change(line.Category, x => x.OperatingCosts)));
        Pnl.Add(new StatementRow("Operating profit", Signed(r.OperatingProfit), true,
            p is null ? "" : Signed(p.OperatingProfit)));
        foreach (var line in r.FinancingCosts)
            Pnl.Add(new StatementRow(LedgerPageViewModel.CategoryName(line.Category),
                Signed(line.Amount),
                Previous: Change(line.Category, x => x.FinancingCosts)));
        Pnl.Add(new StatementRow("Net income", Signed(r.NetIncome), true,
            p is null ? "" : Signed(p.NetIncome)));

        CashFlow.Add(new StatementRow("Opening cash", Usd(r.OpeningCash)));
        CashFlow.Add(new StatementRow("Operating (incl. excise passed through)", Signed(r.OperatingCash)));
        CashFlow.Add(new StatementRow("Investing (aircraft, FBOs, lease deposits)", Signed(r.InvestingCash)));
        CashFlow.Add(new StatementRow("Financing (capital, loans)", Signed(r.FinancingCash)));
        CashFlow.Add(new StatementRow("Closing cash", Usd(r.ClosingCash), true));

        // Every cash-flow bar is scaled against the largest absolute amount of the five. For
        // example, if 200,000 is the largest, an operating outflow of 50,000 draws a bar of 25 and
        // is marked "Bad".
        var largest = new[] { r.OpeningCash, r.ClosingCash, r.OperatingCash, r.InvestingCash, r.FinancingCash }
            .Select(Math.Abs).Max();
        CashSteps.Clear();
        CashSteps.Add(new CashStep("Opening", Usd(r.OpeningCash), Share(r.OpeningCash, largest), "Ink"));
        CashSteps.Add(new CashStep("Operating", Signed(r.OperatingCash), Share(r.OperatingCash, largest),
            r.OperatingCash >= 0 ? "Good" : "Bad"));
        CashSteps.Add(new CashStep("Investing", Signed(r.InvestingCash), Share(r.InvestingCash, largest),
            r.InvestingCash >= 0 ? "Good" : "Bad"));
        CashSteps.Add(new CashStep("Financing", Signed(r.FinancingCash), Share(r.FinancingCash, largest),
            r.FinancingCash >= 0 ? "Good" : "Bad"));
        CashSteps.Add(new CashStep("Closing", Usd(r.ClosingCash), Share(r.ClosingCash, largest), "Ink"));

        // The per-hour bars share a scale: the most an hour cost anywhere this month.
        var worst = r.Tails.Where(t => t.Flights > 0).Select(t => t.PerHour ?? 0).DefaultIfEmpty(0).Max();

        // worst is the highest per-hour cost among aircraft that flew, with a missing per-hour
        // cost counted as 0. Each bar is that tail's cost as a percentage of worst, so a tail at
        // 1,500 against a worst of 3,000 gets 50. Tails without a per-hour cost show "—" and no
        // bar, and tails with no flights are left out.
        foreach (var t in r.Tails.Where(t => t.Flights > 0))
        {
            Tails.Add(new TailRow(t.Registration + " " + AircraftLabels.Name(t.TypeName),
                $"{t.Flights}", $"{t.BlockHours:0.0} h",
                Usd(t.Fuel), Usd(t.Maintenance), Usd(t.Fees),
                t.PerHour is { } perHour ? Usd(perHour) + "/h" : "—",
                worst > 0 && t.PerHour is { } share ? (double)(share / worst * 100) : 0));
        }

        // Rebuilds the comparison against this month's closing sheet; it stays empty until today's
        // sheet has been read.
        CompareSheets(r.SheetAtEnd, month);

        TailsEmpty = Tails.Count == 0
            ? $"No company aircraft flew in {month}." : "";
    }

    /// <summary>A cash-flow bar's length: the amount's size against the largest of the month's amounts.</summary>
    static double Share(decimal v, decimal largest) =>
        largest == 0 ? 0 : (double)(Math.Abs(v) / largest * 100);

    void CompareSheets(BalanceSheet? then, MonthChoice? month)
    {
        _then = then;
        SheetCompare.Clear();
        // Before today's sheet is known there is nothing to compare. _then is already stored, so
        // the later call from OnNavigatedToAsync can use it.
        if (_now is not { } now) return;

        ThenName = then is null || month is null ? "" : $"End of {new DateTime(month.Year, month.Month, 1):MMM}";

        // `then` is null for the month now in progress: its column reads blank until the month
        // closes, rather than as if every change were the whole balance.
        Change("Cash", Math.Max(0, now.Cash), then is null ? null : Math.Max(0, then.Cash));
        Change("Aircraft (market value)", now.AircraftValue, then?.AircraftValue);
        if (now.Deposits > 0 || then?.Deposits > 0)
            Change("Lease deposits", now.Deposits, then?.Deposits);
        Change("Total assets", now.Assets, then?.Assets, total: true);
        Change("Loans", now.Loans, then?.Loans);
        if (now.Overdraft > 0 || then?.Overdraft > 0)
            Change("Overdraft", now.Overdraft, then?.Overdraft);
        // Accrued interest has no earlier figure, so its month-end and change cells stay blank.
        if (now.AccruedInterest > 0)
            Change("Overdraft interest accrued", now.AccruedInterest, null);
        Change("Total liabilities", now.Liabilities, then?.Liabilities, total: true);
        Change("Equity", now.Equity, then?.Equity, total: true, signed: true);
    }

    /// <summary>One balance-sheet line: today against the sheet at the end of the selected month.</summary>
    void Change(string name, decimal now, decimal? then, bool total = false, bool signed = false)
    {
        // The change is today minus the month's end. For example, cash of 80,000 now against
        // 50,000 then shows "+$30,000" and is flagged as a rise. An equal pair shows "—", and a
        // missing earlier figure leaves both cells blank.
        var delta = then is null ? (decimal?)null : now - then.Value;
        static string Text(decimal v, bool signed) => signed ? Signed(v) : Usd(v);
        SheetCompare.Add(new SheetCompareRow(name, Text(now, signed),
            then is null ? "" : Text(then.Value, signed),
            delta is null or 0 ? (delta is null ? "" : "—") : Signed(delta.Value),
            total, delta is > 0));
    }

    /// <summary>
    /// Used for amounts shown without a plus sign. Signed below has positive, negative and zero
    /// sections and rounds to whole dollars: 1,234.6 becomes "+$1,235", and an amount that rounds
    /// to zero, such as 0.4, reads "$0".
    /// </summary>
    static string Usd(decimal v) => BelveRo.Core.Economy.Usd.Text(v);

    /// <summary>An amount with its sign, in whole dollars.</summary>
    static string Signed(decimal v) => v.ToString("+$#,0;-$#,0;$0", Formats.Usd);

    /// <summary>One revenue or cost line against the same line the month before: "" when there's nothing
    /// to compare it with, "$0" when the line is there now but wasn't then.</summary>
    string Change(LedgerCategory category, Func<MonthlyReport, IEnumerable<ReportLine>> lines) =>
        _previous is { } p
            ? lines(p).Where(l => l.Category == category).Select(l => Signed(l.Amount)).FirstOrDefault() ?? "$0"
            : "";
}
