using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;

namespace BelveRo.Core.Airports;

/// <summary>
/// The shared, dated inputs of every city on a <i>given</i> day, deliberately separated from
/// <see cref="CityProfileInput"/> (the per-airport inputs).
/// </summary>
public sealed record CityProfileInputs(
    Region Region, IReadOnlyList<CityAirport> Airports, double[] SeasonProfile, string Rhythm,
    IReadOnlyList<Institution> Institutions, IReadOnlyList<Team> Teams,
    IReadOnlyList<(string Icao, string Venue)> Venues,
    IReadOnlyList<DestinationAirport> Curated,
    IReadOnlyDictionary<string, IReadOnlySet<string>> Characters,
    IReadOnlyDictionary<string, string> Places,
    IReadOnlyList<CityEvent> Events, FinancialCentre Centre,
    IReadOnlyList<(Guid Id, string Firm, string Icao)> KnownFirms, int OtherFirms,
    IReadOnlyList<IReadOnlyList<int>> SecondHomeMonths, IReadOnlyList<Guid> MySecondHomes,
    IReadOnlyDictionary<string, IReadOnlyList<Guid>> Tied, DateOnly Today,
    IReadOnlyList<RealEvent>? YearEvents = null, EventOptions? EventOptions = null,
    int TypeDays = 365, bool LeisureInterests = false,
    int FoodCityMinInstitutions = 0,
    IReadOnlyList<Institution>? Arts = null,
    Func<string, (double Lat, double Lon)?>? PositionOf = null,
    IReadOnlyDictionary<string, string>? CityOf = null,
    LeisureInterestOptions? Leisure = null);
