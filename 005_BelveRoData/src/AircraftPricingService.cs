/*
 * Builds the aircraft type price factors from the stored aircraft types and the option sets, and
 * keeps them in memory after the first non-empty load. A semaphore lets only one caller load at a
 * time, and single-type lookups read from the same dictionary.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fleet;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

public sealed class AircraftPricingService(
    IDbContextFactory<SaveDbContext> saveFactory, EconomyOptions economy, CharterOptions charters, FleetOptions fleet, ReputationOptions reputation, FacilityOptions facilities) : IAircraftPricingService
{
    private IDbContextFactory<SaveDbContext> itx = saveFactory;
    private EconomyOptions ity = economy;
    private CharterOptions itz = charters;
    private FleetOptions iua = fleet;
    private ReputationOptions iub = reputation;
    private FacilityOptions iuc = facilities;
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// This stays null until a load returns at least one aircraft type.
    /// </summary>
    private IReadOnlyDictionary<string, double>? _factors;

    public async Task<IReadOnlyDictionary<string, double>> FactorsAsync(CancellationToken ct = default)
    {
        // The cached dictionary is returned without taking the gate.
        IReadOnlyDictionary<string, double>? cached = _factors;
        if (cached is not null) return cached;
        await _gate.WaitAsync(ct);
        try
        {
            // This is checked again under the gate so that waiting callers reuse a load another
            // caller just finished.
            IReadOnlyDictionary<string, double>? again = _factors;
            if (again is not null) return again;
            await using SaveDbContext save = await itx.CreateDbContextAsync(ct);
            List<AircraftType> types = await save.AircraftTypes.AsNoTracking().ToListAsync(ct);
            IReadOnlyDictionary<string, double> factors = AircraftPricing.Factors(types, ity, GateAssumptions.AsBuilt(iua, iub, iuc, itz, true, null));
            // An empty type table is returned but not cached, so a later call queries again.
            if (types.Count > 0) _factors = factors;
            return factors;
        }
        finally
        {
            // The gate is released even when the query is cancelled or throws.
            _gate.Release();
        }
    }

    /// <summary>
    /// Unknown type names get a factor of 1.
    /// </summary>
    public async Task<double> FactorAsync(string typeName, CancellationToken ct = default)
        => (await FactorsAsync(ct)).GetValueOrDefault(typeName, 1);
}
