/*
 * Keeps a founder's record as JSON through System.Text.Json and reads it back. Read never throws
 * for missing or malformed input; it returns null for both. The JSON literal null also
 * deserializes to null, so a caller cannot tell an empty record from a bad one.
 */
using System.Text.Json;

namespace BelveRo.Data;

/// <summary>
/// What a founder <i>did</i> — the durable record of being one, stored as JSON.
/// </summary>
/// <param name="Firm">The firm that stamped them — the claim's subject.</param>
/// <param name="From">The firm that staffed them — the other side of the split.</param>
/// <param name="FirstCall">Where the firm began business, when known.</param>
/// <param name="Called">Whether the firm's founders have gone out.</param>
internal sealed record FounderData(Guid Firm, Guid From, Guid? FirstCall, bool Called)
{
    /// <summary>
    /// Reads a founder record from its JSON; <c>null</c> when there is none or it cannot be read.
    /// </summary>
    public static FounderData? Read(string? json)
    {
        if (json is null)
        {
            return null;
        }

        /*
         * An unreadable record is treated as absent rather than letting the exception escape.
         */
        try
        {
            // Deserialization binds the JSON properties to the record's positional constructor
            // parameters.
            return JsonSerializer.Deserialize<FounderData>(json);
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
