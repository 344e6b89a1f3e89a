using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.Core.Ramp;

/// <summary>A who-is-drawn-where pick.</summary>
public sealed record RampPick(string Registration, string TypeName, string Owner, bool IsYours, RampModel Model);

/// <summary>A flight's rival traffic, reshaped against what is in the world and the allowance left to draw it with.</summary>
public sealed record RampChange(IReadOnlyList<string> Remove, IReadOnlyList<RampPick> Create);
