/*
 * Holds one base's arrival counts and derives today's total when read.
 */
namespace BelveRo.Data;
public sealed record FboArrivalStats(
    Guid OwnedFboId,
    string FboId,
    string AirportIcao,
    string Name,
    int TodayPlayers,
    int TodayNpc,
    int Month,
    int Best,
    DateOnly? BestDay)
{
    /// <summary>
    /// Recomputed on each read from the two stored counts.
    /// </summary>
    public int Today => TodayPlayers + TodayNpc;
}
