/*
 * Settings objects with public setters and defaults, so a configuration section only needs the
 * keys it changes. ForecastOptions carries the switch, panel sizes, cache interval and reason
 * limits, and nests ForecastClassGroup entries that each give a key and a display name to a list
 * of class ids.
 */
namespace BelveRo.Core.Market;

/// Settings for the seat forecast, read from the "Forecast" section; there is no forecast
/// until it is enabled.
public sealed class ForecastOptions
{
    /// <summary>
    /// One shared constant for the section's key, so reading code and this class cannot disagree on
    /// it.
    /// </summary>
    public const string SectionName = "Forecast";

    /// Until it is turned on, there is no forecast.
    public bool Enabled { get; set; }

    public double PriorJobs { get; set; }

    /// The days ahead the panel covers.
    public int Days { get; set; } = 7;

    /// The bands' edges in USD.
    public List<double> BandEdges { get; set; } = [];

    /// The class groups, each with its own class ids.
    public List<ForecastClassGroup> ClassGroups { get; set; } = [];

    /// Optional per-event priors on a group's class sizes (event id → group key → weights).
    public Dictionary<string, Dictionary<string, double>> EventClassShares { get; set; } = new();

    /// The most regions the panel shows.
    public int MaxRegions { get; set; } = 10;

    /// How often the feed is re-read, in minutes.
    public double CacheMinutes { get; set; } = 60;

    /// The history panel's window, in days.
    public int HistoryDays { get; set; } = 28;

    /// The most reasons shown per cell's occupancy forecast, so hovers stay readable.
    public int MaxReasons { get; set; } = 3;

    /// Seasonality earns a reason line only when it moves occupancy by at least this
    /// percent — percents under it are rounding, not reasons.
    public double ReasonFromPercent { get; set; } = 5;
}

/// A named group of classes: a Key to match results against, a display Name, and the
/// class ids it covers.
public sealed class ForecastClassGroup
{
    /// <summary>
    /// Defaults to empty, so a group without a configured key matches results by the empty string.
    /// </summary>
    public string Key { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Starts empty, so a group given no classes covers none.
    /// </summary>
    public List<string> Classes { get; set; } = [];
}
