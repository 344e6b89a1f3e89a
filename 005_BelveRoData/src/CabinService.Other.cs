/*
 * Another version's CabinService.Booking (legs, services and the legs that had work), moved here
 * from CabinService.Scoring.cs; CabinService.Booking.cs holds this version's Booking (plans, places, rows and
 * the weather-car legs), which the cabin code reads.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CabinService
{
    sealed partial record Booking(Trip Trip, IReadOnlyList<ItineraryLeg> Legs,
                          IReadOnlyDictionary<string, Place> Places,
                          List<LegService> Services, IReadOnlySet<Guid> HadWork);
}
