using BelveRo.Core.Airports;
using BelveRo.Core.Clients;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService {
    /// <summary>
    /// The reference data the sorties fold in: the region, its airports, the
    /// curated destinations, the character and place ledgers, the institutions,
    /// the teams, the season profile, the financial centre and any arts
    /// institutions, with optional position and city lookups.
    /// </summary>
    public sealed record RegionInputs(
        Region Region,
        IReadOnlyList<CityAirport> Airports,
        IReadOnlyList<DestinationAirport> Curated,
        IReadOnlyDictionary<string, IReadOnlySet<string>> Characters,
        IReadOnlyDictionary<string, string> Places,
        IReadOnlyList<Institution> Institutions,
        IReadOnlyList<Team> Teams,
        double[] SeasonProfile,
        FinancialCentre Centre,
        IReadOnlyList<Institution>? Arts = null,
        Func<string, (double Lat, double Lon)?>? PositionOf = null,
        IReadOnlyDictionary<string, string>? CityOf = null);

    /// <summary>
    /// The accounts that can take the new sorties, by firm id, and the existing
    /// (firm, destination) pairs, so a firm already flown to a place isn't
    /// offered it a second time.
    /// </summary>
    private sealed record PreferredAccounts(
        IReadOnlyDictionary<Guid, Firm> Firms,
        IReadOnlySet<(Guid Firm, Guid Destination)> Held);
}
