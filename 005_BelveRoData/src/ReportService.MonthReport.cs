/*
 * Builds one month's report from a fresh database context, using a half-open UTC window that every
 * query below shares. It loads the month's ledger entries, the aircraft on the books during the
 * month with their flights, and maintenance work started in the month. Cash comes from the amount
 * returned for the month's start plus the month's entries, and that closing figure is passed on to
 * the month-end sheet.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Reports;

namespace BelveRo.Data;

public sealed partial class ReportService : IReportService
{
    /// <summary>The three statements for a month. Nothing is stored between calls; the result is
    /// computed fresh, because the ledger holds everything the statements are derived from.</summary>
    public async Task<MonthlyReport> MonthAsync(int year, int month, CancellationToken ct = default)
    {
        // The window runs from the first instant of the month up to, but not including, the first
        // of the next; for month 12, AddMonths rolls to the first of the next year.
        var from = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Utc);
        var to = from.AddMonths(1);
        await using var db = await _factory.CreateDbContextAsync(ct);

        var lines = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.OccurredUtc >= from && e.OccurredUtc < to)
            .ToListAsync(ct);
        var operating = Section(StatementSection.Revenue);
        var investing = Section(StatementSection.OperatingCost);
        var financing = Section(StatementSection.FinancingCost);
        var opening = operating.Sum(l => l.Amount) + investing.Sum(l => l.Amount);

        // The Deleted filter is lifted so aircraft removed during or after the month still count:
        // one is kept if created before the window ends and not deleted before it starts.
        var aircraft = await db.Aircraft.IgnoreQueryFilters(["Deleted"]).AsNoTracking().Include(a => a.Type)
            .Where(a => a.CreatedUtc < to && (a.DeletedUtc == null || a.DeletedUtc >= from))
            .ToListAsync(ct);
        var ids = aircraft.Select(a => a.Id).ToHashSet();
        // Flights are filtered in memory to the loaded aircraft, so every remaining flight has an
        // entry in the density dictionary below.
        var flights = (await db.FlightLogs.AsNoTracking()
                .Where(f => f.BlockInUtc >= from && f.BlockInUtc < to).ToListAsync(ct))
            .Where(f => ids.Contains(f.AircraftId)).ToList();
        var totalBurn = flights.Sum(Burn);
        var fuelCost = -lines.Where(e => e.Category == LedgerCategory.Fuel).Sum(e => e.Amount);

        var work = await db.MaintenanceWorks.AsNoTracking()
            .Where(w => w.StartedUtc >= from && w.StartedUtc < to).ToListAsync(ct);
        var tails = aircraft.Select(Tail).ToList();

        var cash = await SumBeforeAsync(db, from, null, ct);
        // Closing cash adds every ledger entry dated in the month, whatever its section.
        var closing = cash + lines.Sum(e => e.Amount);
        return new MonthlyReport(year, month, operating, investing, financing,
            opening, opening + financing.Sum(l => l.Amount),
            Line("Operating"), Line("Investing"), Line("Financing"), cash, closing, tails,
            await SheetAtAsync(db, to, closing, ct));

        // The month's lines of one statement section, a row per category, largest first.
        List<ReportLine> Section(StatementSection section) => [.. lines
            .Where(e => Statements.Section(e.Category) == section)
            .GroupBy(e => e.Category).Select(g => new ReportLine(g.Key, g.Sum(e => e.Amount)))
            .OrderByDescending(l => Math.Abs(l.Amount))];

        // The month's cash moved in one cash-flow group.
        decimal Line(string group) => lines.Where(e => Statements.CashFlowGroup(e.Category) == group).Sum(e => e.Amount);

        // Pounds burned block to block, or 0 when the log has no fuel figures.
        static double Burn(FlightLog f) => f.FuelBlockOutLb - f.FuelBlockInLb is { } lb && lb > 0 ? lb : 0;

        // One tail's month: its flights and hours, its share of the fuel bought by what it burned,
        // the work started on it and the fees posted against it.
        TailReport Tail(Aircraft a)
        {
            var own = flights.Where(f => f.AircraftId == a.Id).ToList();
            var hours = own.Sum(BlockHours);
            var fuel = totalBurn > 0 ? Math.Round(fuelCost * (decimal)(own.Sum(Burn) / totalBurn), 2) : 0m;
            var maintenance = work.Where(w => w.AircraftId == a.Id).Sum(w => w.Cost);
            var fees = -lines.Where(e => e.AircraftId == a.Id && e.Category == LedgerCategory.Fees).Sum(e => e.Amount);
            var total = fuel + maintenance + fees;
            return new TailReport(a.Registration, a.Type?.DisplayName ?? "", own.Count, hours, fuel, maintenance, fees,
                total, Statements.PerHour(total, hours));
        }
    }
}
