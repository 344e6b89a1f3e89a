// Booked flight tests, resolved after a study window and kept as history. The
// CheckrideCard is derived at the read, never stored.
using System;
using System.ComponentModel.DataAnnotations.Schema;
using BelveRo.Core.Pilot;

namespace BelveRo.Core.Domain;

/// <summary>One booked flight test.</summary>
public sealed class Checkride : Entity
{
    /// <summary>
    /// Company that booked the test; the row keeps its own copies of school, airport and board
    /// values rather than reading them back later.
    /// </summary>
    public Guid CompanyId { get; set; }

    /// <summary>The method code being tested.</summary>
    public required string Rating { get; set; }

    /// <summary>
    /// The fee in USD as decimal money, stored on the row so a later price change does not alter a
    /// booked test.
    /// </summary>
    public decimal FeeUsd { get; set; }

    public DateTime BookedUtc { get; set; }

    /// <summary>
    /// Status is set on its own; PassedFlightLogId and LastNote are separate fields that the same
    /// step has to update.
    /// </summary>
    public CheckrideStatus Status { get; set; }

    /// <summary>
    /// A plain int counter with no cap in this type; it starts at 0 on a new row.
    /// </summary>
    public int Attempts { get; set; }

    /// <summary>The flight the firm stepped up on.</summary>
    public Guid? PassedFlightLogId { get; set; }

    public string? LastNote { get; set; }

    /// <summary>
    /// The school that ran it (flight-school.md); null while on its way.
    /// </summary>
    public string? SchoolId { get; set; }

    /// <summary>
    /// The school's name kept as text beside SchoolId, so the row reads the same even if the
    /// school's entry later changes.
    /// </summary>
    public string? SchoolName { get; set; }

    /// <summary>
    /// The airport the flight test flew from. Null on pre-rewrite rows.
    /// </summary>
    public string? AirportIcao { get; set; }

    /// <summary>
    /// The board: read where the examiner stood and ticked at hand-off,
    /// frozen with the row. Null on pre-rewrite rows.
    /// </summary>
    public int? AltitudeFt { get; set; }

    /// <summary>
    /// HeadingDeg is the third of the values Card needs: Card builds a CheckrideCard only when
    /// AirportIcao, AltitudeFt and HeadingDeg are all non-null, so an airport and altitude with no
    /// heading gives a null Card.
    /// </summary>
    public int? HeadingDeg { get; set; }

    /// <summary>
    /// Ran in the school's own aircraft (flight-school.md).
    /// </summary>
    public bool SchoolAircraft { get; set; }

    /// <summary>
    /// The charter aircraft written on the table at booking; null for a
    /// school's own aircraft.
    /// </summary>
    public Guid? AircraftId { get; set; }

    /// <summary>
    /// The airport the school's own aircraft sits at, frozen on a flown row
    /// (flight-school.md: Rebase).
    /// </summary>
    public string? SchoolAirportIcao { get; set; }

    /// <summary>
    /// The school's instructor rate, frozen on a flown row (flight-school.md:
    /// instructor lane); null where none was written.
    /// </summary>
    public decimal? InstructorUsd { get; set; }

    /// <summary>
    /// Flown away from the school's own field: both airports are known and
    /// they differ. False on every pre-rewrite row.
    /// </summary>
    [NotMapped]
    public bool AwayFromSchool =>
        !string.IsNullOrEmpty(SchoolAirportIcao)
        && !string.IsNullOrEmpty(AirportIcao)
        && !string.Equals(SchoolAirportIcao, AirportIcao, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The exam board the school wrote this flight's numbers from, or null
    /// when the airport, altitude or heading is missing.
    /// </summary>
    [NotMapped]
    public CheckrideCard? Card => AirportIcao is { } icao && AltitudeFt is { } alt && HeadingDeg is { } hdg
		? new CheckrideCard(icao, alt, hdg)
        : null;
}
