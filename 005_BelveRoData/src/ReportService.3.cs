/*
 * Builds read-only financial reports from the charter database: yearly cash flow by activity,
 * per-airframe profitability with fuel cost shared by burn, loan standing, and an audit of
 * captures that lack an entry. Each report method queries with no tracking, works on the loaded
 * rows in memory and returns an immutable report record. The year-based reports use a pair of
 * bounds from Years as a half-open range, so an entry stamped exactly at the next year's start
 * falls outside. Tail profitability reuses the full profitability build, so the two always agree.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Reports;

namespace BelveRo.Data;

/// <summary>
/// EF-backed reads that feed the report builders in <c>Core.Reports</c>. Reads only — no ledger rows, no simulator effect.
/// </summary>
public sealed partial class ReportService(CharterDb db) : IReportService
{
    /// <summary>
    /// Every cash movement booked in <paramref name="year"/>, split into operations / investing / financing by <see cref="Statements.CashFlowGroup"/>.
    /// </summary>
    public async Task<CashFlowFigures> GetCashFlowAsync(int year, CancellationToken ct = default)
    {
        var (yearStart, nextYearStart) = Years(year);
        var lines = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.OccurredUtc >= yearStart && e.OccurredUtc < nextYearStart)
            .ToListAsync(ct);

        // Entries whose category maps to none of the three group names are left out of every
        // total, including the net.
        static decimal SumGroup(List<LedgerEntry> lines, string group) =>
            lines.Where(e => Statements.CashFlowGroup(e.Category) == group).Sum(e => e.Amount);

        // Amounts are summed with their sign, so outflows reduce a group's total.
        var operations = SumGroup(lines, "Operations"); var investing = SumGroup(lines, "Investing"); var financing = SumGroup(lines, "Financing");
        return new CashFlowFigures(year, operations, investing, financing, operations + investing + financing);
    }

    /// <summary>
    /// Per-airframe profitability over <paramref name="year"/>'s charter flights: fuel cost is allocated by each airframe's share of the charter burn, taken from its block-out/block-in fuel figures over the airframe's fuel density; maintenance comes from the maintenance entries against its logs together with the work paid from cash, and other costs from the other entries against its logs.
    /// </summary>
    public async Task<ProfitabilityReport> GetProfitabilityAsync(int year, decimal fuelUnitPrice = 0m, CancellationToken ct = default)
    {
        var (yearStart, nextYearStart) = Years(year);
        var aircraft = await db.Aircraft.AsNoTracking().Include(a => a.Base).Include(a => a.Type).ToListAsync(ct);
        var lines = await db.LedgerEntries.AsNoTracking().Where(e => e.OccurredUtc >= yearStart && e.OccurredUtc < nextYearStart).ToListAsync(ct);
        var ids = aircraft.Select(a => a.Id).ToHashSet();
        var density = aircraft.ToDictionary(a => a.Id, a => a.FuelDensityKgPerLitre);
        // Only charter flights flown by airframes in the loaded fleet take part in burn, hours and
        // cost attribution.
        var flights = (await db.FlightLogs.AsNoTracking()
            .Where(f => f.BlockOutUtc >= yearStart && f.BlockOutUtc < nextYearStart).ToListAsync(ct))
            .Where(f => ids.Contains(f.AircraftId) && f.Purpose == FlightPurpose.Charter)
            .ToList();
        double burn(FlightLog f)
        {
            // A flight adds no burn when either fuel figure is missing or block-in is not below
            // block-out. For example, 1200 out and 800 in at density 0.8 gives 400 / 0.8 = 500.
            if (f.FuelBlockOutLb is not { } outLb || f.FuelBlockInLb is not { } inLb || outLb <= inLb) return 0;
            var d = density.GetValueOrDefault(f.AircraftId);
            // A missing airframe or non-positive density yields zero instead of dividing by it.
            if (d <= 0) return 0;
            return (outLb - inLb) / d;
        }
        var totalBurn = flights.Sum(burn);
        // With the default unit price of zero, every airframe's fuel cost is zero.
        var fuelCost = fuelUnitPrice * (decimal)totalBurn;
        var work = await db.MaintenanceWork.AsNoTracking().Where(w => ids.Contains(w.AircraftId) && w.StartedUtc >= yearStart && w.StartedUtc < nextYearStart).ToListAsync(ct);
        var rows = aircraft.Select(a =>
        {
            var mine = flights.Where(f => f.AircraftId == a.Id).ToList();
            // Ids are widened to Guid? so they match the nullable FlightLogId, and an entry with
            // no log never matches.
            var logIds = mine.Select(f => (Guid?)f.Id).ToHashSet();
            // Only flights with both block times add hours.
            var flownHours = mine.Sum(f => f.BlockOutUtc is { } o && f.BlockInUtc is { } i ? (i - o).TotalHours : 0);
            // Share of fuel cost equals share of burn. A burn of 250 out of 1000 with a fuel cost
            // of 4000 gives 1000. Each row is rounded to whole units on its own, so row totals can
            // differ slightly from fuelCost.
            var fuel = totalBurn > 0 ? Math.Round(fuelCost * (decimal)(mine.Sum(burn) / totalBurn), 0, MidpointRounding.AwayFromZero) : 0m;
            // Summed ledger amounts are negated, then cash-paid work for the airframe is added.
            var maintenanceCost = -lines.Where(e => e.Category == LedgerCategory.Maintenance && logIds.Contains(e.FlightLogId)).Sum(e => e.Amount)
                                  + work.Where(w => w.AircraftId == a.Id).Sum(w => w.FromCash);
            var otherCost = -lines.Where(e => e.Category == LedgerCategory.Other && logIds.Contains(e.FlightLogId)).Sum(e => e.Amount);
            var net = fuel + maintenanceCost + otherCost;
            return new TailReport(a.Registration, a.Type?.JetCardName ?? "", mine.Count, Math.Round(flownHours, 1),
                fuel, maintenanceCost, otherCost, net, Statements.PerHour(net, flownHours));
        }).OrderBy(r => r.Registration, StringComparer.Ordinal).ToList();
        return new ProfitabilityReport(year, rows, rows.Sum(r => r.FlightRevenue), rows.Sum(r => r.FuelCost), rows.Sum(r => r.MaintenanceCost), rows.Sum(r => r.Net));
    }

    /// <summary>
    /// Where every loan stands as of <paramref name="asOf"/> — the current <see cref="Loan.Balance"/>, the loan's fraction repaid, and its next due date (<see cref="Utc"/> of <see cref="Loan.NextDueUtc"/>). A fleet loan is named by its airframe; <see cref="LoanFigures.PercentRepaid"/> is null for a revolver, which also shows no balance, and for a loan without principal.
    /// </summary>
    public async Task<LoanScheduleReport> GetLoanScheduleAsync(DateTime? asOf = null, CancellationToken ct = default)
    {
        // With no asOf, the current UTC time is used.
        var when = DateOnlyHelper.Utc(asOf ?? DateTime.UtcNow);
        var loans = await db.Loans.AsNoTracking().ToListAsync(ct);
        // Only airframes named by some loan are loaded. Loans with no AircraftId get a null
        // airframe and null registration.
        var byAircraft = (await db.Aircraft.AsNoTracking().Include(a => a.Type)
            .Where(a => loans.Select(l => l.AircraftId).Contains(a.Id)).ToListAsync(ct)).ToDictionary(a => a.Id);
        var rows = loans.Select(l =>
        {
            var a = l.AircraftId is { } aid ? byAircraft.GetValueOrDefault(aid) : null;
            var revolver = l.Kind == LoanKind.Revolver;
            // Fraction repaid is clamped to 0..1. A principal of 100000 with a balance of 25000
            // gives 0.75.
            return new LoanFigures(l.Id, l.Kind, a?.Registration, a?.Type?.JetCardName, l.Principal,
                revolver ? 0m : l.Balance, revolver || l.Principal <= 0 ? null : (double?)Math.Clamp((l.Principal - l.Balance) / l.Principal, 0m, 1m),
                l.PaymentsMade, l.TermMonths, l.MonthlyPayment, l.IsWeekly, Utc(l.NextDueUtc), l.MissedInARow);
        }).OrderBy(r => r.AircraftRegistration, StringComparer.Ordinal).ThenBy(r => r.Id).ToList();
        return new LoanScheduleReport(when, rows, rows.Sum(r => r.Principal), rows.Sum(r => r.Balance), Math.Max(0, rows.Sum(r => r.DaysOverdue)));
    }

    /// <summary>One audit pass over every active capture; a gap is a capture with no active VouchEntry against it. Null when there are no captures.</summary>
    public async Task<SetStatus?> GetSetStatusAsync(CancellationToken ct = default)
    {
        // Withdrawn captures are excluded, and so are withdrawn entries in the next query.
        var captures = await db.VouchCaptures.AsNoTracking().Where(c => c.WithdrawnUtc == null).ToListAsync(ct);
        if (captures.Count == 0) return null;
        var on = (await db.VouchEntries.AsNoTracking().Where(e => e.WithdrawnUtc == null).ToListAsync(ct)).Select(e => e.CaptureId).ToHashSet();
        // Several entries against one capture still count as one covered capture.
        var gaps = captures.Count(c => !on.Contains(c.Id));
        return new SetStatus(gaps <= 0, gaps);
    }

    /// <summary>
    /// One <see cref="TailReport"/> per airframe in the fleet over <paramref name="year"/>, as <see cref="GetProfitabilityAsync"/> builds them.
    /// </summary>
    public async Task<IReadOnlyList<TailReport>> GetTailProfitabilityAsync(int year, decimal fuelUnitPrice = 0m, CancellationToken ct = default)
    {
        // The report-level totals are discarded and only the rows are returned.
        var report = await GetProfitabilityAsync(year, fuelUnitPrice, ct);
        return report.Rows;
    }
}
