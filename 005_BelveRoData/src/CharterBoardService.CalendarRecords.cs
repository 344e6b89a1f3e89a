/*
 * Declares the record shapes CharterBoardService holds: holiday calendars, country lists for a
 * day, kept demand settings, and the inputs for rating one destination field.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>
    /// Holiday dates keyed by country, stamped with the UTC time they were read.
    /// </summary>
    private sealed record HolidayCalendar(DateTime ReadUtc, IReadOnlyDictionary<string, IReadOnlySet<DateOnly>> ByCountry);

    // The scheduled world for a day.
    internal sealed record StatesWorld(DateOnly Day, IReadOnlyList<RealEvent> Events, IReadOnlyList<RealEvent> Schedule);
    private sealed record OpenHolidaysCountries(DateTime Day, IReadOnlySet<string> Countries);
    private sealed record DemandKept(IReadOnlyList<AirportDemandWeight> Rows, bool Adsb, double Band, bool Lowers, DemandMap Map);

    /// <summary>
    /// Demand defaults to null, so callers without demand settings can leave it out.
    /// </summary>
    public sealed record FieldInputs(DestinationAirport Curated, IReadOnlySet<string> Characters, double InSeasonFactor,
        IReadOnlyList<Institution> Institutions, IReadOnlyList<Team> Teams, Region Region, double[] SeasonProfile,
        (int, int, double, bool)? Demand = null);
}
