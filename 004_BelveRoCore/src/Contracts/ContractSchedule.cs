/*
 * Converts weekly local-time slots into dated UTC departures, and plans charter flights to away
 * matches and back home. Local time is derived from longitude at 15 degrees per hour, so ToUtc and
 * ToLocal are inverses apart from minute rounding. Weekly expands every slot over a run of weeks
 * starting from a Monday. RoadTrips walks the matches in start order and tracks where the team is
 * and when it is free, so that it can chain close away matches into one trip. The remaining
 * helpers save and load slots as JSON and format day lists and clock times.
 */
using System.Text.Json;

namespace BelveRo.Core.Contracts;

/// <summary>
/// A recurring slot: "fly FromIcao→ToIcao every Tuesday at 08:15 local time". Day is a
/// DayOfWeek so "once a week" is literal, and LocalMinutes is where the aircraft is and
/// what the charterer dials, not UTC, because the customer thinks in their own clock.
/// Longitude is the anchor that turns that wall clock into a real instant.
/// </summary>
public sealed record ContractSlot(
    DayOfWeek Day, int LocalMinutes, string FromIcao, string ToIcao, double Longitude);

/// <summary>One flight the generated contract will position.</summary>
public sealed record PlannedLeg(
    string FromIcao, string ToIcao, DateTime DepartsUtc,
    string? EventId = null, string? EventName = null);

/// <summary>One match of the team, with its venue airport if known.</summary>
public sealed record TeamGame(
    string EventId, string Name, DateTime StartUtc, bool Home, string? VenueIcao);

/// <summary>
/// Turns recurring slots and match lists into concrete flights. Every slot carries its
/// longitude, because the time it repeats at is in its own local time.
/// </summary>
public static class ContractSchedule
{
    /// <summary>
    /// Used for both ToJson and SlotsFromJson, so slots are read with the same settings they were
    /// written with.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new()
    {
        WriteIndented = false
    };
    public static DateTime ToUtc(DateOnly localDate, int localMinutes, double longitude)
    {
        // Minutes carry through midnight: 23:30 pushed by +3h becomes 26:30,
        // which AddMinutes turns into 02:30 the next day, not an error.
        var local = localDate.ToDateTime(TimeOnly.MinValue, DateTimeKind.Utc)
            .AddMinutes(localMinutes);
        // The offset is longitude / 15 hours, east positive. For example, at longitude 30, local
        // 08:15 becomes 06:15 UTC, and at -75, local 08:00 becomes 13:00 UTC.
        return local.AddHours(-longitude / 15.0);
    }

    public static (DateOnly date, int localMinutes) ToLocal(DateTime utc, double longitude)
    {
        // Applies the reverse shift of ToUtc. The minutes are rounded to the nearest whole minute,
        // so fractional offsets from longitude do not leave seconds.
        var local = utc.AddHours(longitude / 15.0);
        return (DateOnly.FromDateTime(local), (int)Math.Round(local.TimeOfDay.TotalMinutes));
    }

    /// <summary>
    /// Adds 0 to 6 days. A Wednesday (3) gives (1 - 3 + 7) % 7 = 5 days to the next Monday, a
    /// Monday gives 0, and a Sunday gives 1.
    /// </summary>
    public static DateOnly MondayOnOrAfter(DateOnly day)
        => day.AddDays(((1 - (int)day.DayOfWeek) + 7) % 7);

    /// <summary>Monday-based so the result sorts cleanly into a week.</summary>
    public static int DayInWeek(DayOfWeek day) => ((int)day + 6) % 7;

    /// <summary>
    /// A fixed repeat, written out for as many weeks as asked for.
    /// </summary>
    public static IReadOnlyList<PlannedLeg> Weekly(
        IReadOnlyList<ContractSlot> slots, DateOnly firstMonday, int weeks)
    {
        var legs = new List<PlannedLeg>();
        for (var w = 0; w < weeks; w++)
        {
            foreach (var slot in slots)
            {
                // The date is offset from firstMonday, so firstMonday must be a Monday for each
                // slot to land on its own weekday. Once converted, the UTC instant may fall on the
                // day before or after.
                var date = firstMonday.AddDays(w * 7 + DayInWeek(slot.Day));
                legs.Add(new PlannedLeg(
                    slot.FromIcao, slot.ToIcao,
                    ToUtc(date, slot.LocalMinutes, slot.Longitude)));
            }
        }
        // Sorting merges the weeks and slots into one timeline. If weeks is zero or less, the
        // result is empty.
        return legs.OrderBy(l => l.DepartsUtc).ToList();
    }

