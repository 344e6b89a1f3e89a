namespace BelveRo.Data;

// Each axis is independently nullable.
public sealed record ContractStanding(
    double? Loyalty = null,
    double? Reputation = null);
