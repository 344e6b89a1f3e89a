/*
 * Defines flight phases, a streaming source of simulator samples, and how touchdown was detected.
 */
namespace BelveRo.Core.Tracking;

/// <summary>
/// Members run Preflight (0) to Parked (9), so inserting one shifts every later value.
/// </summary>
public enum FlightPhase
{
    Preflight,
    TaxiOut,
    Takeoff,
    Climb,
    Cruise,
    Descent,
    Approach,
    Landed,
    TaxiIn,
    Parked
}

/// <summary>
/// ReadAsync yields samples as an async stream, read with await foreach and stopped through ct.
/// SetFastSampling switches the source between two sampling modes.
/// </summary>
public interface ISimSampleSource
{
    IAsyncEnumerable<SimSample> ReadAsync(CancellationToken ct);
    void SetFastSampling(bool fast);
}

public enum TouchdownSource { SimReading, Height, VerticalSpeed }
