/*
 * Four outcomes for stands; an unset value reads as None, the zero member.
 */
namespace BelveRo.App.Ramp;

public enum StandMiss { None, NoSim, NoAnswer, NoStands }
