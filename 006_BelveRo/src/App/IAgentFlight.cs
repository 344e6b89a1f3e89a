/*
 * The flight contract the agent works with: read-only session, tracking and restore state, the
 * last sent result, and three async operations, each returning a bool and string pair. TakeUpKind
 * names three choices.
 */
using BelveRo.Core.Tracking;

namespace BelveRo.App;

/// <summary>The flight the agent is carrying.</summary>
internal interface IAgentFlight
{
    Guid? SessionId { get; }

    bool Tracking { get; }

    bool Interrupted { get; }

    SimSample RestorePoint { get; }

    (Guid, bool, string)? LastSent { get; }

    Task<(bool, string)> StartAsync(AgentStartPlan plan, CancellationToken ct);

    Task<(bool, string)> CompleteAsync(CancellationToken ct);

    Task<(bool, string)> DiscardAsync(string reason, CancellationToken ct);
}

internal enum TakeUpKind
{
    Track,
    Send,
    Discard
}
