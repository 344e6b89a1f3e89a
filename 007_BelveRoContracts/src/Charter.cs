namespace BelveRo.Contracts;

/// <summary>
/// A complete picture of the live flights at one sequence number, taken at
/// <see cref="AtUtc"/>.
/// </summary>
public sealed record LiveFlightsSnapshot(
    long Sequence,
    IReadOnlyList<LiveFlight> Flights,
    DateTime AtUtc);

/// <summary>
/// Live traffic after the first complete picture: the flights that changed since the
/// caller's version, and the ids of the flights that have ended.
/// </summary>
public sealed record LiveFlightsDelta(
    long Sequence,
    IReadOnlyList<LiveFlight> Changed,
    IReadOnlyList<Guid> Ended,
    DateTime AtUtc);

/// <summary>
/// A held flight, answered along with the company that flies it.
/// <see cref="LiveShare"/> may be null; <see cref="HasRecording"/> tells whether a
/// recording of the flight is held.
/// </summary>
public sealed record HeldFlightResponse(
    FlightSessionResponse Flight,
    Guid CompanyId,
    string CompanyName,
    double? LiveShare,
    bool HasRecording,
    int? TraceSamples);
