/*
 * Matches a user's query against airports or regions. It trims the query and rejects anything
 * shorter than two characters. A two-character query compares only with the country code, three
 * and four characters also try the IATA and ICAO codes, and every query goes on to substring
 * matches on the text fields and a whole-word match on the English country name. Country names
 * come from .NET RegionInfo and are cached per code.
 */
using System.Collections.Concurrent;
using System.Globalization;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Charters;

/// <summary>
/// Case-insensitive matching rule for place pickers: two letters match the country code only;
/// four letters also match the ICAO code and three the IATA code; otherwise the query matches
/// name or city text, or the full English country name.
/// </summary>
public static class PlaceSearch
{
    /// <summary>
    /// The cache ignores case, so "de" and "DE" share one entry; unknown codes are cached as empty
    /// and are not looked up again.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> CountryNames = new(StringComparer.OrdinalIgnoreCase);

    public static string Clean(string query) => (query ?? "").Trim();

    public static bool AirportMatches(string query, string icao, string iata, string name, string city, string country)
    {
        var q = Clean(query);
        if (q.Length < 2) return false;
        if (q.Length == 2) return string.Equals(country, q, StringComparison.OrdinalIgnoreCase);
        // A failed code match falls through to the text checks, so "lon" can still match a city
        // containing "London".
        if (q.Length == 4 && string.Equals(icao, q, StringComparison.OrdinalIgnoreCase)) return true;
        if (q.Length == 3 && string.Equals(iata, q, StringComparison.OrdinalIgnoreCase)) return true;
        if (Has(name, q) || Has(city, q)) return true;
        var cn = CountryName(country);
        // The English country name must equal the whole query, so "germany" matches code DE but
        // "germ" does not.
        return cn is { Length: > 0 } && string.Equals(cn, q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Works like AirportMatches without the code checks; the region id takes part in the substring
    /// match like the name.
    /// </summary>
    public static bool RegionMatches(string query, string id, string name, string country)
    {
        var q = Clean(query);
        if (q.Length < 2) return false;
        if (q.Length == 2) return string.Equals(country, q, StringComparison.OrdinalIgnoreCase);
        if (Has(name, q) || Has(id, q)) return true;
        var cn = CountryName(country);
        return cn is { Length: > 0 } && string.Equals(cn, q, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>English country name from an ISO code, or empty when unknown.</summary>
    public static string CountryName(string code)
    {
        if (code is not { Length: 2 }) return "";
        return CountryNames.GetOrAdd(code, static c =>
        {
            try
            {
                // RegionInfo throws ArgumentException for a name it does not know, and the catch
                // turns that into an empty name.
                return new RegionInfo(c).EnglishName;
            }
            catch (ArgumentException)
            {
                return "";
            }
        });
    }

    /// <summary>
    /// Null or empty text never matches.
    /// </summary>
    private static bool Has(string text, string q) =>
        text is { Length: > 0 } && text.Contains(q, StringComparison.OrdinalIgnoreCase);
}
