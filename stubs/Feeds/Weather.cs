/*
 * Stands in for the aviation weather service's data API (aviationweather.gov style):
 * /weather/metar and /weather/taf, asked with ids=A,B&format=json, answer the reports of the asked
 * stations in the service's decoded JSON (an array, one object per report), taken from metars.json
 * and tafs.json in the weather folder as they are kept there. A METAR ask with hours=N&date=T
 * answers only the reports observed (obsTime) in the N hours up to T.
 */
using System.Text.Json.Nodes;

namespace BelveRo.Feeds;

internal static class Weather
{
    public static void Map(WebApplication app, string folder)
    {
        app.MapGet("/weather/metar", (string? ids, double? hours, DateTimeOffset? date) => Reports(Path.Combine(folder, "metars.json"), ids,
            hours is { } h && date is { } d ? (d.AddHours(-h).ToUnixTimeSeconds(), d.ToUnixTimeSeconds()) : null));
        app.MapGet("/weather/taf", (string? ids) => Reports(Path.Combine(folder, "tafs.json"), ids));
    }

    /// <summary>The file's reports whose station is among the asked ids, observed in the window when one is given.</summary>
    private static IResult Reports(string file, string? ids, (long From, long To)? window = null)
    {
        var asked = (ids ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var reports = JsonNode.Parse(File.ReadAllText(file))!.AsArray()
            .Where(r => asked.Contains((string?)r?["icaoId"] ?? ""))
            .Where(r => window is not { } w || (long?)r!["obsTime"] is { } t && t >= w.From && t <= w.To)
            .Select(r => r!.DeepClone());
        return Results.Text(new JsonArray([.. reports]).ToJsonString(), "application/json");
    }
}
