/*
 * Reads the save database and returns display figures plus warnings or good news for an economy
 * monitor. ReadAsync loads live company ids, every ledger row, flights that blocked in after the
 * window start, and the missed-payment counts of active loans, then does all grouping, medians and
 * totals in memory. Cash uses each company's whole ledger, while revenue, margins and the "earned"
 * count use only entries after the window start. The observations reuse the same numbers as the
 * figures.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Reports;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;

namespace BelveRo.Data;

/// <summary>Economy monitor from the datafiles: running companies within a window.</summary>
public sealed partial class MarketMonitorService : IMarketMonitorService
{
    public async Task<(List<MonitorFigure> Figures, List<MonitorObservation> Observations)> ReadAsync(
        SaveDbContext db, DateTime from, CancellationToken ct)
    {
        var companyIds = await db.Companies.AsNoTracking().IgnoreQueryFilters(CompanyRows).Where(c => c.DeletedUtc == null)
            .Select(c => c.Id).ToListAsync(ct);
        var ledger = await db.LedgerEntries.AsNoTracking().IgnoreQueryFilters(CompanyRows)
            .Select(e => new { e.CompanyId, e.Category, e.Amount, e.OccurredUtc }).ToListAsync(ct);
        var flights = await db.FlightLogs.AsNoTracking().IgnoreQueryFilters(CompanyRows)
            .Where(f => f.BlockInUtc > from && f.BlockOutUtc != null)
            .Select(f => new { f.CompanyId, f.BlockOutUtc, f.BlockInUtc }).ToListAsync(ct);
        var missAges = await db.Loans.AsNoTracking().IgnoreQueryFilters(CompanyRows)
            .Where(l => l.Status == BelveRo.Core.Domain.LoanStatus.Active).Select(l => l.MissedInARow).ToListAsync(ct);

        // Each live company's cash comes from all its ledger rows regardless of date, and the list
        // is sorted so that an index can pick the median.
        var cash = companyIds.Select(id => CompanyFigures.Cash(ledger.Where(e => e.CompanyId == id).Select(e => (e.Category, e.Amount)))).Order().ToList();
        var inWindow = ledger.Where(e => e.OccurredUtc > from).ToList();
        // A company counts as earning if it has at least one ledger entry in the window, and only
        // these companies get a margin.
        var earning = companyIds.Where(id => inWindow.Any(e => e.CompanyId == id)).ToList();
        var margins = earning.Select(id => CompanyFigures.Margin(inWindow.Where(e => e.CompanyId == id).Select(e => (e.Category, e.Amount)))).Order().ToList();
        var revenue = inWindow.Where(e => Statements.Section(e.Category) == StatementSection.Revenue).Sum(e => e.Amount);
        var hours = flights.Sum(f => (f.BlockInUtc!.Value - f.BlockOutUtc!.Value).TotalHours);
        var behind = missAges.Count(m => m > 0);

        var figures = new List<MonitorFigure>
        {
            new("Companies", companyIds.Count.ToString("N0", Us), $"{earning.Count:N0} earned"),
            new("Flights", flights.Count.ToString("N0", Us), $"{hours:N0} block hours"),
            new("Revenue", revenue.ToString("C0", Us), hours > 0 ? (revenue / (decimal)hours).ToString("C0", Us) + " a block hour" : "no flights"),
            new("Median cash", cash.Count > 0 ? cash[cash.Count / 2].ToString("C0", Us) : "–", $"{cash.Count(c => c < 0):N0} below zero"),
            new("Median margin", margins.Count > 0 ? $"{margins[margins.Count / 2] * 100:0}%" : "–", "after costs and interest"),
            new("Loans", missAges.Count.ToString("N0", Us), $"{behind:N0} behind"),
        };
        var obs = new List<MonitorObservation>();
        var negative = cash.Count(c => c < 0);
        if (negative > 0) obs.Add(new("Warn", $"{negative} {(negative == 1 ? "company has" : "companies have")} cash below zero."));
        if (behind > 0) obs.Add(new("Warn", $"{behind} {(behind == 1 ? "loan has" : "loans have")} missed a payment: lease payments may outrun what those companies fly."));
        // At least three earning companies are needed before the median margin yields either
        // message.
        if (margins.Count >= 3 && margins[margins.Count / 2] < 0) obs.Add(new("Warn", $"The median earning company lost money this window ({margins[margins.Count / 2] * 100:0}% margin): pay may be short."));
        else if (margins.Count >= 3) obs.Add(new("Good", $"The median company that earned made a {margins[margins.Count / 2] * 100:0}% margin after costs and interest."));
        return (figures, obs);
    }
}
