/*
 * Totals ledger entries per category into a profit-and-loss record whose fields add up to Net.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Economy;

/// <summary>
/// Profit and loss over a set of ledger entries, split so an operator can see
/// where the money went. <c>Revenue</c> includes pilot pay; anything outside
/// the itemised categories lands in <c>Other</c>.
/// </summary>
public sealed record TripPnl(
    decimal Revenue,
    decimal ExciseCollected,
    decimal ExciseRemitted,
    decimal Fuel,
    decimal Variable,
    decimal Fees,
    decimal Penalties,
    decimal Other = 0m)
{
    // The itemised categories; Other closes the account to the ledger's total.
    private static readonly HashSet<LedgerCategory> Itemised = new()
    {
        LedgerCategory.CharterRevenue, LedgerCategory.PilotPay, LedgerCategory.ExciseCollected,
        LedgerCategory.ExciseRemitted, LedgerCategory.Fuel, LedgerCategory.VariableCost, LedgerCategory.MaintenanceWork,
        LedgerCategory.Fees, LedgerCategory.FboCosts, LedgerCategory.Penalty,
    };

    /// <summary>
    /// Every field is added, so costs lower Net only as far as their ledger amounts are negative;
    /// with Other taking all remaining categories, Net equals the sum of all entries.
    /// </summary>
    public decimal Net =>
        Revenue + ExciseCollected + ExciseRemitted + Fuel + Variable + Fees + Penalties + Other;

    public static TripPnl From(IEnumerable<LedgerEntry> entries)
    {
        // Listed once because every category sum enumerates the entries again.
        var list = entries.ToList();
        // A category with no entries sums to zero, so an empty ledger gives an all-zero record.
        decimal sum(LedgerCategory c) => list.Where(e => e.Category == c).Sum(e => e.Amount);
        // Itemised must list exactly the categories summed here, or entries would be counted twice
        // or lost.
        return new TripPnl(
            Revenue: sum(LedgerCategory.CharterRevenue) + sum(LedgerCategory.PilotPay),
            ExciseCollected: sum(LedgerCategory.ExciseCollected),
            ExciseRemitted: sum(LedgerCategory.ExciseRemitted),
            Fuel: sum(LedgerCategory.Fuel),
            Variable: sum(LedgerCategory.VariableCost) + sum(LedgerCategory.MaintenanceWork),
            Fees: sum(LedgerCategory.Fees) + sum(LedgerCategory.FboCosts),
            Penalties: sum(LedgerCategory.Penalty),
            Other: list.Where(e => !Itemised.Contains(e.Category)).Sum(e => e.Amount));
    }
}
