/*
 * Immutable records nest the forecast: a region holds days and notes, and each day holds an
 * overall band, per-group bands and explanatory reasons.
 */
namespace BelveRo.Core.Market;

public sealed record ForecastGroupBand(string Key, string Name, ForecastBand Band);

public sealed record ForecastDay(DateOnly Date, ForecastBand Band, IReadOnlyList<ForecastGroupBand> Groups, IReadOnlyList<string> Reasons);

public sealed record RegionForecast(string RegionId, string RegionName, IReadOnlyList<ForecastDay> Days, IReadOnlyList<string> Notes);

public sealed record ForecastEvent(string Name, string Tier, double Importance, DateOnly FirstDay, DateOnly LastDay);
