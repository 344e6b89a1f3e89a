/*
 * Gathers every figure the finance charts show for a 30-day, 90-day or 12-month period. The whole
 * ledger is loaded once and sorted by occurrence time, then creation time. The range start is
 * clipped to the first entry. Entries before that start fold into an opening balance, and the rest
 * feed the daily closes, the largest moves, the monthly and range totals and the category shares.
 * Aircraft, trip, balance sheet and loan figures come from further reads on the same context and
 * transaction.
 */
using Microsoft.EntityFrameworkCore;

using BelveRo.Core.Domain;
using BelveRo.Core.Reports;

namespace BelveRo.Data;

/// <summary>EF-backed report service. Reads everything inside one read transaction.</summary>
public sealed partial class ReportService : IReportService
{
    public async Task<FinanceCharts> ChartsAsync(ChartPeriod period = ChartPeriod.Months12, CancellationToken ct = default)
    {
        // Read once, so every cut-off below uses the same instant; with no time provider set, the
        // system clock is used.
        var now = Utc((_clock ?? TimeProvider.System).GetUtcNow().UtcDateTime);
        var today = now.Date;

        await using var db = await _factory.CreateDbContextAsync(ct);
        // The entry, aircraft, trip, sheet and company reads below all run inside this one
        // transaction.
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);

        // Everything in one read, then one pass here: the set is a few thousand narrow rows.
        var entries = (await db.LedgerEntries.AsNoTracking().ToListAsync(ct))
            .OrderBy(x => x.OccurredUtc).ThenBy(x => x.CreatedUtc).ToList();

        // Today and the 29 or 89 days before it, or the twelve calendar
        // months up to and including the current one.
        var from = period switch
        {
            ChartPeriod.Days30 => today.AddDays(-29),
            ChartPeriod.Days90 => today.AddDays(-89),
            ChartPeriod.Months12 => new DateTime(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc).AddMonths(-11),
            _ => DateTime.MinValue,
        };

        // An empty ledger returns zeroed figures and empty series with today as the range start,
        // before the clipping below would read entries[0].
        if (entries.Count == 0)
            return new FinanceCharts(period, today, now, new ChartFigures(0, 0, 0, 0, 0, 0, null, null, null),
                Array.Empty<CashDay>(), Array.Empty<CashMove>(),
                Array.Empty<MonthFigures>(), Array.Empty<CategoryShare>(), Array.Empty<CategoryShare>(),
                Array.Empty<AircraftFigures>(), null, Array.Empty<TripFigures>(), new TripSummary(0, 0, 0, 0, null, null), Array.Empty<SheetPoint>(),
                Array.Empty<LoanFigures>());

        // The range never starts before the first entry of the ledger.
        var first = entries[0].OccurredUtc;
        // For example, a 90-day period on a ledger whose first entry is ten days old starts on
        // that entry's date; an unrecognised period starts at DateTime.MinValue and so is clipped
        // here too.
        if (first.Date > from) from = Utc(first.Date);
        from = Utc(from);

        // The balance carried into the range, the entries within it, and of
        // those the ones that belong to profit and loss.
        var opening = entries.Where(e => e.OccurredUtc < from).Sum(e => e.Amount);
        // Every entry lands either in the opening balance or in this list, so opening plus the sum
        // of this list equals allSigned below.
        var rangeEntries = entries.Where(e => e.OccurredUtc >= from).ToList();
        // Entries outside profit and loss still move the cash line but stay out of the section
        // totals and shares.
        var incomeEntries = rangeEntries.Where(e => Statements.InProfitAndLoss(e.Category)).ToList();

        // Daily close from the opening balance at the start of the range: days with no entry stay flat.
        var cashDays = CashDays(rangeEntries, from, today, opening);

        // The largest one-off moves by size, then drawn in date order.
        var cashMoves = rangeEntries.Where(ReportService.IsOneOff)
            .OrderByDescending(e => Math.Abs(e.Amount)).Take(ChartMoves).OrderBy(e => e.OccurredUtc)
            .Select(e => new CashMove(Utc(e.OccurredUtc), e.Category, e.Amount, e.Description)).ToList();

        // One row per calendar month from the month holding the range start through the current
        // month, so a 30-day range usually spans two or three rows.
        var months = new List<MonthFigures>();
        for (var m = new DateTime(from.Year, from.Month, 1, 0, 0, 0, DateTimeKind.Utc);
             m <= now; m = m.AddMonths(1))
        {
            // The first month is clipped to the range start, so a range beginning on the 17th
            // counts only the 17th onward.
            var start = m < from ? from : m;
            var span = rangeEntries.Where(e => e.OccurredUtc >= start && e.OccurredUtc < m.AddMonths(1)).ToList();
            var revenue = SumSection(span, StatementSection.Revenue);
            var expenses = SumSection(span, StatementSection.OperatingCost);
            var financing = SumSection(span, StatementSection.FinancingCost);
            // A row is marked partial when it starts after the 1st or its month has not yet ended,
            // and its end is capped at now.
            months.Add(new MonthFigures(m.Year, m.Month, start, m.AddMonths(1) < now ? m.AddMonths(1) : now,
                start > m || m.AddMonths(1) > now, revenue, expenses, financing, revenue + expenses + financing));
        }

