/*
 * Another version's monthly report: statement rows with write-off and repair books, cabin yield,
 * settlements, break-even and time splits over types this version has not. This version builds
 * the month in ReportService.MonthReport.cs over ReportService.Sheets.cs's sheets.
 */
using System.Text.RegularExpressions;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Finance;
using BelveRo.Core.Fuel;
using BelveRo.Core.Reports;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

public sealed partial class ReportService
{
    public async Task<MonthlyReport> MonthAsync(int year, int month, CancellationToken ct = default)
    {
        // The range is half-open, and AddMonths rolls month 12 over to January of the next year. A
        // month outside 1 to 12 throws from the DateTime constructor.
        DateTime start = new(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        DateTime end = start.AddMonths(1);

        await using SaveDbContext db = await _factory.CreateDbContextAsync(ct);
        List<LedgerEntry> lines = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.OccurredUtc >= start && e.OccurredUtc < end)
            .ToListAsync(ct);

        // Opening and closing cash are only worked out once the month has fully ended, so for the
        // current month both stay 0. For example, an opening of 1,000 with lines summing -250
        // gives a closing of 750.
        bool finished = end <= (_clock ?? TimeProvider.System).GetUtcNow().UtcDateTime;
        decimal cashAtStart = finished ? await SumBeforeAsync(db, start, null, ct) : 0m;
        decimal cashAtEnd = finished ? cashAtStart + lines.Sum(e => e.Amount) : 0m;

        // Lines whose section is Other leave the statement rows but still count toward yield,
        // settlements and the line count, since those read every line.
        List<LedgerEntry> trades = [.. lines.Where(self => StatementOf(self) != StatementSection.Other)];

        // Write-off lines are taken out so they never form a row. Their dollar value is scaled by
        // the write-off book rate and rounded to cents, so 10,000 at a rate of 0.333 gives
        // 3,330.00.
        List<LedgerEntry> writeOffLines = [.. trades.Where(e => e.Category == LedgerCategory.AircraftWriteOffs)];
        trades = [.. trades.Where(e => e.Category != LedgerCategory.AircraftWriteOffs)];
        decimal writtenOffCost = writeOffLines.Sum(e => e.DollarValue);

        // Without fleet options both books are zero, so the scaled write-off cost becomes 0.
        WriteOffBook written = _fleet is null
            ? new WriteOffBook(0m, 0)
            : await BooksOf(db, writeOffLines, ct);
        WriteOffBook repaired = _fleet is null
            ? new WriteOffBook(0m, 0)
            : await RepairBookOf(db, ct);
        writtenOffCost = Math.Round(writtenOffCost * written.Rate, 2, MidpointRounding.AwayFromZero);

        List<decimal> chart = await ChartAsync(db, year, month, ct);
        // Every loan balance is passed to LoanMath.Outstanding, with no status filter applied
        // here.
        decimal outstandingDebt =
            LoanMath.Outstanding((await db.Loans.AsNoTracking().ToListAsync(ct)).Select(l => l.Balance));

        CabinYield allYield = Statements.Yield(lines);

        // Cancellation-fee lines give one settlement row per source id, in ascending order of that
        // id.
        List<SettlementEntry> settlements = [.. lines.Where(e => e.Category == LedgerCategory.CharterCancellationFee)
            .GroupBy(e => e.SourceId).OrderBy(g => g.Key)
            .Select(g => Statements.SettlementRow(g.Key, g))];
        decimal allSettled = settlements.Sum(s => s.Settled);

        // Fixed-section categories come first, and within each group the rows run from the largest
        // total amount down. Each row carries its category total and line count.
        List<StatementLine> lineRows = [.. trades
            .GroupBy(e => e.Category)
            .OrderByDescending(g => StatementOf(g.Key) == StatementSection.Fixed)
                .ThenByDescending(g => g.Sum(e => e.Amount))
            .Select(g => Statements.RowFor(g.Key, g.Sum(e => e.Amount), g.Count()))];

        BreakEven breakEven = GrossUp.Compute(Statements.Totals(lineRows), allYield, allSettled, settlements.Sum(s => s.SettledCost));

        return new MonthlyReport(year, month, lineRows, cashAtStart, cashAtEnd, outstandingDebt, chart,
            allYield, PpAllocation.ValueMinus(writtenOffCost, written.Hull), lines.Count,
            settlements: settlements, settlementsSettled: allSettled, breakEven: breakEven,
            repairedFigure: repaired.Hull,
            pilotTime: TimeSplit.Of(lines, StatementOf), aircraftUse: await UseOfAsync(db, lines, ct));
    }
}
