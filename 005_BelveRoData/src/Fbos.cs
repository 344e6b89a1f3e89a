using System;
using System.Collections.Generic;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

/// <summary>The FBO market at one airport (FBO-3).</summary>
public sealed record AirportFbos(string Icao, string Name, AirportTier Tier,
    IReadOnlyList<FboOffer> Fbos, decimal OpenCost, decimal MonthlyCost,
    bool CanOpen, decimal CostBasis);

/// <summary>A player-owned FBO with its live numbers (FBO-4).</summary>
public sealed record OwnedFboView(OwnedFbo Fbo, decimal JetA, double Share,
    decimal DailyIncome, decimal Value, FboScores? Scores = null,
    IReadOnlyList<FboOfferingView>? Offerings = null,
    FboScores? RisingTo = null, DateTime? RisingUntilUtc = null,
    double Load = 0, DateTime? HiringUntilUtc = null,
    IReadOnlyList<BasedOperatorView>? Based = null);

/// <summary>An operator already based at a player FBO.</summary>
public sealed record BasedOperatorView(string Name, int Aircraft, decimal Monthly,
    DateTime? SinceUtc);

/// <summary>
/// Describes one fuel-station offer; owner name, scores and tier are optional and default to null.
/// </summary>
public sealed record FboOffer(string FboId, string Name, decimal JetA, bool Owned, double Share,
    decimal DailyIncome, decimal YearlyProfit, decimal Price, string? OwnerName = null,
    FboScores? Scores = null, FboTier? Tier = null);

/// <summary>Prices one FBO for a fuel quote.</summary>
internal static class Fbos
{
    /// <summary>The FBO's posted prices on <paramref name="date"/>: the price model's, moved by
    /// its owner's adjustment and an event's surcharge a gallon. An FBO posting no price (0)
    /// stays at 0.</summary>
    internal static FboPrice Quote(Fbo fbo, AirportPricing airport, SpotHistory history, DateOnly date,
        FuelOptions fuel, decimal adjust, decimal surcharge)
    {
        var p = FuelPriceModel.Price(fbo, airport, history, date, fuel);
        var add = adjust + surcharge;
        return add == 0m || p.JetA <= 0m ? p
            : p with { JetA = p.JetA + add, AvgasFullService = p.AvgasFullService + add, AvgasSelfServe = p.AvgasSelfServe + add };
    }
}
