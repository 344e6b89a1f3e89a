namespace BelveRo.Data;

/// <summary>
/// Operator activity counts for one tick day.
/// </summary>
public sealed record OperatorDay(
    int Started,
    int Booked,
    int InTheRed,
    OperatorTrades Trades = null!);

/// <summary>
/// Per-day operator-trade activity counts.
/// </summary>
public sealed record OperatorTrades(
    int Settled,
    int Cut,
    int Bought,
    int Cheaper,
    int Sold,
    int Folded = 0,
    int Founded = 0,
    int Drifted = 0,
    int Based = 0,
    int Moved = 0);
