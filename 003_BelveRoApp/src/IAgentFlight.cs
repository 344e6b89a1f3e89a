/*
 * Sets out what a window can ask of a flight tracker: the open row's id, whether it is tracking or
 * was interrupted, the sample to restore and the last announced change. It also lets the window
 * open a row from a plan and close it as completed or discarded. All three calls answer with an
 * (ok, message) pair and take a cancellation token. That keeps the same shape whether the tracker
 * is a local object or reached over a connection.
 */
using BelveRo.Core.Tracking;

namespace BelveRo.App;

/// <summary>The small end of a flight tracker the window needs — narrow on purpose,
/// so a thin window can talk to a tracker across the wire instead of an object.</summary>
internal interface IAgentFlight
{
    /// <summary>The open row's id — null between flights.</summary>
    Guid? SessionId { get; }

    bool Tracking { get; }

    /// <summary>The open row was read as interrupted.</summary>
    bool Interrupted { get; }

    /// <summary>The sim reading the open row opened on — what the window puts back when signing
    /// in mid-flight finds the plane already flying.</summary>
    SimSample RestorePoint { get; }

    /// <summary>The last change the tracker announced — (row, finished, why). Null until it has announced one.</summary>
    (Guid session, bool finished, string why)? LastSent { get; }

    /// <summary>Open the row for the given plan; a refusal comes back as an answer, not a thrown exception.</summary>
    Task<(bool ok, string message)> StartAsync(AgentStartPlan plan, CancellationToken ct);

    /// <summary>Close the row as completed.</summary>
    Task<(bool ok, string message)> CompleteAsync(CancellationToken ct);

    /// <summary>Close the open row as discarded.</summary>
    Task<(bool ok, string message)> DiscardAsync(string reason, CancellationToken ct);
}
