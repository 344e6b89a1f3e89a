namespace BelveRo.Core.ModelScans;

/// <summary>
/// The identifying model claims read from one aircraft's configuration — pure data, with
/// the reading done at the data boundary.
/// </summary>
public sealed record ModelScan
{
    /// <summary>
    /// The model's title.
    /// </summary>
    public string Title { get; init; } = "";

    /// <summary>
    /// The livery name. Surfaced on review only.
    /// </summary>
    public string LiveryName { get; init; } = "";

    /// <summary>
    /// The livery folder name, when present.
    /// </summary>
    public string? LiveryFolder { get; init; }

    /// <summary>
    /// The ATC model string.
    /// </summary>
    public string AtcModel { get; init; } = "";

    /// <summary>
    /// The ATC type string.
    /// </summary>
    public string AtcType { get; init; } = "";

    /// <summary>
    /// The sim's native category string, verbatim.
    /// </summary>
    public string Category { get; init; } = "";

    /// <summary>
    /// Path of the aircraft.cfg this scan was read from.
    /// </summary>
    public string AircraftCfgPath { get; init; } = "";

    /// <summary>
    /// Where the package the scan was read from came from.
    /// </summary>
    public ModelPackageSource PackageSource { get; init; } = ModelPackageSource.Unknown;

    /// <summary>
    /// The manifest's title, when present.
    /// </summary>
    public string? ManifestTitle { get; init; }

    /// <summary>
    /// The manifest's creator, when present. Surfaced on review.
    /// </summary>
    public string? ManifestCreator { get; init; }

    /// <summary>
    /// The manifest's package version, when present. Surfaced on review.
    /// </summary>
    public string? ManifestVersion { get; init; }

    /// <summary>
    /// Engine count.
    /// </summary>
    public int? Engines { get; init; }

    /// <summary>
    /// The engine type code.
    /// </summary>
    public int? EngineType { get; init; }

    /// <summary>
    /// Empty weight, in pounds.
    /// </summary>
    public double? EmptyWeightLb { get; init; }

    /// <summary>
    /// Maximum gross weight, in pounds.
    /// </summary>
    public double? MaxGrossWeightLb { get; init; }

    /// <summary>
    /// Maximum zero-fuel weight, in pounds. May be absent.
    /// </summary>
    public double? MaxZeroFuelWeightLb { get; init; }

    /// <summary>
    /// Total fuel capacity, in gallons.
    /// </summary>
    public double? FuelCapacityGal { get; init; }

    /// <summary>
    /// Unusable fuel, in gallons.
    /// </summary>
    public double? UnusableFuelGal { get; init; }

    /// <summary>
    /// Fuel weight, in pounds per gallon.
    /// </summary>
    public double? FuelWeightPerGalLb { get; init; }

    /// <summary>
    /// Design cruise speed, in knots.
    /// </summary>
    public double? DesignCruiseKt { get; init; }

    /// <summary>
    /// Estimated cruise speed, in knots.
    /// </summary>
    public double? EstimatedCruiseKt { get; init; }

    /// <summary>
    /// Design cruise altitude, in feet.
    /// </summary>
    public double? DesignCruiseAltFt { get; init; }

    /// <summary>
    /// Design takeoff speed, in knots.
    /// </summary>
    public double? DesignTakeoffKt { get; init; }

    /// <summary>
    /// Stall speed with flaps, in knots.
    /// </summary>
    public double? StallFlapsKt { get; init; }

    /// <summary>
    /// Clean stall speed, in knots.
    /// </summary>
    public double? StallCleanKt { get; init; }
}
