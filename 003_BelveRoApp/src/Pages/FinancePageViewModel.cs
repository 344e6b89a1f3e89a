/*
 * Drives the finance page. LoadAsync reads one FinanceState from the finance service and rebuilds
 * every bound collection from it: stats, the credit build-up, the warning, the loan rows and the
 * balance sheet. It then fills the payments-ahead list from that same state plus hangar, FBO and
 * crew lookups. The debt chart loads separately and is not awaited, so if it fails the rest of the
 * page still loads. The quote refreshes whenever the amount or term changes, and a counter drops
 * replies overtaken by newer requests. Borrowing and repaying each fetch fresh figures, ask for
 * confirmation, call the service, then reload the whole page so every card agrees.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.App.Controls.Charts;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Finance;
using BelveRo.Core.Reputation;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// The one place to borrow, repay, and find out what the company owes.
/// Repaying spends cash straight away.
/// </summary>
public sealed partial class FinancePageViewModel(IFinanceService finance, FinanceOptions options,
    Microsoft.Extensions.Logging.ILogger<FinancePageViewModel> logger, ToastService toasts,
    ReputationOptions reputation, IFacilityService facilities, ICrewService crew, IReportService reports) : PageViewModel
{
    /// <summary>
    /// Each injected service or options object is kept in a field under a short name; _fs is the
    /// finance service and _fs2 the facility service.
    /// </summary>
    private readonly IFinanceService _fs = finance;
    private readonly FinanceOptions _o = options;
    private readonly Microsoft.Extensions.Logging.ILogger<FinancePageViewModel> _log = logger;
    private readonly ToastService _toasts = toasts;
    private readonly ReputationOptions _rep = reputation;
    private readonly IFacilityService _fs2 = facilities;
    private readonly ICrewService _crew = crew;
    private readonly IReportService _r = reports;

    /// <summary>
    /// Set by LoadDebtAsync, and set back to null when the report call fails, which hides the
    /// chart.
    /// </summary>
    [ObservableProperty] private IReadOnlyList<LinePoint>? _debtPoints;
    public ObservableCollection<Fact> DebtFacts { get; } = [];
    /// <summary>
    /// A line needs at least two points, so a single month-end sheet or none keeps the chart card
    /// hidden.
    /// </summary>
    public bool HasDebtChart => DebtPoints is { Count: > 1 };
    public override bool QuietWhenReadOnly => true;

    /// <summary>
    /// HasDebtChart is computed from DebtPoints, so the view only re-reads it when this change
    /// notice is raised.
    /// </summary>
    partial void OnDebtPointsChanged(IReadOnlyList<LinePoint>? value) => OnPropertyChanged(nameof(HasDebtChart));

    /// <summary>The next month's bills, so nothing lands as a surprise.</summary>
    public const int AheadDays = 30;
    /// <summary>
    /// Rebuilt by LoadAheadAsync on every load; AheadEmpty depends on its count and is re-announced
    /// there.
    /// </summary>
    public ObservableCollection<AheadRow> Ahead { get; } = [];
    public ObservableCollection<SheetRow> AheadTotals { get; } = [];
    public string AheadEmpty => Ahead.Count == 0
        ? "Nothing due in the next " + AheadDays + " days." : "";

    /// <summary>
    /// Every payment due by <paramref name="days"/>: loans, leases, hangars,
    /// FBO rent, and pilot pay, soonest first. Each loan lists at most
    /// 10 payments.
    /// </summary>
    internal static IReadOnlyList<Payment> PaymentsAhead(DateTime now, int days,
        IEnumerable<Loan> loans, IEnumerable<HangarOffer> hangars,
        IEnumerable<OwnedFboView> fbos, IEnumerable<CrewView> pilots)
    {
        // Only an upper bound is applied, so a due date already earlier than now is still listed.
        var cut = now.AddDays(days);
        var all = new List<Payment>();
        // Each loan with payments still due repeats its payment, weekly or monthly. For example, a
        // weekly loan first due in 2 days with a 30-day window yields dues at days 2, 9, 16, 23
        // and 30, five rows in all, since the check is inclusive.
        foreach (var l in loans.Where(l => l.Status == LoanStatus.Active
            && LoanMath.HasPaymentsDue(l)))
        {
            string what = l.Kind switch
            {
                LoanKind.Lease => "Lease payment",
                LoanKind.LeaseToBuy => "Lease-to-buy payment",
                LoanKind.Aircraft => "Aircraft loan payment",
                LoanKind.Training => "Training loan payment",
                _ => "Loan payment",
            };
            var due = l.NextDueUtc;
            // The cap of 10 bounds the list even if the window is made long or the step is short.
            for (int i = 0; due <= cut && i < 10; i++)
            {
                all.Add(new Payment(due, what, l.MonthlyPayment));
                due = l.IsWeekly ? due.AddDays(7) : due.AddMonths(1);
            }
        }
        // Hangars, FBOs and pilots add at most one payment each, their next one, even if a second
        // would fall inside the window.
        foreach (var h in hangars)
        {
            var want = h.Current;
            // Only a hangar lease that has not ended counts; an ended one or no current lease adds
            // nothing.
            if (want is not null && want.EndedUtc is null
                && want.NextPayUtc <= cut)
                all.Add(new Payment(want.NextPayUtc,
                    "Hangar for " + h.Registration + " at " + want.AirportIcao,
                    want.MonthlyRent));
        }
        foreach (var f in fbos)
        {
            // A sold FBO has a SoldUtc and no longer costs anything.
            if (f.Fbo.SoldUtc is null && f.Fbo.NextPayUtc <= cut)
                all.Add(new Payment(f.Fbo.NextPayUtc,
                    f.Fbo.Name + " at " + f.Fbo.AirportIcao + ": staff and rent",
                    f.Fbo.MonthlyCost));
        }
        foreach (var c in pilots)
        {
            // Only employed pilots with a scheduled pay date are paid from cash here; other
            // contract types are skipped.
            if (c.Pilot.Contract == CrewContract.Monthly
                && c.Pilot.NextPayUtc is DateTime due && due <= cut)
                all.Add(new Payment(due, c.Pilot.Name + "'s pay",
                    c.Pilot.MonthlySalary));
        }
        // OrderBy is stable, so payments on the same date keep their insertion order: loans, then
        // hangars, FBOs and pilots.
        return all.OrderBy(p => p.DueUtc).ToList();
    }

    private async Task LoadAheadAsync(FinanceState s)
    {
        try
        {
            // The three lookups start together and are awaited as a group, so reading Result
            // afterwards does not block.
            var hangarsT = _fs2.HangarsAsync();
            var fbosT = _fs2.OwnedAsync();
            var pilotsT = _crew.HiredAsync();
            await Task.WhenAll(hangarsT, fbosT, pilotsT);
            var pay = PaymentsAhead(AppClock.UtcNow, AheadDays, s.Loans,
                hangarsT.Result, fbosT.Result, pilotsT.Result);
            // The list is cleared only after every lookup succeeded, so a failure leaves the
            // previous rows in place.
            Ahead.Clear();
            foreach (var p in pay)
                Ahead.Add(new AheadRow(p.DueUtc.ToString("MMM d", Formats.Usd),
                    p.What, "−" + Usd(p.Amount)));
            AheadTotals.Clear();
            // Totals appear only when something is due. For example, cash of $50,000 and $62,000
            // due shows "Cash after them" as -$12,000.
            if (pay.Count > 0)
            {
                var total = pay.Sum(p => p.Amount);
                AheadTotals.Add(new SheetRow("Due in " + AheadDays + " days",
                    "−" + Usd(total), true));
                AheadTotals.Add(new SheetRow("Cash after them",
                    Signed(s.Cash - total), true));
            }
            OnPropertyChanged(nameof(AheadEmpty));
        }
        catch (Exception ex)
        {
            // Failures are only logged as warnings, since the rest of the page is already filled
            // by then.
            _log.LogWarning(ex, "Reading the payments ahead failed");
        }
    }

    /// <summary>A payment coming out of cash.</summary>
    internal sealed record Payment(DateTime DueUtc, string What, decimal Amount);

    /// <summary>
    /// Page metadata read by the shell; Placeholder is empty for this page.
    /// </summary>
    public override string Title => "Finance";
    public override string Section => "Money";
    public override string Icon => "IconBank";
    public override string Subtitle => "Cash, loans and what the company owes";
    public override string Placeholder => "";
    public ObservableCollection<LoanRow> Loans { get; } = [];
    /// <summary>
    /// Re-announced from LoadAsync once the loan rows are rebuilt.
    /// </summary>
    public string LoansEmpty => Loans.Count == 0 ? "No loans. Borrow above, or finance an aircraft on the Aircraft market." : "";
    public ObservableCollection<SheetRow> Sheet { get; } = [];
    public ObservableCollection<Stat> Stats { get; } = [];
    /// <summary>
    /// Filled once by LoadAsync from the configured term range.
    /// </summary>
    public ObservableCollection<int> Terms { get; } = [];
    public ObservableCollection<Fact> CreditFacts { get; } = [];
    public ObservableCollection<Fact> QuoteFacts { get; } = [];

    /// <summary>
    /// Rules is rebuilt on every read, so the text always reflects the current finance and
    /// reputation options.
    /// </summary>
    public override RuleList? HowItWorks => Rules;

    /// <summary>
    /// The rate line adds the reputation adjustments at best and worst to the base rate; the term
    /// premium clause appears only when that premium is positive.
    /// </summary>
    public RuleList Rules => new(
    [
        new("Payments", "Equal monthly payments on the day of the month you took the loan, over " + _o.MinTermYears + " to " + _o.MaxTermYears + " years."),
        new("Rate", $"{_o.BaseInterestPercent + _rep.LoanRateAtBest:0.##}% at reputation 100 to {_o.BaseInterestPercent + _rep.LoanRateAtWorst:0.##}% at 0, {_o.BaseInterestPercent:0.##}% at the starting {_rep.Start:0}" + (_o.TermPremiumPercentPer5Years > 0
            ? $", plus {_o.TermPremiumPercentPer5Years:0.##}% per 5 years of term."
            : ".")),
        new("Repaying early", "Any time, with no penalty."),
        new("Short of cash", "A payment still goes through as an overdraft (" + _o.OverdraftInterestPercent.ToString("0.##") + "% a year) with a late fee."),
        new("Default", "" + _o.DefaultAfterMissedPayments + " missed in a row and the bank calls the loan, and won't lend again for " + _o.DefaultBanMonths + " months."),
        new("Starter lease", "After " + _o.DefaultAfterMissedPayments
            + " missed in a row, once you owe " + _o.DefaultAfterMissedPayments
            + " weeks of payments, the lessor takes the aircraft back."),
        new("Taken back", "The lessor forgives those missed payments, and you may"
            + " start once more."),
    ]);

    /// <summary>
    /// Any load failure is logged and shown in Status, so navigating never throws to the shell.
    /// </summary>
    public override async Task OnNavigatedToAsync()
    {
        try
        {
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Loading the finance page failed");
            // The exception message is shown to the player as-is.
            Status = "Couldn't load finance: " + ex.Message;
        }
    }

    // The quote updates as you type, with a stale answer thrown away.
    [ObservableProperty] private string _warning = "";
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _loanAmount = "";
    [ObservableProperty] private int _loanYears;
    [ObservableProperty] private string _repayAmount = "";
    /// <summary>
    /// Incremented by each quote request; a reply is used only if no newer request began while it
    /// was awaited.
    /// </summary>
    int _quoting;
    /// <summary>
    /// Copied from the last loaded state; it stays zero until LoadAsync has run once.
    /// </summary>
    decimal _rateAdjust;

    /// <summary>
    /// Fire-and-forget: UpdateQuoteAsync catches its own service failures, so the discarded task
    /// never faults.
    /// </summary>
    partial void OnLoanAmountChanged(string value) => _ = UpdateQuoteAsync();

    /// <summary>
    /// LoadAsync also sets LoanYears on first load, which triggers a quote here.
    /// </summary>
    partial void OnLoanYearsChanged(int value) => _ = UpdateQuoteAsync();

    private async Task UpdateQuoteAsync()
    {
        // The counter is bumped before validation, so clearing on bad input also cancels any reply
        // still in flight.
        int asked = ++_quoting;
        if (!TryAmount(LoanAmount, out decimal amount) || amount <= 0 || LoanYears <= 0)
        {
            // An unparseable amount, a zero or negative amount, or no term leaves the quote empty
            // instead of showing stale figures.
            QuoteFacts.Clear();
            return;
        }
        LoanQuote quote;
        try
        {
            quote = await _fs.QuoteAsync(amount, LoanYears, _rateAdjust);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Quoting the loan failed");
            // On failure the earlier quote facts stay on screen.
            return;
        }
        // For example, typing "50" then "500" starts requests 1 and 2; if request 1 answers last,
        // its number no longer matches and it is dropped.
        if (asked != _quoting) return;
        QuoteFacts.Clear();
        QuoteFacts.Add(new Fact("Borrow", Usd(amount),
            $"over {LoanYears} year{(LoanYears == 1 ? "" : "s")} at {quote.RatePercent:0.##}%"));
        QuoteFacts.Add(new Fact("Interest in total", Usd(quote.TotalInterest)));
        // Only the monthly payment shows cents; the other figures use the whole-dollar formatter.
        QuoteFacts.Add(new Fact("Each month", quote.MonthlyPayment.ToString("C2", Formats.Usd), "", "", true));
    }

    /// <summary>The one place to take a loan: confirm, then report the outcome.</summary>
    [RelayCommand]
    private async Task BorrowAsync()
    {
        // Only a parse failure is caught here; the amount and term are not checked further before
        // calling the service.
        if (!TryAmount(LoanAmount, out decimal amount))
        {
            Status = "Enter an amount in dollars.";
            return;
        }
        try
        {
            // A fresh quote is fetched, instead of reusing QuoteFacts, so the confirmation shows
            // numbers for exactly what is about to be taken.
            var quote = await _fs.QuoteAsync(amount, LoanYears, _rateAdjust);
            if (!Dialogs.AppDialog.Confirm(
                $"Borrow {Usd(amount)} over {LoanYears} year{(LoanYears == 1 ? "" : "s")}" +
                $" at {quote.RatePercent:0.##}%?\n\n{quote.MonthlyPayment.ToString("C2", Formats.Usd)} a month," +
                $" {Usd(quote.TotalInterest)} of interest in all. The money is in the" +
                $" ledger at once; repaying early costs nothing extra.",
                "Borrow", "Cancel"))
                return;
            // The service returns a list of messages; an empty list means the loan went through,
            // anything else is shown as the reason.
            var done = await _fs.TakeLoanAsync(amount, LoanYears);
            Status = done.Count == 0
                ? "The bank lent you " + Usd(amount) + ". It's in the ledger."
                : string.Join(" ", done);
            if (done.Count == 0)
                _toasts.Show("Loan of " + Usd(amount) + " received",
                    "The money is in the ledger.", typeof(LedgerPageViewModel), "Ledger");
            // The amount is cleared only on success, so a refused request keeps the entry for
            // correction.
            if (done.Count == 0) LoanAmount = "";
            // Reload runs whether or not the loan was granted, so the cards reflect the bank's
            // answer.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Borrowing failed");
            Status = "Couldn't take the loan: " + ex.Message;
        }
    }

    private async Task LoadDebtAsync()
    {
        // The chart has the month-end balance sheets behind it, but a
        // server that predates them refuses this call, so leave the card
        // off rather than blow up.
        try
        {
            var charts = await _r.ChartsAsync(ChartPeriod.All);
            // A sheet's date minus one day names its month; one stamped on the 1st of March is
            // labelled "end of February", and the current one is labelled "now".
            DebtPoints = [.. charts.Sheets.Select(p => new LinePoint(p.AtUtc,
                (double)p.Liabilities,
                [Usd(p.Liabilities), p.IsNow ? "now" : "at the end of " + p.AtUtc.AddDays(-1).ToString("MMMM")],
                AxisLabel: p.IsNow ? "Now" : p.AtUtc.AddDays(-1).ToString("MMM", Formats.Usd)))];
            DebtFacts.Clear();
            // The change compares the first sheet with the last. For example, $200,000 owed then
            // and $150,000 now gives moved = -50,000, shown as −$50,000, "paid down" and Good; no
            // change also counts as paid down.
            if (charts.Sheets.Count > 1)
            {
                var first = charts.Sheets[0];
                var last = charts.Sheets[^1];
                var moved = last.Liabilities - first.Liabilities;
                DebtFacts.Add(new Fact("Owed now", Usd(last.Liabilities),
                    "loans " + Usd(last.Loans) + " · overdraft " + Usd(last.Overdraft)));
                DebtFacts.Add(new Fact("Since " + first.AtUtc.AddDays(-1).ToString("MMM d"),
                    (moved <= 0 ? "−" : "+") + Usd(Math.Abs(moved)),
                    moved <= 0 ? "paid down" : "borrowed more",
                    moved <= 0 ? "Good" : ""));
            }
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "No debt chart from this server");
            // Logged only at debug level, since this failure is expected from some servers.
            DebtPoints = null;
        }
    }

    [RelayCommand]
    private Task RepayRowAsync(LoanRow row)
    {
        // The row's suggested amount becomes the repay amount before the shared repay path runs.
        RepayAmount = row.RepayAmount;
        return RepayAsync(row.Id);
    }

    [RelayCommand]
    private async Task RepayAsync(Guid id)
    {
        // Read the loan first, so the amount can go in the question.
        try
        {
            // Fresh state is read so the dialog uses the current balance; an unknown id returns
            // silently.
            var now = await _fs.StateAsync();
            var loan = now.Loans.FirstOrDefault(l => l.Id == id);
            if (loan is null) return;
            decimal amount;
            // A blank entry means repay the whole balance.
            if (string.IsNullOrWhiteSpace(RepayAmount))
                amount = loan.Balance;
            else if (!TryAmount(RepayAmount, out amount))
            {
                Status = "Enter an amount in dollars, or leave it blank to repay the whole loan.";
                return;
            }
            // The confirmation is capped at the balance. For example, $10,000 typed against an
            // $8,000 balance asks to repay the whole loan, $8,000.
            decimal payment = Math.Min(amount, loan.Balance);
            if (!Dialogs.AppDialog.Confirm(
                payment >= loan.Balance
                    ? "Repay the whole loan, " + Usd(loan.Balance) + "?\n\nIt comes out of cash at once, and the loan is closed."
                    : $"Repay {Usd(payment)} of the loan?\n\nIt comes out of cash at once; {Usd(loan.Balance - payment)} is left to pay.",
                "Repay", "Cancel"))
                return;
            // The entered amount is passed as typed; the status and toast show it capped at the
            // balance.
            var done = await _fs.RepayAsync(id, amount);
            Status = done.Count == 0
                ? "Repaid " + Usd(Math.Min(amount, loan.Balance)) + "."
                : string.Join(" ", done);
            if (done.Count == 0)
                _toasts.Show("Repaid " + Usd(Math.Min(amount, loan.Balance)), "", null, "Open");
            // As with borrowing, the entry is cleared only on success and the page reloads either
            // way.
            if (done.Count == 0) RepayAmount = "";
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Repaying failed");
            Status = "Couldn't repay: " + ex.Message;
        }
    }

    private async Task LoadAsync()
    {
        // Terms fill only on the first load. For example, a minimum of 1 and a maximum of 10 gives
        // 1 to 10, and the count is at least 1 even if the range is inverted. The longest term is
        // selected by default.
        if (Terms.Count == 0)
        {
            foreach (int y in Enumerable.Range(_o.MinTermYears,
                Math.Max(1, _o.MaxTermYears - _o.MinTermYears + 1)))
                Terms.Add(y);
            LoanYears = _o.MaxTermYears;
        }
        var s = await _fs.StateAsync();
        // Saved for later quotes, so they use the same reputation adjustment as the loaded state.
        _rateAdjust = s.LoanRateAdjust;
        // Not awaited, so the chart loads alongside the rest and its failure cannot stop this
        // method.
        _ = LoadDebtAsync();
        Stats.Clear();
        Stats.Add(new Stat("Cash", Usd(s.Cash), s.Cash < 0 ? "overdrawn" : "", IsBad: s.Cash < 0));
        var active = s.Loans.Where(l => l.Status == LoanStatus.Active).ToList();
        // Leases are counted on their own, while lease-to-buy, aircraft and training loans count
        // as loans. For example, "2 loans · 1 lease".
        int loans = active.Count(l => l.Kind != LoanKind.Lease);
        int leases = active.Count(l => l.Kind == LoanKind.Lease);
        string bits = string.Join(" · ", new[]
        {
            loans > 0 ? $"{loans} loan{(loans == 1 ? "" : "s")}" : "",
            leases > 0 ? $"{leases} lease{(leases == 1 ? "" : "s")}" : "",
        }.Where(x => x.Length > 0));
        // Debt is loans plus overdraft; the card is marked negative only when there is an
        // overdraft.
        Stats.Add(new Stat("Debt", Usd(s.Sheet.Loans + s.Sheet.Overdraft),
            bits.Length > 0 ? bits : "no loans", IsBad: s.Sheet.Overdraft > 0));
        Stats.Add(new Stat("Equity", Signed(s.Sheet.Equity),
            "assets " + Usd(s.Sheet.Assets), IsBad: s.Sheet.Equity < 0));
        Stats.Add(new Stat("Can borrow", Usd(s.CreditAvailable),
            "limit " + Usd(s.CreditLimit), IsBad: s.CreditAvailable <= 0));

        // The headline gives overdraft first, then credit available, then cash with no credit; the
        // built stats are copied into it.
        Sky = new PageSky(
            s.Cash < 0 ? "Overdrawn by " + Usd(-s.Cash)
            : s.CreditAvailable > 0 ? "You can borrow " + Usd(s.CreditAvailable)
            : Usd(s.Cash) + " in cash, no credit to draw",
            bits.Length > 0
                ? $"{Usd(s.Sheet.Loans + s.Sheet.Overdraft)} owed on {bits}, against {Usd(s.Sheet.Assets)} of assets"
                : "Nothing owed, " + Usd(s.Sheet.Assets) + " of assets",
            [.. Stats]);

        // The credit build-up shows each source of the limit; recent income is clamped at zero.
        // For example, a multiple of 2 and -$5,000 income adds $0.
        decimal fromRecord = LoanMath.TrackRecordCredit(s.DeliveredTrips, _o);
        CreditFacts.Clear();
        CreditFacts.Add(new Fact("Starting credit", Usd(_o.StartingCreditUsd)));
        CreditFacts.Add(new Fact("Track record", Usd(fromRecord),
            $"{s.DeliveredTrips} trip{(s.DeliveredTrips == 1 ? "" : "s")} delivered × {Usd(_o.CreditPerDeliveredTrip)}, up to {Usd(_o.TrackRecordCreditMax)}"));
        CreditFacts.Add(new Fact("Recent income", Usd(_o.IncomeMultiple * Math.Max(0m, s.RecentIncome)), $"{_o.IncomeMultiple:0.#}× your operating income in the last {_o.IncomeWindowDays} days ({Signed(s.RecentIncome)})"));
        CreditFacts.Add(new Fact("Credit limit", Usd(s.CreditLimit), "", "", true));
        // A ban is active only while the default date plus the ban months is still in the future;
        // banned holds that end date.
        var banned = s.DefaultedUtc is { } d && d.AddMonths(_o.DefaultBanMonths) > AppClock.UtcNow
            ? (DateTime?)d.AddMonths(_o.DefaultBanMonths) : null;
        // Already borrowed, the limit minus what is available, is shown only when the company is
        // neither overdrawn nor banned.
        if (s.Cash >= 0 && banned is null)
        {
            decimal borrowed = s.CreditLimit - s.CreditAvailable;
            if (borrowed > 0)
                CreditFacts.Add(new Fact("Already borrowed", "−" + Usd(borrowed), "loans still owed count against the limit"));
        }
        // The note explains a zero first by overdraft, then by an active ban.
        CreditFacts.Add(new Fact("You can borrow now",
            Usd(s.CreditAvailable),
            s.Cash < 0 ? "nothing while the company is overdrawn"
            : banned is { } until ? $"no new loans until {until:MMM d, yyyy}, after a default"
            : "",
            s.CreditAvailable > 0 ? "Good" : "Bad", true));

        // A positive adjustment raises the rate and is marked Bad; a negative one is marked Good.
        if (s.LoanRateAdjust != 0)
        {
            CreditFacts.Add(new Fact("Your reputation moves the rate",
                $"{(s.LoanRateAdjust > 0 ? "+" : "")}{s.LoanRateAdjust:0.##} points",
                "", s.LoanRateAdjust > 0 ? "Bad" : "Good"));
        }

        // An overdraft warning takes priority over a default warning when both apply.
        Warning = s.Cash < 0
            ? "The company is overdrawn by " + Usd(-s.Cash) + ": overdraft interest is accruing and the bank won't lend until cash is positive."
            : s.DefaultedUtc is { } on && on.AddMonths(_o.DefaultBanMonths) > AppClock.UtcNow
            ? $"The bank called a loan on {on:MMM d, yyyy} for missed payments. No new loans until {on.AddMonths(_o.DefaultBanMonths):MMM d, yyyy}."
            : "";

        Loans.Clear();
        // Active loans come first in the order the service returns them, then closed ones in
        // reverse of that order.
        foreach (var l in s.Loans.Where(l => l.Status == LoanStatus.Active)
            .Concat(s.Loans.Where(l => l.Status != LoanStatus.Active).Reverse()))
        {
            // Each row's description depends on the loan kind; leases show the aircraft's worth
            // instead of a rate.
            Loans.Add(new LoanRow(
                l.Id,
                Dates.Short(l.StartedUtc),
                l.Kind == LoanKind.Lease
                    ? $"Lease · {Years(l)} y · aircraft worth {Usd(l.Principal)}"
                    : l.Kind == LoanKind.LeaseToBuy
                        ? $"Lease-to-buy {Usd(l.Principal)} · {Years(l)} y · {l.AnnualRatePercent:0.##}% · equity {Usd(l.Principal - l.Balance)} · final {Usd(l.FinalPayment)}" + (l.IsWeekly ? " · weekly" : "")
                        : l.Kind == LoanKind.Aircraft
                            ? $"Aircraft loan {Usd(l.Principal)} · {l.TermMonths / 12} y · {l.AnnualRatePercent:0.##}%"
                            : l.Kind == LoanKind.Training
                                ? $"Training loan {Usd(l.Principal)} · {Years(l)} y · {l.AnnualRatePercent:0.##}%"
                                : $"{Usd(l.Principal)} · {Years(l)} y · {l.AnnualRatePercent:0.##}%",
                l.Status == LoanStatus.Active ? Usd(Math.Round(l.MonthlyPayment)) + "/" + (l.IsWeekly ? "wk" : "mo") : "",
                l.Status == LoanStatus.Active && l.Kind != LoanKind.Lease
                    ? Usd(l.Balance) : "",
                l.Status == LoanStatus.Active
                    ? (LoanMath.HasPaymentsDue(l)
                        ? (l.MissedInARow >= _o.DefaultAfterMissedPayments
                            ? "called: the bank takes the aircraft once it's parked"
                            : "next " + Dates.Short(l.NextDueUtc) + " · "
                              + (l.PaymentsMade + 1) + " of " + l.TermMonths)
                        : "term over: the aircraft goes back once it's parked"
                          + " and off its trip")
                    : "",
                StatusText(l),
                l.Status == LoanStatus.Active
                    && l.Kind is not (LoanKind.Lease or LoanKind.LeaseToBuy),
                l.MissedInARow > 0 || l.Status == LoanStatus.Defaulted,
                l.Kind switch
                {
                    LoanKind.Lease => "Lease",
                    LoanKind.LeaseToBuy => "Lease to buy",
                    LoanKind.Aircraft => "Aircraft loan",
                    LoanKind.Training => "Training loan",
                    _ => "Bank loan",
                },
                Usd(l.Principal),
                l.Kind == LoanKind.Lease
                    ? Years(l) + " y"
                    : l.AnnualRatePercent.ToString("0.##") + "% · " + Years(l) + " y",
                (l.Kind == LoanKind.Lease || l.Principal <= 0)
                    ? (l.TermMonths > 0 ? Math.Clamp(100.0 * l.PaymentsMade / l.TermMonths, 0, 100) : 0)
                    : Math.Clamp((double)(100m * (l.Principal - l.Balance) / l.Principal), 0, 100)));
        }
        OnPropertyChanged(nameof(LoansEmpty));

        var sheet = s.Sheet;
        Sheet.Clear();
        // Negative cash is shown as zero here because it appears on the liabilities side as an
        // overdraft.
        Sheet.Add(new SheetRow("Cash", Usd(Math.Max(0, sheet.Cash))));
        Sheet.Add(new SheetRow("Aircraft owned (market value)", Usd(sheet.AircraftValue)));
        // Deposits, overdraft and accrued interest lines appear only when above zero.
        if (sheet.Deposits > 0) Sheet.Add(new SheetRow("Lease deposits held", Usd(sheet.Deposits)));
        Sheet.Add(new SheetRow("Total assets", Usd(sheet.Assets), true));
        Sheet.Add(new SheetRow("Loans", Usd(sheet.Loans)));
        if (sheet.Overdraft > 0) Sheet.Add(new SheetRow("Overdraft", Usd(sheet.Overdraft)));
        if (sheet.AccruedInterest > 0)
            Sheet.Add(new SheetRow("Overdraft interest accrued this month", Usd(sheet.AccruedInterest)));
        Sheet.Add(new SheetRow("Total liabilities", Usd(sheet.Liabilities), true));
        Sheet.Add(new SheetRow("Equity", Signed(sheet.Equity), true));
        // The payments ahead are built from the same state, so the cash-after figure matches the
        // stats above.
        await LoadAheadAsync(s);
    }

    /// <summary>
    /// Dollar signs and commas are removed and invariant culture is used. For example, "$1,250.50"
    /// parses as 1250.50.
    /// </summary>
    static bool TryAmount(string text, out decimal amount) =>
        decimal.TryParse(text.Replace("$", "").Replace(",", "").Trim(),
            System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out amount);

    static string Usd(decimal v) => BelveRo.Core.Economy.Usd.Text(v);
    /// <summary>
    /// Integer division gives whole years; PerYear gives the loan's payments per year.
    /// </summary>
    private static int Years(Loan l) => l.TermMonths / LoanMath.PerYear(l);

    /// <summary>+$1,234 or −$567 or $0, so equity's sign is plain at a glance.</summary>
    static string Signed(decimal v) => v.ToString("+$#,0;-$#,0;$0", Formats.Usd);

    /// <summary>
    /// Closed loans name how they ended; an open loan shows its run of missed payments or "Up to
    /// date".
    /// </summary>
    internal static string StatusText(Loan l) => l.Status switch
    {
        LoanStatus.PaidOff => l.Kind == LoanKind.Lease
            ? "Returned " + l.ClosedUtc?.ToString("MMM d, yyyy")
            : l.Kind == LoanKind.LeaseToBuy && l.Balance > 0
                ? "Handed back " + l.ClosedUtc?.ToString("MMM d, yyyy")
                : "Paid off " + l.ClosedUtc?.ToString("MMM d, yyyy"),
        LoanStatus.Defaulted => "Called by the bank " + l.ClosedUtc?.ToString("MMM d, yyyy"),
        _ => l.MissedInARow > 0 ? l.MissedInARow + " missed in a row" : "Up to date",
    };
}
