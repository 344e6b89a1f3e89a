/*
 * Replays active analyst corrections over stored events. Apply sorts them by CreatedUtc then Id,
 * collects hidden Ids, and edits fixed events in place, so the caller's objects change. It then
 * filters out hidden rows and appends one manual event per Add correction. Targets finds a
 * correction's rows by Id, or by remembered name, day and airport once that Id is gone.
 */
using BelveRo.Core.Cabin;

namespace BelveRo.Core.Events;

/// <summary>One analyst decision about the stored calendar; every correction carries who and when.</summary>
public sealed class EventCorrection
{
    public Guid Id { get; set; }
    public EventCorrectionKind Kind { get; set; }
    /// <summary>What it acts on: a stored row’s Id, or a manual row’s (<c>Manual:{Id:N}</c>).</summary>
    public required string EventId { get; set; }
    /// <summary>The targeted row’s name, day and airport when the correction was made, to find it again if its Id changes.</summary>
    public string? WasName { get; set; }
    public DateOnly? WasDay { get; set; }
    public string? WasAirport { get; set; }
    public string? Name { get; set; }
    public string? AirportIcao { get; set; }
    public DateOnly? LocalDate { get; set; }
    public DateOnly? EndLocalDate { get; set; }
    public string? Tier { get; set; }
    public double? Importance { get; set; }
    public EventCategory? Category { get; set; }
    public string? League { get; set; }
    public string? Venue { get; set; }
    public string? City { get; set; }
    public string? Country { get; set; }
    public DateTime? StartUtc { get; set; }
    public string? Note { get; set; }
    public required string CreatedBy { get; set; }
    public DateTime CreatedUtc { get; set; }
    public string? RemovedBy { get; set; }
    public DateTime? RemovedUtc { get; set; }
    /// <summary>
    /// Stays active until RemovedUtc is set, whatever RemovedBy holds.
    /// </summary>
    public bool IsActive => RemovedUtc is null;
    /// <summary>A hide, an addition, or a fix that moves the day, the end day or the airport.</summary>
    public bool MovesOrRemoves => Kind != EventCorrectionKind.Fix || LocalDate != null || EndLocalDate != null || AirportIcao != null;
}

/// <summary>
/// Applies the analyst’s decisions to the stored calendar: hides, fixes and additions, taken oldest first
/// so the newest decision wins a clash. Removed corrections are ignored, so undoing a hide puts the row back.
/// </summary>
public static class EventCorrections
{
    /// <summary>
    /// The "N" format writes the Guid as 32 hex digits without hyphens. Manual recovers that part
    /// by slicing off the prefix.
    /// </summary>
    public static string ManualId(Guid correction) => $"Manual:{correction:N}";

    public static RealEvent Manual(EventCorrection c)
    {
        // With no LocalDate, the day of CreatedUtc is used.
        var day = c.LocalDate ?? DateOnly.FromDateTime(c.CreatedUtc);
        // SourceId drops the first seven characters of EventId, so EventId must be in ManualId
        // form. An end not after the day becomes null, and the default start is 18:00 UTC on that
        // day.
        return new()
        {
            Id = c.EventId,
            Source = "Manual",
            SourceId = c.EventId["Manual:".Length..],
            Name = c.Name ?? "Event",
            Category = c.Category ?? EventCategory.Show,
            League = c.League ?? "",
            LocalDate = day,
            EndLocalDate = c.EndLocalDate is { } e && e > day ? e : null,
            StartUtc = c.StartUtc ?? day.ToDateTime(new TimeOnly(18, 0), DateTimeKind.Utc),
            Venue = c.Venue, City = c.City, Country = c.Country, AirportIcao = c.AirportIcao,
            Importance = c.Importance ?? 0,
            FetchedUtc = c.CreatedUtc
        };
    }

    /// <summary>What a correction acts on: its row where that row still exists, otherwise the rows at the
    /// remembered airport within one day of the remembered day under the same or a similar name, so a
    /// re-fetched row whose day shifted by one is still caught.</summary>
    public static IEnumerable<RealEvent> Targets(EventCorrection c, IReadOnlyCollection<RealEvent> stored)
    {
        // Add corrections never act on stored rows.
        if (c.Kind == EventCorrectionKind.Add) return [];
        var own = stored.Where(e => e.Id == c.EventId).ToList();
        // An exact Id match wins and skips the similarity search.
        if (own.Count > 0) return own;
        // Without a remembered name and day there is nothing to match on.
        if (c.WasName is null || c.WasDay is not { } day) return [];
        // A day of 10 March matches rows dated 9 to 11 March. The airport comparison is ordinal,
        // so a null WasAirport matches only rows with no airport.
        return stored.Where(e => Math.Abs(e.LocalDate.DayNumber - day.DayNumber) <= 1 && e.AirportIcao == c.WasAirport &&
            (string.Equals(e.Name, c.WasName, StringComparison.OrdinalIgnoreCase) || EventRules.SimilarNames(e.Name, c.WasName)));
    }

    public static List<RealEvent> Apply(IReadOnlyCollection<RealEvent> stored, IEnumerable<EventCorrection> corrections)
    {
        // Ordering by Id breaks ties between corrections with the same CreatedUtc, so replay order
        // is repeatable.
        var ordered = corrections.Where(c => c.IsActive).OrderBy(c => c.CreatedUtc).ThenBy(c => c.Id).ToList();
        var hidden = new HashSet<string>(StringComparer.Ordinal);
        foreach (var c in ordered)
            switch (c.Kind)
            {
                // A Fix replayed on a hidden row still edits it, although the row is dropped
                // below.
                case EventCorrectionKind.Hide: foreach (var e in Targets(c, stored)) hidden.Add(e.Id); break;
                case EventCorrectionKind.Fix: foreach (var e in Targets(c, stored)) Fix(e, c); break;
            }
        // Hiding is applied after all fixes, so it holds whatever its order among them.
        var all = stored.Where(e => !hidden.Contains(e.Id)).ToList();
        foreach (var c in ordered.Where(c => c.Kind == EventCorrectionKind.Add))
            all.Add(Manual(c));
        return all;
    }

    private static void Fix(RealEvent e, EventCorrection c)
    {
        if (c.Name is not null) e.Name = c.Name;
        if (c.AirportIcao is not null) e.AirportIcao = c.AirportIcao;
        if (c.LocalDate is { } day)
        {
            // The shift is measured against the old LocalDate, so it must run before LocalDate is
            // replaced. For example, moving from the 10th to the 12th adds two days to StartUtc
            // and to the end.
            e.StartUtc = e.StartUtc.AddDays(day.DayNumber - e.LocalDate.DayNumber);
            // The end is shifted only when the correction does not set its own end.
            if (e.EndLocalDate is { } end && c.EndLocalDate is null) e.EndLocalDate = end.AddDays(day.DayNumber - e.LocalDate.DayNumber);
            e.LocalDate = day;
        }
        // An end not after the start day becomes null, leaving a single-day event.
        if (c.EndLocalDate is { } fixedEnd) e.EndLocalDate = fixedEnd > e.LocalDate ? fixedEnd : null;
        if (c.Importance is { } importance) e.Importance = importance;
    }
}
