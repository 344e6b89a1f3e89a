using BelveRo.Core.Domain;

namespace BelveRo.Core.Tracking;

/// <summary>
/// Everything <c>proof flight</c> learned about one real flight: the filed
/// report, the simulator's own trace of it (or the live link's, where there
/// was no simulator trace), and the aircraft the flying is held to.
/// </summary>
public sealed record FlightEvidence
{
    /// <summary>The filed report; its times, fuel and landing are the pilot's claim.</summary>
    public required FlightLog Report { get; init; }

    /// <summary>Where the aircraft was at block-out, when known.</summary>
    public (double Lat, double Lon)? BlockOutPosition { get; init; }

    /// <summary>Where the aircraft was at block-in, when known.</summary>
    public (double Lat, double Lon)? BlockInPosition { get; init; }

    /// <summary>The simulator trace the check grades; empty for a live (uninstrumented) flight.</summary>
    public required IReadOnlyList<SimSample> Trace { get; init; }

    /// <summary>
    /// Fixes received with no simulator trace at all — the live channel's
    /// whole record; empty by default.
    /// </summary>
    public IReadOnlyList<LivePoint> Live { get; init; } = Array.Empty<LivePoint>();

    /// <summary>When the session was opened.</summary>
    public required DateTime OpenedUtc { get; init; }

    /// <summary>When the flight was filed.</summary>
    public required DateTime ReceivedUtc { get; init; }

    /// <summary>
    /// The aircraft type the check's figures are resolved from.
    /// </summary>
    public AircraftType Type { get; init; } = AircraftType.Default;

    /// <summary>Fuel burn for this flight, in pounds per hour, where known.</summary>
    public double? BurnLbPerHour { get; init; }

    /// <summary>The planned flying time, in minutes, where known.</summary>
    public double? PlannedAirMinutes { get; init; }

    /// <summary>Whether the flight landed as planned.</summary>
    public bool LandedAsPlanned { get; init; }

    /// <summary>Total fuel on board at block-out, in gallons, where known.</summary>
    public double? FuelOwnedGal { get; init; }

    /// <summary>The tolerance the fuel figures are held to, in gallons.</summary>
    public double FuelOwnedToleranceGal { get; init; }

    /// <summary>Total tank capacity, in gallons, where known.</summary>
    public double? TankGal { get; init; }
}

/// <summary>
/// The outcome of one whole <c>proof flight</c> run: what went wrong, what
/// the replay itself classified, and how much of the record came off the
/// live position feed.
/// </summary>
public sealed record FlightCheckResult(
    IReadOnlyList<string> Problems,
    FlightTrackResult Replay,
    double LiveShare)
{
    /// <summary>Whether the check found nothing wrong.</summary>
    public bool Passed => Problems.Count == 0;

    /// <summary>
    /// The block-in fuel limit, in gallons, where one applied; null otherwise.
    /// </summary>
    public double? FuelBlockInLimitGal { get; init; }

    /// <summary>
    /// The offset between the filed report's clock and the trace's clock.
    /// </summary>
    public TimeSpan ClockOffset { get; init; }

    /// <summary>Whether the gaps in the data were accounted for.</summary>
    public bool GapsVouched { get; init; }
}
