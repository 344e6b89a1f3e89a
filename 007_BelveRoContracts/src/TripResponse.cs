/*
 * Carries one trip's route, pricing, schedule, client, operator, outcome and legs as a single
 * immutable positional record.
 */
using System;
using System.Collections.Generic;

namespace BelveRo.Contracts;

/// <summary>
/// Record equality compares every property, but Legs is compared by list reference, so two
/// responses whose legs match in separate lists are unequal.
/// </summary>
public sealed record TripResponse(
    Guid Id,
    string Status,
    string Type,
    string OriginIcao,
    string DestinationIcao,
    int Pax,
    string MinClass,
    decimal Price,
    decimal UpgradeBonusAmount,
    decimal ReputationBonusAmount,
    decimal RepositionCoverAmount,
    DateTime DepartureWindowStartUtc,
    DateTime DepartureWindowEndUtc,
    DateTime? DeadlineUtc,
    DateTime? AcceptedUtc,
    string ClientName,
    string? ClientCompany,
    string? ClientGroup,
    bool IsFreelance,
    string? OperatorName,
    string? OperatorAircraftType,
    string? OperatorAircraftRegistration,
    string? Outcome,
    string? OutcomeNote,
    decimal Revenue,
    decimal PenaltyAmount,
    string? Briefing,
    IReadOnlyList<TripLegResponse> Legs);
