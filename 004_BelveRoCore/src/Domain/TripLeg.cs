/*
 * A persisted record for one sector of a trip. It holds the planned route, its place in the trip,
 * its preparation status, its scheduling windows, the aircraft it is handed to, the flight it
 * became, the arrival details and a digest of the SimBrief flight plan. The class has no
 * behaviour, so other code sets each group of properties as the leg is prepared, flown and
 * planned. The Ofp properties carry values of the kind SimBriefOfpParser produces: ramp fuel
 * already converted to pounds, block time rounded to whole minutes, and ICAO codes in upper case.
 */
using System;

namespace BelveRo.Core.Domain
{
    /// <summary>
    /// One leg of a Trip. A fresh Trip (cue_2025.17) has the leg rows the duty desk
    /// asked for and nothing else: no fuel-stop cursor, no times, no Operator, no
    /// Happening. As the player prepares it (hand to the FBO, order fuel, set the
    /// hold) it moves through those states.
    /// </summary>
    public sealed class TripLeg : Entity
    {
        /// <summary>
        /// Ties the leg to its trip. Within one trip, Sequence orders the legs, so the first sector
        /// has Sequence 0, the next 1, and so on.
        /// </summary>
        public Guid TripId { get; set; }

        /// <summary>Denormalised so every query scoped to a company is one WHERE.</summary>
        public Guid CompanyId { get; set; }

        /// <summary>0 = first sector.</summary>
        public int Sequence { get; set; }

        /// <summary>
        /// Because both endpoints are required, the compiler rejects any object initializer that
        /// leaves out FromIcao or ToIcao.
        /// </summary>
        public required string FromIcao { get; set; }
        /// <summary>
        /// This is the planned destination. ArrivalIcao below is a separate field that stays null
        /// until the sector has flown.
        /// </summary>
        public required string ToIcao { get; set; }

        /// <summary>True when the aircraft flies with pax on board (cue_2025.16).</summary>
        public bool IsOccupied { get; set; }

        /// <summary>Fuel stops only; nullable and null elsewhere. The live cursor, kept
        /// for continuity; the rig now reads <see cref="Status"/> instead.</summary>
        public int? Stop { get; set; }

        /// <summary>When the next scheduled window opens (UTC), if one's set.</summary>
        public DateTime? WindowStartUtc { get; set; }

        /// <summary>When that window closes (UTC), if one's set.</summary>
        public DateTime? WindowEndUtc { get; set; }

        /// <summary>A "hold until" time the player has set (UTC), if any.</summary>
        public DateTime? HoldUntilUtc { get; set; }

        /// <summary>Which of the company's airframes this leg is handed to (cue_2025.17).</summary>
        public Guid? AircraftId { get; set; }

        /// <summary>The flight this leg became once it flew, open or closed (cue_2025.17).</summary>
        public Guid? FlightLogId { get; set; }

        /// <summary>
        /// Points at the record named by FlightLogId. It has no initializer, so it stays null
        /// unless it is set or loaded, which is always the case while FlightLogId is null.
        /// </summary>
        public FlightLog FlightLog { get; set; }

        /// <summary>
        /// Where this leg is in preparation (cue_2025.17).
        /// </summary>
        public LegStatus Status { get; set; }

        // ----- cue_2025.17b: the external runway contest -----

        /// <summary>An operational flight number for this leg (cue_2025.17b), not a ticket
        /// number; null until the player fills one in. Validated by
        /// <see cref="BelveRo.Core.Dispatch.FlightNumbers.IsValidFlightNumber"/>.</summary>
        public string? FlightNumber { get; set; }

        /// <summary>When the aircraft actually pushed back (UTC), if it has yet (cue_2025.17b/c).</summary>
        public DateTime? BlockOutUtc { get; set; }

        /// <summary>The leg's actual departure: its block-out, null until it has pushed back.</summary>
        public DateTime? Actual => BlockOutUtc;

        /// <summary>This sector's destination ICAO (cue_2025.17b); null on a leg not yet flown.</summary>
        public string? ArrivalIcao { get; set; }

        /// <summary>When this sector's wheels came down (UTC) (cue_2025.17b/c) — null while
        /// still airborne.</summary>
        public DateTime? CompletedUtc { get; set; }

        // ----- cue_2025.17c/d: the company's chosen destination stand -----

        /// <summary>The company's chosen destination FBO for this sector (cue_2025.17n).
        /// Null on a leg not yet flown (cue_2025.17c/d/n).</summary>
        public string? ArrivalFboId { get; set; }

        /// <summary>
        /// The destination stand is kept as raw JSON text, like TailCabinJson. This class never
        /// parses it, so its shape is whatever the writer stored.
        /// </summary>
        public string? ArrivalStandJson { get; set; }

        /// <summary>The tail's cabin layout at this sector's destination (cue_2025.17d/e).
        /// Null on a leg not yet flown.</summary>
        public string? TailCabinJson { get; set; }

        // ----- cue_2025.17o: the per-sector OFP -----

        /// <summary>When SimBrief's flight plan for this sector was read (UTC) (cue_2025.17o),
        /// if it has been; null when no OFP has been ordered for this sector.</summary>
        public DateTime? OfpGeneratedUtc { get; set; }

        /// <summary>SimBrief's chosen alternate for this leg (cue_2025.17o); null when the
        /// OFP named none.</summary>
        public string? OfpAlternateIcao { get; set; }

        /// <summary>The plan's ramp fuel in pounds (cue_2025.17o) — SimBrief computes in
        /// KGS or LBS per the pilot's own units, so it is converted here, once; null when
        /// the OFP named none.</summary>
        public double? OfpPlannedRampFuelLb { get; set; }

        /// <summary>The plan's block time in minutes — <c>times.est_block</c> parsed at the
        /// fetch, rounded; null when the OFP named none.</summary>
        public double? OfpPlannedBlockMinutes { get; set; }

        /// <summary>The plan's route, verbatim (cue_2025.17o).</summary>
        public string? OfpRoute { get; set; }

        /// <summary>The rest of SimBrief's flight plan for this sector (cue_2025.34a), as one
        /// JSON blob because nothing reads this across rows; null when the OFP couldn't
        /// be fetched or was never ordered.
        /// </summary>
        public string? OfpDetailsJson { get; set; }
    }
}
