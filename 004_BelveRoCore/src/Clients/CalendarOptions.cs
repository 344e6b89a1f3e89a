/*
 * Calendar settings: disabled by default, with a 14-day horizon, six rows and a 1000 nm interest
 * reach.
 */
namespace BelveRo.Core.Clients;

public sealed class CalendarOptions
{
    public bool Enabled { get; set; } = false;

    public double HorizonDays { get; set; } = 14;

    public int MaxRows { get; set; } = 6;

    public double InterestReachNm { get; set; } = 1000;
}
