namespace BelveRo.Core.Reputation;

/// <summary>
///     One ride gauge on the comfort card: its reading now, the most reached, its limit, and whether it went past.
/// </summary>
public sealed record ComfortGauge(string Name, string Now, string? Reached, string? Limit, bool PastNow,
    double? SecondsPast, bool Noticed);
