using System;
using System.Collections.Generic;

namespace BelveRo.Contracts;

// The request that finishes a practice run: its report, its trace, and
// optionally how its stream ended.
public sealed record FinishFlightRequest(
    FlightReport Report,
    string Trace,
    FinishStream? Stream = null);

// How a run's stream ended: the time of the last sample streamed, and for an
// abandoned run, when it was abandoned and why.
public sealed record FinishStream(
    DateTime? LastSampleUtc,
    DateTime? AbandonedUtc = null,
    string? AbandonReason = null);

// A batch of samples and the stream events that fall inside it.
public sealed record SampleBatch(
    byte[] Samples,
    IReadOnlyList<StreamEvent>? Events = null);

// One marker in the stream. Kind says what happened, WallUtc is when it was
// fired and AfterIndex how many samples had streamed by then.
public sealed record StreamEvent(
    Guid Id,
    string Kind,
    int AfterIndex,
    DateTime WallUtc,
    string? Reason);

// Acknowledgement of a sample batch: the time of the last sample, the sample
// count and status, and how many were dropped and why.
public sealed record SampleAck(
    DateTime? LastSampleUtc,
    int Samples,
    string Status,
    int Dropped = 0,
    string? DroppedReason = null);
