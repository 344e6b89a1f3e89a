/*
 * A seat assignment that places one crew member on one trip as a relief pilot, identified by trip
 * and crew-member ids plus a seat number.
 */
using System;

namespace BelveRo.Core.Domain
{
    /// <summary>A crew member riding a trip as relief pilot, in a numbered seat.</summary>
    public sealed class TripReliefPilot : Entity
    {
        /// <summary>Denormalised so every query scoped to a company is one WHERE.</summary>
        public Guid CompanyId { get; set; }
        public Guid TripId { get; set; }
        public Guid CrewMemberId { get; set; }
        public int Seat { get; set; }
    }
}
