/*
 * Builds the briefing as a list of lines joined with newlines. The fixed part is a purpose
 * sentence, a passenger-and-route summary and a timing line. Conditional lines follow for later
 * stops, standby days, positioning, working flights and soft requests, and an arrival sentence
 * comes last. One number derived from the trip id picks both the purpose and the arrival text.
 * Whether the client books for a group switches to the group templates and wording.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Trips;

/// <summary>
/// Writes the trip briefing: the client's own words about what they need, and
/// where they are going. Template text with deterministic variation derived
/// from the trip, so the briefing never changes under the pilot, but no two
/// trips read alike.
/// </summary>
public static class BriefingWriter
{
    /// <summary>
    /// Fixing en-US keeps day and month names and thousands separators the same whatever culture
    /// the machine runs in.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Us =
        System.Globalization.CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// Write indexes this table and Arrivals by trip.Type. Every type it is given therefore needs
    /// an entry in both, unless the client books for a group.
    /// </summary>
    private static readonly Dictionary<TripType, string[]> Purposes = new()
    {
        [TripType.Executive] =
        [
            "{client} has a board meeting in {dest} and wants to review the deck on the way.",
            "{client} is closing a deal in {dest}; the team flies out together and back separately.",
            "{client} is visiting a site in {dest} and needs to be on the ground early.",
        ],
        [TripType.Leisure] =
        [
            "{client} is heading to {dest} for a long weekend.",
            "{client} is flying to {dest} for a family celebration.",
            "{client} has a house near {dest} and is going for the season.",
        ],
        [TripType.Sports] =
        [
            "{client} is travelling to {dest} for the game; the group wants to arrive with time to spare.",
            "{client} and guests are flying to {dest} for a match and a dinner after.",
            "{client} is taking the scouting staff to {dest}.",
        ],
        [TripType.Medical] =
        [
            "{client} is travelling to {dest} for treatment; a calm, smooth flight matters most.",
            "{client} has a specialist appointment in {dest} and travels with a medical escort.",
            "{client} is returning to {dest} after a procedure and should not be rushed.",
        ],
    };

    private static readonly Dictionary<TripType, string[]> Arrivals = new()
    {
        [TripType.Executive] =
        [
            "A car will meet the aircraft at the FBO.",
            "The client's assistant has arranged ground transport.",
        ],
        [TripType.Leisure] =
        [
            "Friends will pick the party up at the FBO.",
            "A driver is booked for the arrival.",
        ],
        [TripType.Sports] =
        [
            "A team bus meets the aircraft planeside.",
            "Cars are waiting at the FBO.",
        ],
        [TripType.Medical] =
        [
            "A car takes the client straight to the clinic.",
            "Hospital staff will meet the client on arrival.",
        ],
    };

    // The same job, said of a client who books for a group and does not fly on it.
    private static readonly string[] GroupPurposes =
    [
        "{client} booked this flight for a group of {pax} and isn't travelling with them.",
        "A group of {pax} for {dest}, booked by {client}; the coordinator stays on the ground.",
        "{client} sends a party of {pax} to {dest} and has arranged everything ahead.",
    ];

    /// <summary>
    /// The group tables are used instead of the per-type tables whenever the client books for a
    /// group.
    /// </summary>
    private static readonly string[] GroupArrivals =
    [
        "A coach meets the group at the FBO.",
        "Ground transport for the whole group waits at the FBO.",
    ];

    public static string Write(Trip trip, string originName, string destinationName, Client? client = null)
    {
        var people = trip.Pax;
        // The same index feeds both Pick calls, so purpose and arrival vary together. With three
        // purposes and two arrivals, an index of 7 picks purpose 1 and arrival 1.
        var b = StableIndex(trip.Id);
        // A company, when present, is folded into every {client} placeholder.
        var who = trip.ClientCompany is null
            ? trip.ClientName
            : $"{trip.ClientName} of {trip.ClientCompany}";
        // {pax} is written in invariant culture, so a head count never picks up local digit
        // grouping.
        var fill = (string s) => s.Replace("{client}", who)
            .Replace("{dest}", destinationName)
            .Replace("{pax}", trip.Pax.ToString(System.Globalization.CultureInfo.InvariantCulture));
        // Group wording depends only on the client argument. A call without it always gets the
        // individual wording.
        var group = client?.Profile.BooksForGroup ?? false;
        // The timing line shows a ready-from time only for a return trip that is not a deadline
        // job; otherwise it says "Depart when ready". The arrive-by part always uses the first
        // stop's destination and ArriveByUtc for leg 1.
        var lines = new List<string>
        {
            fill(Pick(group ? GroupPurposes : Purposes[trip.Type], b)),
            $"{people} passenger{(people == 1 ? "" : "s")}, {trip.OriginIcao} {originName} to {trip.DestinationIcao} {destinationName}, {trip.DistanceNm.ToString("N0", Us)} nm.",
            $"{(trip.ReturnOfTripId is not null && !trip.IsDeadlineJob ? $"{(group ? "The group is" : "The client's")} ready at {trip.OriginIcao} from {trip.DepartureWindowStartUtc.ToString("ddd dd MMM HH:mm", Us)}Z" : "Depart when ready")}; {(group ? "the group" : "the client")} must be in {Itinerary.Of(trip)[0].ToIcao} by {Itinerary.ArriveByUtc(trip, 1).ToString("ddd dd MMM HH:mm", Us)}Z.",
        };

        // Multi-leg trips replace the summary line with the route, then add one line for each stop
        // after the first.
        if (Itinerary.IsMultiLeg(trip))
        {
            // The route, then when the aircraft must be at each later stop.
            lines[1] = $"{people} passenger{(people == 1 ? "" : "s")}, a {Itinerary.Kind(trip)}: {Itinerary.Route(trip, " → ")}.";
            foreach (var stop in Itinerary.Of(trip).Skip(1))
            {
                // The window end is written as a time only and assumes the same day as the start.
                lines.Add($"From {stop.FromIcao}, wheels up between {stop.WindowStartUtc.ToString("ddd dd MMM HH:mm", Us)}Z and {stop.WindowEndUtc.ToString("HH:mm", Us)}Z: " +
                          $"the aircraft is there before {stop.WindowStartUtc.ToString("HH:mm", Us)}Z.");
            }
            if (trip.StandbyDays > 0)
            {
                lines.Add($"The aircraft and crew wait with {(group ? "the group" : "the client")} between legs ({trip.StandbyDays} standby day{(trip.StandbyDays == 1 ? "" : "s")}, billed).");
            }
        }

        // The positioning line appears when there is a reposition origin or any leg flown without
        // passengers.
        if (trip.RepositionFromIcao is not null || trip.Legs.Any(l => !l.IsOccupied))
        {
            lines.Add($"Position the aircraft to {trip.OriginIcao} first; that leg is unpaid.");
        }

        if (trip.IsWorkingFlight)
        {
            lines.Add("A working flight: the client needs Wi-Fi along the route, and pays more for it.");
        }

        if (!string.IsNullOrWhiteSpace(trip.SoftRequirements))
        {
            lines.Add($"The client would appreciate: {Cabin.CabinRequests.InASentence(trip.SoftRequirements)}.");
        }

        // The arrival sentence is always last.
        lines.Add(Pick(group ? GroupArrivals : Arrivals[trip.Type], b));
        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// StableIndex masks with int.MaxValue at every step, so the index is never negative and the
    /// modulo always lands inside the array. Guid bytes 1 then 2 would give 0*31+1=1, then
    /// 1*31+2=33.
    /// </summary>
    private static string Pick(string[] options, int index) => options[index % options.Length];

    /// <summary>A stable, well-spread number per trip: the same trip always reads the same way.</summary>
    private static int StableIndex(Guid id)
        => id.ToByteArray().Aggregate(0, (acc, by) => (acc * 31 + by) & int.MaxValue);
}
