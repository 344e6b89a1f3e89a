using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.Core.Ramp;

/// <summary>
/// The model the ramp spawns an aircraft of a type as.
/// </summary>
public sealed record RampType(
    string TypeName,
    AircraftClass Class,
    SimModel Sim,
    string ModelName);

/// <summary>What the sim is handed to spawn.</summary>
public sealed record RampModel(
    string Title,
    string Livery,
    bool StandIn);

/// <summary>
/// A sim aircraft title with its liveries.
/// </summary>
public sealed record SimTitle(string Title, IReadOnlyList<string> Liveries);
