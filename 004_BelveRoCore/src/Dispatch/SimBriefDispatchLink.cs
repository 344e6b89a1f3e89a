/*
 * Builds a SimBrief custom-dispatch URL for one trip leg from the aircraft, its type, the airline
 * code and the current UTC time. Passengers, PlannedDeparture and StaticId each supply one query
 * value and are public so other code can read the same numbers.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Dispatch;

/// <summary>The SimBrief deep link fed from a leg.</summary>
public static class SimBriefDispatchLink
{
    public const string BaseUrl = "https://dispatch.simbrief.com/options/custom";

    public static string Build(Trip trip, TripLeg leg, Aircraft jet, AircraftType jetType,
        string airlineCode, DateTime nowUtc, double? bagsKg = null, int reliefPilots = 0)
    {
        // The departure date, hour and minute below are taken straight from this UTC time.
        var dep = PlannedDeparture(trip, leg, nowUtc);
        // The pax value counts heads on board: 4 trip passengers on an occupied leg, plus 2 for a
        // copilot, plus 1 relief pilot gives 7. A negative relief count adds nothing.
        var fields = new List<(string, string)>
        {
            ("orig", leg.FromIcao),
            ("dest", leg.ToIcao),
            ("type", jetType.Icao),
            ("reg", jet.Registration),
            ("callsign", FlightNumbers.Callsign(airlineCode, leg.FlightNumber, jet.Registration)),
            ("pax", Passengers(trip, leg, jetType, reliefPilots).ToString(CultureInfo.InvariantCulture)),
            ("date", dep.ToString("ddMMMyy", CultureInfo.InvariantCulture).ToUpperInvariant()),
            ("deph", dep.Hour.ToString(CultureInfo.InvariantCulture)),
            ("depm", dep.Minute.ToString("00", CultureInfo.InvariantCulture)),
            ("units", "LBS"),
            ("static_id", StaticId(leg)),
        };
        // An airline the simulator cannot book is left empty.
        if (FlightNumbers.IsValidAirlineCode(airlineCode)) fields.Add(("airline", airlineCode));
        // A flight number that fails validation is left out, just like the airline code.
        if (FlightNumbers.IsValidFlightNumber(leg.FlightNumber)) fields.Add(("fltnum", leg.FlightNumber));
        // Cargo is only sent when a baggage weight was given and the leg carries passengers.
        if (bagsKg is { } kg && leg.IsOccupied)
            fields.Add(("cargo", Trips.Luggage.SimBriefCargo(kg)));
        // Only the values are percent-escaped; the keys are fixed ASCII names.
        return BaseUrl + "?" + string.Join("&",
            fields.Select(f => $"{f.Item1}={Uri.EscapeDataString(f.Item2)}"));
    }

    /// <summary>
    /// Heads on board for SimBrief: on a leg with passengers the trip
    /// has them, on an empty leg none. A second pilot counts when the trip
    /// has a copilot or the type needs a first officer, plus any relief
    /// pilots.
    /// </summary>
    public static int Passengers(Trip trip, TripLeg leg, Domain.AircraftType jetType,
        int reliefPilots = 0) =>
        (leg.IsOccupied ? trip.Pax : 0) +
        (trip.CopilotId is not null || Crew.CrewRules.NeedsFirstOfficer(jetType) ? 2 : 1) +
        Math.Max(0, reliefPilots);

    /// <summary>
    /// The ready time, no sooner than half an hour from now, rounded up to
    /// five minutes.
    /// </summary>
    public static DateTime PlannedDeparture(Trip trip, TripLeg leg, DateTime nowUtc)
    {
        // For example, with now at 10:07, ready is 10:37. A leg ready at 10:20 is earlier, so
        // 10:37 is kept and then rounded up to 10:40. A null ready time also falls back to now
        // plus 30 minutes.
        var ready = nowUtc.AddMinutes(30);
        return TimeRounding.Up(TripRules.ReadyFromUtc(trip, leg) is { } r && r > ready ? r : ready,
            TimeSpan.FromMinutes(5));
    }

    /// <summary>
    /// The "N" format gives 32 hex digits with no dashes; the first 12 are kept and uppercased, so
    /// the same leg always gets the same id.
    /// </summary>
    public static string StaticId(TripLeg leg) =>
        "WMC_" + leg.Id.ToString("N")[..12].ToUpperInvariant();
}
