/*
 * Records one claimed event parking slot for a trip, company, airport, FBO, arrival day and event.
 * It also computes how many slots a day offers and how many competitors already hold. Capacity
 * reads the airport-tier table, and NpcTaken scales that capacity by a fill share that is full
 * near the event's start and half otherwise. A seeded spread keyed on FBO, event and day keeps the
 * share the same each time the same day is asked about.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;

namespace BelveRo.Core.Events;

/// <summary>A parking slot claimed at an airport’s FBO for a trip to an event, on the arrival day.</summary>
public sealed class EventSlot : Entity
{
    public Guid TripId { get; set; }

    /// <summary>The company the slot is claimed for.</summary>
    public Guid CompanyId { get; set; }
    public required string AirportIcao { get; set; }
    public required string FboId { get; set; }

    /// <summary>The arrival day.</summary>
    public DateOnly Day { get; set; }
    public required string EventId { get; set; }
}

/// <summary>Event slots at destination airports: capacity by airport tier, with a seeded share taken by competitor (NPC) charters.</summary>
public static class EventSlots
{
    /// <summary>The arrival day a slot is claimed under: the date of the arrival time as given (UTC).</summary>
    public static DateOnly Day(DateTime arrivalUtc) => DateOnly.FromDateTime(arrivalUtc);

    /// <summary>Event slots per arrival day at an airport of this tier (a missing tier reads as regional); 0 when the table has no entry for it.</summary>
    public static int Capacity(AirportTier? tier, EventCrowdOptions o) =>
        o.SlotsPerDayByAirportTier.TryGetValue((tier ?? AirportTier.Regional).ToString(), out var s) ? Math.Max(0, s) : 0;

    /// <summary>The seeded competitor share of the slots this day (fbo : event : day keeps it stable): the full fill share on the event’s start day and the day before, half of it on other days, spread by the configured percentage.</summary>
    public static int NpcTaken(string fboId, DateOnly day, EventCrowd crowd, int capacity, EventCrowdOptions o)
    {
        // Also protects the clamp below, whose upper bound would otherwise fall under its lower
        // bound.
        if (capacity <= 0) return 0;
        var start = DateOnly.FromDateTime(crowd.Event.StartUtc);
        // Both dates are UTC calendar dates, matching Day.
        var near = day == start || day == start.AddDays(-1);
        // Example: with a fill of 40%, a spread of 20% and a seeded draw of +0.1 on a near day, p
        // = 0.4 × 1 × 1.1 = 0.44, so 10 slots give 4.4, rounded to 4 taken. On a far day, p =
        // 0.22, which gives 2.
        decimal p = (decimal)crowd.Rules.NpcFillPercent / 100 * (near ? 1m : 0.5m)
                    * (1 + Seeded.Range($"{fboId}:{crowd.Event.Id}:{day:yyyyMMdd}:fill", -(decimal)o.NpcFillSpreadPercent / 100, (decimal)o.NpcFillSpreadPercent / 100));
        // Rounds half away from zero, then clamps to 0 through capacity, so a large spread can
        // never take more slots than exist or a negative number.
        return Math.Clamp((int)Math.Round(capacity * p, MidpointRounding.AwayFromZero), 0, capacity);
    }

    public static string Full(EventCrowd crowd) => $"Full for {crowd.Name}";
}
