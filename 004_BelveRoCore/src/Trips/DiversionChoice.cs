namespace BelveRo.Core.Trips;

// How a flight in the air ends.
public enum DiversionChoice { EndHere, ContinueToDestination, StrandClient }
