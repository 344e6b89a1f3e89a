/*
 * A stand-in, on this machine, for the outside feeds the game reads: the aviation weather
 * service's METAR and TAF data (Weather.cs), VATSIM's controller feed and boundary files
 * (Vatsim.cs) and SimBrief's flight-plan fetcher (SimBrief.cs). Each answers from the files under
 * the data folder (Feeds:DataDirectory; by default feeds/ beside the dll, copied from data/).
 */
namespace BelveRo.Feeds;

public sealed class FeedsHost
{
    public static void Main(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var data = app.Configuration["Feeds:DataDirectory"] is { Length: > 0 } given ? given : Path.Combine(AppContext.BaseDirectory, "feeds");
        Weather.Map(app, Path.Combine(data, "weather"));
        Vatsim.Map(app, Path.Combine(data, "vatsim"));
        SimBrief.Map(app, Path.Combine(data, "simbrief"));
        app.Run();
    }
}
