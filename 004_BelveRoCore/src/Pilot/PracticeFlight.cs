/*
 * Prices an instructor's checkride trip and decides whether an aircraft can be ordered out for it.
 * Price clamps the distance, takes a one-way fare and one-way travel hours from Charters.Travel,
 * doubles both for the round trip, and adds the ride time. It then multiplies the hours by
 * HourlyUsd, which divides the captain's yearly pay by the configured working hours. Available,
 * Unavailable and InTheShop form one chain, in which the first reason found is the one shown.
 */
using System.Globalization;

namespace BelveRo.Core.Pilot;

/// <summary>
/// The invoice for a flight at your invitation: the captain's tickets out there and back, plus their wages
/// for every hour of travel and of the ride itself.
/// </summary>
public sealed record InstructorTrip(double DistanceNm, decimal FareUsd, double TravelHours, double Hours, decimal HourlyUsd, decimal HoursUsd)
{
    /// <summary>
    /// Only the two money fields are summed, because the travel and ride hours are already priced
    /// into HoursUsd.
    /// </summary>
    public decimal TotalUsd => FareUsd + HoursUsd;
}

public static class CheckrideAnywhere
{
    /// <summary>
    /// Priced off the table, through the travel options: a ticket out and one back, the travel hours both ways
    /// plus the ride, rounded to a tenth; the wages are the hourly times those hours, to the whole dollar.
    /// </summary>
    public static InstructorTrip Price(double distanceNm, bool sameRegion, decimal captainYearlyUsd, Charters.FreelanceOptions travel,
        CheckrideAnywhereOptions o)
    {
        // A negative distance is treated as zero before it reaches the fare and hour lookups.
        distanceNm = Math.Max(0, distanceNm);
        // Two tickets are bought, one each way.
        var dead = 2 * Charters.Travel.TicketUsd(distanceNm, travel);
        var travelHours = Charters.Travel.Hours(distanceNm, travel, sameRegion);
        // Only the travel is doubled, and negative ride hours count as zero. For example, travel
        // of 1.33 h and a ride of 1.5 h give 4.16, which rounds to 4.2 (a double midpoint rounds
        // to even).
        var hours = Math.Round(2 * travelHours + Math.Max(0, o.RideHours), 1);
        var hourly = HourlyUsd(captainYearlyUsd, o);
        // The hourly rate times the rounded hours gives the wages, rounded to the dollar with
        // halves going up. For example, 45.67 × 4.2 = 191.814, which becomes 192.
        var wages = Math.Round(hourly * (decimal)hours, 0, MidpointRounding.AwayFromZero);
        // The stored distance is rounded to the whole mile, but the fare and hours were worked
        // from the unrounded value, and TravelHours stays one way and unrounded.
        return new InstructorTrip(Math.Round(distanceNm), dead, travelHours, hours, hourly, wages);
    }

    /// <summary>The standing rule, on its own, for the book to show without the maths: what an hour of a captain is.</summary>
    public static decimal HourlyUsd(decimal captainYearlyUsd, CheckrideAnywhereOptions o) =>
        captainYearlyUsd > 0 && o.WorkHoursPerYear > 0
            ? Math.Round(captainYearlyUsd / (decimal)o.WorkHoursPerYear, 2, MidpointRounding.AwayFromZero) : 0;

    /// <summary>Whether a field is one a pattern ride from a school can touch down on: a hard runway with an end on it.</summary>
    public static bool FieldFits(IEnumerable<Domain.Runway>? runways, IReadOnlyCollection<int> hardSurfaceCodes) =>
        runways is not null && PatternRide.Ends(runways, hardSurfaceCodes).Any(e => e.Hard);

    /// <summary>Whether an aircraft can be ordered out: nothing in <see cref="Unavailable"/> holds it back.</summary>
    public static bool Available(Domain.Aircraft a, bool withCrew, DateTime nowUtc) => Unavailable(a, withCrew, nowUtc) is null;

    /// <summary>The read of an aircraft in the shop until <paramref name="untilUtc"/> (UTC), shared with the fleet so both say it one way.</summary>
    public static string InTheShop(Domain.Aircraft a, DateTime untilUtc) =>
        string.Create(CultureInfo.InvariantCulture, $"{a.Registration} is in maintenance until {untilUtc:MMM d, HH:mm}Z.");

    /// <summary>
    /// The checks run in order and the first match wins. An aircraft that is both flying and in
    /// maintenance reads as flying. Maintenance blocks only while its end is after nowUtc. withCrew
    /// matters only when nothing else applies. Null means the aircraft can be booked.
    /// </summary>
    public static string? Unavailable(Domain.Aircraft a, bool withCrew, DateTime nowUtc) =>
        a.IsOnItsWay(nowUtc) ? $"{a.Registration} is on its way to {a.LocationIcao}: book it once it's there."
        : a.InFlightSinceUtc is not null ? $"{a.Registration} is flying: book it once it's parked."
        : a.InMaintenanceUntilUtc is { } u && u > nowUtc ? InTheShop(a, u)
        : a.RentedOutTo is not null ? $"{a.Registration} is rented out until it's back."
        : a.Tenure == Domain.AircraftTenure.Managed ? $"{a.Registration} is a client's: fly the checkride in one of yours."
        : withCrew ? $"{a.Registration} is with a crew on its trip until it's back."
        : null;
}
