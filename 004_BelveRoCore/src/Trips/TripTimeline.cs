namespace BelveRo.Core.Trips;

/// <summary>
/// One trip leg rendered for the charter board's **lane view**: a single row in
/// the flat timeline of trip legs. Facts about the leg (its ports, whether the
/// aircraft has already flown it, whether it follows another leg, and whether it
/// waits) travel with the row, so the browser only draws them.
/// </summary>
/// <remarks>
/// Carries <c>TripId</c> + <c>Stop</c> so the browser can identify the leg
/// without re-deriving identity from the position in the list.
/// <paramref name="Kind"/> is the leg's kind as a string.
/// <c>EarliestUtc</c>/<c>LatestUtc</c> are the leg's planned bounds.
/// </remarks>
public sealed record LaneLeg(
    Guid? TripId,
    int Stop,
    string FromIcao,
    string ToIcao,
    DateTime StartUtc,
    DateTime EndUtc,
    string Kind,
    DateTime EarliestUtc,
    DateTime LatestUtc,
    bool Flown = false,
    bool FollowsFirst = false,
    bool Waits = false);

/// <summary>
/// One stretch of a lane on the charter board's lane view: a span of the
/// timeline of a given kind, from <c>FromUtc</c> to <c>ToUtc</c>.
/// </summary>
public sealed record LaneSpan(
    string Kind,
    DateTime FromUtc,
    DateTime ToUtc,
    // The port the aircraft occupies over the span, if the span has one.
    string? AtIcao = null);

/// <summary>
/// One hop a simulated re-route adds to the charter board's lane view: a
/// positioning leg between two ports with its distance, duration and times,
/// placed before the leg named by <c>BeforeTripId</c> + <c>BeforeStop</c>.
/// </summary>
public sealed record LaneHop(
    Guid? BeforeTripId,
    int BeforeStop,
    string FromIcao,
    string ToIcao,
    double Nm,
    double Hours,
    DateTime FromUtc,
    DateTime ToUtc,
    bool Late);

/// <summary>
/// A conflict the charter board's lane view flags at a leg, with its kind and
/// text. <see cref="WithTripId"/> names the other trip involved, if any.
/// </summary>
public sealed record LaneConflict(
    Guid? TripId,
    int Stop,
    Guid? WithTripId,
    string Kind,
    string Text);
