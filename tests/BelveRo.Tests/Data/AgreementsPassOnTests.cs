/*
 * Firms' travel agreements and operators' pass-ons through the container AddLannetroGame builds
 * over the shipped files: a company with a Phenom and a firm's record of settled trips places its
 * bid on a tendered agreement, within the hours its aircraft work a year; world passes have an
 * operator pass one of its booked trips on to the company and a firm put its travel out to tender.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Data;

public sealed class AgreementsPassOnTests
{
    [Fact]
    public async Task ABidOnATenderedTravelAgreementIsPlaced()
    {
        var clock = new FlyingLoopTests.Clock();
        await using var game = await TestGame.StartAsync(time: clock);
        var jet = await game.RatedPhenomAsync(clock.Now);
        var options = game.Get<AgreementOptions>();
        var tender = new TravelAgreement
        {
            FirmName = "Valley Partners", HqIcao = "KVNY", Class = AircraftClass.LightJet, MarketRate = 4200,
            ExpectedHours = Agreements.ExpectedHours(5, options), Status = AgreementStatus.Tendered, BidsCloseUtc = clock.Now.AddHours(72),
        };
        await using (var db = await game.SaveAsync())
        {
            // The firm's record: the company's own client trips, settled lately.
            for (var i = 0; i < options.MinTrips; i++)
                db.Trips.Add(new Trip { OriginIcao = "KVNY", DestinationIcao = "KPSP", CompanyId = game.Company.Id, Pax = 2,
                    Status = TripStatus.Completed, SettledUtc = clock.Now.AddDays(-1) });
            db.TravelAgreements.Add(tender);
            await db.SaveChangesAsync();
        }

        Assert.Empty(await game.Get<IAgreementService>().BidAgreementAsync(tender.Id, jet.Id, 100));
    }

    [Fact]
    public async Task WorldPassesPassAnOperatorsTripOnAndTenderAFirmsTravel()
    {
        var clock = new FlyingLoopTests.Clock();
        await using var game = await TestGame.StartAsync(OperatorsMarketTests.Taking, time: clock);
        await game.RatedPhenomAsync(clock.Now);
        var world = game.Get<CatchUpService>();

        // The region's operators take the board's jobs, and pass a few of them on.
        var passOn = game.Get<IPassOnService>();
        for (var pass = 0; pass < 40 && (await passOn.OffersAsync()).Count == 0; pass++)
        {
            clock.Now = clock.Now.AddHours(6);
            await world.RunWorldAsync();
        }
        Assert.Contains(await passOn.OffersAsync(), o => o.Price > 0 && o.Aircraft.Single().Blockers.Count == 0);

        // A firm of the region (the shipped world draws firms only with the client agenda, left off), with a
        // traveller, tenders in the month of the first hour its region's roll hits.
        var region = game.Get<CharterBoardService>().Regions().Single(r => r.Airports.Contains("KVNY"));
        var (options, seed) = (game.Get<AgreementOptions>(), await game.Get<IWorldSecret>().SeedAsync());
        var chance = Agreements.HourlyChance(options.PerYearBySize, region.Size, 1, game.Get<CharterOptions>().Market);
        var hour = Enumerable.Range(1, 2 * 8760).Select(h => clock.Now.AddHours(h))
            .FirstOrDefault(h => Agreements.RegionHit("agreement", region.Id, h, chance, seed));
        Assert.NotEqual(default, hour);
        var firm = new Firm { Name = "Valley Partners", RegionId = region.Id, Group = ClientGroup.Corporate, HqIcao = "KVNY", MaxTravellers = 5 };
        while (Agreements.FiscalMonth(firm.Id) != hour.Month) firm.Id = Guid.NewGuid();
        await using (var db = await game.SaveAsync())
        {
            db.Firms.Add(firm);
            (await db.Clients.FirstAsync(c => c.RegionId == region.Id)).FirmId = firm.Id;
            await db.SaveChangesAsync();
        }
        clock.Now = hour;
        await world.RunWorldAsync();

        await using var save = await game.SaveAsync();
        var tendered = await save.TravelAgreements.IgnoreQueryFilters().SingleAsync(a => a.FirmId == firm.Id);
        Assert.Equal(AgreementStatus.Tendered, tendered.Status);
        Assert.True(tendered.BidsCloseUtc > hour);
    }
}
