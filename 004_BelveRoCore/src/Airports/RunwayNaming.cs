/*
 * Formats runway designators from numeric codes: End renders one end, and Designation joins two
 * ends with the lower number first. Out-of-range numbers and designator codes are written with a
 * "#" or "?" prefix rather than rejected, so every input yields a string.
 */
namespace BelveRo.Core.Airports;

/// <summary>
/// Runway designators built from a runway number and a designator code.
/// </summary>
public static class RunwayNaming
{
    // Numbers 37..44 name compass points.
    private static readonly string[] Compass =
        ["N", "NE", "E", "SE", "S", "SW", "W", "NW"];

    // Designator letters indexed by code; 0 is no letter.
    private static readonly string[] Designators = ["", "L", "R", "C", "W", "A", "B"];

    /// <summary>
    /// One runway end: 1..36 as two digits, 37..44 as a compass point, anything else
    /// as "#n", followed by the designator letter, or "?n" for an unknown code.
    /// </summary>
    public static string End(int number, int designator)
    {
        // E.g. 9 becomes "09", 40 becomes Compass[3], "SE", and 0 or 45 become "#0" or "#45".
        var head = number is >= 1 and <= 36 ? number.ToString("00")
            : number is >= 37 and <= 44 ? Compass[number - 37]
            : $"#{number}";

        // Code 0 adds nothing and 1 adds "L"; a code outside 0..6, such as 9, appends "?9".
        var letter = designator is >= 0 and < 7 ? Designators[designator] : $"?{designator}";
        return head + letter;
    }

    /// <summary>
    /// The full designator: both ends, the lower number first, or the primary end alone
    /// when the secondary number is 0.
    /// </summary>
    public static string Designation(
        int primaryNumber, int primaryDesignator, int secondaryNumber, int secondaryDesignator) =>
        secondaryNumber != 0
            ? (secondaryNumber >= primaryNumber
                ? $"{End(primaryNumber, primaryDesignator)}/{End(secondaryNumber, secondaryDesignator)}"
                : $"{End(secondaryNumber, secondaryDesignator)}/{End(primaryNumber, primaryDesignator)}")
            : End(primaryNumber, primaryDesignator);
}
