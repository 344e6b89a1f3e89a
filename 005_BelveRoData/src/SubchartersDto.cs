/*
 * Immutable value records summarise one subcontracted trip, including its legs and recall terms,
 * and report how an action on it turned out.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;

namespace BelveRo.Data;

public sealed record SubcharterInfo(
    Guid Id, Guid TripId, string Route, Guid OperatorId, string OperatorName,
    string Registration, string TypeName, decimal Quote, decimal Refunded,
    SubcharterStatus Status, string State,
    DateTime SetsOffUtc, DateTime LastLandsUtc,
    bool CanRecall, decimal RecallFee, IReadOnlyList<SubcharterLeg> Legs);

/// <summary>
/// Done reports whether the action succeeded, and Message carries its accompanying text.
/// </summary>
public sealed record SubcharterResult(bool Done, string Message);
