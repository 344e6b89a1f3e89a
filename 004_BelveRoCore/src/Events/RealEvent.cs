/*
 * Holds one catalog event as data: its identity, its category and league, a UTC start with an
 * inclusive local day span, location fields, the playing sides, and the airport code that places
 * it. EventTrips considers an event only when its AirportIcao is set and known, and uses StartUtc,
 * LocalDate and LastDay for timing.
 */
namespace BelveRo.Core.Events;

/// <summary>A real-world event from the WSS catalog (GDD 2.8): enough to anchor it to a city for pull.</summary>
public sealed class RealEvent
{
    public required string Id { get; set; }
    public required string Source { get; set; }
    public required string SourceId { get; set; }
    public EventCategory Category { get; set; }

    /// <summary>The catalog's pull league — a sport's competition, a conference's tier; empty when none applies.</summary>
    public string League { get; set; } = "";

    public required string Name { get; set; }

    /// <summary>UTC start of the event (GDD 2.8.1); its day is <see cref="LocalDate"/>.</summary>
    public DateTime StartUtc { get; set; }

    /// <summary>
    /// Together with LastDay, this gives the inclusive day count that LastDayStart caps with
    /// MaxDays.
    /// </summary>
    public DateOnly LocalDate { get; set; }

    /// <summary>Last day, inclusive, when the event runs over more than one (GDD 2.8.1); null = a single day.</summary>
    public DateOnly? EndLocalDate { get; set; }

    /// <summary>The last day of the event — <see cref="LocalDate"/> for a single-day one.</summary>
    public DateOnly LastDay => EndLocalDate ?? LocalDate;

    public string? Venue { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public double? Latitude { get; set; }
    public double? Longitude { get; set; }

    public string? HomeTeam { get; set; }
    public string? AwayTeam { get; set; }
    public string? Stage { get; set; }
    public double Importance { get; set; }
    /// <summary>
    /// Key into the airports table; when it is null, the event is never a trip candidate.
    /// </summary>
    public string? AirportIcao { get; set; }
    public DateTime FetchedUtc { get; set; }
}
