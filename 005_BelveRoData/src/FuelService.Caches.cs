/*
 * Supplies two cached inputs: a spot-price history read from a store, and a supplier catalogue
 * parsed from three CSV files and a JSON file. The history is rebuilt whenever the game day or the
 * store version changes, while the catalogue is built on first use and then kept.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class FuelService : IFuelService
{
    // Spot history for the pricing model. IsFixed shuts it off and an empty history stands.
    // Cached per game day and benchmark store version, so anything that bumps the version
    // rebuilds it on the next read.
    private async Task<SpotHistory> HistoryAsync(CancellationToken ct)
    {
        if (Fuel.IsFixed) return new SpotHistory([], Fuel);
        var day = Today;
        var version = _store.Version;
        // A hit needs a stored entry whose day and version both match; either one changing forces
        // a reload.
        if (_history is { Day: var d, Version: var v } && d == day && v == version)
            return _history.Value;

        // Look back three cost-basis windows (at least 30 days) from the reprice epoch.
        var since = Math.Max(30, Fuel.CostBasisDays * 3);
        // AddDays(-since) would fall below DateOnly.MinValue when the epoch is that early, so the
        // earliest date is used instead. For example, CostBasisDays 7 gives max(30, 21) = 30 days
        // back.
        var end = Fuel.RepriceEpoch.DayNumber <= since ? DateOnly.MinValue : Fuel.RepriceEpoch.AddDays(-since);
        var spot = await _store.SinceAsync("EER_EPJK_PF4_RGC_DPG", end, ct);
        var value = new SpotHistory(spot, Fuel);
        _history = new Cached<SpotHistory>(day, version, value);
        return value;
    }

    private FboCatalog LoadCatalog()
    {
        // Unlike the history, the catalogue never expires for the life of this instance.
        if (_catalog is not null) return _catalog;
        IReadOnlyList<Fbo> fbos;
        using (var r = new StreamReader(_files.FbosCsv)) fbos = FboCsv.Parse(r);
        IReadOnlyList<Region> regions;
        using (var r = new StreamReader(_files.RegionsCsv)) regions = AirportTierRules.ParseRegions(r);
        IReadOnlyList<AirportTierOverride> overrides;
        using (var r = new StreamReader(_files.AirportTiersCsv)) overrides = AirportTierRules.ParseOverrides(r);
        var names = JsonSerializer.Deserialize<FboNameParts>(File.ReadAllText(_files.NamePartsJson))
            ?? throw new FormatException("fbo-name-parts.json is empty.");
        // Both lists must be non-empty. Because _catalog is assigned only on success, a throw here
        // leaves nothing cached and the next call parses every file again.
        if (names.GenericPrefixes.Count == 0 || names.Suffixes.Count == 0)
            throw new FormatException("fbo-name-parts.json needs GenericPrefixes and Suffixes.");
        _logger.LogInformation("FBO data: {Fbos} curated FBOs, {Regions} regions, {Overrides} airport tier overrides",
            fbos.Count, regions.Count, overrides.Count);
        return _catalog = new FboCatalog(fbos, regions, overrides, names, _tierOptions);
    }

    /// <summary>
    /// Day and Version are the keys compared before Value is reused.
    /// </summary>
    private sealed record Cached<T>(DateOnly Day, int Version, T Value);
}
