using System;
using System.Collections.Generic;
using System.Linq;

namespace BelveRo.Core.Airports;

/// <summary>
/// A passenger airport seeded for a region. Measured rows carry a share of
/// origin passengers; unmeasured rows carry a null share and keep Source set so
/// the UI can say where they came from.
/// </summary>
public sealed record CityAirport(string Icao, string Name,
                                 double? SharePercent, bool Measured,
                                 string Source = "");

/// <summary>
/// One seeded city record. Measured and Season are the real-data anchors;
/// the DrawChip lists are pre-drawn pools the new-city UI opens in reels.
/// Rhythm and EventDays together describe the annual event season.
/// </summary>
public sealed record CityProfile(
    string RegionId, string Name, string Size, string Country,
    IReadOnlyList<CityAirport> Airports,
    bool Measured, double[] Season,
    string Rhythm,
    IReadOnlyList<DrawChip> Institutions, IReadOnlyList<DrawChip> Events,
    IReadOnlyList<DrawChip> Teams, IReadOnlyList<DrawChip> Resorts,
    DrawChip Centre, IReadOnlyList<DrawChip> Firms, int OtherFirms, DrawChip SecondHomes,
    int EventDays = 60,
    IReadOnlyList<DrawChip> ClientTypes = null,
    IReadOnlyList<DrawChip> Culture = null);

/// <summary>
/// A calendar entry with location truth. Icao is the nearest airport,
/// null when none could be resolved; Venue is optional.
/// </summary>
public sealed record CityEvent(string Name, DateOnly Date, string Tier,
                               string Icao, string Venue = null);
