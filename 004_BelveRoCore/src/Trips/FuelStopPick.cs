/*
 * Finds and checks fuel stops for a flight between two airports. Candidates keeps airports with a
 * long enough hard runway that lie within the aircraft's nonstop reach of both ends, and ranks
 * them by added distance. Refusal checks one chosen airport in a fixed order and returns the first
 * reason it fails. BlockHours times a chain of legs, Warnings turns a chosen stop's costs into
 * messages, and Moved rebuilds the semicolon-separated stop list. All members are static and share
 * no state.
 */
using System.Globalization;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Trips;

/// An airport that could take a fuel stop between two airports: how much longer the flight gets,
/// the leg in, the leg out, and the airport's longest hard runway.
public sealed record FuelStopCandidate(
    string Icao,
    string Name,
    double DetourNm,
    double InNm,
    double OutNm,
    double RunwayFt);

public static class FuelStopPick
{
    /// The runway the aircraft needs — the longer of its takeoff and landing distances.
    public static double RunwayFt(AircraftType type) =>
        Math.Max(type.TakeoffFt ?? 0, type.LandingFt ?? 0);

    /// Up to max airports within nonstop reach of both ends and with a long enough runway, by how
    /// much longer the flight would be going through them — the shortest detour first, a longer
    /// runway as the tie-break.
    public static IReadOnlyList<FuelStopCandidate> Candidates(
        DestinationAirport before, DestinationAirport after,
        IEnumerable<DestinationAirport> airports, AircraftType type, FuelStopOptions o,
        int max = 40)
    {
        // When no nonstop reach comes back, the pattern below fails and the list is empty.
        var reach = FuelStops.NonstopNm(type, o);
        if (reach is not { } radius) return Array.Empty<FuelStopCandidate>();

        var through = GeoMath.DistanceNm(before.Latitude, before.Longitude, after.Latitude, after.Longitude);
        // The floor of 1 ft keeps out airports with a zero runway length, even when the type has
        // no takeoff or landing figures.
        var need = Math.Max(1, RunwayFt(type));
        var candidates = new List<FuelStopCandidate>();
        foreach (var airport in airports)
        {
            // The two ends of the flight are never offered as their own fuel stop.
            if (airport.Icao == before.Icao || airport.Icao == after.Icao) continue;
            if (airport.LongestHardRunwayFt < need) continue;
            // A cheap filter before the great-circle maths: a degree of latitude is about 60 nm,
            // so at a 600 nm radius an airport 11° of latitude away (660 nm) is dropped.
            if (Math.Abs(airport.Latitude - before.Latitude) * 60.0 > radius) continue;

            var detour = GeoMath.DistanceNm(before.Latitude, before.Longitude,
                airport.Latitude, airport.Longitude);
            if (detour > radius) continue;

            var onward = GeoMath.DistanceNm(airport.Latitude, airport.Longitude,
                after.Latitude, after.Longitude);
            if (onward > radius) continue;

            // The detour is the added distance. With 300 nm direct, 180 nm in and 160 nm out, it
            // is 40 nm.
            candidates.Add(new FuelStopCandidate(
                airport.Icao, airport.Name,
                Math.Round(detour + onward - through),
                Math.Round(detour), Math.Round(onward),
                airport.LongestHardRunwayFt));
        }
        // Ties on the rounded detour go to the longer runway.
        return [.. candidates
            .OrderBy(c => c.DetourNm)
            .ThenByDescending(c => c.RunwayFt)
            // only as many as fit the page — the nearest by detour.
            .Take(max)];
    }

