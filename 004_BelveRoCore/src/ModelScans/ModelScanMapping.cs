/*
 * Maps a raw aircraft reading into a ModelScan. Blank text becomes null, engine figures are kept
 * only inside fixed ranges, and other figures are kept only when finite and positive. Cruise
 * speeds are converted from feet per second to knots, and the result passes through
 * ModelFigureRules.Scrubbed. ModelIdentity supplies the package-relative path, which PackageRoot
 * also uses to cut a full path back to its package folder. ReadManifest parses manifest JSON into
 * the record that ToScan takes as its optional second argument.
 */
using System.Text.Json;

namespace BelveRo.Core.ModelScans;

/// <summary>
/// What's read from an aircraft.cfg and the package around it.
/// </summary>
public sealed record ModelScanReading(
    string Title, string LiveryName, string LiveryFolder, string AtcModel, string AtcType, string Category,
    double Engines, double EngineType,
    double EmptyWeightLb, double MaxGrossWeightLb, double MaxZeroFuelWeightLb,
    double FuelCapacityGal, double UnusableFuelGal, double FuelWeightPerGalLb,
    double DesignCruiseFps, double EstimatedCruiseFps, double DesignCruiseAltFt, double DesignTakeoffKt,
    double StallFlapsKt, double StallCleanKt, string AircraftCfgPath);

/// <summary>What a package's manifest.json says.</summary>
public sealed record PackageManifest(string Title, string Creator, string Version, string ContentType);

/// <summary>
/// From a reading to a scan: implausible figures are dropped, the rest rounded.
/// </summary>
public static class ModelScanMapping
{
    /// <summary>
    /// Title is the one text field never set to null: a missing title becomes an empty string.
    /// </summary>
    public static ModelScan ToScan(ModelScanReading r, PackageManifest? manifest = null)
    {
        double? Pos(double v) => double.IsFinite(v) && v > 0 ? Math.Round(v, 1) : null;
        // For example, 250 ft/s times 0.592484 is 148.121, rounded to 148.1 knots; zero, negative,
        // NaN or infinite speeds give null.
        double? Knots(double fps) => double.IsFinite(fps) && fps > 0 ? Math.Round(fps * 0.592484, 1) : null;
        var (rel, source) = ModelIdentity.PackageRelativePath(r.AircraftCfgPath);
        // Engine counts from 1 to 8 are rounded to whole numbers, so 2.4 becomes 2 while 0.6 is
        // dropped; engine type is kept from 0 to 10.
        var s = new ModelScan
        {
            Title = (r.Title ?? "").Trim(),
            LiveryName = Blank(r.LiveryName),
            LiveryFolder = Blank(r.LiveryFolder),
            AtcModel = Blank(r.AtcModel),
            AtcType = Blank(r.AtcType),
            Category = Blank(r.Category),
            AircraftCfgPath = rel,
            PackageSource = source,
            ManifestTitle = Blank(manifest?.Title),
            ManifestCreator = Blank(manifest?.Creator),
            ManifestVersion = Blank(manifest?.Version),
            Engines = double.IsFinite(r.Engines) && r.Engines >= 1 && r.Engines <= 8
                ? (int)Math.Round(r.Engines) : null,
            EngineType = double.IsFinite(r.EngineType) && r.EngineType >= 0 && r.EngineType <= 10
                ? (int)Math.Round(r.EngineType) : null,
            EmptyWeightLb = Pos(r.EmptyWeightLb),
            MaxGrossWeightLb = Pos(r.MaxGrossWeightLb),
            MaxZeroFuelWeightLb = Pos(r.MaxZeroFuelWeightLb),
            FuelCapacityGal = Pos(r.FuelCapacityGal),
            UnusableFuelGal = Pos(r.UnusableFuelGal),
            FuelWeightPerGalLb = Pos(r.FuelWeightPerGalLb),
            DesignCruiseKt = Knots(r.DesignCruiseFps),
            EstimatedCruiseKt = Knots(r.EstimatedCruiseFps),
            DesignCruiseAltFt = Pos(r.DesignCruiseAltFt),
            DesignTakeoffKt = Pos(r.DesignTakeoffKt),
            StallFlapsKt = Pos(r.StallFlapsKt),
            StallCleanKt = Pos(r.StallCleanKt),
        };
        // Scrubbed receives figures that are already rounded and filtered.
        return ModelFigureRules.Scrubbed(s);
    }

    /// <summary>The folder above Simulation\ in a full path, or null outside one.</summary>
    public static string? PackageRoot(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath)) return null;
        // Forward slashes are turned into backslashes so the backslash-delimited search below
        // matches either separator style.
        var p = fullPath.Trim().Replace('/', '\\');
        var name = ModelIdentity.Package(ModelIdentity.PackageRelativePath(p).rel);
        if (name == null) return null;
        // The last whole-folder match wins. For C:\x\Pkg\Simulation\a.cfg with name Pkg, at is the
        // backslash before Pkg, and the slice ends right after Pkg, without a trailing backslash.
        var at = p.LastIndexOf("\\" + name + "\\", StringComparison.OrdinalIgnoreCase);
        return at < 0 ? null : p[..(at + name.Length + 1)];
    }

    public static PackageManifest? ReadManifest(string json)
    {
        try
        {
            // Malformed JSON is caught and yields null; no other exception is caught.
            using var doc = JsonDocument.Parse(json);
            var r = doc.RootElement;
            // Properties that are missing or not JSON strings become null, so a numeric version
            // does not fail the parse.
            string? S(string name) =>
                r.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String
                    ? el.GetString() : null;
            return new PackageManifest(S("title"), S("creator"), S("package_version"), S("content_type"));
        }
        catch (JsonException) { return null; }
    }

    internal static double? Pos(double v) => double.IsFinite(v) && v > 0 ? Math.Round(v, 1) : null;
    internal static double? Knots(double fps) => double.IsFinite(fps) && fps > 0 ? Math.Round(fps * 0.592484, 1) : null;
    /// <summary>
    /// Whitespace-only text counts as missing; any other text is trimmed.
    /// </summary>
    internal static string? Blank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
