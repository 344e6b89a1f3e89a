/*
 * Builds a client's upcoming dates within the horizon from three sources, then returns them
 * earliest first, capped at MaxRows. Team games come first. If a home position is given, nearby
 * events that match a followed interest are added next, unless already listed by key. Arrivals at
 * seasonal second homes are then generated month by month. The private helpers only format titles.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Clients;

public sealed record ClientDate(
    string   Key,
    ClientDateKind Kind,
    DateTime WhenUtc,
    string   Title,
    string   AirportIcao);

public static class ClientCalendar
{
    public static IReadOnlyList<ClientDate> Dates(
        Client c,
        IReadOnlyList<RealEvent> events,
        IReadOnlyList<Team>      teams,
        (double Lat, double Lon)? home,
        EventOptions             eventOptions,
        DateTime                 nowUtc,
        CalendarOptions          o,
        bool                     leisureInterests = false)
    {
        if (!o.Enabled) return [];
        var until = nowUtc.AddDays(o.HorizonDays);
        var rows  = new List<ClientDate>();
        // Profile team keys that match no known team drop out as nulls, and profile order decides
        // which team labels an event.
        var mine  = c.Profile.Teams.Select(k => teams.FirstOrDefault(t => t.Key == k)).OfType<Team>().ToList();
        var games = TeamGames.Of(events, teams);

        foreach (var e in events.Where(e => e.StartUtc > nowUtc && e.StartUtc <= until))
        {
            foreach (var t in mine)
            {
                var (home_, away) = games.KeysOf(e);
                var atMine = home_ == t.Key;
                var ofMine = !atMine && away == t.Key;
                if (!atMine && !ofMine) continue;
                rows.Add(new ClientDate(
                    "event:" + e.Id, ClientDateKind.Event, e.StartUtc,
                    $"{t.Name} {(atMine ? "at home" : "away")}: {e.Name}{Stage(e)}",
                    e.AirportIcao));
                // Only the first followed team playing in the event labels it, so a game between
                // two followed teams yields one row.
                break;
            }
        }

        if (home is { } h)
        {
            foreach (var e in events.Where(e => e.StartUtc > nowUtc && e.StartUtc <= until))
            {
                // Events already listed as team games are not listed again under an interest.
                if (rows.Any(d => d.Key == "event:" + e.Id)) continue;
                if (e.Latitude is not { } lat || e.Longitude is not { } lon) continue;
                var interest = ClientInterests.Followed(c.Profile, leisureInterests)
                    .FirstOrDefault(i => EventRules.IsOfInterest(e, i, eventOptions));
                if (interest is null) continue;
                if (GeoMath.DistanceNm(h.Lat, h.Lon, lat, lon) > o.InterestReachNm) continue;
                rows.Add(new ClientDate(
                    "event:" + e.Id, ClientDateKind.Event, e.StartUtc,
                    $"{ClientInterests.Label(interest)}: {e.Name}", e.AirportIcao));
            }
        }

        // Homes used in all twelve months or in none, or without an ICAO code, have no arrival to
        // list.
        foreach (var s in c.Profile.SecondHomes.Where(s =>
                     s.Months.Count > 0 && s.Months.Count < 12 && s.Icao.Length > 0))
        {
            for (var at = new DateTime(nowUtc.Year, nowUtc.Month, 1, 12, 0, 0, DateTimeKind.Utc);
                 at <= until; at = at.AddMonths(1))
            {
                var prev = at.AddMonths(-1).Month;
                // A row marks the start of a stay, meaning a month in the set whose previous month
                // (January wraps to December) is not in it, and it is listed only if its noon UTC
                // is after now; with Months {12,1,2}, only month 12 is listed.
                if (at <= nowUtc || !s.Months.Contains(at.Month) || s.Months.Contains(prev)) continue;
                rows.Add(new ClientDate(
                    $"home:{s.Icao}:{at:yyyy-MM}", ClientDateKind.SeasonMove, at,
                    $"To their {Season(at.Month)}home at {s.Icao}, {Months(s.Months, at.Month)}",
                    s.Icao));
            }
        }
        // OrderBy keeps insertion order for equal times, and a negative MaxRows gives an empty
        // list.
        return rows.OrderBy(d => d.WhenUtc).Take(Math.Max(0, o.MaxRows)).ToList();
    }

    private static string Stage(RealEvent e) =>
        e.Stage is { Length: > 0 } s ? " (" + Words(s) + ")" : "";

    private static string Words(string stage) => stage switch
    {
        "SemiFinal" => "semi-final",
        _           => stage.ToLowerInvariant(),
    };

    /// <summary>
    /// The trailing space lets a month outside both seasons read as "To their home".
    /// </summary>
    private static string Season(int month) => month is 12 or 1 or 2 ? "winter "
        : month is >= 6 and <= 8 ? "summer " : "";

    private static string Months(IReadOnlyList<int> months, int first)
    {
        static string Name(int m) =>
            System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat.GetAbbreviatedMonthName(m);
        var m0 = first;
        // Walks forward, wrapping 12 to 1, while the next month is in the set, and stops before
        // coming back to first; {12,1,2} from 12 gives "Dec–Feb", while {6,8} from 6 gives "Jun".
        while (months.Contains(m0 is 12 ? 1 : m0 + 1) && (m0 is 12 ? 1 : m0 + 1) != first)
            m0 = m0 is 12 ? 1 : m0 + 1;
        return m0 != first ? Name(first) + "–" + Name(m0) : Name(first);
    }
}
