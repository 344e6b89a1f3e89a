/*
 * Data shapes for generating clients: the archetype recipe, team records parsed from a CSV with a
 * header row, region pool settings and the yearly ClientYear summary. Team.Parse finds columns by
 * header name, so column order in the file does not matter. CapFor turns a region's size and
 * company count into a client cap. HoldCompanies delays a drop in that count and keeps no state of
 * its own, so its returned pair must be stored and passed back on the next call for a hold to
 * last.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Events;
using BelveRo.Core.Seed;

namespace BelveRo.Core.Clients;

/// <summary>
/// A client archetype: a recipe for a group or a person, what its
/// purpose is, which classes it flies, who books it and how far ahead.
/// What the player can see of a client's year is all
/// <see cref="ClientYear"/> carries.
/// </summary>
public sealed class ClientArchetype
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public double Weight { get; set; }

    /// <summary>
    /// The client group the archetype belongs to.
    /// </summary>
    public ClientGroup Group { get; set; }

    /// <summary>The purpose mix: trip type, by name, to weight.</summary>
    public Dictionary<string, double> Motives { get; set; } = new();

    /// <summary>The class mix: class, by name, to weight.</summary>
    public Dictionary<string, double> Classes { get; set; } = new();

    public double[] TripsPerYear { get; set; } = [];
    public int[] PartySize { get; set; } = [];
    public List<string> Industries { get; set; } = [];
    public List<string> Roles { get; set; } = [];

    /// <summary>
    /// What clients of this archetype like: tags with a weight. Empty
    /// where the archetype has nothing to say.
    /// </summary>
    public Dictionary<string, double> Interests { get; set; } = new();

    /// <inheritdoc cref="Interests"/>
    public Dictionary<string, double> LeisureInterests { get; set; } = new();

    public double SecondHomePercent { get; set; }

    public double TeamFollowerPercent { get; set; }

    public bool BooksForGroup { get; set; }

    /// <summary>
    /// This archetype has no region of its own: it can show up at any
    /// airport.
    /// </summary>
    public bool AnyAirport { get; set; }

    /// <summary>0 fashionably late .. 1 early; nulls in seed data default in code.</summary>
    public double[] Punctuality { get; set; } = [];

    public int[] LeadTimeDays { get; set; } = [];
    public ArchetypeTies Ties { get; set; } = new();
}

/// <summary>
/// A team's home: the city and airport it plays at.
/// </summary>
public sealed record Team(
    string League,
    string Name,
    string City,
    string AirportIcao,
    IReadOnlyList<string>? Aliases = null)
{
    /// <summary>Stable key, "League:Name", for the qualification rolls.</summary>
    public string Key { get; } = League + ":" + Name;

    /// <summary><c>Data/Seed/teams.csv</c>. Blank lines are skipped.</summary>
    public static IReadOnlyList<Team> Parse(TextReader reader)
    {
        // The rows are walked by hand so the first one can be taken as the header. The using
        // statement disposes the enumerator on every exit, including the throw below.
        using var rows = CsvReader.ReadRows(reader).GetEnumerator();
        if (!rows.MoveNext())
        {
            throw new FormatException("Teams CSV is empty.");
        }

        // Each header name is trimmed, has any leading byte-order mark removed, and is mapped to
        // its column index. A repeated header name makes ToDictionary throw.
        var header = rows.Current
            .Select((h, i) => (h.Trim().TrimStart('\uFEFF'), i))
            .ToDictionary(x => x.Item1, x => x.Item2);

        // A column missing from the header, or a row too short to reach it, yields an empty string
        // instead of throwing.
        string Cell(string[] f, string col) =>
            header.TryGetValue(col, out var i) && i < f.Length ? f[i].Trim() : "";

        var teams = new List<Team>();
        while (rows.MoveNext())
        {
            var f = rows.Current;
            // Rows whose cells are all empty or whitespace are skipped, which covers blank lines.
            if (f.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }

            // Aliases are separated by semicolons, and each entry is trimmed with blanks dropped,
            // so "A; ;B" gives A and B.
            string[] aliases = Cell(f, "Aliases").Split(
                ';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The airport code is upper-cased with invariant rules. A row with no aliases stores
            // null rather than an empty list, and other missing cells become empty strings.
            teams.Add(new Team(
                Cell(f, "League"), Cell(f, "Team"), Cell(f, "City"),
                Cell(f, "AirportIcao").ToUpperInvariant(),
                aliases.Length == 0 ? null : aliases));
        }

        return teams;
    }
}

/// <summary>
/// How many clients a region keeps, by its size and by the companies
/// flying it.
/// </summary>
public sealed class ClientPoolOptions
{
    /// <summary>
    /// The base cap. It applies to a region flown by one company, and CapFor also uses it as the
    /// fallback and the floor.
    /// </summary>
    public int CapPerRegion { get; set; }

    /// <summary>
    /// Cap by region size name for a region no company flies; a missing
    /// or non-positive entry falls back to <see cref="CapPerRegion"/>.
    /// </summary>
    public Dictionary<string, int> BackgroundCapBySize { get; set; } = new();

    /// <summary>
    /// Extra clients each company flying the region brings, over the
    /// first. 0 (the default) is the one-size cap.
    /// </summary>
    public int CapPerExtraCompany { get; set; }

    /// <summary>
    /// The hard ceiling the per-company growth does not pass. 0 is no
    /// ceiling.
    /// </summary>
    public int MaxCapPerRegion { get; set; }

    /// <summary>
    /// Days a region's company count stays held after companies leave,
    /// so their clients are not handed on at once.
    /// </summary>
    public double CompanyGraceDays { get; set; }

    public int CapFor(RegionSize size, int companies)
    {
        if (companies <= 0)
        {
            // With no companies, a positive entry for the size name wins; otherwise the cap is
            // CapPerRegion.
            return BackgroundCapBySize.TryGetValue(size.ToString(), out var c) && c > 0 ? c : CapPerRegion;
        }

        // Each company past the first adds CapPerExtraCompany, with a negative value treated as 0.
        // For CapPerRegion 40, CapPerExtraCompany 10 and 3 companies, grown is 40 + 2 × 10 = 60.
        int grown = CapPerRegion + (companies - 1) * Math.Max(0, CapPerExtraCompany);
        // With a ceiling set, the result is clamped to it but never falls below CapPerRegion: a
        // ceiling of 50 turns 60 into 50, and a ceiling of 30 still gives 40.
        return MaxCapPerRegion <= 0 ? grown : Math.Max(CapPerRegion, Math.Min(MaxCapPerRegion, grown));
    }

    public (int Companies, DateTime? HeldUntilUtc) HoldCompanies(
        int there, int held, DateTime? heldUntilUtc, DateTime nowUtc)
    {
        // A drop in the count is ignored while the stored deadline is still ahead. For example,
        // held 3, now 1 and a deadline tomorrow return 3 with the same deadline.
        if (there < held && heldUntilUtc is { } until && nowUtc < until)
        {
            return (held, heldUntilUtc);
        }

        // Otherwise the live count is taken. The deadline restarts at now plus the grace days,
        // with negative grace treated as 0, or is cleared when no company is there. A steady or
        // rising count therefore pushes the deadline forward on every call.
        return (there, there <= 0 ? null : nowUtc.AddDays(Math.Max(0, CompanyGraceDays)));
    }

    public double PruneOverCapPercent { get; set; }

    public double ShortHopNm { get; set; }
    public int ShortHopMaxPax { get; set; }

    public double ShortHopSmallerClassPercent { get; set; }

    public double MinNewClientPercent { get; set; }

    public double TaperPower { get; set; }

    public double ReturnHomePercent { get; set; }

    public double BudgetSlackTrips { get; set; }

    public double LocalTeamMaxNm { get; set; }

    public double PlaceMaxNm { get; set; }

    public bool TieCityFirst { get; set; }

    public double TieCityScaleNm { get; set; } = 300;

    public double ForeignNamePercent { get; set; }

    public EventTripOptions EventTrips { get; set; } = new();

    public LeisureInterestOptions LeisureInterests { get; set; } = new();

    public ClientStylesOptions Styles { get; set; } = new();
}

/// <param name="Places">Every airport a client's trips go to, in whole.</param>
/// <param name="Months">Months 1..12 with an arrival at the client's first airport.</param>
/// <param name="Motives">Of trips, by purpose.</param>
/// <param name="Dates">Whole dates, over the window.</param>
public sealed record ClientYear(
    Guid Client,
    string Group,
    string Archetype,
    IReadOnlySet<string> Places,
    int[] Months,
    IReadOnlyDictionary<TripType, int> Motives,
    double LeadDays,
    int Dates);
