/*
 * Holds rating settings. RatingOptions groups the initial ratings, the multi-engine fee, fees per
 * rating code, and the checkride, school and anywhere settings. CheckrideOptions carries the
 * limits for a straight-track ride and for a circuit ride. Every number starts at zero and every
 * collection starts empty, so an unset limit reads as zero. ForPattern derives circuit limits from
 * the same object.
 */
namespace BelveRo.Core.Pilot;

/// <summary>
/// The type rating ladder, its fees and what counts as passing a checkride.
/// </summary>
public sealed class RatingOptions
{
    public const string SectionName = "Ratings";

    /// <summary>
    /// Starts empty rather than null, so it can be enumerated before anything is set.
    /// </summary>
    public List<string> Initial { get; set; } = [];

    public RatingStep MultiEngine { get; set; } = new();

    /// <summary>Keyed by rating code: SEP, SET, ME.</summary>
    public Dictionary<string, RatingStep> TypeRatingByClass { get; set; } = new();

    public CheckrideOptions Checkride { get; set; } = new();
    public SchoolOptions Schools { get; set; } = new();

    public CheckrideAnywhereOptions Anywhere { get; set; } = new();
}

public sealed class RatingStep
{
    public decimal FeeUsd { get; set; }
}

/// <summary>
/// The limits a checkride is flown to, for a straight track and for a circuit.
/// </summary>
public sealed class CheckrideOptions
{
    public double MaxTouchdownFpm { get; set; }
    public double MinAirMinutes { get; set; }
    public double AltitudeAboveAirportFt { get; set; }
    public double AltitudeToleranceFt { get; set; }
    public double HeadingToleranceDeg { get; set; }
    public double LevelMinutes { get; set; }

    /// <summary>
    /// Pattern-limited: the ride flown as a circuit instead of along a track.
    /// </summary>
    public bool PatternProfile { get; set; }

    /// <summary>
    /// ForPattern moves this into the copy's MinAirMinutes. With MinAirMinutes 20 and this 8, the
    /// copy reads 8 and the original keeps 20.
    /// </summary>
    public double PatternMinAirMinutes { get; set; }

    public double PatternAglPistonFt { get; set; }
    public double PatternAglTurbineFt { get; set; }
    public double PatternToleranceFt { get; set; }
    public double PatternHeadingToleranceDeg { get; set; }

    /// <summary>Keyed by rating code.</summary>
    public Dictionary<string, double> PatternKtByClass { get; set; } = new();

    public double CrosswindBelowPatternFt { get; set; }
    public double DownwindMinNm { get; set; }
    public double DownwindMaxNm { get; set; }
    public double BaseLatestNm { get; set; }

    public double VectorBelowPatternFt { get; set; }

    public double InterceptAtNm { get; set; }
    public double InterceptAngleDeg { get; set; }

    public double FinalWithinNm { get; set; }
    public double FinalFromNm { get; set; }
    public double OnRunwayWithinFt { get; set; }
    public double RunwayMatchWithinFt { get; set; }

    public double RunwayRollFromKt { get; set; }

    public double PatternBankDeg { get; set; }
    public double PatternReferenceKt { get; set; }

    public double StableAglJetFt { get; set; }

    /// <summary>The approach slope, in degrees.</summary>
    public double GlidePathDeg { get; set; }

    public double TailwindLimitKt { get; set; }
    public double CalmWindKt { get; set; }

    /// <summary>A copy of these limits for a circuit ride.</summary>
    public CheckrideOptions ForPattern()
    {
        // MemberwiseClone is shallow. Scalar limits are copied, but PatternKtByClass stays the
        // same dictionary in both objects, so changing speeds through the copy changes the
        // original.
        var copy = (CheckrideOptions)MemberwiseClone();
        // The profile's own clock, not the straight track's.
        copy.MinAirMinutes = PatternMinAirMinutes;
        // Every limit apart from MinAirMinutes keeps the track value it had.
        return copy;
    }
}
