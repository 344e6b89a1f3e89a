/*
 * Fixes the shared message contract between the tablet panel and the host: named event channels,
 * size and field limits, and one JSON setting used both to write and to read. Callers serialize a
 * record with Serialize, measure its UTF-8 length with Bytes against MaxMessageBytes, and the
 * reading side turns the same camelCase JSON back into records with Deserialize. The records after
 * the class carry display-ready strings plus a few flags.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelveRo.Data.Efb;

/// <summary>The EFB's wire contract: what the WASM module puts on one of the nine
/// named events and what the host reads off it.</summary>
public static class EfbContract
{
    /// <summary>Bumped when a message shape changes.</summary>
    public const int Version = 2;

    /// <summary>One per role.</summary>
    public const string FlightEvent = "CHARTERINC_EFB_FLIGHT";
    public const string WeatherEvent = "CHARTERINC_EFB_WEATHER";
    public const string HelloEvent = "CHARTERINC_EFB_HELLO";
    public const string ActionEvent = "CHARTERINC_EFB_ACTION";

    public const string OpsEvent = "CHARTERINC_EFB_OPS";
    public const string NewsEvent = "CHARTERINC_EFB_NEWS";

    /// <summary>The company's record is asked for on its own event, and the reply
    /// comes back on <see cref="RecordEvent"/>.</summary>
    public const string RecordAskEvent = "CHARTERINC_EFB_RECORD_ASK";
    public const string RecordEvent = "CHARTERINC_EFB_RECORD";
    public const string AroundEvent = "CHARTERINC_EFB_AROUND";

    /// <summary>A ~37-column per-channel allowance is shared across calls and
    /// reserved events.</summary>
    public const int RecordFields = 37;

    /// <summary>The ceiling on one message's UTF-8 size.</summary>
    public const int MaxMessageBytes = 8000;

    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Default,
    };

    public static string Serialize<T>(T message) => JsonSerializer.Serialize(message, Json);

    /// <summary>
    /// Returns null when the text is the JSON literal null, and throws JsonException on malformed
    /// input rather than returning a default.
    /// </summary>
    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Json);

    /// <summary>The on-wire length, so a caller can make sure it fits.</summary>
    public static int Bytes(string json) => System.Text.Encoding.UTF8.GetByteCount(json);
}

/// <summary>One figure the panel draws.</summary>
/// <param name="Label">The card's own words.</param>
/// <param name="Value">Display-ready. Formatting lives here; the UI does not.</param>
/// <param name="Note">Unit, or "limit 180 kt" - shown beside the value, never used to
/// read it.</param>
/// <param name="Tone">A severity word for the panel to draw with.</param>
public sealed record EfbCell(string Label, string Value, string Note = "", string Tone = "");

public sealed record EfbTag(string Text, string Tone);

public sealed record EfbStep(string Name, string State);

public sealed record EfbTime(
    string Label,
    string Planned,
    string Actual,
    string Note = "",
    string Tone = "",
    bool Estimate = false);

/// <summary>One instrument card: a current reading, the figure it is allowed to
/// reach, and how far that still is.</summary>
public sealed record EfbGauge(
    string Name,
    string Now,
    string Reached,
    string Limit,
    string Past,
    string Tone,
    bool PastNow,
    string Countdown = "");

public sealed record EfbAlert(string Text, string Tone);

/// <summary>
/// New defaults to false so call sites can leave it out; because only nulls are skipped, the flag
/// is written either way.
/// </summary>
public sealed record EfbReason(string Text, string Tone, bool New = false);
