/*
 * One booking as the trip desk shows it: the trip, its aircraft and times, what missing or
 * cancelling it costs, and what stands in its way.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Core.Clients;

namespace BelveRo.Data;

/// <summary>
/// Parameters from Reposition on default to null or false, so callers name only the ones that
/// apply.
/// </summary>
public sealed record BookingView(Trip Trip, BookingKind Kind, string? AircraftRegistration, string? AircraftType, DateTime DepartsUtc, DateTime MissedUtc, decimal MissFee, string? MissCost,
	decimal CancelFee, string? CancelCost, string? Clash, string? NotNow, string? Reposition = null, string? Crew = null, Guid? SendCrewId = null, string? SendCrewTo = null,
	bool CrewLate = false, DateTime? EndsUtc = null, Guid? ClashWithId = null, BookingEmptyLeg? EmptyLeg = null, Guid? AircraftId = null, LuggageVerdict? Luggage = null,
	string? OperatedBy = null, string? NoCancel = null, ConfirmationView? Confirmation = null,
	IReadOnlyList<BelveRo.Core.Trips.LegTimesRow>? Legs = null);
