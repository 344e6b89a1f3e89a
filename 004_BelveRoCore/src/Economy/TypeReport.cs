using BelveRo.Core.Domain;

namespace BelveRo.Core.Economy;

/// <summary>Everything one type costs to run and what it must charge: the well-run and low-use years, one block check per leg length, and the check that says which rule a number breaks.</summary>
/// <param name="Trips">One trip check per configured leg length, in that order.</param>
/// <param name="Rules">Every threshold rule with its outcome, so a tuning pass can say which number missed.</param>
public sealed record TypeReport(
    TypeEconomics Type,
    YearResult? WellRun,
    YearResult? Low,
    IReadOnlyList<TripResult> Trips,
    IReadOnlyList<RuleResult> Rules);
