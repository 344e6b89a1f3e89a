using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using Inflight = BelveRo.Core.Inflight;
namespace BelveRo.Data.Views;

/// <summary>What the cabin has asked of you: what signed you off (survivor or chief), the one line of what you owe, and where it came from.</summary>
public sealed record CabinNow(bool SignOff, string SignSource, string Air, string AirTone, Inflight.InflightServing Serving, double ServedMinutes,
    double NeededMinutes, bool DrinksOver, bool MealOver, int CallsLeft, int CallsPerFlight, bool DescentCalled, Inflight.CabinLeg Leg,
    IReadOnlyList<Inflight.InflightItem> Items, double Credit, double Penalty, bool Airborne, bool Cruising, string Notice, bool Taxiing = false,
    Inflight.CabinFacts? Facts = null);

/// <summary>The inflight panel's running lines: what the aircraft is running, and the check against the rep you're building with it.</summary>
public sealed record InflightRow(string Name, string Value, Chip State);
