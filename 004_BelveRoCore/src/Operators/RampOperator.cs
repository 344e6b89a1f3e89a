namespace BelveRo.Core.Operators;

/// <summary>An operator standing at the ramp; carries enough for the foreman to write it up.</summary>
public sealed record RampOperator(Guid Id, string Name, int Fleet, string? Style, string? BaseFbo);