    /// Why an airport cannot take the stop, or null when it can.
    public static string Refusal(
        string icao, DestinationAirport picked,
        DestinationAirport before, DestinationAirport after,
        AircraftType type, FuelStopOptions o, bool fuelOnSale, bool closed)
    {
        // A null airport means the typed ICAO code did not match a known airport.
        if (picked == null) return icao + ": not an airport we know.";

        // The reach checks are skipped when the reach is unknown, so only the runway, fuel and
        // closed checks apply.
        if (FuelStops.NonstopNm(type, o) is { } reach)
        {
            var far = GeoMath.DistanceNm(before.Latitude, before.Longitude,
                picked.Latitude, picked.Longitude);
            if (far > reach) return Past(before.Icao, picked.Icao, far, reach);
            var onward = GeoMath.DistanceNm(picked.Latitude, picked.Longitude,
                after.Latitude, after.Longitude);
            if (onward > reach) return Past(picked.Icao, after.Icao, onward, reach);
        }

        var need = RunwayFt(type);
        // This is the same 1 ft floor as in Candidates, but the message shows the unfloored need.
        if (picked.LongestHardRunwayFt < Math.Max(1, need))
            return picked.Icao + ": runway " +
                   picked.LongestHardRunwayFt.ToString("N0", CultureInfo.InvariantCulture) +
                   " ft, needs " + need.ToString("N0", CultureInfo.InvariantCulture) + " ft.";
        // The checks run in order, so an airport with both no fuel and a closure reports only the
        // fuel.
        if (!fuelOnSale) return picked.Icao + ": no fuel on sale.";
        if (closed) return picked.Icao + ": closed at that time.";
        return null;
    }

    private static string Past(string from, string to, double nm, double reach) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{from} → {to}: {nm:N0} nm, past its {reach:N0} nm.");

    /// Block time along a chain of airports: each leg at cruise speed, scaled by the distance
    /// factor, plus the taxi-and-climb allowance per leg.
    public static double BlockHours(
        IReadOnlyList<DestinationAirport> chain, double cruiseKtas, BlockTimeOptions blockTime)
    {
        double hours = 0;
        // The loop starts at the second airport, so a chain of fewer than two gives 0 hours. A 300
        // nm leg at 150 kt, with factor 1.1 and a 0.2 h allowance, takes 2 × 1.1 + 0.2 = 2.4 h.
        for (var i = 1; i < chain.Count; i += 1)
            hours += GeoMath.DistanceNm(chain[i - 1].Latitude, chain[i - 1].Longitude,
                         chain[i].Latitude, chain[i].Longitude) / Math.Max(1, cruiseKtas)
                     * blockTime.DistanceFactor + blockTime.TaxiClimbAllowanceHours;
        return hours;
    }

    /// What a chosen stop costs: added block time, a late arrival, customs, and fuel dearer than
    /// the suggested price.
    public static IReadOnlyList<string> Warnings(
        double addedMinutes, bool late, DateTime? arriveByUtc, bool customs, string icao,
        decimal? fuelPerGal, decimal? suggestedFuelPerGal)
    {
        var warnings = new List<string>();
        // Added time under a minute gives no warning. The "0" format rounds to whole minutes.
        if (addedMinutes >= 1) warnings.Add($"+{addedMinutes:0} min block time.");
        // A late flag without an arrive-by time adds nothing.
        if (late && arriveByUtc is { } by) warnings.Add(
            string.Create(CultureInfo.InvariantCulture, $"Lands after {by:HH:mm}Z, late."));
        if (customs) warnings.Add("Customs at " + icao + ", billed to you.");
        // The fuel warning needs both prices known and the stop's price strictly higher.
        if (fuelPerGal is { } price && suggestedFuelPerGal is { } suggested && price > suggested)
            warnings.Add(string.Create(CultureInfo.InvariantCulture,
                $"Fuel ${price:0.00}/gal, ${price - suggested:0.00} more."));
        return warnings;
    }

    /// The stop list with the one at index replaced by icao, joined by semicolons.
    public static string Moved(IReadOnlyList<string> stops, int index, string icao) =>
        string.Join(';', stops.Select((s, i) => i == index ? icao : s));

}

/// <summary>
/// Its distances are measured from the departure and to the destination, not as a detour.
/// </summary>
public sealed record FuelStopOffer(
    string Icao,
    string Name,
    double FromDepartureNm,
    double ToDestinationNm,
    double RunwayFt);
