/*
 * Pairs an aircraft class with its posting, last-moment and start timestamps.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Market;

public sealed record ForecastDate(DateTime PostAtUtc, DateTime LastMomentUtc, DateTime StartUtc, AircraftClass Class);
