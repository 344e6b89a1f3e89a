/*
 * The agent's states, from not linked through flying to sending.
 */
namespace BelveRo.Agent;

internal enum AgentState
{
    NotLinked,
    Starting,
    WaitingForSim,
    DesktopOpen,
    Waiting,
    Ready,
    Flying,
    Suspended,
    Parked,
    Sending
}
