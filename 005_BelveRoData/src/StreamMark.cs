using System;

namespace BelveRo.Data;

/// <summary>
/// A point in a stream's ingestion: the sequence number, the timestamp
/// of the last sample, and the size in samples and bytes.
/// </summary>
public sealed record StreamMark(
    int Sequence,
    DateTime? LastSampleUtc,
    int Samples,
    long Bytes)
{
    /// <summary>A stream with nothing ingested.</summary>
    public static readonly StreamMark Empty = new(0, null, 0, 0);
}
