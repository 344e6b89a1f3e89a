using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>One trip as the planner would book it: what kind of booking, which aircraft, and any clash found.</summary>
internal sealed record PlannerBooking(Trip Trip, BookingKind Kind, Guid? AircraftId, string Clash);

/// <summary>An empty positioning leg ahead of a booking: where it starts, how far, how long, what it costs.</summary>
public sealed record BookingEmptyLeg(string FromIcao, double Nm, double Hours, decimal Usd);

/// <summary>A clash with another booking, and the id of what it clashes with when known.</summary>
internal sealed record BookingClash(string Text, Guid? WithId);

/// <summary>The terms a booking is offered on, including the missed-departure fee and any problems.</summary>
public sealed record BookingTerms(
    Trip Job,
    string AircraftRegistration,
    DateTime DepartsUtc,
    DateTime MissedUtc,
    decimal MissFee,
    string MissCost,
    string Clash,
    string Reposition,
    IReadOnlyList<string> Problems,
    IReadOnlyList<string>? Remembered = null);

/// <summary>Outcome of sending a booking back.</summary>
public sealed record SendBackResult(bool Done, IReadOnlyList<string> Problems, string? Note = null);

/// <summary>A crew check for an aircraft, optionally with a queued assignment.</summary>
internal sealed record CrewTake(
    Guid AircraftId,
    Func<SaveDbContext, Trip, Aircraft, Task<IReadOnlyList<string>>> Crew,
    (Guid, Guid, Guid?)? Queued = null);