        var revenueSum = SumSection(incomeEntries, StatementSection.Revenue);
        var expensesSum = SumSection(incomeEntries, StatementSection.OperatingCost);
        var financingSum = SumSection(incomeEntries, StatementSection.FinancingCost);
        var net = revenueSum + expensesSum + financingSum;
        // Sums the whole ledger, including entries before the range, unlike the section totals
        // above.
        var allSigned = entries.Sum(e => e.Amount);
        // The margin is null unless revenue is positive; net 1,500 on revenue 12,000 gives 12.5.
        var figures = new ChartFigures(
            allSigned, opening,
            revenueSum,
            expensesSum,
            financingSum,
            net,
            revenueSum > 0 ? Math.Round(net / revenueSum * 100, 1, MidpointRounding.AwayFromZero) : null,
            cashDays.MinBy(d => d.Close),
            cashDays.MaxBy(d => d.Close));

        // Expense and operating entries are pooled into one share set and revenue into another,
        // each call getting its own sign argument.
        var shares = Shares(incomeEntries.Where(e => Statements.Section(e.Category) is StatementSection.OperatingCost), -1);
        var revenueShares = Shares(incomeEntries.Where(e => Statements.Section(e.Category) == StatementSection.Revenue), 1);

        // The "Deleted" filter is lifted so an aircraft removed during the range still reports;
        // aircraft created after now are left out.
        var aircraft = await db.Aircraft.IgnoreQueryFilters(["Deleted"]).AsNoTracking().Include(a => a.Type)
            .Where(a => a.CreatedUtc <= now && (a.DeletedUtc == null || a.DeletedUtc >= from)).ToListAsync(ct);
        var (aircraftFigures, summer) = await IncomeStatementByAircraftAsync(db, incomeEntries, aircraft, from, now, ct);

        // Trips get the full ledger and the range start rather than only the range entries.
        var (tripFigures, trips) = await TripsAsync(db, entries, from, ct);

        // Month-end balance sheets while fleet options value the aircraft, then today's.
        var sheet = await SheetDataAsync(db, ct);
        var sheetPath = new List<SheetPoint>();
        if (_fleet is not null)
        {
            // From a mid-January start with now in mid-March, points fall on 1 February and 1
            // March, before the current point.
            var monthStart = new DateTime(from.Year, from.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            var monthEnd = monthStart.AddMonths(1);
            while (monthEnd <= now)
            {
                // Cumulative over the whole ledger up to the boundary, not just the range.
                var cards = entries.Where(e => e.OccurredUtc < monthEnd).Select(e => (e.Category, e.Amount)).ToList();
                sheetPath.Add(Point(monthEnd, false,
                    SheetAt(sheet, entries, BalanceSheet.DepositsHeld(cards), monthEnd,
                        cards.Sum(e => e.Amount), BalanceSheet.CardBalancesHeld(cards))));
                monthEnd = monthEnd.AddMonths(1);
            }
        }
        // Exactly one company row must exist; SingleAsync throws otherwise.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        sheetPath.Add(Point(now, true, SheetNow(sheet, entries, company, now)));

        // Active loans, oldest first, each with its aircraft looked up by id.
        var named = aircraft.ToDictionary(a => a.Id);
        var loans = sheet.Loans.Where(l => l.Status == LoanStatus.Active)
            .OrderBy(l => l.StartedUtc).Select(l => LoanFigure(l, named, now)).ToList();
        // Returns the clipped range start, not today as the empty-ledger path does.
        return new FinanceCharts(period, from, now, figures, cashDays, cashMoves, months,
            shares, revenueShares, aircraftFigures, summer, tripFigures, trips, sheetPath, loans);
    }

    /// <summary>One loan for the charts, on its aircraft when it has one; the repaid share is null
    /// for a loan without principal.</summary>
    private static LoanFigures LoanFigure(Loan l, IReadOnlyDictionary<Guid, Aircraft> named, DateTime now)
    {
        var jet = l.AircraftId is { } id ? named.GetValueOrDefault(id) : null;
        return new LoanFigures(l.Id, l.Kind, jet?.Registration ?? "", jet?.Type?.DisplayName ?? "", l.Principal, l.Balance,
            l.Principal > 0 ? (double)((l.Principal - l.Balance) / l.Principal) : null, l.PaymentsMade, l.TermMonths,
            l.MonthlyPayment, l.IsWeekly, l.NextDueUtc, l.MissedInARow);
    }
}
