using BelveRo.Core.Tracking;

namespace BelveRo.App;

/// <summary>The simulator as the agent sees it.</summary>
internal interface IAgentSim
{
    /// <summary>The last sample read from the simulator.</summary>
    SimSample LatestSample { get; }

    /// <summary>Puts the simulator back into the given state.</summary>
    void Restore(SimSample state);

    /// <summary>Switches the seatbelt sign.</summary>
    void ToggleSeatbeltSign();
}
