/*
 * Lets the window read the sim's latest sample, write a saved state back into it and flip the
 * seatbelt sign.
 */
using BelveRo.Core.Tracking;

namespace BelveRo.App;

/// <summary>The narrow end of a sim the window drives things on — narrow on purpose, so
/// the thin window can talk to a sim across the wire instead.</summary>
internal interface IAgentSim
{
    SimSample LatestSample { get; }

    /// <summary>Write a state into the sim.</summary>
    void Restore(SimSample state);

    void ToggleSeatbeltSign();
}
