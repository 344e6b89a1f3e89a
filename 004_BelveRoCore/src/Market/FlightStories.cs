/*
 * Builds the one-line text for a trip leg by checking cases in a fixed order: company lifts,
 * weather moves, tender kinds, named events, date ties, home legs and finally trip type. The
 * passenger count is appended when there is one. Who supplies the subject phrase from client group
 * and party size, and IsSurgeon lets an archetype of exactly "surgeon" change both the subject and
 * the medical wording. CityName is separate; it derives a display city from a municipality and an
 * airport name.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Market;

/// One-line descriptions of what each leg is for, built from the trip's own fields.
public static class FlightStories
{
    /// What the leg is for, in words — who they are, the reason behind them, and how many
    /// are aboard. The city is the one its ICAO serves.
    public static string Of(Trip trip, ItineraryLeg leg, Func<string, string> city, string? archetype = null)
    {
        // The caller's delegate decides how an ICAO becomes a place name.
        var dest = city(leg.ToIcao);
        if (trip.LiftForCompanyId != null)
            return Itinerary.Of(trip) is not [var first, _, ..] || leg.Equals(first)
                ? $"{trip.ClientName} to {dest} · {trip.Pax} aboard"
                : $"An empty flight home to {dest}";
        // Return-dated and return trips count as home on every leg; otherwise only the last leg of
        // a trip with two or more legs, and only when it ends at the origin.
        var isHome = trip.DatedBy == DateTie.ClientReturn || trip.ReturnOfTripId != null ? true
              : Itinerary.Of(trip) is [_, .., var last] && leg.Equals(last) && leg.ToIcao == trip.OriginIcao;
        var who = Who(trip, archetype);
        var isSurgeon = IsSurgeon(trip, archetype);
        // The first matching arm wins; a non-empty weather cause beats everything, and a
        // zero-passenger weather trip reads as an aircraft being moved rather than people
        // stranded.
        var story = (trip.WeatherCause, trip.TenderKind, trip.EventName, trip.DatedBy) switch
        {
            // Why the aircraft is here out-ranks who it's for.
            ([_, ..] and var cause, _, _, _) => trip.Pax == 0
                ? $"An owner's aircraft moved out of {cause}'s way, to {dest}"
                : $"Travellers stranded by {cause}, on to {dest}",
            (_, TenderKind.TeamCharter, var ev, _) => ev is [_, ..] ? $"A team charter to {dest} for {ev}" : $"A team's road trip to {dest}",
            (_, TenderKind.EventGroup, var ev, _) => ev is [_, ..] ? $"A group to {dest} for {ev}" : $"A group to an event in {dest}",
            (_, _, [_, ..] and var ev, _) => isHome ? $"{who} home from {ev}" : $"{who} to {dest} for {ev}",
            (_, _, _, DateTie.EmptyLeg) => $"{who} on an owner's empty leg to {dest}",
            (_, _, _, DateTie.Contract) => $"A corporate shuttle's weekly flight to {dest}",
            _ when isHome => $"{who} heading home to {dest}",
            _ => trip.Type switch
            {
                TripType.Executive => $"{who} on a business trip to {dest}",
                TripType.Leisure => $"{who} on a getaway to {dest}",
                TripType.Medical when isSurgeon => $"{who} on a hospital visit to {dest}",
                TripType.Medical => $"A medical visit in {dest}",
                TripType.Sports => $"{who} to {dest} for sport",
                _ => $"{who} to {dest}",
            },
        };
        // Zero or fewer passengers leaves the count off.
        return trip.Pax > 0 ? $"{story} · {trip.Pax} aboard" : story;
    }

    /// Who the trip is for, from its client group and trip type — singular when one is
    /// aboard, plural otherwise.
    internal static string Who(Trip trip, string? archetype = null)
    {
        // Only exactly one passenger reads as singular, so a zero-passenger trip gets the plural
        // wording.
        var one = trip.Pax == 1;
        return trip.ClientGroup switch
        {
            ClientGroup.Vip => one ? "A VIP guest" : "VIP guests",
            ClientGroup.Sports => "A sports party",
            ClientGroup.Medical when IsSurgeon(trip, archetype) => trip.Pax > 1 ? "A surgeon's party" : "A surgeon",
            ClientGroup.Medical => one ? "A medical traveller" : "Medical travellers",
            _ when trip.Type == TripType.Leisure => one ? "A holidaymaker" : "Holidaymakers",
            _ => one ? "An executive" : "Executives",
        };
    }

    /// The city an airport serves: the municipality with a trailing "(XX)" code taken off.
    /// Where that code is two or three capitals and the airport's name does not contain the
    /// city, the airport's name without "International" and "Airport" is used instead; with
    /// neither municipality nor airport name, the ICAO.
    public static string CityName(string municipality, string airportName, string icao)
    {
        var m = (municipality ?? "").Trim();
        var open = m.IndexOf('(');
        // Only a parenthesis after some text splits the name: "Town (AB)" gives "Town" and "AB",
        // while a leading "(" leaves the whole string as the city.
        var searchCity = open > 0 ? m[..open].Trim() : m;                  // the country code comes off
        var searchRegion = open > 0 ? m[(open + 1)..].TrimEnd(')', ' ') : "";
        var an = (airportName ?? "").Trim();
        var twoCityLike = searchRegion.Length is 2 or 3 && searchRegion.All(char.IsAsciiLetterUpper);
        // With "Town (AB)" and the airport name "North Field International Airport", the region
        // looks like a code and the name lacks "Town", so the result falls through to "North
        // Field".
        if (searchCity.Length > 0)
            if (!twoCityLike || an.Length <= 0 || an.Contains(searchCity, StringComparison.OrdinalIgnoreCase))
                return searchCity;
        if (an.Length == 0) return icao;
        var rest = string.Join(' ', an.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => !w.Equals("International", StringComparison.OrdinalIgnoreCase)
                     && !w.Equals("Airport", StringComparison.OrdinalIgnoreCase)));
        // A name made only of the dropped words, such as "International Airport", is returned
        // whole rather than as empty text.
        return rest.Length > 0 ? rest : an;
    }

    /// <summary>
    /// The archetype must equal "surgeon" exactly, case included.
    /// </summary>
    private static bool IsSurgeon(Trip trip, string? archetype) => trip.ClientGroup == ClientGroup.Medical
                                                                   && string.Equals(archetype, "surgeon", StringComparison.Ordinal);
}
