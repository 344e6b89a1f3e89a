/*
 * A company's money figures from its own ledger lines, for the economy monitor: the cash they add
 * up to, and the margin left of the revenue after operating costs and interest.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Reports;

namespace BelveRo.Data;

/// <summary>A company's cash and margin, read from its ledger lines.</summary>
internal static class CompanyFigures
{
    /// <summary>Every line added up, as the company's cash is the sum of its ledger.</summary>
    public static decimal Cash(IEnumerable<(LedgerCategory Category, decimal Amount)> lines) =>
        lines.Sum(l => l.Amount);

    /// <summary>
    /// Revenue, operating cost and financing cost lines over the revenue: 1200 in and 900 out give
    /// 0.25. With no revenue, a loss reads -1 and anything else 0.
    /// </summary>
    public static decimal Margin(IEnumerable<(LedgerCategory Category, decimal Amount)> lines)
    {
        var list = lines.ToList();
        var revenue = list.Where(l => Statements.Section(l.Category) == StatementSection.Revenue).Sum(l => l.Amount);
        var left = list.Where(l => Statements.Section(l.Category) is StatementSection.Revenue
            or StatementSection.OperatingCost or StatementSection.FinancingCost).Sum(l => l.Amount);
        return revenue > 0 ? left / revenue : left < 0 ? -1 : 0;
    }
}