    /// <summary>
    /// Trip positioning for an irregular schedule: for each away match, fly to its venue
    /// in time and come home after. Away matches close enough together are flown as one
    /// road trip without going home between them.
    /// </summary>
    public static IReadOnlyList<PlannedLeg> RoadTrips(
        string homeIcao, IReadOnlyList<TeamGame> games,
        Func<string, string, double?> blockHours,
        double arriveBeforeHours, double leaveAfterHours, double roadTripMaxGapDays)
    {
        // `at` and `free` are shared with GoHome and record where the team is and when it may
        // leave.
        var quarter = BelveRo.Core.Trips.TimeRounding.Quarter;
        var legs = new List<PlannedLeg>();
        var sorted = games.OrderBy(g => g.StartUtc).ToList();
        var at = homeIcao;
        DateTime? free = null;

        void GoHome()
        {
            // GoHome does nothing when the team is already home, when no free time has been set
            // yet, or when no block time is known back home. In that last case the team stays
            // where it is.
            if (at == homeIcao || free is not { } left ||
                blockHours(at, homeIcao) is not double back)
                return;
            // Leave once free, rounded up to the next quarter.
            legs.Add(new PlannedLeg(at, homeIcao,
                BelveRo.Core.Trips.TimeRounding.Up(left, quarter)));
            at = homeIcao;
        }

        for (var i = 0; i < sorted.Count; i++)
        {
            var game = sorted[i];
            // A home match, or one with no venue away from home: be at home for it.
            if (game.Home || game.VenueIcao == null || game.VenueIcao == homeIcao)
            { GoHome(); continue; }
            var venue = game.VenueIcao;

            // Already on site (last match wrapped up here): no outbound, just schedule around.
            if (venue != at)
            {
                // If no block time is known for the route, the match is skipped and the position
                // is left unchanged.
                if (blockHours(at, venue) is not double block) continue;
                // Arrive the given time before the start, rounded down to a quarter.
                var depart = BelveRo.Core.Trips.TimeRounding.Down(
                    game.StartUtc.AddHours(-arriveBeforeHours - block), quarter);
                // Crowding the previous match: leave the moment it's over.
                if (free is { } busyTill && depart < busyTill)
                    depart = BelveRo.Core.Trips.TimeRounding.Up(busyTill, quarter);
                // For example, a start at 19:00 with 2 hours before and a 1.5-hour block departs
                // at 15:30. If the team is only free at 17:00, it would land at 18:30 and still
                // fly. Any later and it would miss the start, so the match is skipped.
                if (depart.AddHours(block) > game.StartUtc) continue;       // would land after the start
                legs.Add(new PlannedLeg(at, venue, depart, game.EventId, game.Name));
                at = venue;
            }
            // This is set even when the team was already on site, so the next departure waits for
            // this match to end.
            free = game.StartUtc.AddHours(leaveAfterHours);

            // Next away match soon enough: stay on the road instead of going home.
            var next = i + 1 < sorted.Count ? sorted[i + 1] : null;
            // The chain is kept only for a following match that is not a home match and starts
            // within roadTripMaxGapDays. A following away match with no venue leads to the flight
            // home on its own iteration.
            if (next is not null && !next.Home &&
                (next.StartUtc - game.StartUtc).TotalDays <= roadTripMaxGapDays) continue;
            GoHome();
        }
        // Flies home after the last match when it ended a road trip.
        GoHome();
        return legs;
    }

    public static string ToJson(IReadOnlyList<ContractSlot> slots) => JsonSerializer.Serialize(slots, Json);

    /// <summary>
    /// Null, empty, and a literal JSON null all give an empty list.
    /// </summary>
    public static IReadOnlyList<ContractSlot> SlotsFromJson(string? json)
        => string.IsNullOrEmpty(json)
               ? new List<ContractSlot>()
               : JsonSerializer.Deserialize<List<ContractSlot>>(json, Json)
                 ?? new List<ContractSlot>();

    public static string Days(IEnumerable<DayOfWeek> days)
    {
        // Removes duplicates and orders the days from Monday. For example, Friday, Monday,
        // Wednesday gives "Mondays, Wednesdays and Fridays", one day gives just that day, and none
        // gives "".
        var ordered = days.Distinct().OrderBy(DayInWeek).Select(d => d + "s").ToList();
        return ordered.Count switch
        {
            0 => "",
            1 => ordered[0],
            _ => string.Join(", ", ordered.Take(ordered.Count - 1)) + " and " + ordered[^1],
        };
    }

    /// <summary>
    /// Hours wrap at 24, so 1530 minutes gives "01:30".
    /// </summary>
    public static string Clock(int minutes) => $"{minutes / 60 % 24:00}:{minutes % 60:00}";
}
