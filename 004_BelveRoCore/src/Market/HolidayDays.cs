/*
 * Holds a country's public holiday dates as a set, and carries its school-break calendar and its
 * cultural spans alongside.
 */
namespace BelveRo.Core.Market;

/// <summary>A country's public holidays, with its school breaks and cultural periods and festivals.</summary>
public sealed class HolidayDays : HashSet<DateOnly>
{
    public HolidayDays(IEnumerable<DateOnly> holidays, SchoolBreakCalendar? school,
                       IReadOnlyList<CultureSpan>? periods = null, IReadOnlyList<CultureSpan>? festivals = null)
        : base(holidays)
    {
        // An empty calendar is stored as null, so callers need only a null test. Missing span
        // lists become empty lists, so those lists are never null.
        School = school is { IsEmpty: false } ? school : null;
        Periods = periods ?? [];
        Festivals = festivals ?? [];
    }

    public IReadOnlyList<CultureSpan> Periods { get; }

    public IReadOnlyList<CultureSpan> Festivals { get; }

    /// <summary><c>null</c> where there are no school breaks.</summary>
    public SchoolBreakCalendar? School { get; }
}
