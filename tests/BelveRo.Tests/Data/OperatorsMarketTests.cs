/*
 * The operators and the market, through the container AddLannetroGame builds over the shipped
 * files with the operators' options on and every board job taken within the hour: a world pass
 * founds a region's operators, who take board work and show it; a freelance gig flown for an
 * operator pays the pilot, credits the operator and charts; an undercut play on an operator's
 * booking is decided on its odds; a financed acquisition closes on the cash the loans leave due;
 * an aircraft an operator buys off the market leaves it; an operator's due base review sets its
 * next; the monitor and the world figures count the passes.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Data;

public sealed class OperatorsMarketTests
{
    internal static readonly Dictionary<string, string?> Taking = new()
    {
        ["Charters:Market:NpcTakePercentPerHour"] = "100",
        ["Charters:Market:MaxTakePercentPerHour"] = "100",
    };

    /// <summary>A new career on the CJ4 starter lease whose region has been through the world clock's first pass
    /// and two more, its operators taking the earlier passes' jobs.</summary>
    internal static async Task<TestGame> WorldAsync(IDictionary<string, string?>? options = null, TimeProvider? time = null)
    {
        var game = await TestGame.StartAsync(new Dictionary<string, string?>(Taking.Concat(options ?? new Dictionary<string, string?>())), time: time);
        var starter = game.Get<IStarterService>();
        Assert.Empty(await starter.TakeStarterLeaseAsync((await starter.StarterAsync()).Offers.First(o => o.TypeName.Contains("CJ4")).TypeName));
        await game.Get<CatchUpService>().RunWorldAsync();
        await game.Get<CatchUpService>().RunWorldAsync();
        return game;
    }

    [Fact]
    public async Task AWorldPassFoundsTheRegionsOperatorsWhoShowTheirWork()
    {
        await using var game = await WorldAsync();
        var operators = game.Get<IOperatorService>();

        var region = await operators.RegionAsync();
        Assert.Equal(3, region.Select(o => o.Name).Distinct().Count());
        Assert.Contains(region, o => o.Jobs30 > 0 && o.Revenue30 > 0);
        Assert.NotNull(await operators.ProfileAsync(region[0].Name.ToUpperInvariant()));
        await using var db = await game.SaveAsync();
        Assert.All(await db.MarketRegions.ToListAsync(), m => Assert.True(m.ServedJobs > 0));
        Assert.Contains(await db.Trips.ToListAsync(), t => t.IsFreelance && t.OperatorId != null && t.ClientId != null);
        Assert.Contains(await db.Clients.ToListAsync(), c => c.UsualOperatorId != null);
    }

    [Fact]
    public async Task AFreelanceGigFlownForAnOperatorPaysThePilotAndCreditsTheOperator()
    {
        var fly = new FlyingLoopTests();
        var (game, _) = await fly.StartAsync();
        await using var _ = game;
        await game.Get<CatchUpService>().RunWorldAsync();
        Trip gig;
        await using (var db = await game.SaveAsync())
        {
            // The gig flies in a Phenom, the type the pilot is rated on.
            gig = await db.Trips.FirstAsync(t => t.IsFreelance && t.Status == TripStatus.Open);
            (await db.OperatorAircraft.SingleAsync(a => a.Id == gig.OperatorAircraftId)).TypeName = "Embraer Phenom 300E";
            (await db.Trips.SingleAsync(t => t.Id == gig.Id)).OperatorAircraftType = "Embraer Phenom 300E";
            await db.SaveChangesAsync();
        }
        await game.Get<IDeveloperService>().SetPilotAtAsync(gig.OriginIcao);
        var taken = await game.Get<ITripService>().AcceptAsync(gig.Id);
        Assert.Empty(taken.Blockers);
        await fly.FlyTripAsync(game, gig.OperatorAircraftId!.Value);

        await using var save = await game.SaveAsync();
        Assert.Contains(await save.LedgerEntries.Where(e => e.TripId == gig.Id).ToListAsync(), e => e.Category == LedgerCategory.PilotPay && e.Amount > 0);
        Assert.Equal(1, (await save.Operators.SingleAsync(o => o.Id == gig.OperatorId)).WindowJobs);
        Assert.NotNull(await game.Get<IReportService>().ChartsAsync());
    }

    [Fact]
    public async Task AnUndercutOnAnOperatorsBookingIsDecidedOnItsOdds()
    {
        var clock = new FlyingLoopTests.Clock();
        await using var game = await WorldAsync(time: clock);
        var undercut = game.Get<IUndercutService>();
        // Hourly passes until an operator holds a booking far enough out: the list holds only those once one exists.
        UndercutCandidate? booking = null;
        for (var pass = 0; pass < 24; pass++)
        {
            booking = (await undercut.CandidatesAsync()).FirstOrDefault();
            await using (var db = await game.SaveAsync())
                if (booking is not null && Undercut.Blocker(await db.Trips.SingleAsync(t => t.Id == booking.TripId), clock.Now, game.Get<UndercutOptions>()) is null) break;
            clock.Now = clock.Now.AddHours(1);
            await game.Get<CatchUpService>().RunWorldAsync();
        }
        await game.Get<IDeveloperService>().AddCashAsync(booking.Fee);
        await using (var db = await game.SaveAsync())
        {
            var jet = await db.Aircraft.SingleAsync();
            var offered = await undercut.OfferAsync(booking.TripId, jet.Id, booking.FloorPrice);
            Assert.True(offered.Done, offered.Message);
        }

        await using var save = await game.SaveAsync();
        var play = await save.UndercutPlays.SingleAsync();
        await game.Get<UndercutService>().RunAsync(play.DecidesUtc);
        await save.Entry(play).ReloadAsync();
        Assert.NotEqual(UndercutStatus.Failed, play.Status);
        Assert.NotEqual(UndercutStatus.Open, play.Status);
    }

    [Fact]
    public async Task AFinancedAcquisitionClosesOnTheCashItsLoansLeaveDue()
    {
        await using var game = await WorldAsync(new Dictionary<string, string?>
        {
            ["Acquisitions:MinCompanyDays"] = "0", ["Acquisitions:MinDeliveredTrips"] = "0", ["Acquisitions:MinAverageReputation"] = "0",
            ["Acquisitions:MinOwnedAircraft"] = "0", ["Acquisitions:MinBookDays"] = "0",
            ["Acquisitions:WillingPercentByHealth:Steady"] = "100", ["Acquisitions:WillingPercentByHealth:Growing"] = "100",
            ["Acquisitions:WillingPercentByHealth:Struggling"] = "100", ["Acquisitions:WillingPercentByHealth:InTheRed"] = "100",
            ["Acquisitions:WillingPercentRange:1"] = "100",
        });
        var acquisitions = game.Get<IAcquisitionService>();
        Guid seller;
        await using (var save = await game.SaveAsync())
            seller = (await save.Operators.Include(o => o.Fleet).ToListAsync()).MaxBy(o => o.Fleet.Count(a => a.MonthlyCharge == 0))!.Id;
        Assert.True((await acquisitions.ApproachAsync(seller)).Done, "approach");
        var deal = (await acquisitions.DealsAsync()).Single();
        await game.Get<AcquisitionService>().TickAsync(deal.AnswerDueUtc!.Value, default);
        deal = (await acquisitions.DealsAsync()).Single();
        Assert.Equal(OperatorDealStatus.Asked, deal.Status);
        // Cash for the deposit and what the loans leave due, short of the whole price.
        Assert.True(deal.CashDueFinanced < deal.CashDue);
        var cash = (await game.Get<IFinanceService>().StateAsync()).Cash;
        await game.Get<IDeveloperService>().AddCashAsync(deal.Deposit!.Value + deal.CashDueFinanced!.Value - cash + 1000m);
        var accepted = await acquisitions.AcceptAsync(deal.Id, financed: true);
        Assert.True(accepted.Done, accepted.Message);
        deal = (await acquisitions.DealsAsync()).Single();

        await game.Get<AcquisitionService>().TickAsync(deal.ClosesUtc!.Value, default);
        deal = (await acquisitions.DealsAsync()).Single();
        Assert.Equal(OperatorDealStatus.Closed, deal.Status);
        await using var db = await game.SaveAsync();
        Assert.Contains(await db.Loans.ToListAsync(), l => l.Kind == LoanKind.Aircraft);
    }

    [Fact]
    public async Task AnAircraftAnOperatorBuysOffTheMarketLeavesTheMarket()
    {
        await using var game = await WorldAsync();
        var now = game.Get<TimeProvider>().GetUtcNow().UtcDateTime;
        await using (var db = await game.SaveAsync())
        {
            // Every operator wants to grow in a settled region, an aircraft of its own type for sale at its home.
            var n = 0;
            foreach (var op in await db.Operators.Include(o => o.Fleet).Where(o => o.FoldedUtc == null && o.Fleet.Any()).ToListAsync())
            {
                (op.Health, op.LastTradeUtc) = (OperatorHealth.Growing, null);
                db.AircraftListings.Add(new AircraftListing { TypeName = op.Fleet[0].TypeName, Registration = $"N{++n}17OB",
                    LocationIcao = op.HomeIcao, YearBuilt = 2020, AirframeHours = 100, AskingPrice = 1_000_000m, ListedUtc = now, ExpiresUtc = now.AddDays(30) });
            }
            await db.MarketRegions.ExecuteUpdateAsync(u => u.SetProperty(r => r.OperatorsSettledUtc, now));
            await db.SaveChangesAsync();
        }
        await using (var db = await game.SaveAsync())
        {
            var types = await db.AircraftTypes.AsNoTracking().ToDictionaryAsync(t => t.JetCardName);
            Assert.True((await game.Get<OperatorBooksService>().TickAsync(db, now, types, default)).Bought > 0);
            await db.SaveChangesAsync();
        }

        // What an operator bought is no longer open on the market.
        await using var save = await game.SaveAsync();
        var flown = (await save.OperatorAircraft.Select(a => a.Registration).ToListAsync()).ToHashSet();
        Assert.DoesNotContain(await save.AircraftListings.Where(l => l.SoldToOperatorUtc == null).ToListAsync(), l => flown.Contains(l.Registration));
    }

    [Fact]
    public async Task AnOperatorsDueBaseReviewSetsItsNextReview()
    {
        var clock = new FlyingLoopTests.Clock();
        await using var game = await WorldAsync(new Dictionary<string, string?> { ["Facilities:Basing:Enabled"] = "true" }, clock);
        var books = game.Get<OperatorBooksService>();
        // A day on, the operators take their first bases; their reviews are then made due.
        clock.Now = clock.Now.AddDays(1);
        await books.RunAsync();
        List<Guid> based;
        await using (var db = await game.SaveAsync())
        {
            var ops = await db.Operators.Where(o => o.FoldedUtc == null && o.BaseFboId != null).ToListAsync();
            foreach (var op in ops) op.BaseReviewUtc = clock.Now;
            based = ops.Select(o => o.Id).ToList();
            await db.SaveChangesAsync();
        }
        Assert.NotEmpty(based);

        clock.Now = clock.Now.AddDays(1);
        await books.RunAsync();
        await using var save = await game.SaveAsync();
        Assert.All(await save.Operators.Where(o => based.Contains(o.Id)).ToListAsync(), o => Assert.True(o.BaseReviewUtc > clock.Now));
    }

    [Fact]
    public async Task TheMonitorAndTheWorldFiguresCountThePasses()
    {
        await using var game = await WorldAsync();
        var monitor = game.Get<IMarketMonitorService>();

        Assert.Equal(3, (await monitor.ReportAsync(24)).Runs);
        var work = (await monitor.FiguresAsync(1)).Work;
        Assert.True(work.Posted > 0 && work.BookedByNpcs > 0, $"{work}");
    }
}
