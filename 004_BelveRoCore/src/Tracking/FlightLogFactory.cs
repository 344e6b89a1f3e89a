/*
 * Holds a rounding helper for optional values and a result record whose Of method builds the log
 * through FlightLogFactory.Create with no fuel level and carries the tracker's model and block
 * positions across.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Tracking;

public static class FlightLogFactory
{
    private static double? Round(double? v) => v.HasValue ? Math.Round(v.Value) : null;
}

// What a tracked flight hands on: the log built from the tracker's result, plus
// the aircraft model and the block-out and block-in positions the tracker saw.
public sealed record FlightResult(
    FlightLog Log,
    string AtcModel,
    (double Lat, double Lon)? BlockOutPosition,
    (double Lat, double Lon)? BlockInPosition)
{
    /// <summary>
    /// Of never sets this, so a result made there reports false unless a caller sets it with a
    /// with-expression.
    /// </summary>
    public bool CabinInTrace { get; init; }

    public static FlightResult Of(FlightTrackResult r, Guid aircraftId, string recordingFile) =>
        new(FlightLogFactory.Create(r, aircraftId, flightNumber: "????", fuelLevel: null, recordingFile), r.AtcModel,
            r.BlockOutPosition, r.BlockInPosition);
}
