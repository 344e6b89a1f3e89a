/*
 * Immutable positional records carry deal, daily cash, monthly and category-share figures for
 * display; they compare by value and run no checks.
 */
namespace BelveRo.Contracts;

public sealed record WebDealLine(
    Guid OperatorId, string OperatorName, string Kind, string Status, string State,
    decimal? Ask, decimal? Price, decimal? Deposit, DateTime? ClosesUtc,
    decimal? CashDue, decimal? CashDueFinanced, bool Financed);

public sealed record WebCashDay(DateTime Day, decimal Close);

/// <summary>
/// Net is stored as supplied and is not computed here from Revenue and Costs.
/// </summary>
public sealed record WebMonthLine(int Year, int Month, bool Partial,
    decimal Revenue, decimal Costs, decimal Net);

public sealed record WebShareLine(string Category, decimal Amount, double Share);
