namespace BelveRo.Data;

/// <summary>One requested stop and the time you would like it.</summary>
public sealed record TimeAsk(int Stop, DateTime StartUtc, bool Alone = false);
