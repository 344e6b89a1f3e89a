/*
 * Judges from METAR reports whether an aircraft must be de-iced before it flies, and prices the
 * job. Precipitating reads the present-weather group and DewPointC reads the temperature/dew
 * group. Need combines these with how the aircraft was kept (hangar, hours outside, a night
 * outside) into a DeIceNeed, which Cost turns into a share of the band's full price.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Weather;

namespace BelveRo.Core.Facilities;

/// <summary>Options for whether an aircraft needs de-icing before it flies. Off by default.</summary>
public sealed class DeIcingOptions
{
    /// <summary>Whether the rule applies at all.</summary>
    public bool Enabled { get; set; }
    /// <summary>The cost of a full de-icing, by aircraft band; an unlisted band costs nothing.</summary>
    public Dictionary<string, decimal> FullUsdByClass { get; set; } = new();
    /// <summary>The share of the full cost that removing frost that settled overnight is.</summary>
    public double FrostPercent { get; set; } = 20;
    /// <summary>The air temperature, in degrees, at or below which a night outside can leave frost.</summary>
    public double FrostAtOrBelowC { get; set; } = 2;
    /// <summary>The most the air may exceed its dew point by, and the airframe counts as frost.</summary>
    public double FrostSpreadAtOrBelowC { get; set; } = 3;
    /// <summary>How many hours outside before precipitation in any recent report calls for a full de-icing.</summary>
    public double OutsideHoursForPrecip { get; set; } = 3;
    /// <summary>What applying fluid to an aircraft coming out of a hangar costs, as a share of the full cost.</summary>
    public double AntiIcePercentFromHangar { get; set; } = 50;
    /// <summary>The present-weather codes that count as freezing precipitation or snow.</summary>
    public List<string> PrecipCodes { get; set; } = new();
}

/// <summary>What decides that an aircraft needs de-icing before it flies, judged from its own airport's weather and from what it has been standing in.</summary>
public static class DeIcing
{
    /// <summary>
    /// Matches a whole space-separated group of two digits over two digits, where M marks below
    /// zero, so M05/M08 reads as −5 over −8.
    /// </summary>
    private static readonly Regex TempAndDew = new(@"(?:^|\s)(M?\d{2})/(M?\d{2})(?:\s|$)", RegexOptions.CultureInvariant);

    /// <summary>True when the present weather is freezing precipitation or snow: intensity and vicinity prefixes are ignored, and blowing or drifting snow does not count.</summary>
    public static bool Precipitating(Metar m, DeIcingOptions o)
    {
        if (string.IsNullOrEmpty(m.Weather)) return false;
        // Each token loses its +/- intensity and any VC prefix, and tokens starting with BL or DR
        // are dropped. A configured code found anywhere in what remains counts, ignoring case, and
        // an empty PrecipCodes list never matches.
        return m.Weather.Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(t => t.TrimStart('+', '-'))
            .Select(t => t.StartsWith("VC", StringComparison.OrdinalIgnoreCase) ? t[2..] : t)
            .Where(t => !t.StartsWith("BL", StringComparison.OrdinalIgnoreCase)
                     && !t.StartsWith("DR", StringComparison.OrdinalIgnoreCase))
            .Any(t => o.PrecipCodes.Any(code => t.Contains(code, StringComparison.OrdinalIgnoreCase)));
    }

    /// <summary>The dew point from a report's &lt;code&gt;TT/DD&lt;/code&gt; group, in degrees.</summary>
    public static double? DewPointC(Metar m)
    {
        // A null raw report is matched as empty text and so yields no dew point.
        var g = TempAndDew.Match(m.Raw ?? "");
        if (!g.Success) return null;
        var dew = g.Groups[2].Value;
        // The first match is used, and M flips the sign, so M03 reads as −3.
        return (dew.StartsWith('M') ? -1 : 1) * double.Parse(dew.TrimStart('M'), CultureInfo.InvariantCulture);
    }

    /// <summary>What an airframe needs, from its own airport's reports: freezing precipitation while it stood outside long enough is enough, and so is frost after a night parked outside.</summary>
    public static DeIceNeed Need(IReadOnlyList<Metar> recent, bool fromHangar,
        double hoursOutside, bool nightOutside, DeIcingOptions o)
    {
        if (!o.Enabled || recent.Count == 0) return DeIceNeed.None;
        // The latest observation decides the current-weather tests; older reports count only in
        // the long-outside precipitation check.
        var m = recent.MaxBy(x => x.ObservedUtc)!;
        // Coming out of the hangar: only precipitation now calls for fluid.
        if (fromHangar) return Precipitating(m, o) ? DeIceNeed.AntiIce : DeIceNeed.None;
        // After a long enough time outside, precipitation in any recent report means a full
        // de-icing, and this check runs before frost so it wins.
        if (hoursOutside >= o.OutsideHoursForPrecip && recent.Any(x => Precipitating(x, o))) return DeIceNeed.Full;
        // Frost needs a night outside, air at or below FrostAtOrBelowC and a small spread: with
        // the defaults, 1° over −1° is a spread of 2 and counts. A report with no dew group never
        // gives frost.
        if (nightOutside && m.TemperatureC is { } t && t <= o.FrostAtOrBelowC
            && DewPointC(m) is { } d && t - d <= o.FrostSpreadAtOrBelowC) return DeIceNeed.Frost;
        // A short stay outside still needs the full job when it is precipitating now.
        return Precipitating(m, o) ? DeIceNeed.Full : DeIceNeed.None;
    }

    /// <summary>What the need costs, by the aircraft's band, as a share of the full price: a scraping for frost, fluid for a hangared aircraft, up to the whole job for one that sat in the snow.</summary>
    public static decimal Cost(DeIceNeed need, AircraftClass c, DeIcingOptions o)
    {
        // The band key comes from ClassProfiles.RateKey, and a band missing from FullUsdByClass
        // costs nothing.
        if (need == DeIceNeed.None || !o.FullUsdByClass.TryGetValue(ClassProfiles.RateKey(c), out var full)) return 0m;
        var share = need switch { DeIceNeed.Frost => o.FrostPercent, DeIceNeed.AntiIce => o.AntiIcePercentFromHangar, _ => 100 };
        // The cost is rounded to whole dollars, so 1200 at the default 20% frost share is 240.
        return Math.Round(full * (decimal)share / 100m, 0, MidpointRounding.AwayFromZero);
    }

    /// <summary>The need as a sentence.</summary>
    public static string Text(DeIceNeed need) => need switch
    {
        DeIceNeed.Frost => "frost removal after a night outside",
        DeIceNeed.AntiIce => "anti-icing out of the hangar",
        DeIceNeed.Full => "a full de-icing: snow or freezing precipitation while it was parked outside",
        _ => ""
    };
}
