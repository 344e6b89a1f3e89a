/*
 * Pure decision rules over decoded reports. Category sets the flight category from ceiling and
 * visibility. IsConvective, HasConvectiveCloud and IsIcing read METAR-style groups. The two
 * Warnings overloads turn an observed report, or the TAF periods overlapping a span, into
 * plain-English lines using WeatherOptions thresholds.
 */
namespace BelveRo.Core.Weather;

/// <summary>
/// The decision rules for airport weather — pure functions, so the waiver policy is
/// tested directly rather than through the generator.
/// </summary>
public static class WeatherRules
{
    /// <summary>The flight category from ceiling and visibility.</summary>
    /// <remarks>
    /// No observation at all is unknown. The boundaries are the standard
    /// ceiling-and-visibility limits — LIFR &lt; 500 ft or &lt; 1 mile,
    /// IFR &lt; 1000 ft or &lt; 3 miles, MVFR ≤ 3000 ft or ≤ 5 miles.
    /// </remarks>
    public static FlightCategory Category(int? ceilingFt, double? visibilitySm)
    {
        // A single missing value still gives a result, because a null operand makes a lifted
        // comparison false and the category rests on the other value. Ceiling null with visibility
        // 2 gives IFR; ceiling 800 with visibility 6 gives IFR; ceiling null with visibility 10
        // gives VFR.
        if (ceilingFt is null && visibilitySm is null) return FlightCategory.Unknown;
        if (ceilingFt < 500 || visibilitySm < 1) return FlightCategory.Lifr;
        if (ceilingFt < 1000 || visibilitySm < 3) return FlightCategory.Ifr;
        if (ceilingFt <= 3000 || visibilitySm <= 5) return FlightCategory.Mvfr;
        return FlightCategory.Vfr;
    }

