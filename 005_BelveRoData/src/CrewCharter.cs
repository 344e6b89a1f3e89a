/*
 * Records that carry a crew quote's figures and problems, work out whether it is clear and its
 * net, and hold a crew hand-over's outcome, and what a trip could be staffed with.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;

namespace BelveRo.Data;

public sealed record CrewQuote(Guid TripId, IReadOnlyList<CrewPlanLeg> Legs, IReadOnlyList<string> Problems,
    decimal Price, decimal CrewPay, decimal Travel, decimal NightsAway, decimal Fuel, decimal Fees, decimal Maintenance,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Only problems affect this; notes never do.
    /// </summary>
    public bool Ok => Problems.Count == 0;

    /// <summary>What you keep once the crew are paid and the bills are in.</summary>
    public decimal Net => Price - CrewPay - Travel - NightsAway - Fuel - Fees - Maintenance;

    /// <summary>
    /// Set when the quote is created, or 0 if not set, rather than worked out from the cost fields.
    /// </summary>
    public decimal NetIfYouFly { get; init; }
}

public sealed record CrewHandOverResult(bool Ok, IReadOnlyList<string> Problems, string? Note = null, bool Gone = false);

/// <summary>
/// What a trip could be staffed with: the aircraft, captains and first officers on offer, what stands in the
/// way, and any quick-hire names.
/// </summary>
public sealed record CrewChoices(
    Guid TripId,
    string Route,
    Guid? AircraftId,
    bool NeedsFirstOfficer,
    IReadOnlyList<CrewChoice> Aircraft,
    IReadOnlyList<CrewChoice> Captains,
    IReadOnlyList<CrewChoice> FirstOfficers,
    IReadOnlyList<string> Problems,
    string? QuickHireCaptain = null,
    string? QuickHireFirstOfficer = null);

/// <summary>One option among a trip's staffing choices, with the problems that rule it out.</summary>
public sealed record CrewChoice(Guid Id, string Name, string Detail, IReadOnlyList<string> Problems)
{
    /// <summary>
    /// An option is usable only when it has no problems.
    /// </summary>
    public bool Ok => Problems.Count == 0;
}

/// <summary>One planned leg of a crew's day.</summary>
public sealed record CrewPlanLeg(
    int Sequence,
    string FromIcao,
    string ToIcao,
    bool Occupied,
    DateTime ReportUtc,
    DateTime BlockOutUtc,
    DateTime LandingUtc,
    DateTime BlockInUtc,
    double FuelGal,
    string? AlternateIcao,
    bool NewDuty);
