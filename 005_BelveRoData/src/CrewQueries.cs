using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>One row of someone's crew chain.</summary>
public sealed record CrewTripView(
    Guid TripId, string Route, string ClientName, TripStatus Status,
    Guid AircraftId, string Registration, string TypeName,
    Guid CaptainId, string CaptainName,
    Guid? FirstOfficerId, string? FirstOfficerName,
    IReadOnlyList<CrewLegView> Legs,
    bool CanRecall,
    DateTime? DecisionDueUtc,
    string? DivertedAtIcao,
    string? State,
    IReadOnlyList<string>? ReliefNames = null);

/// <summary>The result of a crew action, for the caller to render.</summary>
public sealed record CrewQueueResult(
    bool Ok, IReadOnlyList<string> Problems, string? Note = null,
    IReadOnlyList<string>? Warnings = null);
