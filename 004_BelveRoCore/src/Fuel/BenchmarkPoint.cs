namespace BelveRo.Core.Fuel;

/// <summary>One date-stamped observation from a benchmark feed - seed day and every tick.</summary>
public sealed record BenchmarkPoint(DateOnly Date, decimal PricePerUsGallon);
