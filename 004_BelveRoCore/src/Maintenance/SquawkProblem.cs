namespace BelveRo.Core.Maintenance;

/// <summary>Something the handler does not sign off on. Blocking ones stop the flight.</summary>
public sealed record SquawkProblem(string Text, bool Blocks);
