/*
 * Settings for firm owners. A factor of 2 with a yearly 17 percent gives about 3.4 percent a month
 * instead of 1.54.
 */
namespace BelveRo.Core.Management;

/// <summary>
/// Management for owners that are firms. Off by default.
/// </summary>
public sealed class ManagementFirmOptions
{
    public bool Enabled { get; set; }

    public int MinTravellersFlown { get; set; } = 2;

    public int MinTripsPerYear { get; set; } = 40;

    public double NoticeDays { get; set; } = 30;

    /// <summary>
    /// How much more often a struggling firm owner sells; never more than the cap.
    /// </summary>
    public double StrugglingSellFactor { get; set; } = 2;
}
