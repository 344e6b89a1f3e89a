/*
 * Disconnected is declared first, so it is the enum's default value (0), the state any
 * uninitialized field starts in.
 */
namespace BelveRo.Sim.Tracking;

/// <summary>
/// Coarse connection-state machine. UI reflects this so the user can tell
/// at a glance whether the Tracker thinks MSFS is paired. Only two states —
/// reconnect retries internally, and the UI doesn't care about "connecting"
/// vs "reconnecting".
/// </summary>
public enum SimConnectionState
{
    Disconnected,
    Connected,
}
