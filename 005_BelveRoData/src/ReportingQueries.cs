using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// One money movement of the company's charter trade.
/// </summary>
/// <param name="AtUtc">When the movement occurred.</param>
/// <param name="Category">Why the money moved.</param>
/// <param name="Amount">Signed amount. Expense is negative, income positive.</param>
/// <param name="Description">Bookkeeper's note. Optional free text.</param>
public sealed record CashMove(
    DateTime AtUtc,
    LedgerCategory Category,
    decimal Amount,
    string? Description);

/// <summary>
/// One calendar month of company-wide aggregate figures.
/// </summary>
/// <param name="Year">Calendar year of the month.</param>
/// <param name="Month">Calendar month number, 1–12.</param>
/// <param name="FromUtc">Inclusive lower bound of the month's window.</param>
/// <param name="ToUtc">Exclusive upper bound of the month's window.</param>
/// <param name="Partial">
/// True when this month is the in-progress, not-yet-closed current month; false for a
/// closed month.
/// </param>
/// <param name="Revenue">Gross income.</param>
/// <param name="OperatingCosts">Operating costs paid (negative; distinct from <see cref="Revenue"/>).</param>
/// <param name="FinancingCosts">Financing costs paid (negative).</param>
/// <param name="Net">Aggregate of money that changed hands in the month.</param>
public sealed record MonthFigures(
    int Year,
    int Month,
    DateTime FromUtc,
    DateTime ToUtc,
    bool Partial,
    decimal Revenue,
    decimal OperatingCosts,
    decimal FinancingCosts,
    decimal Net)
{
    /// <summary>
    /// Operating plus financing costs.
    /// </summary>
    public decimal Costs => OperatingCosts + FinancingCosts;
}

/// <summary>
/// One ledger category's contribution to a chart's whole, plus what any folded
/// remainder stood for.
/// </summary>
/// <param name="Category">
/// The ledger category this slice stands for; null only on the "Other" slice, which stands
/// for <i>several</i> categories — listed in <see cref="Folded"/>.
/// </param>
/// <param name="Amount">The slice's amount — the figure a chart draws.</param>
/// <param name="Share">This slice's share of the whole.</param>
/// <param name="Folded">
/// The categories this "Other" slice stands for; null on a category's own slice.
/// </param>
public sealed record CategoryShare(
    LedgerCategory? Category,
    decimal Amount,
    double Share,
    IReadOnlyList<LedgerCategory>? Folded = null);

/// <summary>
/// One aircraft's own figures for a period — revenue, its own flying costs and its
/// share of fixed costs.
/// </summary>
/// <param name="Id">The aircraft's <c>Guid</c>; null on a pooled row.</param>
/// <param name="Registration">The aircraft's registration; null on a pooled row.</param>
/// <param name="TypeName">A display label for the row, never a join key.</param>
/// <param name="Gone">True when the aircraft is no longer on the books.</param>
/// <param name="Flights">Number of flights attributed in the window.</param>
/// <param name="Hours">Logged flight time in the window.</param>
/// <param name="Revenue">Gross attributed-flight income.</param>
/// <param name="FlyingCosts">This aircraft's own flying costs (negative).</param>
/// <param name="FixedCosts">This aircraft's fixed-cost share (negative or zero).</param>
/// <param name="Net">Aggregate of revenue and costs.</param>
/// <param name="CostPerHour">
/// Flying costs per logged hour; <c>null</c> when no hours were flown in the period.
/// </param>
public sealed record AircraftFigures(
    Guid? Id,
    string? Registration,
    string TypeName,
    bool Gone,
    int Flights,
    double Hours,
    decimal Revenue,
    decimal FlyingCosts,
    decimal FixedCosts,
    decimal Net,
    decimal? CostPerHour)
{
    /// <summary>
    /// Flying plus fixed costs.
    /// </summary>
    public decimal Costs => FlyingCosts + FixedCosts;
}
