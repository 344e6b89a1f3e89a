/*
 * Decides whether a leg is domestic by the ICAO prefixes of both ends, and prices the excise as a
 * percentage of the charter price rounded to the dollar, e.g. 4,333 at 7.5% is 324.975, charged as
 * 325.
 */
using System.Linq;

namespace BelveRo.Core.Economy;

/// <summary>
/// Domestic federal excise on air transport, collected from the charterer with
/// the price. Only a journey wholly within the United States is taxed; a leg that
/// crosses a border (to or from Canada, Mexico, the Bahamas...) never is.
/// </summary>
public static class ExciseTax
{
    public static bool IsDomestic(string originIcao, string destinationIcao) =>
        IsUs(originIcao) && IsUs(destinationIcao);

    /// <summary>The excise on a charter, rounded to the dollar.</summary>
    public static decimal Amount(decimal charterPrice, EconomyOptions economy) =>
        Math.Round(charterPrice * economy.ExciseTaxPercent / 100m, 0, MidpointRounding.AwayFromZero);

    /// <summary>
    /// The contiguous US is K...; Alaska, Hawaii and the US territories answer
    /// to their own prefixes. A crude test, but close enough for a game: a
    /// four-letter code is US only if it is recognisably so.
    /// </summary>
    public static bool IsUs(string icao)
    {
        // Codes of any other length, such as empty or three-letter codes, are never US.
        if (icao.Length != 4)
        {
            return false;
        }

        // Ordinal, so case matters: "kjfk" is not US.
        return icao[0] == 'K'
            || UsPrefixes.Any(p => icao.StartsWith(p, StringComparison.Ordinal));
    }

    /// <summary>
    /// Two-letter prefixes; K is checked on its own above.
    /// </summary>
    private static readonly string[] UsPrefixes =
    {
        "PA", // Alaska
        "PH", // Hawaii
        "TJ", // Puerto Rico
        "TI", // US Virgin Islands
        "PG", // Guam
        "NS", // American Samoa
    };
}
