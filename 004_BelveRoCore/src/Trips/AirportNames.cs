/*
 * Shortens an airport name in two steps. It trims the name and removes the first matching suffix
 * from the ordered list. It then cuts off anything after an inner " Airport" that is followed by a
 * space, comma, hyphen or slash. Nothing is cached and there is no state.
 */
namespace BelveRo.Core.Trips;

/// <summary>
/// The name an airport is written to be recognised by - what a documents
/// team, air traffic control, or a flight table would call it.
///
/// Most airport names in the data set end in "... International Airport",
/// which buries the only part that names the place. <c>Short</c> strips that
/// suffix, and cuts a name that goes on after the word "Airport" back to the
/// part before it.
/// </summary>
public static class AirportNames
{
    // Fuller forms first, so " International Airport" is removed whole rather
    // than leaving a stray " International".
    private static readonly string[] Suffixes =
    [
        " International Airport",
        " Regional Airport",
        " Municipal Airport",
        " County Airport",
        " Executive Airport",
        " Airport",
        " Intl",
        " Airfield",
    ];

    public static string Short(string name)
    {
        // Null, empty or all-whitespace input gives an empty string, never null.
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }
        var s = name.Trim();
        foreach (var suffix in Suffixes)
        {
            if (!s.EndsWith(suffix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            s = s[..^suffix.Length].TrimEnd();
            // The loop stops after the first match, so at most one suffix is removed from a name.
            break;
        }

        // After the word "Airport", the remainder names something other than
        // the airport: keep only what comes before it.
        var cut = s.IndexOf(" Airport", StringComparison.OrdinalIgnoreCase);
        // 8 is the length of " Airport". For "Foo Airport, City", cut is 3 and s[11] is ',', so
        // the result is "Foo". The cut > 0 test keeps the result from ever being empty.
        if (cut > 0 && cut + 8 < s.Length && s[cut + 8] is ' ' or ',' or '-' or '/')
        {
            return s[..cut];
        }
        return s;
    }
}
