/*
 * Holds two immutable records: a pilot view and the FAR 117 duty snapshot it may carry, with hours
 * as doubles and times in UTC.
 */
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Only Pilot and CanFly are required; every other member defaults to null, so a view can hold just
/// a pilot and their types.
/// </summary>
public sealed record CrewView(
    CrewMember Pilot,
    IReadOnlyList<string> CanFly,
    CrewPay? AsCaptain = null,
    CrewPay? AsFirstOfficer = null,
    CrewRole? Role = null,
    CrewDutyView? Duty = null,
    string? CrewTrip = null,
    string? CameWith = null);

/// <summary>
/// What FAR 117 will let this pilot do, as of now.
/// </summary>
public sealed record CrewDutyView(
    string State,
    DateTime? RestedFromUtc,
    double Last24Hours,
    double QuarterHours,
    double YearHours,
    DateTime? ArrivesUtc);
