/*
 * Holds one duty period as a value with its hours and pilot count, copied from a CrewDutyPeriod by
 * Of.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Crew;

/// <summary>
/// One duty period as the limits count it.
/// </summary>
public readonly record struct DutySpan(DateTime StartUtc, DateTime EndUtc,
    double FlightHours, double OverLimitMinutes = 0, int Pilots = 0)
{
    /// <summary>
    /// Elapsed hours from start to end; negative if the end comes before the start.
    /// </summary>
    public double Hours => (EndUtc - StartUtc).TotalHours;

    public static DutySpan Of(CrewDutyPeriod p) =>
        new(p.StartUtc, p.EndUtc, p.FlightHours, p.OverLimitMinutes, p.Pilots);
}
