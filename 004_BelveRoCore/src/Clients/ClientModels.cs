/*
 * Holds the world that simulated clients are generated from, plus the shape of one client's
 * planned trip. Most parts of ClientWorld are optional, and null means that feature is absent.
 * ZoneOf looks an ICAO code up in Airports and passes that airport's country to the culture zones.
 * It returns null when Culture is missing, CultureOptions is missing or not enabled, or the
 * airport is unknown. CitiesOf builds the airport-to-region-id map that is meant to be passed in
 * as CityOfAirport.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;
using BelveRo.Core.Names;
using BelveRo.Core.Charters;
using BelveRo.Core.Market;

namespace BelveRo.Core.Clients;

/// <summary>
/// Only the first six members are required, and the rest default to null. CentringArchetypes falls
/// back to Archetypes whenever WorldArchetypes is left null.
/// </summary>
public sealed record ClientWorld(
    IReadOnlyDictionary<string, DestinationAirport> Airports,
    IReadOnlyList<DestinationAirport> Curated,
    IReadOnlyList<Team> Teams,
    IReadOnlyList<ClientArchetype> Archetypes,
    ClientNamePools Names,
    ClientPoolOptions Options,
    IReadOnlyList<RealEvent>? Events = null,
    EventOptions? EventOptions = null,
    IReadOnlyList<Institution>? Institutions = null,
    RhythmOptions? Rhythm = null,
    ClientLivesOptions? Lives = null,
    ClientNamer? Namer = null,
    // Airport → city-centre id, as built by CitiesOf.
    IReadOnlyDictionary<string, string>? CityOfAirport = null,
    // City-centre → characters.
    IReadOnlyDictionary<string, IReadOnlySet<string>>? Characters = null,
    ClientTraitOptions? Traits = null,
    ClientMoneyOptions? Money = null,
    CultureZones? Culture = null,
    CultureOptions? CultureOptions = null,
    // The archetype deck actually run for this world. Null means Archetypes.
    IReadOnlyList<ClientArchetype>? WorldArchetypes = null)
{
    /// <summary>
    /// The archetype deck the population is centred against. Falls back to Archetypes
    /// when no world deck was given.
    /// </summary>
    public IReadOnlyList<ClientArchetype> CentringArchetypes => WorldArchetypes ?? Archetypes;

    /// <summary>The culture zone an airport's city-centre sits in, or null when culture is off.</summary>
    public CultureZone? ZoneOf(string icao) =>
        Culture is { } zones && CultureOptions is { Enabled: true } && Airports.TryGetValue(icao, out var apt)
            ? zones.ZoneOf(apt.Country)
            : null;

    /// <summary>
    /// The airport → city-centre id fold, once, for a board's regions. Airports with no region
    /// are absent; an airport in several regions keeps the first.
    /// </summary>
    public static IReadOnlyDictionary<string, string> CitiesOf(IEnumerable<Region> regions)
    {
        // The case-insensitive comparer makes "egll" and "EGLL" the same key in the returned map.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Region order decides ties because TryAdd keeps the first entry. For example, an airport
        // listed in regions A then B maps to A.
        foreach (var region in regions)
            foreach (var id in region.Airports)
                map.TryAdd(id, region.Id);
        // With no regions the map is empty, and an airport outside every region simply has no key.
        return map;
    }
}

/// <summary>The client's intended trip; IsLivingBack when it goes back to where they live this month.</summary>
public sealed record ClientTrip(
    TripType Type,
    DestinationAirport Destination,
    int Pax,
    EventPlan? Event = null,
    bool OneWay = false,
    bool Hop = false,
    bool IsLivingBack = false);
