/*
 * Holds a flight while it is being flown and reported: the live session, its track points, the
 * uploaded trace and recording, and the settlement the server gave it.
 */
namespace BelveRo.Core.Domain;

/// <summary>A live flight from the simulator, from opening to settlement.</summary>
public sealed class FlightSession : Entity
{
    public Guid AircraftId { get; set; }
    public double? AltitudeFt { get; set; }
    public DateTime? BlockOutUtc { get; set; }
    public string ClientFlightId { get; set; } = "";
    public Guid CompanyId { get; set; }
    public DateTime? FinishedUtc { get; set; }
    public Guid? FlightLogId { get; set; }
    public double? GroundSpeedKt { get; set; }
    public double? HeadingDeg { get; set; }
    public DateTime? LastPointUtc { get; set; }
    public DateTime? LastReportUtc { get; set; }
    public DateTime? LastSampleUtc { get; set; }
    public long LastSequence { get; set; }
    public double? Latitude { get; set; }
    public Guid? LegId { get; set; }
    public string? LegResult { get; set; }
    public double? LiveShare { get; set; }
    public double? Longitude { get; set; }
    public DateTime OpenedUtc { get; set; }
    public string? Phase { get; set; }
    public int PositionCount { get; set; }
    public string? Problems { get; set; }
    public FlightPurpose Purpose { get; set; }
    public DateTime? RecordingUploadedUtc { get; set; }
    public bool RecordingWanted { get; set; }
    public string? ResultNote { get; set; }
    public string? ReviewNote { get; set; }
    public string? ReviewedBy { get; set; }
    public DateTime? ReviewedUtc { get; set; }
    public string? SettlementNote { get; set; }
    public string? SettlementOutcome { get; set; }
    public decimal? SettlementPenalty { get; set; }
    public decimal? SettlementRevenue { get; set; }
    public FlightSessionStatus Status { get; set; }
    public bool Suspended { get; set; }
    public string? TrackJson { get; set; }
    public Guid? TripId { get; set; }
    public bool ServerCabin { get; set; }
    /// <summary>Whether the session's samples come in as a live stream (<see cref="FlightStreamChunk"/>).</summary>
    public bool Streamed { get; set; }
}

/// <summary>The compressed trace of one session.</summary>
public sealed class FlightTraceData
{
    public Guid SessionId { get; set; }
    public Guid CompanyId { get; set; }
    public byte[] Data { get; set; } = [];
    public int SampleCount { get; set; }
    public DateTime UploadedUtc { get; set; }
}

/// <summary>The uploaded recording of one session.</summary>
public sealed class FlightRecordingData
{
    public Guid SessionId { get; set; }
    public Guid CompanyId { get; set; }
    public byte[] Data { get; set; } = [];
    public DateTime UploadedUtc { get; set; }
}

/// <summary>One reported position of a session.</summary>
public sealed class FlightTrackPoint
{
    public long Id { get; set; }
    public double AltitudeFt { get; set; }
    public Guid CompanyId { get; set; }
    public double GroundSpeedKt { get; set; }
    public double HeadingDeg { get; set; }
    public double Latitude { get; set; }
    public double Longitude { get; set; }
    public bool OnGround { get; set; }
    public string Phase { get; set; } = "";
    public DateTime ReceivedUtc { get; set; }
    public Guid SessionId { get; set; }
    public DateTime WallUtc { get; set; }
}

/// <summary>One chunk of a session's live sample stream, in sequence.</summary>
public sealed class FlightStreamChunk
{
    public Guid SessionId { get; set; }
    public Guid CompanyId { get; set; }
    public int Sequence { get; set; }
    public byte[] Data { get; set; } = [];
    public int SampleCount { get; set; }
    public DateTime? LastSampleUtc { get; set; }
    public string? EventsJson { get; set; }
    public DateTime? FinishedUtc { get; set; }
}
