/*
 * Turns ledger entries and settled trips into the report figures: a running daily cash balance,
 * category shares of income or cost, one-off flags, cent-exact splits, hangar-to-aircraft matches
 * and per-trip profit rows. Everything except TripsAsync is static and works on lists the caller
 * has already loaded. TripsAsync reads trips from a context the caller passes in and joins them to
 * the ledger lines it is given. The chart constants cap how many trips and categories come back.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.JetCards;
using BelveRo.Core.Reports;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The figures behind the Reports screen, gathered in one place.
/// Trips are grouped through <see cref="TripPnl"/>.
/// </summary>
public sealed partial class ReportService : IReportService
{
    /// <summary>
    /// Only the latest this many settled trips are returned as rows; the summary still covers every
    /// trip.
    /// </summary>
    public const int ChartTrips = 60;
    public const int ChartMoves = 12;
    /// <summary>
    /// Above this many categories (plus one), Shares folds the smallest into a single other slice.
    /// </summary>
    public const int ChartCategories = 7;

    private readonly IDbContextFactory<SaveDbContext> _factory;
    private readonly EconomyOptions _economy;
    private readonly FleetOptions _fleet;
    private readonly TimeProvider _clock;
    private readonly CabinOptions _cabin;

    // EF returns these columns Unspecified.
    private static DateTime Utc(DateTime d) => DateTime.SpecifyKind(d, DateTimeKind.Utc);

    internal static List<CashDay> CashDays(
        IReadOnlyList<LedgerEntry> inPeriod, DateTime from, DateTime today, decimal opening)
    {
        var byDay = inPeriod
            .GroupBy(e => e.OccurredUtc.Date)
            .ToDictionary(g => g.Key, g => g.ToList());

        // The walk runs to today, or further when entries are dated later, so future-dated lines
        // still reach the balance.
        var last = today;
        if (inPeriod.Count > 0)
        {
            var latest = inPeriod.Max(e => e.OccurredUtc.Date);
            if (latest > today)
                last = latest;
        }

        var days = new List<CashDay>();
        var balance = opening;
        // Days without entries still get a row with the balance unchanged. For example, opening
        // 50, a Tuesday entry of +100, and Monday to Wednesday give balances 50, 150, 150.
        for (var day = from.Date; day <= last; day = day.AddDays(1))
        {
            var lines = byDay.GetValueOrDefault(day) ?? new List<LedgerEntry>();
            var cashIn = lines.Where(e => e.Amount > 0).Sum(e => e.Amount);
            // This sum is negative, so adding both sums to the balance applies the net movement.
            var cashOut = lines.Where(e => e.Amount < 0).Sum(e => e.Amount);
            balance += cashIn + cashOut;
            days.Add(new CashDay(Utc(day), balance, cashIn, cashOut));
        }
        return days;
    }

    /// <summary>
    /// Listed categories always count as one-off. JetCardBalance and LoanPrincipal lines count only when
    /// their description matches, and that match is exact and ordinal.
    /// </summary>
    internal static bool IsOneOff(LedgerEntry e) => e.Category switch
    {
        LedgerCategory.StartingCapital
            or LedgerCategory.AircraftPurchase
            or LedgerCategory.AircraftSale
            or LedgerCategory.LoanProceeds
            or LedgerCategory.LeaseDeposit
            or LedgerCategory.CabinInstall => true,
        LedgerCategory.JetCardBalance => JetCardBooks.IsSaleOrRefund(e.Description),
        LedgerCategory.LoanPrincipal =>
            e.Description is "Loan repaid in full" or "Early loan repayment"
            || e.Description.StartsWith("Lease-to-buy final payment", StringComparison.Ordinal)
            || e.Description.StartsWith("Loan called", StringComparison.Ordinal),
        _ => false,
    };

    /// <summary>
    /// Pass sign 1 for income or -1 for costs so that costs become positive. Categories whose total
    /// is zero or has the other sign are dropped, and ties are ordered by category value.
    /// </summary>
    internal static List<CategoryShare> Shares(IEnumerable<LedgerEntry> lines, int sign)
    {
        var totals = lines
            .GroupBy(e => e.Category)
            .Select(g => (Category: g.Key, Amount: sign * g.Sum(e => e.Amount)))
            .Where(g => g.Amount > 0)
            .OrderByDescending(g => g.Amount)
            .ThenBy(g => g.Category)
            .ToList();

        var total = totals.Sum(g => g.Amount);
        if (total <= 0)
            return new List<CategoryShare>();

        // Folding only starts past eight categories, because an other slice holding a single
        // category would add nothing. Ten categories give seven slices plus one other slice
        // covering three.
        var shown = totals.Count > ChartCategories + 1
            ? totals.Take(ChartCategories).ToList()
            : totals;

        var shares = shown
            .Select(g => new CategoryShare(g.Category, g.Amount, (double)(g.Amount / total), null))
            .ToList();

        if (shown.Count < totals.Count)
        {
            var rest = totals.Skip(shown.Count).ToList();
            var other = rest.Sum(g => g.Amount);
            shares.Add(new CategoryShare(
                null, other, (double)(other / total), rest.Select(g => g.Category).ToList()));
        }
        return shares;
    }

    /// <summary>
    /// Gives 0 for a missing log, missing times, or a block-in that is not after block-out.
    /// </summary>
    private static double BlockHours(FlightLog f) =>
        f?.BlockOutUtc is DateTime outUtc && f.BlockInUtc is DateTime inUtc && inUtc > outUtc
            ? (inUtc - outUtc).TotalHours
            : 0;

    /// <summary>
    /// Splits an amount across weights to the cent; the remainder below a
    /// cent goes to the largest part.
    /// </summary>
    internal static void Split(decimal amount, IReadOnlyList<double> weights, Action<int, decimal> part)
    {
        if (weights.Count == 0)
            return;

        var total = weights.Sum();
        // Truncation goes toward zero, and residue keeps the sub-cent fraction with the amount's
        // sign.
        var cents = decimal.Truncate(amount * 100);
        var residue = amount - cents / 100;
        // When the amount is under a cent, its own sign is used: -0.004 gives whole 0 and sends
        // the whole residue to one part.
        var sign = Math.Sign(cents == 0 ? amount : cents);
        var whole = Math.Abs(cents);

        var exact = weights
            .Select(w => whole * (decimal)(total > 0 ? w / total : 1d / weights.Count))
            .ToList();
        var parts = exact.Select(decimal.Floor).ToList();

        // Leftover cents go one each to the largest fractional remainders, with ties going to the
        // later index. For example, 10.005 over weights 1, 1, 1 gives 333, 333 and 334 cents.
        var leftover = (int)(whole - parts.Sum());
        foreach (var j in Enumerable.Range(0, parts.Count)
                     .OrderByDescending(i => exact[i] - parts[i])
                     .ThenByDescending(i => i)
                     .Take(leftover))
            parts[j]++;

        // The residue lands on the largest part, with ties going to the later index, so the
        // example above yields 3.33, 3.33 and 3.345.
        var largest = Enumerable.Range(0, parts.Count)
            .OrderByDescending(i => parts[i])
            .ThenByDescending(i => i)
            .First();

        for (var i = 0; i < parts.Count; i++)
            part(i, sign * parts[i] / 100 + (i == largest ? residue : 0));
    }

    internal static Guid? Hangar(IReadOnlyList<HangarRental> hangars, LedgerEntry e)
    {
        var m = HangarAt.Match(e.Description);
        if (!m.Success)
            return null;

        // The airport code comes from the first capture group and is compared by exact string
        // equality.
        var atAirport = hangars.Where(h => h.AirportIcao == m.Groups[1].Value).ToList();
        var live = atAirport
            .Where(h => h.StartedUtc <= e.OccurredUtc && (h.EndedUtc is null || h.EndedUtc >= e.OccurredUtc))
            .ToList();

        // A single rental that is live at the entry's time wins. Failing that, the airport's only
        // rental ever is used. Any ambiguity gives null.
        if (live.Count == 1)
            return live[0].AircraftId;
        if (live.Count == 0 && atAirport.Count == 1)
            return atAirport[0].AircraftId;
        return null;
    }

    private static async Task<(List<TripFigures>, TripSummary)> TripsAsync(
        SaveDbContext db, IReadOnlyList<LedgerEntry> all, DateTime from, CancellationToken ct)
    {
        // Only trips settled on or after the period start are loaded.
        var settled = await db.Trips
            .AsNoTracking()
            .Where(t => t.SettledUtc != null && t.SettledUtc >= from)
            .ToListAsync(ct);

        var ids = settled.Select(t => t.Id).ToHashSet();
        var lines = all
            .Where(e => e.TripId is Guid id && ids.Contains(id))
            .ToLookup(e => e.TripId!.Value);

        var rows = settled
            .Where(t => lines.Contains(t.Id))
            .Select(t =>
            {
                var own = lines[t.Id].ToList();
                var net = TripPnl.From(own).Net;
                var revenue = own
                    .Where(e => Statements.Section(e.Category) == StatementSection.Revenue)
                    .Sum(e => e.Amount);
                return new TripFigures(
                    t.Id,
                    Utc(t.SettledUtc!.Value),
                    Itinerary.Route(t, " → "),
                    t.IsFerry ? "" : t.ClientName,
                    t.IsFerry ? "positioning" : t.IsFreelance ? "freelance" : "",
                    t.Outcome,
                    revenue,
                    net - revenue,
                    net);
            })
            .OrderBy(r => r.SettledUtc)
            .ToList();

        // Rows are already ordered by settlement time, so this keeps the latest ChartTrips.
        var shown = rows.Skip(Math.Max(0, rows.Count - ChartTrips)).ToList();

        return (shown, new TripSummary(
            rows.Count,
            shown.Count,
            rows.Count(r => r.Net > 0),
            rows.Count > 0 ? Math.Round(rows.Average(r => r.Net), 0, MidpointRounding.AwayFromZero) : 0,
            rows.Count > 1 ? rows.MaxBy(r => r.Net) : null,
            rows.Count > 1 ? rows.MinBy(r => r.Net) : null));
    }
}
