/*
 * Reasons a stand lookup came back empty; None means no miss.
 */
namespace BelveRo.App.Ramp;

/// <summary>Why no stand was found.</summary>
public enum StandMiss
{
    None,
    NoSim,
    NoAnswer,
    NoStands
}
