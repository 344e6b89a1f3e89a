/*
 * Stands in for VATSIM's public data: /vatsim/vatsim-data.json is the network's v3 status feed,
 * the controllers online (controllers.json) stamped with the time of the read, and
 * /vatsim/VATSpy.dat, /vatsim/Boundaries.geojson and /vatsim/TRACONBoundaries.geojson are the
 * VAT-Spy data and the FIR and TRACON boundaries of the shipped region, served as they are kept.
 */
using System.Text.Json.Nodes;

namespace BelveRo.Feeds;

internal static class Vatsim
{
    public static void Map(WebApplication app, string folder)
    {
        app.MapGet("/vatsim/vatsim-data.json", () =>
        {
            var controllers = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "controllers.json")))!.AsArray();
            var general = new JsonObject
            {
                ["version"] = 3,
                ["update_timestamp"] = DateTime.UtcNow.ToString("O"),
                ["connected_clients"] = controllers.Count,
            };
            return Results.Text(new JsonObject { ["general"] = general, ["pilots"] = new JsonArray(), ["controllers"] = controllers, ["atis"] = new JsonArray() }
                .ToJsonString(), "application/json");
        });
        foreach (var name in new[] { "VATSpy.dat", "Boundaries.geojson", "TRACONBoundaries.geojson" })
            app.MapGet("/vatsim/" + name, () => Results.Text(File.ReadAllText(Path.Combine(folder, name)), "text/plain"));
    }
}
