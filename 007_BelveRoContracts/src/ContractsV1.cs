/*
 * Immutable positional records that carry booking, cancellation and crew-selection data; they hold
 * values only and run no logic.
 */
using System;
using System.Collections.Generic;

namespace BelveRo.Contracts;

/// <summary>
/// The nullable fields may be absent for a job, and Problems holds issues as strings beside the
/// missed-departure fee and its cost text.
/// </summary>
public sealed record WebBookingTerms(
    Guid JobId,
    string Route,
    string? ClientName,
    string? AircraftRegistration,
    DateTime DepartsUtc,
    DateTime MissedUtc,
    decimal MissFee,
    string MissCost,
    string? Clash,
    string? Reposition,
    IReadOnlyList<string> Problems,
    string Terms);

public sealed record WebCancelTerms(
    Guid TripId,
    string Route,
    string? ClientName,
    string Kind,
    decimal Price,
    decimal CancelFee,
    string CancelCost,
    string Terms);

/// <summary>
/// Every option list uses WebCrewChoice, so aircraft, captains and first officers share one shape,
/// each with its own problems.
/// </summary>
public sealed record WebCrewChoices(
    Guid TripId,
    string Route,
    Guid? AircraftId,
    bool NeedsFirstOfficer,
    IReadOnlyList<WebCrewChoice> Aircraft,
    IReadOnlyList<WebCrewChoice> Captains,
    IReadOnlyList<WebCrewChoice> FirstOfficers,
    IReadOnlyList<string> Problems);

public sealed record WebCrewChoice(
    Guid Id,
    string Name,
    string? Detail,
    IReadOnlyList<string> Problems);
