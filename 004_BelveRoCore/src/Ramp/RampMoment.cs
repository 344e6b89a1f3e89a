/*
 * Names the moments of ramp activity, with Hold as the default.
 */
namespace BelveRo.Core.Ramp;

public enum RampMoment { Hold, Parked, Leaving, TaxiingIn }
