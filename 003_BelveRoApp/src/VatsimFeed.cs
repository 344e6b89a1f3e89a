/*
 * Fetches the VATSIM controller feed and turns the matched controllers into map areas plus a
 * status line. Callers go through CoverageAsync, which runs ReadCoverageAsync on the thread pool.
 * A one-slot semaphore lets only one read run at a time, so the boundary shapes loaded on first
 * use and the last result with its timestamp are shared safely. Within RefreshSeconds the cached
 * result is returned unchanged. If a read fails, the previous areas are returned with an error
 * status.
 */
using System.Net.Http;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Vatsim;

namespace BelveRo.App;

/// <summary>
/// The VATSIM feed and its boundaries (VAT-Spy, CC BY-SA), read into the map overlay.
/// </summary>
public sealed partial class VatsimFeed(VatsimOptions options, TimeProvider time, ILogger<VatsimFeed> logger)
{
    private readonly HttpClient _http = MakeClient();
    private readonly SemaphoreSlim _gate = new(1, 1);
    private Shapes? _shapes;
    private (DateTime At, VatsimCoverageResult Result)? _last;

    private static HttpClient MakeClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // Only the part of the version before the first '+' goes into the User-Agent.
        client.DefaultRequestHeaders.UserAgent.ParseAdd("CharterInc/" + AppPaths.Version.Split('+')[0]);
        return client;
    }

    /// <summary>Who is online and which areas are covered — the result cached for a few seconds.</summary>
    public Task<VatsimCoverageResult> CoverageAsync(CancellationToken ct = default) =>
        Task.Run(() => ReadCoverageAsync(ct), ct);

    private async Task<VatsimCoverageResult> ReadCoverageAsync(CancellationToken ct)
    {
        // Concurrent callers queue here. Once the first caller finishes, later ones usually find a
        // fresh _last and return without a network call.
        await _gate.WaitAsync(ct);
        try
        {
            // The shapes don't change, and the feed is only worth re-reading every few seconds.
            if (_last is { } last && (time.GetUtcNow().UtcDateTime - last.At).TotalSeconds < options.RefreshSeconds)
                return last.Result;

            // The shapes are loaded once and kept. If loading throws, _shapes stays null and the
            // next call tries again.
            var shapes = _shapes ??= await LoadShapesAsync(ct);
            var body = await _http.GetStringAsync(options.DataFeedUrl, ct);
            var controllers = VatsimCoverage.ParseFeed(body);
            var matched = VatsimCoverage.Match(controllers, shapes.Spy, shapes.TraconPrefixes, options);

            // A FIR or a TRACON drawn as its polygon on the map; an area matched to no polygon as a
            // dot on the airport it covers.
            var areas = new List<MapArea>();
            foreach (var m in matched)
            {
                // A FIR polygon wins over a TRACON polygon. With neither, polygons is null and the
                // airport-dot branch below applies.
                var polygons = m.FirId is not null && shapes.Firs.TryGetValue(m.FirId, out var fir) ? fir
                    : m.TraconPrefix is not null && shapes.Tracons.TryGetValue(m.TraconPrefix, out var tracon) ? tracon
                    : null;
                // Any kind other than Center, Approach or Tower is drawn with the "gnd" style.
                var kind = m.Kind switch
                {
                    CoverageKind.Center => "ctr",
                    CoverageKind.Approach => "app",
                    CoverageKind.Tower => "twr",
                    _ => "gnd",
                };
                var info = $"<b>{MapScenes.Html(m.Callsign)}</b> {MapScenes.Html(m.Frequency)}"
                    + $"<br/>{MapScenes.Html(m.Name)}";
                if (polygons is not null)
                    areas.Add(new MapArea(kind, polygons, null, null, 0, m.Callsign, info));
                else if (m.Lat is { } lat && m.Lon is { } lon && m.RadiusNm > 0)
                    areas.Add(new MapArea(kind, null, lat, lon, m.RadiusNm, m.Callsign, info));
            }
            // Callsigns are counted distinctly because one controller can produce several matched
            // areas.
            var result = new VatsimCoverageResult(areas,
                $"VATSIM: {matched.Select(m => m.Callsign).Distinct().Count()} of {controllers.Count} "
                + $"controllers on the map, {time.GetUtcNow().UtcDateTime:HH:mm}z. "
                + "Boundaries: VAT-Spy and SimAware (CC BY-SA 4.0).");
            _last = (time.GetUtcNow().UtcDateTime, result);
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            logger.LogWarning(ex, "VATSIM coverage could not be read");
            // _last is not updated here, so the next call retries the feed instead of waiting out
            // RefreshSeconds.
            return _last is { } previous
                ? previous.Result with { Status = $"VATSIM couldn't be reached; showing the last coverage. ({ex.Message})" }
                : new VatsimCoverageResult([], $"VATSIM couldn't be reached: {ex.Message}");
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task<Shapes> LoadShapesAsync(CancellationToken ct)
    {
        var vatspy = await CachedAsync("VATSpy.dat", options.VatSpyUrl, ct);
        var spy = VatSpyData.Parse(vatspy);
        var firsRaw = await CachedAsync("Boundaries.geojson", options.FirBoundariesUrl, ct);
        var firs = VatsimGeo.Parse(firsRaw, VatsimGeo.FirKey);
        var traconRaw = await CachedAsync("TRACONBoundaries.geojson", options.TraconBoundariesUrl, ct);
        var tracons = VatsimGeo.Parse(traconRaw, VatsimGeo.TraconKeys);
        logger.LogInformation("VATSIM shapes loaded: {Airports} airports, {Firs} FIR shapes, {Tracons} TRACON prefixes",
            spy.AirportsByIcao.Count, firs.Count, tracons.Count);
        // Prefixes are compared ignoring case.
        return new Shapes(spy, firs, tracons, new HashSet<string>(tracons.Keys, StringComparer.OrdinalIgnoreCase));
    }

    private sealed record Shapes(
        VatSpyData Spy,
        Dictionary<string, List<List<double[]>>> Firs,
        Dictionary<string, List<List<double[]>>> Tracons,
        HashSet<string> TraconPrefixes);
}
