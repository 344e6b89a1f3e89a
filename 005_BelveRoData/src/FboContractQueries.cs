/*
 * Declares immutable positional records carrying a fuel-supplier contract summary and the overall
 * contracts view, compared by value.
 */
namespace BelveRo.Data;

public sealed record FboContractCard(
    Guid Id,
    string ChainKey,
    string Name,
    FboContractTerms Terms,
    DateTime StartedUtc, DateTime RenewsUtc,
    int MonthKept, int MonthCounted, double MonthCompliance,
    decimal MonthSaved,
    IReadOnlyList<FboContractStop> Missed,
    int BreachMonths, string? LastMonth,
    double MinCompliancePercent);

/// <summary>
/// Active is nullable, so a view may hold no active contract.
/// </summary>
public sealed record FboContractsView(
    bool Enabled, FboContractCard? Active, IReadOnlyList<FboChainOffer> Chains);
