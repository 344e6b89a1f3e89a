namespace BelveRo.Core.Market;

using BelveRo.Core.Events;

/// <summary>The parameter bundle handed to the pure function.</summary>
public sealed record ForecastRules(
    ForecastOptions Forecast,
    MarketOptions Market,
    RhythmOptions Rhythm,
    EventTripOptions EventTrips,
    IReadOnlyDictionary<string, double> ClassPrior,
    double DatesMaxSharePercent);
