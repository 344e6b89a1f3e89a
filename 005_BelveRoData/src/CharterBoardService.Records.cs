/*
 * Nests the service's immutable record types: geography and client snapshots, a flight list tied
 * to a moment, per-pass counts and referral entries.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>
    /// At records the moment that Flights belongs to.
    /// </summary>
    private sealed record LiveFlightsKept(DateTime At, IReadOnlyList<AirborneFlight> Flights);

    /// <summary>
    /// Airports and Usable are keyed by string; Curated and RandomPool are separate lists.
    /// </summary>
    private sealed record WorldGeo(
        IReadOnlyDictionary<string, Airport> Airports,
        IReadOnlyList<DestinationAirport> Curated,
        IReadOnlyList<DestinationAirport> RandomPool,
        IReadOnlyDictionary<string, DestinationAirport> Usable,
        IReadOnlyDictionary<string, IReadOnlySet<string>> Characters);

    private sealed record ClientData(
        IReadOnlyList<ClientArchetype> Archetypes,
        IReadOnlyList<Team> Teams,
        IReadOnlyList<Region> Regions,
        IReadOnlyList<Institution> Institutions);

    /// <summary>
    /// Record equality makes two passes with identical counts compare equal.
    /// </summary>
    internal sealed record MarketPass(int Regions, int Seeded, int Jobs, int Expired,
        int JobsBeforeLast, int ExpiredBeforeLast);

    /// <summary>
    /// Defaults allow building a referral from the relation and referrer name alone, with an empty
    /// archetype and zero band shift.
    /// </summary>
    internal sealed record ReferralDue(ClientRelation Relation, string ReferrerName,
        string ReferrerArchetype = "", int ReferrerBandShift = 0);

    internal sealed record ReferralLink(Guid ClientId, Guid ReferrerId, Guid CompanyId);
}
