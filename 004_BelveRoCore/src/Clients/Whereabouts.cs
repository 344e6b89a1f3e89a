/*
 * Builds the plain-language lines on a client's card from where they are now. Why works through an
 * ordered chain of checks, and the first match wins: home, seasonal home, a recent event, head
 * office, meeting city, holiday place, then the kind of trip they arrived on. Since and Holds read
 * only the values passed to them.
 */
using System.Globalization;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>The trip a client arrived on: its kind, the event it was for, and when it landed.</summary>
public sealed record ArrivalTrip(TripType Type, string EventName, DateTime ArrivedUtc);

/// <summary>Where a client is, for their card: a short idle line, their last trip, and what can hold them from flying today.</summary>
public static class Whereabouts
{
    /// <summary>Why a client who has flown isn't flying right now; the trip they flew in on, when known, flavours it.</summary>
    public static string Why(Client c, ArrivalTrip? arrival, DateTime nowUtc, ClientsMapOptions o)
    {
        var at = c.CurrentIcao;
        // An empty current airport counts as being at home. This test comes first, so nothing
        // below it sees an empty code.
        if (at.Length == 0 || at == c.HomeIcao) return "At home";
        var profile = c.Profile;
        if (profile.SecondHomes.FirstOrDefault(h => h.Icao == at) is { } home)
            return home.Months.Count == 0 || home.Months.Contains(nowUtc.Month) ? "At their seasonal home for the season" : "At their seasonal home";
        // With EventWithinDays at 3, arriving 2 days ago gives "Here for" plus the event name.
        // After 4 days the check falls through to head office and the rest. A seasonal home still
        // outranks an event.
        if (arrival?.EventName is { Length: > 0 } ev && nowUtc - arrival.ArrivedUtc <= TimeSpan.FromDays(o.EventWithinDays)) return $"Here for {ev}";
        if (profile.HqIcao == at) return "At their head office";
        if (profile.MeetingIcaos.Contains(at)) return "In a city they meet in";
        if (profile.HolidayIcaos.Contains(at)) return "At one of their holiday places";
        // A null arrival, or any other trip type, falls to "Away from home".
        return arrival?.Type switch { TripType.Executive => "On business", TripType.Leisure => "On a getaway", TripType.Medical => "On a medical visit", TripType.Sports => "For sport", _ => "Away from home" };
    }

    /// <summary>The date a client last flew, for the card's "since" line; null when they're at home or have no trip yet.</summary>
    public static string? Since(Client c)
        => c.CurrentIcao.Length > 0 && c.CurrentIcao != c.HomeIcao && c.LastTripUtc is { } t
            ? "Since " + t.ToString("MMM d", CultureInfo.InvariantCulture)
            : null;

    /// <summary>The lines on what holds a client: that they won't fly with you again, or where their next trip leaves from and how loyal they are.</summary>
    public static IReadOnlyList<string> Holds(bool dormant, double favouriteChance)
    {
        if (dormant) return ["Won't fly with you again"];
        List<string> holds = [];
        holds.Add("Their next trip leaves from here");
        // A chance of 0.25 gives 1/0.25 = 4, so the line reads "about 1 in 4". A chance above 2
        // rounds to 0, and Math.Max lifts it to 1.
        if (favouriteChance > 0) holds.Add($"Loyal to you: about 1 in {Math.Max(1, (int)Math.Round(1 / favouriteChance))} of their trips comes to you first");
        return holds;
    }
}
