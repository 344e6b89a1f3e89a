using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Market;

namespace BelveRo.Data;

/// <summary>
/// The screens' fuel service: prices, the standing fuel order and the fuel at departure.
/// </summary>
public interface IFuelService
{
    /// <summary>
    /// The fuel price at the airport right now.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<FuelQuote> QuoteAsync(string icao, CancellationToken ct = default);

    /// <summary>
    /// The current Jet A figures.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true, Device = true)]
    Task<JetFuel> JetFuelAsync(CancellationToken ct = default);

    /// <summary>
    /// Record a standing fuel order — at which FBO and how many gallons.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task SetOrderAsync(string? fboId, double gallons, CancellationToken ct = default);

    /// <summary>
    /// Clear the standing fuel order.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task ClearOrderAsync(CancellationToken ct = default);

    /// <summary>
    /// Fill to the planned ramp fuel at the origin; returns its line for the start panel.
    /// </summary>
    [Online(OnlineRun.Server)]
    Task<string> FillToPlanAsync(string originIcao, double rampFuelLb, CancellationToken ct = default);

    /// <summary>
    /// Commit the fuel plan at the start of a flight, with the gallons measured on the device.
    /// Null when nothing was bought.
    /// </summary>
    [Online(OnlineRun.Server, Device = true)]
    Task<FuelPurchase?> CommitStartAsync(FuelStartPlan plan, double measuredGal, CancellationToken ct = default);

    /// <summary>
    /// The fuel setup at <paramref name="icao"/>.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<AirportFuelSetup?> AirportAsync(string icao, CancellationToken ct = default);

    /// <summary>
    /// Last <paramref name="days"/> of the fuel price curves.
    /// </summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<BenchmarkPoint>> SpotTrendAsync(int days, CancellationToken ct = default);
}
