/*
 * Declares the server-run, read-only airport queries: an airport's info and ground by ICAO code,
 * alerts, the charter draws at one airport, and a region's city profile, which is nullable.
 */
using BelveRo.Core.Airports;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;

namespace BelveRo.Data;

public interface IAirportService
{
    /// <summary>
    /// InfoAsync and GroundAsync are the two members here also marked Device.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true, Device = true)]
    Task<AirportInfo?> InfoAsync(string icao, CancellationToken ct = default);
    [Online(OnlineRun.Server, null, ReadOnly = true, Device = true)]
    Task<AirportGround> GroundAsync(string icao, CancellationToken ct = default);
    /// <summary>
    /// Takes no airport code, so the alerts are not narrowed to one airport.
    /// </summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<AirportAlert>> AlertsAsync(CancellationToken ct = default);
    /// <summary>What the charter board will offer at an airport.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<IReadOnlyList<AirportDraw>> DrawsAsync(string icao, CancellationToken ct = default);
    /// <summary>The profile of a region's city, or nothing when none exists yet.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true)]
    Task<CityProfile?> CityAsync(string regionId, CancellationToken ct = default);
    /// <summary>The order the airports are read ahead in: the airports with FBOs first.</summary>
    Task<IReadOnlyList<string>> ReadAheadOrderAsync(CancellationToken ct = default);
}
