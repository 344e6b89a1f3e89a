/*
 * Checks the weather and restriction rules against fixed inputs. A raw feed report is parsed into
 * a Metar, and its flight category and warnings are checked. It also checks the icing test at and
 * past its temperature limit, warnings for reports and forecasts that have no weather group, and a
 * restriction notice whose first area has no centre. Every rule call shares the options in `O`.
 */
using BelveRo.Core.Weather;

namespace BelveRo.Tests.Core;

public sealed class WeatherTests
{
    /// <summary>
    /// The shared thresholds are a 1000 ft ceiling, 25 kt wind, 35 kt gusts, icing at or below 2°C,
    /// and a report going stale after 3 hours.
    /// </summary>
    static readonly WeatherOptions O = new() { LowCeilingFt = 1000, StrongWindKt = 25, StrongGustKt = 35, IcingMaxTemperatureC = 2, StaleAfterHours = 3 };

    const string Feed = """
        [{"icaoId":"KBOS","obsTime":1767268800,"rawOb":"KBOS 011200Z 04012KT 2SM -FZRA BR OVC006 M01/M02 A2992",
          "wdir":40,"wspd":12,"temp":-1,"visib":2,"wxString":"-FZRA BR",
          "clouds":[{"cover":"OVC","base":600}]}]
        """;

    [Fact]
    public void A_feed_report_reads_into_a_metar_with_its_category_and_warnings()
    {
        var m = Assert.Single(AviationWeatherJson.Metars(Feed));
        Assert.Equal("KBOS", m.Icao);
        Assert.Equal(600, m.CeilingFt);
        Assert.Equal(FlightCategory.Ifr, m.Category);
        Assert.Equal(12, m.WindKt);

        var warnings = WeatherRules.Warnings(m, m.ObservedUtc.AddMinutes(30), O);
        Assert.Contains("KBOS IFR: ceiling 600 ft, visibility 2 sm", warnings);
        Assert.Contains("KBOS icing conditions (light freezing rain, mist, -1°C)", warnings);
        // Five hours after observation is past the 3-hour limit, so an age warning appears.
        Assert.Contains(WeatherRules.Warnings(m, m.ObservedUtc.AddHours(5), O), w => w.EndsWith("METAR is 5 h old"));
    }

    [Fact]
    public void Rain_is_icing_only_at_or_below_the_limit_while_freezing_rain_always_is()
    {
        // Plain rain counts as icing only at or below 2°C, and not when the temperature is
        // unknown. Freezing drizzle counts even at 10°C.
        Assert.True(WeatherRules.IsIcing("-RA", 1, O));
        Assert.False(WeatherRules.IsIcing("-RA", 5, O));
        Assert.False(WeatherRules.IsIcing("-RA", null, O));
        Assert.True(WeatherRules.IsIcing("FZDZ", 10, O));
    }

    [Fact]
    public void Reports_and_forecasts_without_a_weather_group_still_warn()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // The report has no weather group and a 30 kt wind, above the 25 kt threshold.
        var m = new Metar("KBOS", now, "KBOS 011200Z 27030KT 10SM CLR 05/M02 A2992", FlightCategory.Vfr, null, 10, 270, 30, null, null, 5, false);
        Assert.Contains("KBOS strong wind 270° 30 kt", WeatherRules.Warnings(m, now, O));
        var taf = new Taf("KBOS", now, "", [new TafPeriod(now, now.AddHours(6), null, FlightCategory.Ifr, 600, 2, 10, null, null)]);
        // Three hours in falls inside the six-hour IFR period.
        Assert.Contains(WeatherRules.Warnings(taf, now, now.AddHours(3), O), w => w.StartsWith("KBOS forecast IFR", StringComparison.Ordinal));
    }

    [Fact]
    public void A_restriction_area_with_a_radius_but_no_centre_is_passed_over()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        IReadOnlyList<(DateTime? From, DateTime? To)> window = [(now.AddHours(-1), now.AddHours(2))];
        // The centreless area is skipped. The second area sits on the KBOS coordinates and closes
        // it.
        var notice = new TfrNotice("6/1234", "VIP", "", "", [new TfrArea("no centre", window, null, null, 3, []),
                                                           new TfrArea("field", window, 42.36, -71.01, 5, [])]);
        var effect = Assert.Single(Tfrs.Effects([notice], [("KBOS", 42.36, -71.01)], now, new TfrOptions()));
        Assert.Equal(DisruptionKind.Closed, effect.Kind);
    }
}
