namespace BelveRo.Data;

/// <summary>One labelled figure for the developer view.</summary>
public sealed record DeveloperFigure(string Label, string Value);
