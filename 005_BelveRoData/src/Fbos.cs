using System;
using System.Collections.Generic;
using BelveRo.Core.Domain;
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
