/*
 * Names the kinds of weather-driven job and the two disruption kinds.
 */
namespace BelveRo.Core.Weather;

public enum WeatherJobKind
{
    StrandedTravellers,
    StormEvacuation,
    Diversion,
    Recovery,
    DepartureWave,
}

public enum DisruptionKind
{
    BelowMinimums,
    Closed,
}
