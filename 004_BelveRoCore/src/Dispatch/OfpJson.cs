/*
 * Reads fields out of a dispatch flight-plan JSON document and turns them into numbers, durations,
 * timestamps and a weight-unit factor. Str and Field return trimmed text or null, and a JSON
 * number comes back as its raw text, so Num and Dbl can parse both forms through the same
 * invariant-culture Parse. Every reader returns null rather than throwing when a field is absent,
 * has the wrong kind or is out of range.
 */
using System.Globalization;
using System.Text.Json;

namespace BelveRo.Core.Dispatch;

/// <summary>
/// JSON readings shared by the dispatch readers.
/// </summary>
internal static class OfpJson
{
    /// <summary>Kilograms to pounds, the OFP API's exact constant.</summary>
    public const double LbPerKg = 2.20462262;

    /// <summary>
    /// Returns the factor that turns the plan's weights into pounds: a units value starting with
    /// "kg" (any case) gives LbPerKg, and anything else, including a missing units field read as
    /// "lbs", gives 1.0.
    /// </summary>
    public static double ToLb(JsonElement root) =>
        (Str(root, "params", "units") ?? "lbs").StartsWith("kg", StringComparison.OrdinalIgnoreCase)
            ? LbPerKg : 1.0;

    /// <summary>A string field of a named object, trimmed; null when absent or empty.</summary>
    public static string? Str(JsonElement root, string obj, string field) =>
        root.TryGetProperty(obj, out var o) && o.ValueKind == JsonValueKind.Object
            ? Field(o, field) : null;

    /// <summary>
    /// A string field of an object, trimmed; null when absent or empty.
    /// A number is returned as its raw text.
    /// </summary>
    public static string? Field(JsonElement o, string field) => o.TryGetProperty(field, out var v) switch
    {
        true => v.ValueKind switch
        {
            JsonValueKind.String => string.IsNullOrWhiteSpace(v.GetString()) ? null : v.GetString()!.Trim(),
            JsonValueKind.Number => v.GetRawText(),
            _ => null,
        },
        _ => null,
    };

    /// <summary>A numeric field of a named object, finite only; null when absent or non-finite.</summary>
    public static double? Num(JsonElement root, string obj, string field) =>
        Parse(Str(root, obj, field));

    /// <summary>A numeric field of an object, finite only; null when absent or non-finite.</summary>
    public static double? Dbl(JsonElement o, string field) => Parse(Field(o, field));

    /// <summary>
    /// Invariant culture keeps "1.5" parsing the same on every machine locale; NaN and infinities
    /// are rejected so callers only ever see finite values.
    /// </summary>
    private static double? Parse(string? s) => s is not null &&
        double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) &&
        double.IsFinite(d) ? d : null;

    /// <summary>
    /// The chosen alternate as an object. The map writes {} when none is
    /// chosen, so only an object counts.
    /// </summary>
    public static JsonElement? Alternate(JsonElement root)
    {
        if (!root.TryGetProperty("alternate", out var a)) return null;
        // When the field is an array, only its first element is used; an empty array yields a
        // default element whose kind is not Object, so the next line returns null.
        if (a.ValueKind == JsonValueKind.Array) a = a.EnumerateArray().FirstOrDefault();
        return a.ValueKind == JsonValueKind.Object ? a : null;
    }

    /// <summary>A duration, seconds or an h:mm[:ss] string. Null for anything else.</summary>
    public static TimeSpan? Duration(string? s)
    {
        if (s is null) return null;

        // Colon form: hours and minutes, with optional seconds.
        if (s.Contains(':'))
        {
            var parts = s.Split(':');
            // Two or three parts, each plain digits (NumberStyles.None rejects signs and spaces)
            // and under 1,000,000. Minutes and seconds are not capped at 59, so "1:90" becomes 2 h
            // 30 min.
            if (parts.Length is < 2 or > 3 ||
                !parts.All(p => int.TryParse(p, NumberStyles.None,
                    CultureInfo.InvariantCulture, out var x) && x < 1_000_000)) return null;

            // Every part was already validated above, so these parses cannot fail.
            var n = parts.Select(p => int.Parse(p, CultureInfo.InvariantCulture)).ToArray();
            return n.Length == 3 ? new TimeSpan(n[0], n[1], n[2]) : new TimeSpan(n[0], n[1], 0);
        }

        // Otherwise the text is a count of seconds, e.g. "5400" is 1 h 30 min; negatives and
        // values at or beyond the ceiling give null.
        return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds) &&
            seconds is >= 0 and < MaxDurationSeconds ? TimeSpan.FromSeconds(seconds) : null;
    }

    /// <summary>Unix or UTC ISO-8601; the contract fixes the zone at UTC. Null for anything else.</summary>
    public static DateTime? Timestamp(string? s)
    {
        if (s is null) return null;
        // A plain integer string is always read as Unix seconds, never as ISO text. Outside this
        // range FromUnixTimeSeconds throws, so such values return null instead.
        if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var unix)) return
            unix is < -62_135_596_800L or > 253_402_300_799L ? null : DateTimeOffset.FromUnixTimeSeconds(unix).UtcDateTime;
        // Text without an offset is taken as UTC; text with an offset is converted to UTC.
        return DateTimeOffset.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var iso) ?
            iso.UtcDateTime : null;
    }

    /// <summary><see cref="TimeSpan"/>.TotalSeconds ceiling; 1000 years, well inside Int64 ticks.</summary>
    private const double MaxDurationSeconds = 1000.0 * 365.25 * 24 * 3600;
}
