using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

/// <summary>A trip with its P&amp;L.</summary>
public sealed record TripResult(Trip Trip, TripPnl Pnl);

/// <summary>
/// Roll-up over settled trips: the count, the net, and how many were delivered and on time.
/// </summary>
public sealed record TripTotals(int Settled, decimal Net, int Delivered, int OnTime);
