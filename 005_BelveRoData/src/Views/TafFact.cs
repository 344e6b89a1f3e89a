namespace BelveRo.Data.Views;

/// <summary>
/// One labelled fact a reader reads along the raw it came from.
/// </summary>
public sealed record TafFact(string Label, string Value);
