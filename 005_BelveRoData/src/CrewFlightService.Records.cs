/*
 * Holds the nested records that one crewing decision passes around. Ticket moves a pilot between
 * two ICAO codes with nautical miles, dollars and UTC times. Prepared gathers problems, pilots,
 * tickets, trip plan and lists of stops keyed by Guid. Pilots skips a missing captain or first
 * officer, so with only a captain and two relief pilots it yields three.
 */
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    #region Pure surface

    /// <summary>
    /// One pilot carried from one airport to another: distance, price and times.
    /// </summary>
    sealed record Ticket(CrewMember Pilot, string FromIcao, string ToIcao, double Nm, decimal Usd,
        DateTime StartUtc, DateTime LandsUtc);

    /// <summary>
    /// A pilot of each kind, the tickets to fly him on, the trip plan that holds the
    /// captain and the first officer together, and the stops to check it against.
    /// </summary>
    private sealed record Prepared(
        IReadOnlyList<string> Problems,
        CrewMember? Captain,
        CrewMember? FirstOfficer,
        IReadOnlyList<Ticket> Tickets,
        CrewTripPlan Plan,
        IReadOnlyDictionary<Guid, IReadOnlyList<string>> Stops,
        IReadOnlyList<CrewMember>? Relief = null)
    {
        /// <summary>
        /// Builds a refusal with no pilots, no tickets and no stops, and passes null for Plan
        /// despite its non-nullable type, so Problems is the only meaningful content of the result.
        /// </summary>
        public static Prepared Refused(params string[] problems) =>
            new(problems, null, null, Array.Empty<Ticket>(), null!, new Dictionary<Guid, IReadOnlyList<string>>());

        /// <summary>
        /// The relief pilots, or none.
        /// </summary>
        public IReadOnlyList<CrewMember> ReliefPilots => Relief ?? Array.Empty<CrewMember>();

        // Captain, first officer, then the relief pilots.
        public IEnumerable<CrewMember> Pilots => new CrewMember?[] { Captain, FirstOfficer }
            .OfType<CrewMember>()
            .Concat(ReliefPilots);
    }

    #endregion Pure surface
}
