/*
 * Stands in for SimBrief's flight-plan fetcher (api/xml.fetcher.php): /simbrief, asked with
 * userid=… or username=… and json=v2, answers the latest OFP kept for that pilot ID or username
 * (<identity>.json in the simbrief folder) in the fetcher's JSON form. An identity with no OFP is
 * refused as the fetcher refuses it: 400, with the fetch status saying why.
 */
namespace BelveRo.Feeds;

internal static class SimBrief
{
    public static void Map(WebApplication app, string folder) =>
        app.MapGet("/simbrief", (string? userid, string? username) =>
        {
            var identity = userid ?? username ?? "";
            var file = Path.Combine(folder, identity + ".json");
            if (identity.Length == 0 || Path.GetFileName(identity) != identity || !File.Exists(file))
                return Results.Json(new { fetch = new { status = userid is null ? "Error: Unknown Username" : "Error: Unknown UserID" } },
                    statusCode: StatusCodes.Status400BadRequest);
            return Results.Text(File.ReadAllText(file), "application/json");
        });
}
