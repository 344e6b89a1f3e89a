/*
 * Names fuel grades, airport, FBO and region tiers, and where the fuel benchmark price comes from.
 */
using System.Text.Json.Serialization;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Fuel;

public enum FuelGrade { JetA, Avgas }

public enum AirportTier { CongestedHub, MajorMetro, SecondaryMetro, Regional, Remote }

public enum FboTier { PremiumChain, BrandedMid, Independent }

public enum RegionSize { Major, Mid, Small }

/// <summary>
/// Keeps a fixed EIA series identifier in one constant so every lookup uses the same spelling.
/// </summary>
public static class EiaSeries
{
    public const string JetFuelGulfCoast = "EER_EPJK_PF4_RGC_DPG";
}
