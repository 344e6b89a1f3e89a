/*
 * Groups one airport's fuel data into an immutable quote and works out the company's per-gallon
 * cost at a chosen supplier. Ownership is checked first, then any negotiated contract or loyalty
 * rates, then the posted price. Small records carry the negotiated rates and the names of the
 * input sources.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

/// <summary>
/// Everything the market query needs for one airport.
/// </summary>
public sealed record FuelQuote(
    string AirportIcao,
    string AirportName,
    AirportFuelSetup Setup,
    FuelBenchmark Benchmark,
    IReadOnlyList<FboPrice> Prices,
    IReadOnlySet<string>? OwnedFboIds = null,
    decimal CostBasis = 0m,
    IReadOnlyDictionary<string, string>? Owners = null,
    IReadOnlyDictionary<string, ContractFuelPrice>? Contract = null,
    IReadOnlyDictionary<string, ContractFuelPrice>? Loyalty = null,
    IReadOnlyDictionary<string, string>? Standing = null)
{
    /// <summary>Whether the FBO at this airport belongs to the company.</summary>
    public bool IsOwned(string fboId) => OwnedFboIds?.Contains(fboId) ?? false;

    /// <summary>Whether the FBO posts a contract-fuel rate.</summary>
    public bool IsContract(string fboId) => Contract?.ContainsKey(fboId) ?? false;

    /// <summary>
    /// What one FBO costs the company per gallon. An owned FBO pays the cost basis.
    /// Any other FBO pays the lower of its contract and loyalty rates where it has
    /// either, and otherwise its posted price for the grade.
    /// </summary>
    public decimal CompanyPrice(FboPrice p, FuelGrade grade = FuelGrade.JetA)
    {
        // Ownership overrides every rider rate. CostBasis defaults to 0m, so an owned FBO in a
        // quote built without a basis costs zero.
        if (IsOwned(p.Fbo.Id)) return CostBasis;
        // Each lookup yields null when its dictionary is absent or has no entry for this FBO, and
        // those nulls are dropped. For example, contract Jet-A 5.10 and loyalty Jet-A 4.95 leave
        // two riders.
        var riders = new[] { At(Contract?.GetValueOrDefault(p.Fbo.Id)), At(Loyalty?.GetValueOrDefault(p.Fbo.Id)) }
            .Where(r => r is not null).Select(r => r!.Value).ToArray();
        // From the riders above, Min picks 4.95. Any grade other than Avgas falls back to the
        // posted Jet-A price.
        return riders.Length > 0 ? riders.Min()
            : grade == FuelGrade.Avgas ? p.AvgasFullService
            : p.JetA;

        // Captures grade, so a rider rate is read for the same fuel as the posted fallback.
        decimal? At(ContractFuelPrice? d) =>
            d == null ? null : grade == FuelGrade.Avgas ? d.Avgas : d.JetA;
    }
}

/// <summary>
/// A negotiated contract-fuel rate: $/gal per fuel kind, carrying the contract
/// name it came from.
/// </summary>
public sealed record ContractFuelPrice(decimal JetA, decimal Avgas, string Contract);

/// <summary>
/// Holds four input locations as plain strings, with no checking done here.
/// </summary>
public sealed record FuelDataFiles(string FbosCsv, string RegionsCsv, string AirportTiersCsv, string NamePartsJson);
