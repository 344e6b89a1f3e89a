/*
 * Declares the server read of per-type price factors, keyed by whole type name and marked Keep and
 * ReadOnly.
 */
namespace BelveRo.Data;

public interface IAircraftPricingService
{
    /// <summary>Whole type name to the region factor that drives its prices (1.0 by default).
    /// Empty until a world exists.</summary>
    [Online(OnlineRun.Server, null, ReadOnly = true, Keep = true)]
    Task<IReadOnlyDictionary<string, double>> FactorsAsync(CancellationToken ct = default);
}
