/*
 * Fetches a pilot's latest flight plan as JSON from the public flight-planning fetcher, optionally
 * writes the raw text to disk, and parses it into an OfpSummary. Every failure a user can act on
 * is logged and then turned into an OfpException carrying a readable message. A cancel requested
 * by the caller passes through untouched. The identity's form decides whether the query sends a
 * pilot ID or a username. The fetcher's address is handed in (the player's setting); empty means
 * the built-in one.
 */
using System.Text.Json;
using BelveRo.Core.Dispatch;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

/// <summary>Fetches a pilot's current OFP from SimBrief's fetcher.
///
/// No API key needed — the identity is the pilot's own SimBrief username or
/// pilot ID.</summary>
public sealed class SimBriefClient(HttpClient http, ILogger<SimBriefClient> logger, string address = "")
{
    private const string BaseUrl = "https://www.simbrief.com/api/xml.fetcher.php";

    /// <summary>userid (pilot ID) when the identity is all digits, else username
    /// — SimBrief accepts both on this endpoint.</summary>
    /// <param name="rawCopyPath">Where to keep the verbatim payload; null to keep none.</param>
    public async Task<OfpSummary> FetchLatestAsync(string identity, string? rawCopyPath, CancellationToken ct = default)
    {
        identity = identity.Trim();
        if (identity.Length == 0)
            throw new OfpException("Enter your SimBrief username or pilot ID first: on the Trip page's dispatch card, or in Settings.");

        // An all-digit identity such as 123456 is sent as userid, and one containing any other
        // character as username.
        var key = identity.All(char.IsAsciiDigit) ? "userid" : "username";
        // Escaping keeps spaces or symbols in the identity from breaking the query string.
        var url = $"{(address.Trim() is { Length: > 0 } given ? given : BaseUrl)}?{key}={Uri.EscapeDataString(identity)}&json=v2";
        string json;
        try
        {
            json = await http.GetStringAsync(url, ct);
        }
        catch (HttpRequestException ex)
        {
            logger.LogWarning(ex, "SimBrief fetch failed for {Key}", key);
            // With a status code the message points the user at the identity; when no HTTP status
            // came back, the transport error's own message is shown.
            var why = ex.StatusCode is { } code
                ? $"SimBrief returned {(int)code}. Check your username or pilot ID in Settings, and that you have generated an OFP."
                : "Couldn't reach SimBrief: " + ex.Message;
            throw new OfpException(why);
        }
        catch (TaskCanceledException ex) when (!ct.IsCancellationRequested)
        {
            // A timeout, not a caller cancel.
            logger.LogWarning(ex, "SimBrief fetch timed out for {Key}", key);
            throw new OfpException("SimBrief didn't answer in time. Try again in a moment.");
        }

        // The raw copy is written before parsing, so a payload that fails to parse is still kept
        // on disk.
        if (rawCopyPath is not null)
        {
            // Creates the parent folder first; the null-forgiving operator assumes rawCopyPath has
            // a directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(rawCopyPath)!);
            await File.WriteAllTextAsync(rawCopyPath, json, ct);
        }

        OfpSummary ofp;
        try { ofp = SimBriefOfpParser.Parse(json); }
        catch (JsonException ex)
        {
            logger.LogWarning(ex, "SimBrief's answer isn't JSON; saved to {Path}", rawCopyPath ?? "nowhere");
            // Only JsonException is translated here; any other exception from the parser
            // propagates unchanged.
            throw new OfpException("SimBrief's answer couldn't be read (it wasn't an OFP). Try again in a moment.");
        }
        logger.LogInformation(
            "SimBrief OFP: {Origin}-{Destination} alt {Alternate}, {Aircraft} {Reg}, ramp fuel {Fuel} lb, block {Block} min, generated {Generated:yyyy-MM-dd HH:mm}Z",
            ofp.OriginIcao, ofp.DestinationIcao, ofp.AlternateIcao ?? "-", ofp.AircraftIcao, ofp.Registration ?? "-",
            ofp.PlannedRampFuelLb, ofp.PlannedBlockMinutes, ofp.GeneratedUtc);
        return ofp;
    }
}
