/*
 * Builds month statements and balance sheets from the posted ledger, fleet and loans, opening and
 * disposing a fresh context on every call. MonthsAsync lists the months that hold lines (the month
 * itself is built in ReportService.MonthReport.cs). SheetNow values the books
 * at the present from the whole ledger. SheetAtAsync loads SheetData once and hands it to SheetAt,
 * which rebuilds a past moment by taking off the principal payments posted since. The clock is the
 * injected TimeProvider or the system clock, and aircraft valuation only runs when fleet options
 * were given.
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

/// <summary>
/// The company's figures from its books: monthly statements and balance sheets read from the
/// posted ledger and the loaded fleet and loans.
/// </summary>
public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Only the factory and economy options are required. A null fleet options turns off valuation
    /// and write-off books, a null time provider falls back to the system clock, and cabin options
    /// are passed on to fitted-value lookups.
    /// </summary>
    public ReportService(
        IDbContextFactory<SaveDbContext> saveFactory,
        EconomyOptions economy,
        FleetOptions fleetOptions = null,
        TimeProvider time = null,
        CabinOptions cabin = null)
    {
        _factory = saveFactory;
        _economy = economy;
        _fleet = fleetOptions;
        _clock = time;
        _cabin = cabin;
    }

    /// <summary>
    /// Months that hold at least one posted line, plus the current month, newest first.
    /// </summary>
    public async Task<IReadOnlyList<(int Year, int Month)>> MonthsAsync(CancellationToken ct = default)
    {
        // Each call owns its own context, so no context is held between calls.
        await using SaveDbContext db = await _factory.CreateDbContextAsync(ct);
        List<DateTime> dates = await db.LedgerEntries.AsNoTracking()
            .Select(e => e.OccurredUtc)
            .Distinct().ToListAsync(ct);
        // The current month is added even when it has no posted lines. The set drops duplicates,
        // so twenty lines in March give one entry for March; the newest month comes first.
        DateTime now = (_clock ?? TimeProvider.System).GetUtcNow().UtcDateTime;
        var months = dates.Select(d => (d.Year, d.Month)).ToHashSet();
        months.Add((now.Year, now.Month));
        return [.. months.OrderByDescending(m => m.Year).ThenByDescending(m => m.Month)];
    }

    /// <summary>The balance sheet as of now, from the whole ledger and the loaded fleet and loans.</summary>
    private BalanceSheet SheetNow(SheetData data, IReadOnlyList<LedgerEntry> all, Company company, DateTime now)
    {
        // Cash is the sum of every amount ever posted, and it can be negative. For example, -500
        // stays as cash and also shows as an overdraft of 500.
        decimal cash = all.Sum(e => e.Amount);
        // SheetData holds bought and lease-to-buy frames including deleted ones, so only undeleted
        // frames are kept for the present.
        List<Aircraft> owned = [.. data.Aircraft
            .Where(a => a.DeletedUtc is null)];

        // Without fleet options there are no fitted values, and each frame is worth its type's jet
        // card price in millions times 1,000,000, with a missing price counting as 0, so 4.5 gives
        // 4,500,000. A frame with no type still adds any fitted value here.
        Dictionary<Guid, decimal> board = _fleet is null ? [] : FleetQueries.FittedValues(data.Options, now, _cabin, _fleet);
        decimal aircraftValue = owned.Sum(a =>
            (a.Type is null
                ? 0m
                : _fleet is null
                    ? a.Type.JetCardPriceMillionsUsd.GetValueOrDefault() * 1_000_000m
                    : FleetService.ValueOf(a.Type, a.YearBuilt, a.AirframeHours, a.ConditionPercent, _economy, _fleet, now, FleetService.JoinedUtc(a)))
            + board.GetValueOrDefault(a.Id));

        // Only active loans count, lease-to-buy loans included.
        decimal loans = data.Loans.Where(l => l.Status == LoanStatus.Active).Sum(l => l.Balance);
        decimal overdraft = Math.Max(0m, -cash);

        return new BalanceSheet(
            cash, aircraftValue, loans, overdraft,
            Math.Round(company.OverdraftInterestAccrued, 2, MidpointRounding.AwayFromZero),
            BalanceSheet.DepositsHeld(all.Select(e => (e.Category, e.Amount))),
            BalanceSheet.CardBalancesHeld(all.Select(e => (e.Category, e.Amount))));
    }

    /// <summary>The sheet at a past moment; null without fleet options or for a moment still to come.</summary>
    private async Task<BalanceSheet> SheetAtAsync(SaveDbContext db, DateTime to, decimal cash, CancellationToken ct)
    {
        // The result is null without fleet options or for a moment after now, so callers must
        // handle null.
        if (_fleet is null || to > (_clock ?? TimeProvider.System).GetUtcNow().UtcDateTime)
        {
            return null;
        }

        // Only principal payments made at or after the moment are loaded, because SheetAt
        // subtracts them from today's balances.
        List<LedgerEntry> later = await db.LedgerEntries.AsNoTracking()
            .Where(e => e.OccurredUtc >= to
                && (e.Category == LedgerCategory.LoanPrincipal))
            .ToListAsync(ct);

        // Deposit lines are flipped in sign and floored at 0, so a sum of -2,000 gives 2,000 and a
        // positive sum gives 0. Card charges keep their sign and are floored at 0.
        decimal depositSum = await SumBeforeAsync(db, to, LedgerCategory.LeaseDeposit, ct);
        decimal deposits = Math.Max(0m, -depositSum);
        decimal cardSum = await SumBeforeAsync(db, to, LedgerCategory.JetCardBalance, ct);
        decimal cards = Math.Max(0m, cardSum);

        SheetData data = await SheetDataAsync(db, ct);
        return SheetAt(data, later, deposits, to, cash, cards);
    }

    /// <summary>Sum of the posted amounts before a moment, optionally for one category only.</summary>
    private static async Task<decimal> SumBeforeAsync(SaveDbContext db, DateTime beforeUtc, LedgerCategory? category, CancellationToken ct)
    {
        // A null category sums every line strictly before the moment, so a line posted exactly at
        // it is left out.
        IQueryable<LedgerEntry> query = category is { } c
            ? db.LedgerEntries.Where(e => e.OccurredUtc < beforeUtc && e.Category == c)
            : db.LedgerEntries.Where(e => e.OccurredUtc < beforeUtc);
        return await query.SumAsync(e => e.Amount, ct);
    }

    /// <summary>Owned aircraft, loans and fitted options, loaded once for any number of sheets.</summary>
    private static async Task<SheetData> SheetDataAsync(SaveDbContext db, CancellationToken ct)
    {
        // Only bought or lease-to-buy frames are loaded. The Type is included because valuation
        // reads it.
        List<Aircraft> fleet = await db.Aircraft.AsNoTracking()
            .IgnoreQueryFilters(["Deleted"]) // deleted frames still count up to the day they left
            .Include(a => a.Type)
            .Where(a => a.Tenure == AircraftTenure.Owned || a.Tenure == AircraftTenure.LeaseToBuy)
            .ToListAsync(ct);
        List<Loan> loans = await db.Loans.AsNoTracking().ToListAsync(ct);
        List<AircraftOption> options = await db.AircraftOptions.AsNoTracking().IgnoreQueryFilters(["Deleted"]).ToListAsync(ct);
        return new SheetData(fleet, loans, options);
    }

    /// <summary>The sheet at a moment, from already-loaded data and the ledger lines posted since.</summary>
    private BalanceSheet SheetAt(SheetData data, IEnumerable<LedgerEntry> later,
        decimal deposits, DateTime to, decimal cash, decimal cards = 0m)
    {
        // A frame counts if it was created strictly before the moment and was either never deleted
        // or deleted at or after it. One created 1 May and deleted 10 June counts on 1 June but
        // not on 1 May or 1 July.
        List<Aircraft> owned = [.. data.Aircraft
            .Where(a => a.CreatedUtc < to && (a.DeletedUtc is null || a.DeletedUtc >= to))];
        Dictionary<Guid, decimal> board = FleetQueries.FittedValues(data.Options, to, _cabin, _fleet);
        // The conditional binds more loosely than the addition, so a frame without a type adds
        // nothing here, not even its fitted options.
        decimal aircraftValue = owned.Sum(a =>
            a.Type is null ? 0m : FleetService.ValueOf(a.Type, a.YearBuilt, a.AirframeHours, a.ConditionPercent, _economy, _fleet, to, FleetService.JoinedUtc(a)) + board.GetValueOrDefault(a.Id));

        // Lease-to-buy loans are left out of the book balance and added back through
        // LeaseToBuyBalanceAt. Their principal lines are also skipped in afterPurchase, so they
        // are not taken off twice.
        decimal loansOnBook = data.Loans
            .Where(l => l.Status == LoanStatus.Active && l.Kind != LoanKind.LeaseToBuy)
            .Sum(l => l.Balance);
        List<LedgerEntry> afterPurchase = [.. later.Where(e => e.OccurredUtc >= to && !IsLeaseToBuyPrincipal(e))];

        // With 100,000 on the book and later principal lines summing -5,000, the balance at the
        // moment is 105,000. Any negative result is floored at 0.
        decimal loans = loansOnBook
            - afterPurchase.Where(e => e.Category == LedgerCategory.LoanPrincipal).Sum(e => e.Amount)
            - afterPurchase.Where(e => e.Category == LedgerCategory.LoanPrincipal).Sum(e => e.Amount)
            + data.Loans.Sum(l => LoanMath.LeaseToBuyBalanceAt(l, to));

        decimal overdraft = Math.Max(0m, -cash);

        // Past sheets carry no accrued overdraft interest.
        return new BalanceSheet(cash, aircraftValue, Math.Max(0m, loans), overdraft, 0m, deposits, cards);
    }

    /// <summary>
    /// The match is an ordinal, case-sensitive check on the description's opening text.
    /// </summary>
    private static bool IsLeaseToBuyPrincipal(LedgerEntry e) =>
        e.Category == LedgerCategory.LoanPrincipal && e.Description.StartsWith("Lease-to-buy", StringComparison.Ordinal);

    /// <summary>A chart point from a sheet.</summary>
    private static SheetPoint Point(DateTime at, bool isNow, BalanceSheet s) =>
        new(Utc(at), isNow, Math.Max(0m, s.Cash), s.AircraftValue,
            s.Deposits, s.Loans, s.Overdraft + s.AccruedInterest, s.Assets, s.Liabilities, s.Equity, s.CardBalances);

    /// <summary>Sheets off an already-loaded fleet and loan book - nothing here reads the ledger.</summary>
    private sealed record SheetData(
        IReadOnlyList<Aircraft> Aircraft, IReadOnlyList<Loan> Loans, IReadOnlyList<AircraftOption> Options);

    /// <summary>Total of the lines that fall in one statement section.</summary>
    internal static decimal SumSection(IEnumerable<LedgerEntry> lines, StatementSection s) =>
        lines.Where(e => Statements.Section(e.Category) == s).Sum(e => e.Amount);

    /// <summary>Fuel density of the aircraft's grade, in pounds per gallon.</summary>
    private double DensityOf(Aircraft a) =>
        (double)FuelGrades.DensityLbPerGal(FuelGrades.For(a.Type, _economy.Fuel), _economy.Fuel);

    /// <summary>
    /// Tally counts these categories as fixed costs, and every other non-revenue category as
    /// flying.
    /// </summary>
    private static readonly HashSet<LedgerCategory> FixedCosts = new()
    {
        LedgerCategory.HangarRent, LedgerCategory.Fees,
        LedgerCategory.FixedCost, LedgerCategory.MaintenanceWork,
        LedgerCategory.Training, LedgerCategory.LoanInterest,
    };

    /// <summary>
    /// The pattern captures three or four capital letters or digits that end at a word boundary.
    /// "Hangar at AB12 overnight" captures AB12, while "Hangar at ABCDE" does not match.
    /// </summary>
    private static readonly Regex HangarAt = new("^Hangar at ([A-Z0-9]{3,4})\\b", RegexOptions.CultureInvariant);

    /// <summary>Running totals of revenue, flying costs and fixed costs.</summary>
    private sealed class Tally
    {
        public decimal Revenue;
        public decimal Flying;
        public decimal Fixed;

        /// <summary>
        /// Revenue is tested first, so a revenue category would never reach the fixed check.
        /// Amounts are added with their posted sign.
        /// </summary>
        public void Add(LedgerCategory category, decimal amount)
        {
            if (Statements.Section(category) == StatementSection.Revenue)
            {
                Revenue += amount;
                return;
            }

            if (FixedCosts.Contains(category))
            {
                Fixed += amount;
                return;
            }

            Flying += amount;
        }

        /// <summary>
        /// Totals that cancel out to zero read as empty.
        /// </summary>
        public bool Any => Revenue != 0m || Flying != 0m || Fixed != 0m;
    }
}
