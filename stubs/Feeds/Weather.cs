/*
 * Stands in for the aviation weather service's data API (aviationweather.gov style):
 * /weather/metar and /weather/taf, asked with ids=A,B&format=json, answer the reports of the asked
 * stations in the service's decoded JSON (an array, one object per report), taken from metars.json
 * and tafs.json in the weather folder as they are kept there.
 */
using System.Text.Json.Nodes;

namespace BelveRo.Feeds;

internal static class Weather
{
    public static void Map(WebApplication app, string folder)
    {
        app.MapGet("/weather/metar", (string? ids) => Reports(Path.Combine(folder, "metars.json"), ids));
        app.MapGet("/weather/taf", (string? ids) => Reports(Path.Combine(folder, "tafs.json"), ids));
    }

    /// <summary>The file's reports whose station is among the asked ids.</summary>
    private static IResult Reports(string file, string? ids)
    {
        var asked = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var reports = JsonNode.Parse(File.ReadAllText(file))!.AsArray()
            .Where(r => asked.Contains((string?)r?["icaoId"] ?? ""))
            .Select(r => r!.DeepClone());
        return Results.Text(new JsonArray([.. reports]).ToJsonString(), "application/json");
    }
}
