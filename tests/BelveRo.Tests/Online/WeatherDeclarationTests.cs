/*
 * A weather declaration on the trip in hand, judged by the METARs the game reads through
 * WeatherFeeds' history from the feeds stand-in, which serves the test's own reports.
 */
using System.Text.Json;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
using BelveRo.Data;
using BelveRo.Tests.Data;
using Microsoft.AspNetCore.Hosting;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Online;

/// <summary>The feeds stand-in serving the weather files of a folder of the test's own.</summary>
file sealed class OwnFeeds : FeedsServer
{
    private readonly string _dir = Directory.CreateTempSubdirectory("belvero-feeds-").FullName;

    protected override void ConfigureWebHost(IWebHostBuilder builder) => builder.UseSetting("Feeds:DataDirectory", _dir);

    /// <summary>Writes metars.json: each report a station, its minutes before a time, and its raw text and category.</summary>
    public void Metars(DateTime at, params (string Icao, int MinutesBefore, string Raw, string Category)[] reports) =>
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "weather")).FullName, "metars.json"),
            JsonSerializer.Serialize(reports.Select(r => new Dictionary<string, object>
            {
                ["icaoId"] = r.Icao, ["obsTime"] = new DateTimeOffset(at.AddMinutes(-r.MinutesBefore), TimeSpan.Zero).ToUnixTimeSeconds(),
                ["rawOb"] = r.Raw, ["fltCat"] = r.Category,
            })));
}

public sealed class WeatherDeclarationTests
{
    [Fact]
    public async Task A_delay_is_waived_on_a_closing_metar_in_the_look_back_and_refused_on_clear_ones()
    {
        await using var feeds = new OwnFeeds();
        var fly = new FlyingLoopTests();
        // A look-back of an hour and a half, which the feed is asked for as two: the game's own window leaves out what lies between.
        var (game, jet) = await fly.StartAsync(new Dictionary<string, string?>
        {
            ["Weather:MetarUrl"] = feeds.Url + "/weather/metar", ["Weather:Waivers:LookBackHours"] = "1.5",
        });
        await using var _ = game;
        // The pilot and the jet wait at the job's origin, so the trip's first leg is the client's own.
        var job = await fly.BoardJobAsync(game);
        await using (var save = await game.SaveAsync())
        {
            await save.Aircraft.Where(a => a.Id == jet.Id).ExecuteUpdateAsync(u => u.SetProperty(a => a.LocationIcao, job.OriginIcao));
            await save.Companies.Where(c => c.Id == game.Company.Id).ExecuteUpdateAsync(u => u.SetProperty(c => c.PilotLocationIcao, job.OriginIcao));
        }
        await fly.TakeInHandAsync(game, job);
        var trips = game.Get<ITripService>();
        var field = TripRules.NextLeg((await trips.GetActiveTripAsync())!)!.FromIcao;
        var now = fly._clock.Now;
        const string fog = "0000KT 1/4SM FG VV001", clear = "32006KT 10SM FEW090";

        // Clear in the hour and a half looked back; the fog 100 minutes before is outside it.
        feeds.Metars(now, (field, 100, $"METAR {field} {fog}", "LIFR"), (field, 30, $"METAR {field} {clear}", "VFR"));
        var refused = await trips.DeclareWeatherAsync(WeatherDeclaration.Delay);
        Assert.Equal((false, $"{now:yyyy-MM-dd HH:mm}Z Weather delay declared for {field}: not waived (VFR): METAR {field} {clear}"),
            (refused.Waived, refused.Note));
        Assert.Null((await trips.GetActiveTripAsync())!.WeatherDelayUntilUtc);

        // Fog an hour ago backs the waiver though it cleared since.
        feeds.Metars(now, (field, 60, $"METAR {field} {fog}", "LIFR"), (field, 30, $"METAR {field} {clear}", "VFR"));
        var waived = await trips.DeclareWeatherAsync(WeatherDeclaration.Delay);
        Assert.Equal((true, $"METAR {field} {fog}"), (waived.Waived, waived.Report!.Raw));
        Assert.Equal(now.AddHours(2), (await trips.GetActiveTripAsync())!.WeatherDelayUntilUtc);
    }
}
