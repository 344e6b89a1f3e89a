/*
 * Holds one lost-simulator span. Start, reason and last sample are fixed at construction, while
 * EndUtc and ResumedByItself stay null and false until assembly code sets them.
 */
namespace BelveRo.Core.Tracking;

/// <summary>
/// A span during which the simulator was lost, with the last state
/// known before it.
/// </summary>
public sealed class Interruption
{
    public Interruption(DateTime startUtc, string reason, SimSample lastKnownState)
    {
        StartUtc = startUtc;
        Reason = reason;
        LastKnownState = lastKnownState;
    }

    public DateTime StartUtc { get; }
    public DateTime? EndUtc { get; internal set; }
    public string Reason { get; }
    public SimSample LastKnownState { get; }
    public bool ResumedByItself { get; internal set; }
}
