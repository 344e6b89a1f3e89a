/*
 * Names which side of a trip, if either, is closed, with None as the default.
 */
namespace BelveRo.Core.Happenings;

public enum ClosedSide { None, Departure, Arrival }