    /// <summary>
    /// Whether a weather group means thunderstorms.
    /// </summary>
    /// <remarks>
    /// A thunderstorm (including in the vicinity), funnel-cloud or squall group,
    /// regardless of intensity.
    /// </remarks>
    public static bool IsConvective(string wx) =>
        (wx ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Any(t => t.Contains("TS", StringComparison.Ordinal) ||
                      t.Contains("FC", StringComparison.Ordinal) ||
                      t == "SQ");

    /// <summary>
    /// Whether the raw report carries convective cloud — CB or TCU — at any layer,
    /// regardless of base.
    /// </summary>
    /// <remarks>
    /// Groups after RMK are remarks, not reports, and are not read.
    /// </remarks>
    public static bool HasConvectiveCloud(string raw) =>
        raw.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .TakeWhile(t => t != "RMK")
            .Any(t => t.Length > 6 &&
                      t[..3] is "FEW" or "SCT" or "BKN" or "OVC" &&
                      (t.EndsWith("CB", StringComparison.Ordinal) ||
                       t.EndsWith("TCU", StringComparison.Ordinal)));

    /// <summary>Whether a report's weather plus temperature reads as icing risk.</summary>
    public static bool IsIcing(string wx, double? temperatureC, WeatherOptions o)
    {
        // Freezing or ice-pellet groups mean icing at any temperature. Other precipitation counts
        // only when a temperature is reported at or below IcingMaxTemperatureC. With a limit of 2,
        // -RA at 1 °C is icing but -RA with no temperature is not. Matches are substrings, so SHRA
        // counts as RA.
        var tokens = (wx ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);

        if (tokens.Any(t => t.Contains("FZ", StringComparison.Ordinal) ||
                            t.Contains("PL", StringComparison.Ordinal)))
            return true;

        return tokens.Any(t => t.Contains("RA", StringComparison.Ordinal) ||
                               t.Contains("DZ", StringComparison.Ordinal) ||
                               t.Contains("SN", StringComparison.Ordinal) ||
                               t.Contains("SG", StringComparison.Ordinal) ||
                               t.Contains("UP", StringComparison.Ordinal)) &&
               temperatureC is { } t && t <= o.IcingMaxTemperatureC;
    }

    /// <summary>The plain-English warnings for one observed report.</summary>
    public static IReadOnlyList<string> Warnings(Metar m, DateTime nowUtc, WeatherOptions o)
    {
        var warnings = new List<string>();

        // LIFR and IFR lines already print the ceiling, so the low-ceiling line is tried only for
        // other categories and one report never gets both.
        if (m.Category is FlightCategory.Lifr or FlightCategory.Ifr)
        {
            warnings.Add($"{m.Icao} {m.Category.ToString().ToUpperInvariant()}: ceiling " +
                $"{Ft(m.CeilingFt)}, visibility {Sm(m.VisibilitySm)}");
        }
        else if (m.CeilingFt is { } ceiling && ceiling < o.LowCeilingFt)
        {
            warnings.Add($"{m.Icao} low ceiling {ceiling:N0} ft");
        }

        if (m.Convective) warnings.Add($"{m.Icao} thunderstorms or convective cloud reported");

        if (IsIcing(m.Weather, m.TemperatureC, o))
            warnings.Add($"{m.Icao} icing conditions ({WeatherDecode.WeatherWords(m.Weather)}, {m.TemperatureC:0}°C)");

        // Either threshold alone triggers the warning, while a null wind or gust compares false. A
        // direction of 50 prints as 050, and a missing direction prints VRB.
        if (m.WindKt >= o.StrongWindKt || m.GustKt >= o.StrongGustKt)
        {
            var dir = m.WindDirection is { } d ? d.ToString("000") : "VRB";
            var gust = m.GustKt is { } g ? $" gusting {g}" : "";
            warnings.Add($"{m.Icao} strong wind {dir}° {m.WindKt} kt{gust}");
        }

        // A default ObservedUtc is never called stale; otherwise the age is rounded to whole hours
        // in the text.
        if (m.ObservedUtc != default && (nowUtc - m.ObservedUtc).TotalHours > o.StaleAfterHours)
            warnings.Add($"{m.Icao} METAR is {(nowUtc - m.ObservedUtc).TotalHours:0} h old");

        return warnings;
    }

    /// <summary>
    /// The TAF warnings for the forecast periods that overlap [from, to).
    /// </summary>
    public static IReadOnlyList<string> Warnings(Taf taf, DateTime fromUtc, DateTime toUtc, WeatherOptions o)
    {
        var warnings = new List<string>();

        // A period counts when it starts before toUtc and either has no end (default ToUtc) or
        // ends after fromUtc, so one ending exactly at fromUtc is left out.
        foreach (var p in taf.Periods.Where(p => p.FromUtc < toUtc && (p.ToUtc == default || p.ToUtc > fromUtc)))
        {
            // FM or a missing change group reads as plain forecast; any other change gets its
            // decoded name in lower case.
            var when = p.Change is null or "" or "FM" ? "forecast" : $"forecast ({WeatherDecode.Change(p.Change).ToLowerInvariant()})";

            if (p.Category is FlightCategory.Lifr or FlightCategory.Ifr)
                warnings.Add($"{taf.Icao} {when} {p.Category.ToString().ToUpperInvariant()} from {p.FromUtc:HH:mm}Z: ceiling {Ft(p.CeilingFt)}, visibility {Sm(p.VisibilitySm)}");

            if (IsConvective(p.Weather))
                warnings.Add($"{taf.Icao} {when} thunderstorms from {p.FromUtc:HH:mm}Z");

            if (p.Weather?.Contains("FZ", StringComparison.Ordinal) == true)
                warnings.Add($"{taf.Icao} {when} freezing precipitation from {p.FromUtc:HH:mm}Z");

            if (p.WindKt >= o.StrongWindKt || p.GustKt >= o.StrongGustKt)
                warnings.Add($"{taf.Icao} {when} wind {p.WindKt} kt" +
                    (p.GustKt is { } g ? $" gusting {g}" : "") + $" from {p.FromUtc:HH:mm}Z");
        }

        // Periods that produce identical lines collapse to a single warning.
        return warnings.Distinct().ToList();
    }

    /// <summary>
    /// Whether the charter clause applies: the airport is LIFR or IFR, or has
    /// thunderstorms or convective cloud reported.
    /// </summary>
    public static bool BacksWaiver(Metar m) =>
        m.Category is FlightCategory.Lifr or FlightCategory.Ifr || m.Convective;

    /// <summary>
    /// A missing ceiling prints as none, and a missing visibility as ?.
    /// </summary>
    private static string Ft(int? ft) => ft is { } f ? $"{f:N0} ft" : "none";
    private static string Sm(double? sm) => sm is { } s ? $"{s:0.##} sm" : "?";
}
