namespace BelveRo.Core.Trips;

/// <summary>A tagged set of motive lines.</summary>
public sealed record MotiveTemplate(string Tag, IReadOnlyList<string> Lines);
