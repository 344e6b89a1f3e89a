/*
 * Exposes the agent's SimConnect manager to the order handlers: it reads the latest sample,
 * restores a sim state with a log line, and toggles the seatbelt sign.
 */
using Microsoft.Extensions.Logging;
using BelveRo.App;
using BelveRo.Core.Tracking;
using BelveRo.Sim.Tracking;

namespace BelveRo.Agent;

/// <summary>
/// IAgentSim over the agent's own SimConnect manager: a disconnected manager reports no samples. Restore echoes
/// to the agent's log.
/// </summary>
internal sealed class SimForOrders(SimConnectManager sim, ILogger logger) : IAgentSim
{
    /// <summary>
    /// A manager whose sim isn't running gives null rather than a sample it may hold from an
    /// earlier session.
    /// </summary>
    public SimSample? LatestSample => sim.SimRunning ? sim.LatestSample : null;

    public void Restore(SimSample state)
    {
        sim.Restore(state);
        logger.LogInformation("Restore ordered: {Lat:F4}, {Lon:F4}, {Alt:F0} ft", state.Latitude, state.Longitude, state.AltitudeFt);
    }

    /// <inheritdoc />
    public void ToggleSeatbeltSign() => sim.ToggleSeatbeltSign();
}
