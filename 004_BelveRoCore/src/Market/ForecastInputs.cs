namespace BelveRo.Core.Market;

using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;

/// <summary>Everything the pure forecasting function reads.</summary>
public sealed record ForecastInputs(
    string RegionId,
    RegionSize Size,
    double Longitude,
    string Country,
    int Companies,
    IReadOnlyList<double> SeasonProfile,
    IReadOnlySet<DateOnly> Holidays,
    IReadOnlyDictionary<DateOnly, string> HolidayNames,
    IReadOnlyList<ForecastEvent> Events,
    IReadOnlyDictionary<AircraftClass, int> History,
    IReadOnlyDictionary<AircraftClass, int> OpenBoard,
    IReadOnlyList<ForecastDate> Dates);
