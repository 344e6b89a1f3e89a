/*
 * Firms' travel agreements and operators' pass-ons through the container AddLannetroGame builds
 * over the shipped files: a company with a Phenom and a firm's record of settled trips places its
 * bid on a tendered agreement, within the hours its aircraft work a year; world passes have an
 * operator pass one of its booked trips on to the company and a firm they formed put its travel out to tender.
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

        // The passes have formed the region's firms through the clients' agenda; one that has not tendered yet and may
        // (Agreements.Tenders) tenders its travel in the first hour of its fiscal month that its region's roll hits.
        var region = game.Get<CharterBoardService>().Regions().Single(r => r.Airports.Contains("KVNY"));
        var (options, seed) = (game.Get<AgreementOptions>(), await game.Get<IWorldSecret>().SeedAsync());
        List<Firm> firms;
        await using (var db = await game.SaveAsync())
            firms = await db.Firms.Where(f => f.RegionId == region.Id
                && !db.TravelAgreements.IgnoreQueryFilters().Any(a => a.FirmId == f.Id)).ToListAsync();
        var chance = Agreements.HourlyChance(options.PerYearBySize, region.Size, 1, game.Get<CharterOptions>().Market);
        var hour = Enumerable.Range(1, 2 * 8760).Select(h => clock.Now.AddHours(h))
            .FirstOrDefault(h => Agreements.RegionHit("agreement", region.Id, h, chance, seed) && firms.Any(f => Agreements.Tenders(f, false, null, h, options, f.Health)));
        Assert.NotEqual(default, hour);
        clock.Now = hour;
        await world.RunWorldAsync();

        await using var save = await game.SaveAsync();
        Assert.Contains(await save.TravelAgreements.IgnoreQueryFilters().ToListAsync(),
            a => a.Status == AgreementStatus.Tendered && a.BidsCloseUtc > hour);
    }
}
