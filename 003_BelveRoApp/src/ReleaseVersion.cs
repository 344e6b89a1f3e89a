/*
 * Release numbers as the website, the tablet app's manifest and this build write them: two to four
 * numbers joined by dots (1.4, 1.4.2, 1.4.2.7), with build metadata after a '+' ignored. Compare
 * orders two such numbers part by part, a missing part counting as 0, and says nothing (null) when
 * either isn't one.
 */
namespace BelveRo.App;

/// <summary>Reads and orders release numbers.</summary>
public static class ReleaseVersion
{
    /// <summary>Whether the text is a release number.</summary>
    public static bool IsVersion(string? text) => Parse(text) is not null;

    /// <summary>Below zero when a is the earlier release, above when the later, zero when the same; null when either isn't a release number.</summary>
    public static int? Compare(string? a, string? b) =>
        Parse(a) is { } x && Parse(b) is { } y ? Full(x).CompareTo(Full(y)) : null;

    /// <summary>Whether candidate is a later release than current.</summary>
    public static bool IsNewer(string? candidate, string? current) => Compare(candidate, current) > 0;

    private static Version? Parse(string? text)
    {
        if (text is null) return null;
        var number = text.Split('+')[0].Trim();
        return number.Length > 0 && char.IsAsciiDigit(number[0]) && Version.TryParse(number, out var v) ? v : null;
    }

    /// <summary>Unset parts (-1) as 0, so 1.4 and 1.4.0 are the same release.</summary>
    private static Version Full(Version v) =>
        new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}
