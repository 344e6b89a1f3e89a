/*
 * Reads the loaded aircraft for the sim models page: its titles and design figures as simulation
 * variables through the tracking connection, the path of its aircraft.cfg from the "AircraftLoaded"
 * system state, and the manifest.json of the package around it when that folder can be reached.
 * ModelScanMapping then turns the reading into a scan.
 */
using Microsoft.Extensions.Logging;
using BelveRo.Core.ModelScans;

namespace BelveRo.Sim.Tracking;

/// <summary>
/// One scan of the aircraft loaded in the sim.
/// </summary>
public static class ModelScanner
{
    /// <summary>How long the sim has to answer both reads.</summary>
    private static readonly TimeSpan AnswerWithin = TimeSpan.FromSeconds(10);

    /// <summary>
    /// Reads the loaded aircraft; throws InvalidOperationException when the sim is not connected or sends nothing.
    /// </summary>
    public static async Task<ModelScan> ScanAsync(SimConnectManager sim, ILogger logger, CancellationToken ct = default)
    {
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(ct);
        limit.CancelAfter(AnswerWithin);
        var m = await sim.ReadModelAsync(limit.Token)
                ?? throw new InvalidOperationException("MSFS 2024 isn't connected or didn't send the aircraft's figures.");
        var cfg = await sim.ReadSystemStateAsync("AircraftLoaded", limit.Token) ?? "";
        logger.LogInformation("Scanned {Title} ({Livery}) from {Cfg}", m.Title, m.LiveryName, cfg);

        // The zero-fuel limit is not among the figures the sim is asked for; NaN leaves it out of the scan.
        var reading = new ModelScanReading(
            m.Title, m.LiveryName, m.LiveryFolder, m.AtcModel, m.AtcType, m.Category,
            m.Engines, m.EngineType,
            m.EmptyWeightLb, m.MaxGrossWeightLb, double.NaN,
            m.FuelCapacityGal, m.UnusableFuelGal, m.FuelWeightPerGalLb,
            m.DesignCruiseFps, m.EstimatedCruiseFps, m.DesignCruiseAltFt, m.DesignTakeoffKt,
            m.StallFlapsKt, m.StallCleanKt, cfg);
        return ModelScanMapping.ToScan(reading, Manifest(cfg));
    }

    /// <summary>The package's manifest, or null outside a package folder or when it can't be read.</summary>
    private static PackageManifest? Manifest(string cfg)
    {
        if (ModelScanMapping.PackageRoot(cfg) is not { } root)
        {
            return null;
        }

        var file = Path.Combine(root, "manifest.json");
        try { return File.Exists(file) ? ModelScanMapping.ReadManifest(File.ReadAllText(file)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }
}
