using System.Collections.Generic;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients
{
    /// <summary>Resolved, client-relevant facts about one firm. Pure data.</summary>
    public sealed record FirmFacts(string Name, string HqIcao, IReadOnlyList<string> Offices, string Assistant, string TakeoverParent, double Standing, int TravellersFlown, bool Preferred, int Travellers, string GroupName = null, string Health = null);

    /// <summary>Resolved, client-relevant facts about one project.</summary>
    public sealed record ProjectFacts(string Title, int Flown, int Dates);

    /// <summary>A trip seen through the Intel console: what the trip is plus the requester's soft requirements.</summary>
    public sealed record IntelTrip(System.Guid Id, TripType Type, TripStatus Status, int Pax, string Route, System.DateTime DepartsUtc, string SoftRequirements);
}
