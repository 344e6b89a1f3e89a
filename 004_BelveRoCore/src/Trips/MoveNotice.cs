/*
 * The hours that HoursNotice returns are meant to feed Factor, and both methods are stateless.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Trips;

public static class MoveNotice
{
    /// <summary>
    /// The result is negative once the leg's start has passed.
    /// </summary>
    public static double HoursNotice(Trip trip, DateTime nowUtc, int stop = 1)
        => (TripRules.LegStartUtc(trip, stop) - nowUtc).TotalHours;

    /// <summary>
    /// The band with the highest threshold at or below the notice wins, so 30 hours against bands
    /// 48, 24 and 0 picks 24; the result is null if no band qualifies.
    /// </summary>
    public static double? Factor(double hoursNotice, IEnumerable<NoticeFactor> bands) =>
        bands.OrderByDescending(b => b.MinHoursNotice).FirstOrDefault(b => hoursNotice >= b.MinHoursNotice)?.Factor;
}
