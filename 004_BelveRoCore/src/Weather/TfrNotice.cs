namespace BelveRo.Core.Weather;

/// <summary>A TFR notice with the areas it names.</summary>
public sealed record TfrNotice(
    string NotamId,
    string Type,
    string Modified,
    string Description,
    IReadOnlyList<TfrArea> Areas);
