/*
 * Plain records hold quote data, and only FboContractTerms builds itself, from a contract level
 * combined with contract options. FboChainOffer nests those terms beside a chain's 90-day usage,
 * savings, expiry and optional block reason.
 */
using BelveRo.Core.Facilities;

namespace BelveRo.Data;

/// <summary>A resolved contract term set for quoting (independent of the stored key format).</summary>
public sealed record FboContractTerms(
    string Level,
    double FuelMarginOffPercent,
    double ServicesOffPercent,
    double HangarNightOffPercent,
    double HangarMonthOffPercent,
    bool HandlingWaived)
{
    /// <summary>
    /// The name and four discount percentages come from the level, but HandlingWaived always comes
    /// from the options, so every level quoted with the same options shares one flag.
    /// </summary>
    internal static FboContractTerms Of(FboContractLevel l, FboContractOptions o) =>
        new(l.Name, l.FuelMarginOffPercent, l.ServicesOffPercent,
            l.HangarNightOffPercent, l.HangarMonthOffPercent, o.HandlingWaived);
}

/// <summary>One chain's contract offer to the lessee: savings on their own history + terms.</summary>
public sealed record FboChainOffer(
    string ChainKey,
    string Name,
    bool IsNetwork,
    int Locations,
    int Airports90d,
    double Gallons90d,
    int Stops90d,
    decimal WouldHaveSaved90d,
    FboContractTerms Terms,
    DateTime? OfferExpiresUtc,
    string? Blocked);

/// <summary>One quoted stop on the contract calculator.</summary>
public sealed record FboContractStop(
    DateTime AtUtc, string AirportIcao, string FboId, string What, Guid? LegId);
