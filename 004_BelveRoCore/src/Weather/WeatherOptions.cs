/*
 * Holds the weather source addresses, refresh timing and the thresholds WeatherRules applies, plus
 * the waiver settings and the per-flight waiver outcome. Thresholds default to zero, and
 * WeatherRules compares wind and gust with >=. With a zero StrongWindKt, any report with a wind
 * value gets a strong-wind warning. A zero StaleAfterHours flags every report older than the
 * current instant. A zero LowCeilingFt warns only for negative ceilings.
 */
namespace BelveRo.Core.Weather;

/// <summary>
/// Options for airport weather — where it comes from and when it refreshes.
/// </summary>
public sealed class WeatherOptions
{
    public const string SectionName = "Weather";

    /// <summary>
    /// URL of the METAR source.
    /// </summary>
    public string MetarUrl { get; set; } = "";

    /// <summary>URL of the TAF source.</summary>
    public string TafUrl { get; set; } = "";

    /// <summary>Address prefix for per-station METAR reads (empty disables them).</summary>
    public string MetarCacheUrl { get; set; } = "";

    /// <summary>Minute past each hour at which to refresh.</summary>
    public int RefreshMinutePastHour { get; set; }

    /// <summary>
    /// Refresh cadence in minutes.
    /// </summary>
    public int RefreshEveryMinutes { get; set; }

    /// <summary>Minutes before re-reading airports whose METARs were not drawn.</summary>
    public double MetarRetryMinutes { get; set; }

    /// <summary>Ceiling below this (feet) is a low-ceiling warning.</summary>
    public int LowCeilingFt { get; set; }

    /// <summary>Steady wind at or above this (knots) is a strong-wind warning.</summary>
    public int StrongWindKt { get; set; }

    /// <summary>Gusts at or above this (knots) are a strong-wind warning.</summary>
    public int StrongGustKt { get; set; }

    /// <summary>Precipitation at or below this temperature (°C) reads as icing.</summary>
    public double IcingMaxTemperatureC { get; set; }

    /// <summary>A METAR observed more than this many hours before now is stale.</summary>
    public double StaleAfterHours { get; set; }

    /// <summary>The clause's reading thresholds.</summary>
    public WeatherWaiverOptions Waivers { get; set; } = new();
}

/// <summary>The outcome of the weather-waiver check for one flight.</summary>
public sealed record WaiverResult(bool Waived, Metar? Report, string Note);
