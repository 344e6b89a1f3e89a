/*
 * Names the boarding states, from WaitingToBoard to Arrived.
 */
namespace BelveRo.Core.Trips;

public enum BoardingState { WaitingToBoard, Boarded, InFlight, Arrived }
