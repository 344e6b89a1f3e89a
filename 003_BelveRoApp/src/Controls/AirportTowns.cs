/*
 * Turns ICAO airport codes into display town names and caches each resolved town for the life of
 * the process. A lookup checks the cache first, then asks the airport service, preferring the
 * municipality and falling back to a shortened airport name. When the service has nothing, the
 * caller's name or the code itself is returned, and that fallback is not cached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BelveRo.App.Shell;
using BelveRo.Data;

namespace BelveRo.App.Controls;

/// <summary>The place an airport is <i>known</i> by rather than its code. It's answered from its own
/// record the first time it's needed, and kept.</summary>
public static class AirportTowns
{
    /// <summary>
    /// Keys are case-insensitive, so "engm" and "ENGM" share one entry.
    /// </summary>
    private static readonly Dictionary<string, string> Towns = new(StringComparer.OrdinalIgnoreCase);
    private static readonly HashSet<string> Unknown = new(StringComparer.OrdinalIgnoreCase);

    public static async Task<string> TownAsync(IAirportService? airports, string icao, string? name = null)
    {
        // One lock guards both Towns and Unknown, and it is released before the service is
        // awaited.
        lock (Towns)
        {
            if (Towns.TryGetValue(icao, out var known)) return known;
            // An airport that came back empty once is not looked up again.
            if (Unknown.Contains(icao)) airports = null;
        }

        var town = "";
        if (airports is not null)
        {
            try
            {
                // Only a null answer marks the code as unknown; a thrown exception is dropped, so
                // the next call tries the service again.
                var info = await airports.InfoAsync(icao);
                if (info is not null)
                    town = info.Municipality.Length > 0
                        ? info.Municipality
                        : ShellViewModel.Short(info.Name);
                else lock (Towns)
                    Unknown.Add(icao);
            }
            // A name is the fallback, so a lookup that can't find the town costs only the ordinary one.
            catch (Exception) { }
        }

        // With no town and no name given, the code itself is shown.
        if (town.Length == 0)
            return name is { Length: > 0 } ? ShellViewModel.Short(name) : icao;

        // The last one wins: results that resolve out of order agree on the town.
        lock (Towns)
            Towns[icao] = town;
        return town;
    }

    /// <summary>A route's stops, as the places a reader knows them by, resolved together rather than one
    /// at a time.</summary>
    public static async Task<IReadOnlyList<string>> RouteAsync(IAirportService? airports,
        IEnumerable<string> icaos) =>
        await Task.WhenAll(icaos.Select(icao => TownAsync(airports, icao)));
}
