/*
 * The outside feeds read from their stand-in (stubs/Feeds), run on a free 127.0.0.1 port and
 * pointed at through the settings the game binds: the weather through the game's WeatherFeeds into
 * a trip's weather, SimBrief's plan through SimBriefClient, and VATSIM's coverage through the
 * parsers the desktop's VatsimFeed reads it with.
 */
using System.Net;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Vatsim;
using BelveRo.Core.Weather;
using BelveRo.Data;
using BelveRo.Tests.Data;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace BelveRo.Tests.Online;

/// <summary>
/// Runs the feeds host on Kestrel rather than the in-memory test server, so ordinary HttpClient
/// instances and the game's own HTTP code reach it over a real loopback socket. As an IClassFixture
/// it is built once and shared by every test in FeedsTests.
/// </summary>
public class FeedsServer : WebApplicationFactory<BelveRo.Feeds.FeedsHost>
{
    public FeedsServer()
    {
        // Port 0 lets the operating system pick a free port; the port actually bound is read back
        // later through IServerAddressesFeature in Url.
        UseKestrel(o => o.Listen(IPAddress.Loopback, 0));
        // Started in the constructor so Url already holds a bound address when the first test
        // reads it.
        StartServer();
    }

    /// <summary>Where the stand-in listens, such as http://127.0.0.1:40123.</summary>
    public string Url => Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
}

public sealed class FeedsTests(FeedsServer server) : IClassFixture<FeedsServer>
{
    [Fact]
    public async Task A_trips_airports_show_their_metar_and_taf_from_the_weather_feed()
    {
        // Later in-memory settings override earlier ones, so these two URLs replace the
        // closed-port weather feeds from OnThisMachine. career: false skips making a company,
        // which a weather read does not need.
        await using var game = await TestGame.StartAsync(new Dictionary<string, string?>
        {
            ["Weather:MetarUrl"] = server.Url + "/weather/metar",
            ["Weather:TafUrl"] = server.Url + "/weather/taf",
        }, career: false);

        // One code is asked for in lower case; the keys come back upper-cased, as the next
        // assertion checks.
        var weather = (await game.Get<ITripDossierService>().WeatherAsync(["KVNY", "klgb"]))!;

        // Sorted before comparing, since a dictionary's key order is not guaranteed.
        Assert.Equal(["KLGB", "KVNY"], weather.Metars.Keys.Order());
        Assert.StartsWith("METAR KLGB 160353Z 00000KT 2SM BR OVC006", weather.Metars["KLGB"].Raw);
        // OVC006 in the raw report is an overcast layer at 600 ft, which gives both the ceiling
        // and the IFR category.
        Assert.Equal((FlightCategory.Ifr, 600), (weather.Metars["KLGB"].Category, weather.Metars["KLGB"].CeilingFt));
        Assert.StartsWith("TAF KVNY 152320Z", weather.Tafs["KVNY"].Raw);
        // The base forecast has an empty change string; the one period after it opens with an FM
        // group.
        Assert.Equal(["", "FM"], weather.Tafs["KVNY"].Periods.Select(p => p.Change));
    }

    [Fact]
    public async Task SimBrief_gives_the_pilots_latest_plan_and_refuses_an_unknown_identity_in_words()
    {
        // Built directly rather than taken from a game host; the last argument is the base URL the
        // client reads plans from.
        var simBrief = new SimBriefClient(new HttpClient(), NullLogger<SimBriefClient>.Instance, server.Url + "/simbrief");

        var ofp = await simBrief.FetchLatestAsync("481516", null);
        Assert.Equal(("KVNY", "KPSP", "KSNA", "C25C", 2580d, 50d),
            (ofp.OriginIcao, ofp.DestinationIcao, ofp.AlternateIcao, ofp.AircraftIcao, ofp.PlannedRampFuelLb, ofp.PlannedBlockMinutes));

        // The feed answers an identity it does not know with HTTP 400, and the client turns that
        // into an OfpException carrying the message checked below.
        var refused = await Assert.ThrowsAsync<OfpException>(() => simBrief.FetchLatestAsync("nobody", null));
        Assert.Equal("SimBrief returned 400. Check your username or pilot ID in Settings, and that you have generated an OFP.", refused.Message);
    }

    [Fact]
    public async Task The_vatsim_coverage_is_read_from_the_feed_and_its_boundary_files()
    {
        await using var game = await TestGame.StartAsync(new Dictionary<string, string?>
        {
            ["Vatsim:DataFeedUrl"] = server.Url + "/vatsim/vatsim-data.json",
            ["Vatsim:VatSpyUrl"] = server.Url + "/vatsim/VATSpy.dat",
            ["Vatsim:FirBoundariesUrl"] = server.Url + "/vatsim/Boundaries.geojson",
            ["Vatsim:TraconBoundariesUrl"] = server.Url + "/vatsim/TRACONBoundaries.geojson",
        }, career: false);
        // Resolved from the container, so the URLs read below are the overridden ones, which also
        // shows the Vatsim section was bound.
        var o = game.Get<VatsimOptions>();
        using var http = new HttpClient();

        // As VatsimFeed reads them: the VAT-Spy data, both boundary files, then the feed matched against them.
        var spy = VatSpyData.Parse(await http.GetStringAsync(o.VatSpyUrl));
        var firs = VatsimGeo.Parse(await http.GetStringAsync(o.FirBoundariesUrl), VatsimGeo.FirKey);
        var tracons = VatsimGeo.Parse(await http.GetStringAsync(o.TraconBoundariesUrl), VatsimGeo.TraconKeys);
        var controllers = VatsimCoverage.ParseFeed(await http.GetStringAsync(o.DataFeedUrl));
        // The TRACON key set compares without regard to case, so a matching key is found whatever
        // case the feed's callsigns use.
        var areas = VatsimCoverage.Match(controllers, spy, new HashSet<string>(tracons.Keys, StringComparer.OrdinalIgnoreCase), o);

        // ParseFeed leaves out the observer callsign, so it never becomes a coverage area.
        Assert.DoesNotContain(controllers, c => c.Callsign == "KSNA_OBS");
        // The indexer throws if the area's FIR id is missing from the parsed boundaries, so this
        // line also proves the two files agree.
        Assert.NotEmpty(firs[areas.Single(a => a.Callsign == "LAX_CTR").FirId!]);
        Assert.NotEmpty(tracons[areas.Single(a => a.Callsign == "SCT_APP").TraconPrefix!]);
        var tower = areas.Single(a => a.Callsign == "VNY_TWR");
        // A tower is drawn as a circle at the latitude the data gives, with the radius taken from
        // the options rather than from the feed.
        Assert.Equal((CoverageKind.Tower, 34.2098, o.TowerRadiusNm), (tower.Kind, tower.Lat, tower.RadiusNm));
        // Approach areas likewise take their radius from ApproachRadiusNm.
        Assert.Equal(o.ApproachRadiusNm, areas.Single(a => a.Callsign == "PSP_APP").RadiusNm);
    }
}
