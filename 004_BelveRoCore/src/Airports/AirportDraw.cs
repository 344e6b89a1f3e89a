/*
 * Turns one airport's gathered inputs into an ordered list of display lines: demand rank,
 * destination profile, seasonal swing, institutions, teams, upcoming events, resident and
 * second-home clients, head offices and offices. Build reads an AirportDrawInputs and
 * AirportDrawOptions and appends each section only when its data is present, so the list's order
 * is always the order of those sections. The private helpers share one formatting style for
 * counts, name lists, months and ordinals, all through the invariant culture. When no section
 * applies, a single fallback line is returned, so the list is never empty.
 */
using System.Globalization;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Airports;

/// <summary>
/// The kinds of pull on a destination — what makes clients come to a place.
/// </summary>
public static class DrawKinds
{
    /// <summary>The institution kinds whose names are drawn as chips.</summary>
    public static readonly IReadOnlySet<string> Institutions =
        new HashSet<string>(new[] { "University", "Hospital", "Club", "Convention", "Studio" }, StringComparer.Ordinal);
}

/// <summary>What's here, as drawn — for the sidebar, the map tooltip and the destinations list.</summary>
public sealed record AirportDraw(string Kind, string Label, string Value, string Cap,
    IReadOnlyList<DrawChip>? Chips = null, string Rest = "");

/// <summary>Everything one draw needs, so <see cref="AirportDraws.Build"/> stays pure.</summary>
public sealed record AirportDrawInputs(
    string Icao,
    DestinationAirport? Curated,
    double[]? SeasonProfile,
    IReadOnlyList<Institution> Institutions,
    IReadOnlyList<Team> Teams,
    IReadOnlyList<(string Name, DateOnly Date, string Tier)> Events,
    IReadOnlyList<string> HeadOffices,
    IReadOnlyList<string> Offices,
    // The clients living here the player knows by name.
    IReadOnlyList<string> KnownClients,
    DateOnly Today,
    // What's tied to each institution, by its id.
    IReadOnlyDictionary<string, IReadOnlyList<Guid>>? Tied = null,
    (int Rank, int Of, double Percent, string Region, bool Joint)? Demand = null,
    int OtherHeadOffices = 0,
    // The head offices' firms the player knows, by id and name, for their chips.
    IReadOnlyList<(Guid Id, string Name)>? KnownHeadIds = null,
    int SecondHomes = 0,
    // The months of each second home here, one list per client.
    IReadOnlyList<IReadOnlyList<int>>? SecondHomeMonths = null,
    IReadOnlyList<Guid>? MySecondHomes = null,
    int Residents = 0,
    IReadOnlySet<string>? Characters = null,
    int OtherOffices = 0,
    // The second homes the player knows by name; null when none has been asked for.
    IReadOnlyList<string>? KnownSecondHomes = null);

/// <summary>How far a month must swing from the year's average to count, and how many names to show per kind.</summary>
public sealed record AirportDrawOptions(double SeasonSwing = 0.25, int TopPerKind = 3);
