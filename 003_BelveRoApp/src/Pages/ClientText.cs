/*
 * Builds the client descriptions the pages show, as plain strings and facts only. Line gives a
 * one-line summary joined by spaced dots, and Facts gives labelled rows whose order and extent
 * depend on the full flag and on past trips. Both return nothing for a missing client or one with
 * an empty HomeIcao. LeisureInterestsOn is shared static state that is consulted on every Facts
 * call.
 */
using System.Linq;
using BelveRo.Core.Domain;

namespace BelveRo.App.Pages;

/// <summary>How clients are read off the page — once, for every screen that shows one. Values only.</summary>
public static class ClientText
{
    /// <summary>Leisure interests surface only when the settings say so — read at call time, so switching
    /// them off hides interests that are already read.</summary>
    public static Func<bool> LeisureInterestsOn { get; set; } = () => false;

    /// <summary>"Regional company director · lives near KBNA".</summary>
    public static string Line(Client? c, Trip? trip = null, int tripsFlown = 0)
    {
        // With no client or no home airport there is nothing to anchor the line, so it returns an
        // empty string.
        if (c is null || c.HomeIcao.Length == 0) return "";
        var bits = new System.Collections.Generic.List<string>();
        var p = c.Profile;
        if (p.Role.Length > 0)
            bits.Add(p.Industry.Length > 0 && p.Industry != "Retired" ? p.Role + ", " + p.Industry : p.Role);
        bits.Add("lives near " + c.HomeIcao);
        if (trip is not null && !p.BooksForGroup && trip.DestinationIcao == c.HomeIcao && trip.OriginIcao != c.HomeIcao)
            bits.Add("heading home");
        if (p.BooksForGroup)
            bits.Add("books for the group, not aboard");
        // Only the first team is used here; with no colon, IndexOf gives -1, so the slice starts
        // at 0 and the whole string is kept.
        if (p.Teams.FirstOrDefault() is { } team)
            bits.Add("follows the " + team[(team.IndexOf(':') + 1)..]);
        if (tripsFlown > 0)
            bits.Add($"flown with you {tripsFlown}×");
        return string.Join("  ·  ", bits);
    }

    /// <summary>The full fact list for one client — the card uses all of it, the ledger a quiet subset.
    /// Facts only: nothing dated, saved or asked lives here.</summary>
    public static IReadOnlyList<Fact> Facts(Client? c, Trip? trip = null, int tripsFlown = 0, bool full = false)
    {
        // Interests are worked out before the null check, reading the setting afresh on each call
        // so a changed setting applies at once.
        var interests = c is null ? System.Array.Empty<string>()
                                  : Core.Clients.ClientInterests.Followed(c.Profile, LeisureInterestsOn());
        if (c is null || c.HomeIcao.Length == 0) return System.Array.Empty<Fact>();
        var p = c.Profile;
        var rows = new List<Fact>();
        // The trade always comes first — it makes every other fact sensible.
        if (p.Role.Length > 0)
            rows.Add(new Fact("Occupation", p.Industry.Length > 0 && p.Industry != "Retired" ? p.Role + " · " + p.Industry : p.Role));
        // A trip counts as heading home only when it ends at the home airport without starting
        // there, so a home-to-home round trip gets no note.
        bool home = trip is not null && !p.BooksForGroup && trip.DestinationIcao == c.HomeIcao && trip.OriginIcao != c.HomeIcao;
        rows.Add(new Fact("Lives near", c.HomeIcao, home ? "This trip takes them home" : ""));
        if (p.BooksForGroup)
            rows.Add(new Fact("Books for", "Their group", "Not aboard themselves"));
        if (p.Teams.Count > 0)
            rows.Add(new Fact("Follows", string.Join(", ", p.Teams.Select(Team))));
        if (full)
        {
            if (c.Company is { } company)
                rows.Add(new Fact("Company", company, p.HqIcao is { } hq ? "Headquarters near " + hq : ""));
            else if (p.HqIcao is { } hq2)
                rows.Add(new Fact("Company HQ", "Near " + hq2));
            if (p.MeetingIcaos.Count > 0)
                rows.Add(new Fact("Meets in", string.Join(", ", p.MeetingIcaos)));
            // Each second home gets its own row; months 7 and 12 become "Jul, Dec" through the
            // invariant culture, and an empty month list leaves the note blank.
            foreach (var h in p.SecondHomes)
                rows.Add(new Fact("Second home", h.Icao,
                    h.Months.Count == 0 ? "" : string.Join(", ", h.Months.Select(m => System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(m)))));
            if (p.HolidayIcaos.Count > 0)
                rows.Add(new Fact("Holidays", string.Join(", ", p.HolidayIcaos)));
            // The 0 format rounds, so 11.6 trips a year reads "About 12 trips a year".
            rows.Add(new Fact("Flies", $"About {c.TripsPerYear:0} trips a year"));
            string cls = ClassName(c.PreferredClass);
            // Capitalises only the first character of the class name and keeps the rest as given.
            rows.Add(new Fact("Books", $"{char.ToUpperInvariant(cls[0])}{cls[1..]} or larger",
                p.PartyMin == p.PartyMax ? $"Parties of {p.PartyMin}" : $"Parties of {p.PartyMin}–{p.PartyMax}"));
        }
        // Leisure only once it has earned its place: read, or a first flight already shared.
        if ((full || tripsFlown > 0) && p.InterestsChecked && interests.Count > 0)
            rows.Add(new Fact("Interests", string.Join(", ", interests.Select(Core.Clients.ClientInterests.Label))));
        // Pluralises by count, so 1 gives "1 trip" and 3 gives "3 trips", and the row carries the
        // "Good" tone.
        if (tripsFlown > 0)
            rows.Add(new Fact("Flown with you", $"{tripsFlown} trip{(tripsFlown == 1 ? "" : "s")}", "", Tone: "Good"));
        return rows;
    }

    /// <summary>"HighSpot:Sounders" → "Sounders".</summary>
    static string Team(string team) => team[(team.IndexOf(':') + 1)..];

    static string ClassName(AircraftClass c) => Core.Charters.ClassProfiles.WithArticle(c);
}
