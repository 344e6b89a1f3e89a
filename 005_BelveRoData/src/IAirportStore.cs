/*
 * Declares the airport store: its database info, finding one airport by ICAO code, matching a
 * stopped airframe's position to an airport, and replacing the whole set.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public interface IAirportStore
{
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<AirportDatabaseInfo> GetInfoAsync(CancellationToken ct = default);
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<Airport?> FindAsync(string icao, CancellationToken ct = default);
    /// <summary>The airport the stopped airframe is sitting on, else nothing.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true, Device = true)]
    Task<string?> ResolveAsync(double lat, double lon, IEnumerable<string> expected,
        double expectedRadiusNm, CancellationToken ct = default);
    /// <summary>
    /// The only member marked Local here; it takes the full replacement collection in one call.
    /// </summary>
    [Online(OnlineRun.Local, null)]
    Task<int> ReplaceAllAsync(IReadOnlyCollection<Airport> airports, CancellationToken ct = default);
}
