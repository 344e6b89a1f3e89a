/*
 * Reads two CSV tables. Each calendar row becomes a RealEvent whose Id is built from its name and
 * start year, and the venue list becomes a lookup from normalised venue name to airport ICAO.
 * Parse throws on an unknown category, while ParseVenues silently drops incomplete rows.
 */
using BelveRo.Core.Cabin;
using BelveRo.Core.Seed;

namespace BelveRo.Core.Events;

/// <summary>
/// Loads the hand-maintained real-event calendar: one event per row, with its category, dates, place
/// and importance.
/// </summary>
public static class EventCalendar
{
    /// <summary>None of these events has a known start time, so each is placed at this UTC time of its first day.</summary>
    public static readonly TimeOnly CalendarStart = new(15, 0);

    public static List<RealEvent> Parse(TextReader reader)
    {
        var events = new List<RealEvent>();
        var rows = CsvTable.Read(reader, "Event calendar");
        foreach (var row in rows.Rows)
        {
            var name = row.Required("Name");
            var start = row.Date("Start");
            var end = row.Date("End");
            // The name plus the start year, e.g. "Open" starting in 2026 gives "Open-2026". Two
            // rows with the same name in one year therefore get the same Id.
            var sourceId = $"{name}-{start:yyyy}";
            // A one-day event gets a null EndLocalDate, blank Stage and AirportIcao become null,
            // and an unknown category throws a FormatException naming the row's line.
            events.Add(new()
            {
                Id = $"Calendar:{sourceId}",
                Source = "Calendar",
                SourceId = sourceId,
                Category = EnumNames.TryParse<EventCategory>(row.Required("Category"), out var category) ? category : throw new FormatException($"Event calendar line {row.Line}: unknown category \"{row.Get("Category")}\"."),
                League = row.Get("League"),
                Name = name,
                StartUtc = start.ToDateTime(CalendarStart, DateTimeKind.Utc),
                LocalDate = start,
                EndLocalDate = end != start ? end : null,
                City = row.Get("City"),
                Country = row.Get("Country"),
                Stage = row.Get("Stage") is { Length: > 0 } s ? s : null,
                AirportIcao = row.Get("AirportIcao") is { Length: > 0 } i ? i.ToUpperInvariant() : null,
                Importance = row.Double("Importance")
            });
        }
        return events;
    }

    /// <summary>
    /// Named venues and their airports, keyed by the normalised venue name; the first row for a venue wins.
    /// </summary>
    public static Dictionary<string, string> ParseVenues(TextReader reader)
    {
        var rows = CsvTable.Read(reader, "Venues");
        // The ICAO is uppercased, rows missing either field are dropped, and DistinctBy keeps the
        // first row for each key.
        return rows.Rows
            .Select(r => (Key: EventRules.Key(r.Get("Venue")), Icao: r.Get("AirportIcao").ToUpperInvariant()))
            .Where(x => x.Key.Length > 0 && x.Icao.Length > 0)
            .DistinctBy(x => x.Key).ToDictionary(x => x.Key, x => x.Icao);
    }
}
