/*
 * Works out which layers each page shows. A saved per-page choice in PlayerSettings wins.
 * Otherwise the page's older map switches decide, and pages without them fall back to fixed
 * defaults. Allowed then strips any layer that session options name as off, and Keep writes a
 * page's choice back so For returns it next time. All holds each layer's group, label and tip.
 */
using BelveRo.Core;
using BelveRo.Core.Maps;

namespace BelveRo.App.Controls;

/// <summary>
///     The earth map's layers the dispatcher turns on and off, gathered in one place to reference
///     the menu, the per-page owners, and the company-drawn/market-drawn groups.
/// </summary>
public static class EarthLayerChoices
{
    /// <summary>The group the market's own marks are drawn into.</summary>
    public const string World = "The world";

    /// <summary>The group the company's own marks are drawn into.</summary>
    public const string Company = "Your company";

    /// <summary>What a page plots when the dispatcher has not chosen.</summary>
    public static EarthLayer Defaults(string page) => page switch
    {
        "Charter board" or "Home" => EarthLayer.Traffic | EarthLayer.Players | EarthLayer.Closures
                                     | EarthLayer.Fleet | EarthLayer.Clients,
        "Fleet" or "Crew" => EarthLayer.Closures | EarthLayer.Fleet,
        _ => EarthLayer.Closures,
    };

    /// <summary>What the page plots now: the chosen set, else the shape it was asked for.</summary>
    public static EarthLayer For(PlayerSettings settings, string page)
    {
        // A saved entry is used even when it is zero, so a page whose layers were all turned off
        // stays empty. A missing dictionary or page falls through to the older switches.
        if (settings.EarthLayers?.TryGetValue(page, out var layers) == true) return (EarthLayer)layers;
        // With only BoardMapTraffic set, the board gets Traffic, Players and Closures. Home always
        // gets Traffic, Players and Closures, adding Fleet and Clients from its two switches. Any
        // other page takes Defaults, so Fleet or Crew get Closures and Fleet, and an unknown page
        // gets only Closures.
        return page switch
        {
            // No saved choice: the page's older map switches, with closures always on.
            "Charter board" => (EarthLayer)((settings.BoardMapTraffic ? EarthLayer.Traffic | EarthLayer.Players : 0) |
                                            (settings.BoardMapVatsim ? EarthLayer.Vatsim : 0) |
                                            (settings.BoardMapRegions ? EarthLayer.Regions : 0) |
                                            (settings.BoardMapBusy ? EarthLayer.Busy : 0) |
                                            (settings.BoardMapFleet ? EarthLayer.Fleet : 0) |
                                            (settings.BoardMapClients ? EarthLayer.Clients : 0) |
                                            EarthLayer.Closures),
            "Home" => (EarthLayer)(EarthLayer.Traffic | EarthLayer.Players |
                                   (settings.HomeMapFleet ? EarthLayer.Fleet : 0) |
                                   (settings.HomeMapClients ? EarthLayer.Clients : 0) | EarthLayer.Closures),
            _ => Defaults(page),
        };
    }

    /// <summary>
    ///     What the saved choice may carry here: the layers the options name as off are dropped,
    ///     the rest are served as they are.
    /// </summary>
    public static EarthLayer Allowed(EarthLayer layers, MapLayerOptions? options)
    {
        // Null options or an empty Off list leave the layers untouched.
        if (options?.Off is not { Count: > 0 } off) return layers;
        // Each name must match an EarthLayer member, case-sensitively by default, and names that
        // do not parse are skipped. For example, Traffic, Fleet and Closures with Off holding
        // Fleet leave Traffic and Closures.
        foreach (var name in off)
            if (Enum.TryParse<EarthLayer>(name, out var layer)) layers &= ~layer;
        return layers;
    }

    /// <summary>Remember what the page keeps, against the next press and the next launch.</summary>
    public static void Keep(string page, EarthLayer layers)
    {
        // The settings are loaded fresh, so the page's entry is written over whatever is saved
        // now. The dictionary is created if absent, and an earlier choice for the same page is
        // replaced.
        var settings = PlayerSettings.Load();
        (settings.EarthLayers ??= [])[page] = (int)layers;
        settings.Save();
    }

    /// <summary>What they are called and what each shows - the source for the menu, the reference, and the tips.</summary>
    public static readonly IReadOnlyList<EarthLayerInfo> All =
    [
        new(EarthLayer.Traffic, World, "Flights in the air",
            "Operators' and AI crews' aircraft flying now"),
        new(EarthLayer.Players, World, "Players' flights",
            "Other companies' pilots flying now"),
        new(EarthLayer.Vatsim, World, "VATSIM controllers",
            "Who's controlling where on VATSIM"),
        new(EarthLayer.Regions, World, "Regions",
            "The market's regions; on the board, a click on one shows its jobs"),
        new(EarthLayer.Busy, World, "Busy this month",
            "The regions tinted by how busy they are"),
        new(EarthLayer.Closures, World, "Closures and crowds",
            "Closed airports, below minimums, event crowds"),
        new(EarthLayer.Events, World, "Events",
            "The big events of the coming days"),
        new(EarthLayer.Fleet, Company, "Your fleet and crews",
            "Your aircraft and pilots where they are"),
        new(EarthLayer.Clients, Company, "Your clients",
            "Your card holders where they are"),
        new(EarthLayer.Bookings, Company, "Your bookings",
            "Your booked trips' routes"),
        new(EarthLayer.Trips, Company, "Your trips",
            "Your trips' next legs"),
    ];
}
