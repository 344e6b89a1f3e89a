namespace BelveRo.Core.Airports;

/// <summary>
/// The inputs vis.airports.compute() needs for one airport.
/// Each has ONE home in the client; the PORT supplies the source at call time.
/// Demand is the optional pre-computed demand (single, pair, width, basis, event-boosted).
/// Tied/KnownHeadIds/KnownSecondHomes/MySecondHomes/SecondHomeMonths are the device's known set; null when not supplied.
/// </summary>
public sealed record AirportDrawInputs(
    string Icao,
    BelveRo.Core.Charters.DestinationAirport Curated,
    System.Collections.Generic.IReadOnlySet<string> Characters,   // lowercased, from the static app
    double InSeasonFactor,                                        // vis.inSeasonFactor (static app)
    System.Collections.Generic.IReadOnlyList<BelveRo.Core.Clients.Institution> Institutions,
    System.Collections.Generic.IReadOnlyList<BelveRo.Core.Clients.Team> Teams,
    System.Collections.Generic.IReadOnlyList<(string Name, System.DateOnly Date, string Kind)> Events,
    System.DateOnly Today,
    double[] SeasonProfile,                                       // vis.clients.seasonProfile()
    int Residents,                                                // vis.residentPopulationCounts
    int SecondHomes,                                              // resident-db visual_counts.second_homes
    System.Collections.Generic.IReadOnlyList<string> KnownClients,     // vis.clients.known — curated groups
    System.Collections.Generic.IReadOnlyList<string> HeadOffices,      // edited head-office registrants here
    int OtherHeadOffices,                                         // the rest of the edited list (off-page batching)
    System.Collections.Generic.IReadOnlyList<string> Offices,          // visClient.offices
    int OtherOffices,
    (int Single, int Pair, double Width, string Basis, bool EventBoosted)? Demand = null,
    System.Collections.Generic.IReadOnlyDictionary<string, System.Collections.Generic.IReadOnlyList<System.Guid>>? Tied = null,
    System.Collections.Generic.IReadOnlyList<(System.Guid ClientId, string Name)>? KnownHeadIds = null,
    System.Collections.Generic.IReadOnlyList<string>? KnownSecondHomes = null,
    System.Collections.Generic.IReadOnlyList<System.Guid>? MySecondHomes = null,
    System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<int>>? SecondHomeMonths = null);
