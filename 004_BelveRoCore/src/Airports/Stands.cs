/*
 * Holds the stand duty's settings as plain settable properties, each with a default, plus the
 * record for one stand as its game reports it. Nothing here checks values; the code that reads
 * these settings decides what a zero or negative value does.
 */
namespace BelveRo.Core.Airports;

/// <summary>
/// Settings the stand duty reads, in readable units.
/// </summary>
public sealed class StandOptions
{
    public bool Enabled { get; set; }

    public bool Marshaller { get; set; }

    public bool Cones { get; set; }

    public double AtFboWithinM { get; set; } = 400;

    public double FitMarginM { get; set; } = 1;

    public double RecheckNm { get; set; } = 30;

    public double TrafficRadiusM { get; set; } = 3000;

    public double MarshallerGuardSeconds { get; set; } = 60;

    public double ConeNoseShare { get; set; } = 0.45;

    public double ConeNoseClearM { get; set; } = 1;

    public double ConeWingClearM { get; set; } = 1.5;

    public double ConeMarshallerBeyondM { get; set; } = 6;

    public double ConeNoseGapM { get; set; } = 1.2;

    public bool ConeLamps { get; set; } = true;

    public double ConeLampLiftM { get; set; } = 0.19;

    public int ListSize { get; set; } = 8;

    public double StopWithinRadiusFraction { get; set; } = 0.33;

    public double StopHeadingDeg { get; set; } = 15;

    public double GuideWithinM { get; set; } = 3000;

    /// <summary>
    /// Starts empty rather than null, so a lookup needs no null check and simply finds no entry.
    /// </summary>
    public Dictionary<string, double[]> WingspanMByClass { get; set; } = new();
}
/// <summary>An airport's own stand, in the reading its game uses.</summary>
public sealed record SimStand(
    int Index,
    int Type,
    int Name,
    int Suffix,
    int Number,
    double Latitude,
    double Longitude,
    double HeadingTrue,
    double RadiusM);
