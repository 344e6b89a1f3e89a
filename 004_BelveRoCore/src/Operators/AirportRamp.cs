using System.Text.Json;

namespace BelveRo.Core.Operators;

/// <summary>
/// One aircraft lying at (or due at) an airport — either already parked and on
/// its own pad, or on a backlog of flights still waiting for its resting pad, so
/// the 2D ramp map can say who is here and for how long.
/// </summary>
/// <param name="Registration">The tail number of the aircraft.</param>
/// <param name="TypeName">Its aircraft type, for the map and the list.</param>
/// <param name="Owner">The operator's name from the roster, or "Unknown".</param>
/// <param name="IsNpc">True when no live player is known to be piloting it.</param>
/// <param name="IsYours">True when you are piloting it yourself.</param>
/// <param name="What">"Parked" at the gate, or the kind of flight (e.g. a cargo
/// charter) when it is still due in and holds no gate.</param>
/// <param name="AtUtc">When it touched down, when the backlog has one.</param>
public sealed record RampAircraft(
    string Registration,
    string TypeName,
    string Owner,
    bool IsNpc,
    bool IsYours,
    RampWhat What,
    DateTime? AtUtc);

/// <summary>
/// One airport's full ramp state: who is based, aircraft parked and due in today,
/// and every aircraft moving at or through the field.
/// </summary>
/// <param name="Icao">The four-letter ICAO code of the airport.</param>
/// <param name="Based">Every operator whose home base is this airport.</param>
/// <param name="Aircraft">The aircraft parked here or due in — the ramp.</param>
/// <param name="ArrivalsToday">How many have arrived today.</param>
/// <param name="ComputedUtc">When this ramp state was read.</param>
/// <param name="Movements">Aircraft actually occupying or crossing the field.</param>
public sealed record AirportRamp(
    string Icao,
    IReadOnlyList<RampOperator> Based,
    IReadOnlyList<RampAircraft> Aircraft,
    int ArrivalsToday,
    DateTime ComputedUtc,
    IReadOnlyList<RampMovement>? Movements = null);
