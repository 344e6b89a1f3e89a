namespace BelveRo.Core.Clients;

using BelveRo.Core.Domain;

/// <summary>
/// Inputs to a client life-event step: the client world, a picker for a new home
/// within a region, a lookup from a home to its region, and an optional check
/// whether a client is currently busy.
/// </summary>
public sealed record LifeEventInputs(
    ClientWorld World,
    Func<Client, Random, string> HomeInRegion,
    Func<string, string> RegionOf,
    Func<Client, bool>? InTheWorks = null);

/// <summary>
/// A discrete life transition. <see cref="Kind"/> is the
/// <see cref="ClientHistoryKind"/>; <see cref="Line"/> the canonical line;
/// <see cref="OldHomeIcao"/> the previous home of a move; <see cref="Sign"/> a
/// move's direction.
/// </summary>
public sealed record LifeChange(
    ClientHistoryKind Kind,
    DateTime AtUtc,
    string Line,
    string? OldHomeIcao = null,
    int Sign = 0);
