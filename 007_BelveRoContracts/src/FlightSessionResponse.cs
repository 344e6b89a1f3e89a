namespace BelveRo.Contracts;

/// <summary>One recording session.</summary>
public sealed record FlightSessionResponse(
    Guid Id,
    Guid AircraftId,
    string Purpose,
    Guid? TripId,
    Guid? LegId,
    string ClientFlightId,
    string Status,
    DateTime OpenedUtc,
    DateTime? FinishedUtc,
    long LastSequence,
    int PositionCount,
    DateTime? LastSampleUtc,
    string Phase,
    bool Suspended,
    DateTime? BlockOutUtc,
    Guid? FlightLogId,
    string? LegResult,
    string? Note,
    SettlementResponse? Settlement,
    IReadOnlyList<string> Problems,
    bool RecordingWanted,
    IReadOnlyList<double[]> Track,
    bool Streamed = false,
    DateTime? StreamedUntilUtc = null,
    bool ServerCabin = false);
