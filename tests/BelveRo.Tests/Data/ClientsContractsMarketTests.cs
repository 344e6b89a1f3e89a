/*
 * The services the clients, contracts, market, news and rankings screens call, through the
 * container AddLannetroGame builds over fresh SQLite files and a new career at a shipped airport:
 * a new career's book of clients is empty; the contracts list carries the shipped terms and an
 * action on a contract that isn't there is refused in words; refreshes top a region's shuttle
 * tenders up to its size's target and no further; the market's new types are on the
 * board and the monitor covers the asked window and counts open jobs at their region's solar
 * time; a posted world line reaches the news while another region's line stays out of "near
 * you"; the rankings know the home region and keep the choice to hide.
 */
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Rankings;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace BelveRo.Tests.Data;

public sealed class ClientsContractsMarketTests : IAsyncLifetime
{
    private TestGame _game = null!;
    private IServiceProvider Services => _game.Services;

    public async Task InitializeAsync()
    {
        _game = await TestGame.StartAsync();
    }

    public async Task DisposeAsync() => await _game.DisposeAsync();

    [Fact]
    public async Task ANewCareerKnowsNoClientsOrFirms()
    {
        var clients = Services.GetRequiredService<IClientService>();

        Assert.Empty(await clients.KnownAsync());
        Assert.Empty(await clients.FirmsAsync());
        Assert.Empty(await clients.WhereaboutsAsync());
        Assert.Null(await clients.CardAsync(Guid.NewGuid()));
        Assert.Null(await clients.FirmAsync(Guid.NewGuid()));
    }

    [Fact]
    public async Task TheContractsListCarriesTheShippedTerms()
    {
        var view = await Services.GetRequiredService<IContractService>().ListAsync();

        // The world clock's first pass has posted the region's contracts: none is the new career's.
        Assert.DoesNotContain(view.Contracts, c => c.IsMine);
        Assert.Equal(10, view.Terms.DiscountPercent);
        Assert.Equal(48, view.Terms.DirectOfferHours);
    }

    [Fact]
    public async Task AContractActionOnNothingIsRefusedInWords()
    {
        var contracts = Services.GetRequiredService<IContractService>();

        Assert.Single(await contracts.AcceptOfferAsync(Guid.NewGuid(), Guid.NewGuid()));
        Assert.False(string.IsNullOrWhiteSpace(await contracts.EndAsync(Guid.NewGuid())));
        Assert.False(string.IsNullOrWhiteSpace(await contracts.CancelOccurrenceAsync(Guid.NewGuid())));
    }

    [Fact]
    public async Task RefreshesTopARegionsShuttleTendersUpToItsTargetAndNoFurther()
    {
        var region = _game.Get<CharterBoardService>().Regions().Single(r => r.Airports.Contains("KVNY"));
        var target = (int)Math.Ceiling(_game.Get<ContractOptions>().Shuttle.OpenBySize[region.Size.ToString()]);
        int open = 0;
        // Each refresh posts at most one shuttle tender a region; the tenders stay open for TenderHours.
        for (var run = 0; run < target + 3; run++)
        {
            await _game.Get<ContractService>().RefreshAsync();
            await using var db = await _game.SaveAsync();
            open = await db.Contracts.CountAsync(c => c.Kind == ContractKind.Shuttle && c.RegionId == region.Id
                && (c.Status == ContractStatus.Offered || c.Status == ContractStatus.Tendered));
            Assert.InRange(open, 0, target);
        }
        Assert.Equal(target, open);
    }

    [Fact]
    public async Task TheMarketsNewTypesAreOnTheBoard()
    {
        var types = await Services.GetRequiredService<ICharterBoardService>().TypesAsync();
        var fresh = await Services.GetRequiredService<IFleetService>().NewTypesAsync();

        Assert.NotEmpty(fresh);
        Assert.All(fresh, t => Assert.Contains(t.JetCardName, types.Keys));
    }

    [Fact]
    public async Task TheMarketMonitorCoversTheAskedWindow()
    {
        var monitor = Services.GetRequiredService<IMarketMonitorService>();

        var report = await monitor.ReportAsync(24);
        Assert.Equal(TimeSpan.FromHours(24), report.ToUtc - report.FromUtc);
        // The world clock's first pass, run as the game started.
        Assert.Equal(1, report.Runs);
        Assert.Equal(3, (await monitor.FiguresAsync(3)).Days);
    }

    [Fact]
    public async Task TheMonitorCountsOpenJobsAtTheirRegionsSolarTime()
    {
        var board = _game.Get<CharterBoardService>();
        var socal = (await board.RhythmsAsync()).Single(r => r.Region.Id == "SOCAL");
        var at = new DateTime(2026, 3, 4, 3, 0, 0, DateTimeKind.Utc);
        await using var db = await _game.SaveAsync();
        // Every open board job is put in the home region, posted and departing at 03:00 UTC on a
        // Wednesday.
        Assert.NotEqual(0, await db.Trips.Where(t => t.Status == TripStatus.Open && t.RegionId != null && !t.IsFreelance
                && !t.DirectToPlayer && t.TenderKind == TenderKind.None)
            .ExecuteUpdateAsync(u => u.SetProperty(t => t.RegionId, "SOCAL").SetProperty(t => t.PostedUtc, at)
                .SetProperty(t => t.DepartureWindowStartUtc, at)));

        var rhythm = await MarketMonitorService.RhythmsAsync(board, default, db);
        // Near 118 degrees west that is Tuesday evening at the region's solar time.
        var local = BelveRo.Core.Market.WorldRhythm.Local(at, socal.Longitude);
        Assert.Equal(DayOfWeek.Tuesday, local.DayOfWeek);
        Assert.Equal(100, rhythm!.DeparturesByHour.Single(b => b.Label == local.Hour.ToString("00")).Percent);
        Assert.Equal(100, rhythm.PostedByDay.Single(b => b.Label == "Tue").Percent);
    }

    [Fact]
    public async Task AWorldLineReachesTheNewsAndAnotherRegionsStaysOutOfNearYou()
    {
        var wire = Services.GetRequiredService<Newswire>();
        Assert.True(await wire.PostAsync(NewsPost.World("test", "World line", "w1")));
        Assert.True(await wire.PostAsync(NewsPost.Region("ELSEWHERE", "test", "Far line", "r1")));
        var news = Services.GetRequiredService<INewsService>();

        // The test's own lines: the world clock's first pass has put its lines beside them.
        Assert.Equal(["Far line", "World line"], (await news.FeedAsync(NewsFilter.All)).Select(l => l.Headline).Where(h => h.EndsWith(" line")));
        Assert.Equal(["World line"], (await news.FeedAsync(NewsFilter.NearYou)).Select(l => l.Headline).Where(h => h.EndsWith(" line")));
    }

    [Fact]
    public async Task TheRankingsKnowYourRegionAndKeepYourChoiceToHide()
    {
        var rankings = Services.GetRequiredService<IRankingService>();

        Assert.Equal("SOCAL", (await rankings.HomeRegionAsync())?.Id);
        Assert.True(await rankings.IsPublicAsync());
        await rankings.SetPublicAsync(false);
        Assert.False(await rankings.IsPublicAsync());
        var table = await rankings.TableAsync(RankingMeasure.Revenue, RankingPeriod.AllTime, "SOCAL", false);
        Assert.Empty(table.Rows);
    }
}
