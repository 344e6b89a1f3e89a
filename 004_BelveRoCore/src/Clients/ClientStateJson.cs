/*
 * Parses the stored client state text into a list of ClientState and turns blank text, the literal
 * null text and any JSON the serializer rejects into null, so callers need only one null check.
 */
using System.Text.Json;

namespace BelveRo.Core.Clients;

/// <summary>
/// The one read of the persisted <c>State</c> JSON, shared by the client sheet and the world round
/// trip export: one format, one reader, so the sheet and the export can't disagree about what the
/// stored text holds. Null for null/empty/"null" input or any malformed JSON.
/// </summary>
public static class ClientStateJson
{
    public static List<ClientState>? Read(string? json)
    {
        // Blank text returns early instead of reaching the serializer.
        if (string.IsNullOrWhiteSpace(json) || json == "null")
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<List<ClientState>>(json);
        }
        catch (JsonException)
        {
            // A corrupt stored value can't take down the simulation or the agency.
            return null;
        }
    }
}
