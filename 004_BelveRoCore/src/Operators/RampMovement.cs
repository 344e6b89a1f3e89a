using System.Text.Json;

namespace BelveRo.Core.Operators;

/// <summary>
/// One aircraft moving at or through an airport in the live world being flown.
/// </summary>
/// <param name="Registration">The tail number of the aircraft.</param>
/// <param name="TypeName">Its aircraft type, for the chip label and list.</param>
/// <param name="Owner">The operator's name from the roster, or "Unknown".</param>
/// <param name="IsNpc">True when no live player is known to be piloting it.</param>
/// <param name="IsYours">True when you are piloting it yourself.</param>
/// <param name="IsArrival">True for an arrival, false for a departure.</param>
/// <param name="OtherIcao">The flight's other endpoint (the origin of an
/// arrival, the destination of a departure), or "" when not known.</param>
/// <param name="AtUtc">When it touched down or is due to leave, UTC.</param>
/// <param name="What">"Parked" at the gate, or the kind of flight (e.g. a cargo
/// charter) when it is moving.</param>
public sealed record RampMovement(
    string Registration,
    string TypeName,
    string Owner,
    bool IsNpc,
    bool IsYours,
    bool IsArrival,
    string OtherIcao,
    DateTime AtUtc,
    RampWhat What);
