using BelveRo.Core.Clients;

namespace BelveRo.Core.Trips;

/// <summary>Everything needed to phrase a motive line for a specific trip.</summary>
public sealed record MotiveContext(
    MotiveTemplates Templates,
    IReadOnlyList<Institution> Institutions,
    IReadOnlyList<Team> Teams,
    IReadOnlyDictionary<string, PlaceNote> Places,
    Func<string, string> AirportName,
    bool LeisureInterests = false,
    BelveRo.Core.Clients.LeisureInterestOptions? Leisure = null,
    Func<string, int>? ArtsNear = null,
    Func<string, double?>? LatitudeOf = null,
    ClientStatesOptions? States = null,
    Func<string, (double Latitude, double Longitude)?>? PositionOf = null);
