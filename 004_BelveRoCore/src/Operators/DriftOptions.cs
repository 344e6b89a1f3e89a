/*
 * Holds the drift settings: points per aircraft of pressure, the asking and sale caps, and the
 * daily step rate.
 */
namespace BelveRo.Core.Operators;

/// <summary>The settings for the shops' price drift (p.156).</summary>
public sealed class DriftOptions
{
    public bool Enabled { get; set; }

    public double PointsPerAircraft { get; set; } = 1;

    public double MaxAskingPoints { get; set; } = 5;

    public double MaxSalePoints { get; set; } = 3;

    public double StepPointsPerDay { get; set; } = 0.5;
}
