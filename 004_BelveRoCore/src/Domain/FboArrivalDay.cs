/*
 * Counts one day's arrivals at one FBO, with player and non-player arrivals kept apart. Day is a
 * DateOnly, so the row carries no time of day.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// One day's arrivals count at an FBO (<c>docs/logistics.md</c> → "The display list rule").
/// </summary>
public sealed class FboArrivalDay : Entity
{
    public required string FboId { get; set; }
    public required string AirportIcao { get; set; }
    public DateOnly Day { get; set; }
    public int Players { get; set; }
    public int Npc { get; set; }
}
