using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Finding the airport an operator will be based at.
/// </summary>
public interface IHomeBaseService
{
    /// <summary>
    /// Whether the world has any airports at all.
    /// </summary>
    [Online(OnlineRun.Server, World = true, ReadOnly = true)]
    Task<bool> HasAirportsAsync(CancellationToken ct = default);

    /// <summary>
    /// Airports matching <paramref name="text"/>, at most <paramref name="max"/>.
    /// </summary>
    [Online(OnlineRun.Server, World = true, ReadOnly = true)]
    Task<IReadOnlyList<HomeBaseMatch>> SearchAsync(string text, int max = 8, CancellationToken ct = default);

    /// <summary>
    /// Places matching <paramref name="text"/>, at most <paramref name="max"/>.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true, NotCached = true)]
    Task<IReadOnlyList<PlaceMatch>> PlacesAsync(string text, int max = 8, CancellationToken ct = default);

    /// <summary>
    /// Forget the downloaded airports.
    /// </summary>
    [Online(OnlineRun.Local)]
    void ForgetAirports();

    /// <summary>
    /// Details of the airport for the map. Null when there is nowhere to centre on.
    /// </summary>
    [Online(OnlineRun.Server, World = true, ReadOnly = true)]
    Task<HomeBaseDetails?> DetailsAsync(string icao, CancellationToken ct = default);
}
