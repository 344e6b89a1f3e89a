/*
 * Tracks one leg flown by the company's own crew, from plan to assessment. The planned fields fix
 * the route, the alternate, cruise speed, fuel and the four planned clock times. The actual fields
 * start null and are stamped as the leg advances, alongside landing quality, weather flags and the
 * diversion record. PilotIds lists the captain, first officer and both relief pilots as plain
 * Guids and drops any empty optional slot, so a two-pilot leg yields two ids. IsOpen is true in
 * every Phase except Closed and Abandoned, so any other phase value counts as running.
 */
namespace BelveRo.Core.Domain;

/// <summary>
/// A leg flown by the company's crew (<c>docs/game-engine.md</c> → "Two simulations"):
/// its plan, its actual times and how it was flown.
/// </summary>
public sealed class CrewLeg : Entity
{
    public Guid CompanyId { get; set; }
    /// <summary>
    /// TripId, TripLegId and Sequence tie the leg to its trip and to its place in the trip's order.
    /// </summary>
    public Guid TripId { get; set; }
    public Guid TripLegId { get; set; }
    public int Sequence { get; set; }

    /// <summary>The tail doing the leg.</summary>
    public Guid AircraftId { get; set; }

    /// <summary>The crew rostered on the leg — captain, first officer, two relief pilots.</summary>
    public Guid CaptainId { get; set; }
    /// <summary>
    /// Optional crew slots: leaving one null shortens what PilotIds yields. CaptainId is not
    /// nullable, so PilotIds always includes it.
    /// </summary>
    public Guid? FirstOfficerId { get; set; }
    public Guid? ReliefPilotId { get; set; }
    public Guid? ReliefPilot2Id { get; set; }

    /// <summary>Every rostered pilot on this leg — null slots skip.</summary>
    public IEnumerable<Guid> PilotIds =>
        new Guid?[] { CaptainId, FirstOfficerId, ReliefPilotId, ReliefPilot2Id }
            .OfType<Guid>();

    /// <summary>The leg's random seed.</summary>
    public long Seed { get; set; }

    /// <summary>
    /// Where the leg stands.
    /// </summary>
    public CrewLegPhase Phase { get; set; }

    /// <summary>When the next moment in this phase lands.</summary>
    public DateTime? NextMomentUtc { get; set; }

    // ------------------------------------------------------------------
    // The plan the leg flies to.
    // ------------------------------------------------------------------

    public required string FromIcao { get; set; }
    /// <summary>
    /// The planned destination; ArrivalIcao records where the leg actually left the tail, which
    /// differs after a diversion.
    /// </summary>
    public required string ToIcao { get; set; }
    /// <summary>
    /// The planned alternate, with AlternateNm as its distance; nullable for a plan without one.
    /// </summary>
    public string? AlternateIcao { get; set; }
    /// <summary>The planned distance, nautical miles.</summary>
    public double DistanceNm { get; set; }
    public double AlternateNm { get; set; }
    /// <summary>
    /// Planned cruise true airspeed, in knots.
    /// </summary>
    public double CruiseKtas { get; set; }
    public DateTime PlannedReportUtc { get; set; }

    // ------------------------------------------------------------------
    // Planned times of the leg.
    // ------------------------------------------------------------------

    public DateTime PlannedBlockOutUtc { get; set; }
    /// <summary>
    /// The four planned stamps run block-out, takeoff, landing, block-in. Block time spans the
    /// outer pair and flight time the inner pair, and the actual stamps below mirror them.
    /// </summary>
    public DateTime PlannedTakeoffUtc { get; set; }
    public DateTime PlannedLandingUtc { get; set; }
    public DateTime PlannedBlockInUtc { get; set; }
    /// <summary>
    /// Fuel loaded against fuel burned on the plan, in gallons; the gap between them is what the
    /// plan leaves in the tanks at block-in.
    /// </summary>
    public double PlannedFuelGal { get; set; }
    public double PlannedBurnGal { get; set; }

    // ------------------------------------------------------------------
    // Actual times, stamped as the leg flies.
    // ------------------------------------------------------------------

    public DateTime? ReportedUtc { get; set; }
    /// <summary>
    /// Each actual stamp stays null until the leg reaches that point, so a leg that never took off
    /// keeps TakeoffUtc, LandingUtc and BlockInUtc null.
    /// </summary>
    public DateTime? BlockOutUtc { get; set; }
    public DateTime? TakeoffUtc { get; set; }
    public DateTime? LandingUtc { get; set; }
    public DateTime? BlockInUtc { get; set; }

    /// <summary>Where the leg left the tail (the destination, or the alternate after a diversion).</summary>
    public string? ArrivalIcao { get; set; }

    /// <summary>When the leg diverted.</summary>
    public DateTime? DivertedUtc { get; set; }

    /// <summary>Whether the leg has diverted.</summary>
    public bool Diverted => DivertedUtc is not null;

    /// <summary>Fuel on board at block-out.</summary>
    public double? FuelBlockOutGal { get; set; }

    /// <summary>
    /// Whether the departure weather was gusty at block-out (<c>docs/gust.md</c>).
    /// </summary>
    public bool GustyAtDeparture { get; set; }

    /// <summary>
    /// Whether the departure weather held a storm at block-out (<c>docs/gust-v2.md</c>).
    /// </summary>
    public bool StormAtDeparture { get; set; }

    /// <summary>
    /// The touchdown sink rate for this leg, in feet per minute (<c>docs/multileg.md</c>).
    /// Null on a leg that never landed.
    /// </summary>
    public double? TouchdownFpm { get; set; }

    /// <summary>
    /// Bounces on this leg before touchdown settled (<c>docs/multileg.md</c>).
    /// </summary>
    public int Bounces { get; set; }

    /// <summary>The finished-flight vertical roughness, in Gs (<c>docs/multileg.md</c>). Null on a leg that never landed.</summary>
    public double? RideVerticalRmsG { get; set; }
    /// <summary>The finished-flight lateral roughness, in Gs (<c>docs/span-modeling.md</c>). Null until read.</summary>
    public double? RideLateralRmsG { get; set; }

    /// <summary>
    /// Seconds of the flight past steep bank (<c>docs/multileg.md</c>) — part of the flying
    /// quality read.
    /// </summary>
    public double SteepBankSeconds { get; set; }

    /// <summary>
    /// Seconds past the tail's maximum operating speed (<c>docs/multileg.md</c>) — the
    /// airspeed half of the quality read.
    /// </summary>
    public double OverspeedSeconds { get; set; }

    /// <summary>
    /// Since when the leg has been held for weather (<c>docs/gust-v2.md</c>); null when not held.
    /// </summary>
    public DateTime? WeatherHeldSinceUtc { get; set; }

    /// <summary>
    /// The simulator flight anchored to this leg (<c>docs/flying.md</c> → "Events").
    /// </summary>
    public Guid? FlightLogId { get; set; }

    /// <summary>When the leg was assessed (<c>docs/game-engine.md</c> → "The clock is the world's"); null until then.</summary>
    public DateTime? DoneUtc { get; set; }

    /// <summary>Whether the leg is still running.</summary>
    public bool IsOpen => Phase is not (CrewLegPhase.Done or CrewLegPhase.Cancelled);

    /// <summary>The leg's log line.</summary>
    public string Log { get; set; } = "";
}
