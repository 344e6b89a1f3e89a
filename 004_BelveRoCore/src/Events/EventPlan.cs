using System.Collections.Concurrent;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Events;

/// <summary>A planned event trip: the event, the trip type, the destination airport, the arrival deadline, the return, and the event’s tier.</summary>
public sealed record EventPlan(RealEvent Event, TripType Type, DestinationAirport Destination, DateTime ArriveByUtc, DateTime ReturnUtc, EventTier Tier = null);
