using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>One client position stamped with what the server makes of it.</summary>
public sealed record FlightPosition(
    long Sequence,
    DateTime WallUtc,
    DateTime ReceivedUtc,
    double Latitude,
    double Longitude,
    double AltitudeFt,
    double GroundSpeedKt,
    double HeadingDeg,
    bool OnGround,
    FlightPhase Phase,
    bool Suspended);

/// <summary>What came back from opening a flight.</summary>
/// <param name="InProgress">True when the session was already open.</param>
public sealed record FlightOpenResult(FlightSession Session, IReadOnlyList<string> Blockers, bool InProgress = false);

/// <summary>What the client gets back from filing.</summary>
public sealed record FlightFinishResult(FlightSession Session, IReadOnlyList<string> Problems);

/// <summary>What the client gets back from aborting, with the reason when the abort was refused.</summary>
public sealed record FlightCancelResult(FlightSession Session, string? Refusal);

/// <summary>Tuning for live tracking.</summary>
public sealed class FlightSessionOptions
{
    /// <summary>Seconds between track points.</summary>
    public double TrackPointSeconds { get; set; } = 30;

    /// <summary>Great-circle deviation, in nautical miles, below which a position is folded into the previous point.</summary>
    public double TrackToleranceNm { get; set; } = 0.05;

    /// <summary>The most points a filed track may have.</summary>
    public int TrackMaxPoints { get; set; } = 400;

    /// <summary>The most samples one upload may hold.</summary>
    public int MaxTraceSamples { get; set; } = 100_000;

    /// <summary>The largest decompressed size of a trace upload, in bytes.</summary>
    public long MaxTraceDecompressedBytes { get; set; } = 64L * 1024 * 1024;

    /// <summary>The longest one line of a trace, in characters.</summary>
    public int MaxTraceLineChars { get; set; } = 4096;

    /// <summary>The most samples one recording upload may hold.</summary>
    public int MaxRecordingSamples { get; set; } = 250_000;

    /// <summary>The largest decompressed size of a recording upload, in bytes.</summary>
    public long MaxRecordingDecompressedBytes { get; set; } = 256L * 1024 * 1024;

    /// <summary>The longest one line of a recording, in characters.</summary>
    public int MaxRecordingLineChars { get; set; } = 16384;

    /// <summary>Timeout for finishing a flight, in seconds.</summary>
    public double FinishTimeoutSeconds { get; set; } = 120;

    /// <summary>How long track points are kept.</summary>
    public int TrackPointDays { get; set; } = 30;

    /// <summary>How long a raw trace shard is kept.</summary>
    public int TraceDays { get; set; } = 90;

    /// <summary>How long a raw recording is kept.</summary>
    public int RecordingDays { get; set; } = 90;

    /// <summary>The decompression ceilings a trace upload is held to.</summary>
    public UploadLimits TraceLimits => new(MaxTraceDecompressedBytes, MaxTraceLineChars, MaxTraceSamples);

    /// <summary>The decompression ceilings a recording upload is held to.</summary>
    public UploadLimits RecordingLimits => new(MaxRecordingDecompressedBytes, MaxRecordingLineChars, MaxRecordingSamples);
}
