/*
 * A sealed record holding one crew leg's route, phase, state text, planned and actual times,
 * diversion fields, fuel, log lines, position and flight-log link, all set through the
 * constructor. As a record it gets compiler-generated value equality over these properties, and
 * the matching Deconstruct lets callers unpack it positionally. Copies with changed values come
 * from with-expressions, since every property is init-only.
 */
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>Flat, read-shaped snapshot of a crew leg.</summary>
public sealed record CrewLegView
{
    /// <summary>
    /// Assigns each argument straight to its property with no checks, so null, empty or
    /// out-of-range values are stored exactly as given. The parameter order is the one Deconstruct
    /// returns, so reordering one without the other breaks positional unpacking.
    /// </summary>
    public CrewLegView(
        Guid Id,
        Guid TripLegId,
        int Sequence,
        string FromIcao,
        string ToIcao,
        CrewLegPhase Phase,
        string State,
        DateTime PlannedReportUtc,
        DateTime PlannedBlockOutUtc,
        DateTime PlannedTakeoffUtc,
        DateTime PlannedLandingUtc,
        DateTime PlannedBlockInUtc,
        DateTime? ReportedUtc,
        DateTime? BlockOutUtc,
        DateTime? TakeoffUtc,
        DateTime? LandingUtc,
        DateTime? BlockInUtc,
        string? ArrivalIcao,
        string? AlternateIcao,
        bool Diverted,
        double FuelGal,
        IReadOnlyList<string> Log,
        CrewLegPosition Position,
        Guid? FlightLogId)
    {
        this.Id = Id;
        this.TripLegId = TripLegId;
        this.Sequence = Sequence;
        this.FromIcao = FromIcao;
        this.ToIcao = ToIcao;
        this.Phase = Phase;
        this.State = State;
        this.PlannedReportUtc = PlannedReportUtc;
        this.PlannedBlockOutUtc = PlannedBlockOutUtc;
        this.PlannedTakeoffUtc = PlannedTakeoffUtc;
        this.PlannedLandingUtc = PlannedLandingUtc;
        this.PlannedBlockInUtc = PlannedBlockInUtc;
        this.ReportedUtc = ReportedUtc;
        this.BlockOutUtc = BlockOutUtc;
        this.TakeoffUtc = TakeoffUtc;
        this.LandingUtc = LandingUtc;
        this.BlockInUtc = BlockInUtc;
        this.ArrivalIcao = ArrivalIcao;
        this.AlternateIcao = AlternateIcao;
        this.Diverted = Diverted;
        this.FuelGal = FuelGal;
        // Stores the caller's list itself rather than a copy, and record equality compares it by
        // reference, so two views with equal log lines in different list instances are not equal.
        this.Log = Log;
        this.Position = Position;
        this.FlightLogId = FlightLogId;
    }

    public Guid Id { get; init; }
    public Guid TripLegId { get; init; }
    public int Sequence { get; init; }
    public string FromIcao { get; init; }
    public string ToIcao { get; init; }
    public CrewLegPhase Phase { get; init; }
    public string State { get; init; }

    /// <summary>
    /// Planned times are non-nullable, so every view carries a full plan of five times even when no
    /// actual time exists.
    /// </summary>
    public DateTime PlannedReportUtc { get; init; }
    public DateTime PlannedBlockOutUtc { get; init; }
    public DateTime PlannedTakeoffUtc { get; init; }
    public DateTime PlannedLandingUtc { get; init; }
    public DateTime PlannedBlockInUtc { get; init; }

    /// <summary>
    /// Actual times are nullable, unlike the planned ones, so any subset of them can be absent.
    /// </summary>
    public DateTime? ReportedUtc { get; init; }
    public DateTime? BlockOutUtc { get; init; }
    public DateTime? TakeoffUtc { get; init; }
    public DateTime? LandingUtc { get; init; }
    public DateTime? BlockInUtc { get; init; }

    /// <summary>
    /// Nothing here ties these to Diverted, so a view with Diverted false and an arrival or
    /// alternate airport set is representable.
    /// </summary>
    public string? ArrivalIcao { get; init; }
    public string? AlternateIcao { get; init; }
    public bool Diverted { get; init; }
    public double FuelGal { get; init; }
    public IReadOnlyList<string> Log { get; init; }
    public CrewLegPosition Position { get; init; }
    public Guid? FlightLogId { get; init; }

    /// <summary>
    /// Hand-written to mirror the constructor's 24 parameters in the same order; a positional
    /// pattern such as var (id, tripLegId, ...) = view must supply all 24 variables or discards.
    /// </summary>
    public void Deconstruct(
        out Guid Id,
        out Guid TripLegId,
        out int Sequence,
        out string FromIcao,
        out string ToIcao,
        out CrewLegPhase Phase,
        out string State,
        out DateTime PlannedReportUtc,
        out DateTime PlannedBlockOutUtc,
        out DateTime PlannedTakeoffUtc,
        out DateTime PlannedLandingUtc,
        out DateTime PlannedBlockInUtc,
        out DateTime? ReportedUtc,
        out DateTime? BlockOutUtc,
        out DateTime? TakeoffUtc,
        out DateTime? LandingUtc,
        out DateTime? BlockInUtc,
        out string? ArrivalIcao,
        out string? AlternateIcao,
        out bool Diverted,
        out double FuelGal,
        out IReadOnlyList<string> Log,
        out CrewLegPosition Position,
        out Guid? FlightLogId)
    {
        Id = this.Id;
        TripLegId = this.TripLegId;
        Sequence = this.Sequence;
        FromIcao = this.FromIcao;
        ToIcao = this.ToIcao;
        Phase = this.Phase;
        State = this.State;
        PlannedReportUtc = this.PlannedReportUtc;
        PlannedBlockOutUtc = this.PlannedBlockOutUtc;
        PlannedTakeoffUtc = this.PlannedTakeoffUtc;
        PlannedLandingUtc = this.PlannedLandingUtc;
        PlannedBlockInUtc = this.PlannedBlockInUtc;
        ReportedUtc = this.ReportedUtc;
        BlockOutUtc = this.BlockOutUtc;
        TakeoffUtc = this.TakeoffUtc;
        LandingUtc = this.LandingUtc;
        BlockInUtc = this.BlockInUtc;
        ArrivalIcao = this.ArrivalIcao;
        AlternateIcao = this.AlternateIcao;
        Diverted = this.Diverted;
        FuelGal = this.FuelGal;
        Log = this.Log;
        Position = this.Position;
        FlightLogId = this.FlightLogId;
    }
}
