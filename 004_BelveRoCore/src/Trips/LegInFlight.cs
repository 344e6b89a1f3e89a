namespace BelveRo.Core.Trips;

/// <summary>
/// Where one running leg stands: whether the wheels have left and, if they
/// have, how long it has been flying, how much remains and when it arrives.
/// </summary>
/// <param name="Motion">Taxiing out, airborne or landed.</param>
/// <param name="Label">The owner's word for it.</param>
/// <param name="Flown">The time since block-out.</param>
/// <param name="Left">The time still before the estimated arrival.</param>
/// <param name="EtaUtc">The estimate against the plan's own block.</param>
/// <param name="Progress">Flown against the planned block,
/// clamped to <c>[0, 1]</c>.</param>
public sealed record LegInFlight(
    LegMotion Motion,
    string Label,
    TimeSpan Flown,
    TimeSpan? Left,
    DateTime? EtaUtc,
    double Progress);
