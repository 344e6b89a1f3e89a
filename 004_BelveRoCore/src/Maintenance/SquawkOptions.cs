/*
 * Tunable defect settings held as mutable properties. Collections start empty, so an unconfigured
 * object still iterates without null checks. SquawkOptions carries rates, caps, factors, per-class
 * fee tables and a catalogue of SquawkDefect entries. MaintenanceRules.Callout reads
 * CalloutUsdByClass through ClassProfiles.RateKey, so its keys must match that naming. SquawkBand,
 * SquawkCategoryDays, SquawkTail and FlyingFactor are the smaller shapes these settings and their
 * users pass around.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Maintenance;

/// <summary>
/// The tunable squawk rules.
/// </summary>
public sealed class SquawkOptions
{
    /// <summary>
    /// When false, MaintenanceRules.Callout ignores CalloutUsdByClass and charges the general
    /// CalloutUsd.
    /// </summary>
    public bool Enabled { get; set; }

    public double ChancePerHourAt100 { get; set; }

    public double DoublingPoints { get; set; }
    public double MaxChancePerHour { get; set; }

    public double CycleCountsAsHours { get; set; }

    /// <summary>
    /// Starts as an empty list, so with no bands given nothing is iterated.
    /// </summary>
    public List<SquawkBand> Bands { get; set; } = [];
    /// <summary>
    /// Starts as a fresh instance, so its day counts read as zero until set.
    /// </summary>
    public SquawkCategoryDays CategoryDays { get; set; } = new();
    public double MinorRepairHours { get; set; }
    public double ModerateRepairHours { get; set; }
    public double NoGoRepairHours { get; set; }
    public double GrowthPercentPer10Hours { get; set; }
    public double MaxGrowthPercent { get; set; }
    public double BeyondLimitFactor { get; set; }
    public double CeilingToleranceFt { get; set; }
    public double FirmFromFpm { get; set; }
    public double FirmFactorAtHeavy { get; set; }
    public double PerBounce { get; set; }
    public int BouncesForCheck { get; set; }
    public double TaxiToleranceSeconds { get; set; }
    public double TaxiFactor { get; set; }
    public double SpeedWarningFactorAtAllowance { get; set; }

    /// <summary>The cap on the combined flying factor.</summary>
    public double MaxFlyingFactor { get; set; }
    public double HardLandingCheckHours { get; set; }
    public double FindingHours { get; set; }
    public double FindingChanceAtHeavy { get; set; }
    public double SevereLandingFpm { get; set; }
    public double SevereCheckHours { get; set; }
    public double SevereNoGoPercent { get; set; }
    public double SevereNoGoHours { get; set; }
    public double OverspeedCheckHours { get; set; }
    public double OverspeedFindingPercent { get; set; }

    /// <summary>The shop cost factor per airframe class, named as the classes are.</summary>
    public Dictionary<string, double> CostFactorByClass { get; set; } = [];

    /// <summary>The callout fee per airframe class, named as the classes are.</summary>
    public Dictionary<string, decimal> CalloutUsdByClass { get; set; } = [];

    /// <summary>The ground power fee per stop, per airframe class, named as the classes are.</summary>
    public Dictionary<string, decimal> GroundPowerUsdPerStopByClass { get; set; } = [];

    /// <summary>
    /// Each entry is a mutable SquawkDefect; its string properties and lists start non-null.
    /// </summary>
    public List<SquawkDefect> Catalogue { get; set; } = [];
}

/// <summary>
/// One band's settings: a From point plus Minor, Moderate and NoGo figures and a MinorWithLimits
/// flag, all zero or false until set.
/// </summary>
public sealed class SquawkBand
{
    public double From { get; set; }
    public double Minor { get; set; }
    public double Moderate { get; set; }
    public double NoGo { get; set; }
    public bool MinorWithLimits { get; set; }
}

/// <summary>
/// Whole-day counts held as ints, one per property.
/// </summary>
public sealed class SquawkCategoryDays
{
    public int B { get; set; }
    public int C { get; set; }
    public int D { get; set; }
}

/// <summary>
/// Category is nullable, so an entry may carry none. Families and Classes start empty, and Classes
/// holds strings rather than AircraftClass values.
/// </summary>
public sealed class SquawkDefect
{
    public string Code { get; set; } = "";
    public string Title { get; set; } = "";
    public SquawkTier Tier { get; set; }
    public SquawkCategory? Category { get; set; }
    public List<AircraftFamily> Families { get; set; } = [];
    public List<string> Classes { get; set; } = [];
    public SquawkLimit Limit { get; set; }
    public double? CeilingFt { get; set; }
    public double? RunwayFactor { get; set; }
    public bool Grows { get; set; }
    public double PartsPercent { get; set; }
    public SquawkSystem System { get; set; }
}

/// <summary>The tail a flying factor is assessed against.</summary>
public sealed record SquawkTail(AircraftFamily Family, AircraftClass? Class, bool HasWifi, bool HasGalley);

/// <summary>
/// A positional record, so two results with the same Factor, Cause and list references compare
/// equal. Cause may be null, and Systems and Reasons are exposed read-only.
/// </summary>
public sealed record FlyingFactor(double Factor, IReadOnlyList<SquawkSystem> Systems, SquawkCause? Cause, IReadOnlyList<string> Reasons);
