using BelveRo.Core.Domain;
using BelveRo.Core.JetCards;

namespace BelveRo.Data;

/// <summary>
/// An owner's books at a point in time: what they have, what they owe, and what's left
/// over. Cash may be negative (overdrawn); aircraft is whatever the airframes are valued
/// at today; loans are the outstanding balances. Equity is what's left when you square
/// it all up.
/// </summary>
public sealed record BalanceSheet(
    decimal Cash,
    decimal AircraftValue,
    decimal Loans,
    decimal Overdraft,
    decimal AccruedInterest,
    decimal Deposits = 0m,
    decimal CardBalances = 0m)
{
    /// <summary>What the line is worth on the books — only cash on hand counts (an
    /// overdrawn balance isn't an asset), plus the aircraft and the deposits.</summary>
    public decimal Assets => Math.Max(0m, Cash) + AircraftValue + Deposits;

    /// <summary>
    /// The cash actually held as deposits: the debit balance of the DepositsHeld account,
    /// as a positive figure.
    /// </summary>
    public static decimal DepositsHeld(IEnumerable<(LedgerCategory Kind, decimal Amount)> lines) =>
        Math.Max(0m, -lines.Where(l => l.Kind == LedgerCategory.LeaseDeposit).Sum(l => l.Amount));

    /// <summary>
    /// The spending a jet card has been charged for, as the bank is owed it.
    /// </summary>
    public static decimal CardBalancesHeld(IEnumerable<(LedgerCategory Kind, decimal Amount)> lines) =>
        JetCardBooks.Held(lines);

    /// <summary>What the owner owes — the loans, the overdraft, the interest run up, and
    /// what the bank is owed on what's been spent by card.</summary>
    public decimal Liabilities => Loans + Overdraft + AccruedInterest + CardBalances;

    /// <summary>What's left after everything is squared — assets less liabilities.</summary>
    public decimal Equity => Assets - Liabilities;
}
