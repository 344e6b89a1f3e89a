namespace BelveRo.Core.Names;

/// <summary>A named way of styling charter and operator names: word lists, suffixes and leads,
/// bundled with a weighting over the name patterns.</summary>
public sealed record OperatorStyle(string Id, IReadOnlyList<string> Words, IReadOnlyList<string> Suffixes,
    IReadOnlyList<string> Leads, IReadOnlyList<(string Pattern, double Weight)> Patterns);
