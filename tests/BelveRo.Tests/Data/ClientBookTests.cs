/*
 * The client book through the container AddLannetroGame builds over the shipped files, with the
 * operators on and the region's board made with clients by world passes: a board job's client has
 * the trip flown on their card and, a regular, is offered a jet card and buys it; a regular courted
 * by a rival keeps to the company by a match; a loyal owner offers an aircraft to manage and it is
 * taken; a shuttle put out to tender is listed and bid on; a board job's time is agreed and booked, and
 * the booking talked over again; a favour past its cooldown no longer strains a time talk; a job's plan
 * draws its first officer's lane once; the starter lease owes nothing on the balance sheet.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Data;

public sealed class ClientBookTests
{
    /// <summary>The region's clients made regulars of the company.</summary>
    private static async Task RegularsAsync(TestGame game, double loyalty, int trips)
    {
        await using var db = await game.SaveAsync();
        foreach (var client in await db.Clients.Where(c => c.RegionId == "SOCAL").ToListAsync())
            db.ClientRelations.Add(new ClientRelation
            {
                ClientId = client.Id, CompanyId = game.Company.Id, Loyalty = loyalty, TripsFlown = trips, LastTripUtc = DateTime.UtcNow,
            });
        await db.SaveChangesAsync();
    }

    [Fact]
    public async Task ABoardJobsClientHasTheTripOnTheirCardAndIsSoldAJetCard()
    {
        var fly = new FlyingLoopTests();
        var (game, jet) = await fly.StartAsync(new Dictionary<string, string?> { ["JetCards:OfferChancePercent"] = "100" });
        await using var _ = game;
        var job = await fly.BoardJobAsync(game);
        await using (var db = await game.SaveAsync())
        {
            db.ClientRelations.Add(new ClientRelation { ClientId = job.ClientId!.Value, CompanyId = game.Company.Id, Loyalty = 90, TripsFlown = 5 });
            // Flying often enough that a card's hours fit their budget, whatever their band.
            (await db.Clients.SingleAsync(c => c.Id == job.ClientId)).TripsPerYear = 50;
            await db.SaveChangesAsync();
        }
        await fly.TakeInHandAsync(game, job);
        await fly.FlyTripAsync(game, jet.Id);

        var card = (await game.Get<IClientService>().CardAsync(job.ClientId!.Value))!;
        Assert.Equal(6, card.Relation.TripsFlown);
        Assert.Contains(card.Trips, t => t.TripId == job.Id);
        var cards = game.Get<IJetCardService>();
        var offer = Assert.Single((await cards.ListAsync()).Cards);
        Assert.Empty(await cards.AcceptOfferAsync(offer.Id));
    }

    [Fact]
    public async Task ABoardJobsTimeIsAgreedAndBookedThenTalkedOverAsABooking()
    {
        var fly = new FlyingLoopTests();
        var (game, _) = await fly.StartAsync();
        await using var _ = game;
        var job = await fly.BoardJobAsync(game);
        // The world may have drawn the client another date within the agenda's gap of this trip, and that refuses any move.
        await using (var db = await game.SaveAsync())
            await db.ClientAgendaEntries.Where(e => e.ClientId == job.ClientId && e.Id != job.AgendaEntryId).ExecuteDeleteAsync();
        var talks = game.Get<ITimeTalksService>();

        var move = new TimeProposal([new TimeAsk(1, job.DepartureWindowStartUtc.AddHours(1))]);
        var agreed = await talks.AgreeAsync(job.Id, move, book: true);
        Assert.Empty(agreed.Result.Blockers);
        var quote = await talks.QuoteAsync(job.Id, move);
        Assert.True(quote.Yes, quote.Reason);
    }

    [Fact]
    public async Task AFavourPastItsCooldownNoLongerStrainsATimeTalk()
    {
        var fly = new FlyingLoopTests();
        var (game, _) = await fly.StartAsync(new Dictionary<string, string?>
        {
            ["TimeTalks:PatienceDays"] = "30", ["TimeTalks:FavourCooldownDays"] = "14",
        });
        await using var _ = game;
        var job = await fly.BoardJobAsync(game);
        await using var db = await game.SaveAsync();
        // A favour 20 days back: inside the patience, past the cooldown.
        db.TimeAgreements.Add(new TimeAgreement { CompanyId = game.Company.Id, TripId = job.Id, ClientId = job.ClientId,
            Concession = TimeAgreement.Favour, CreatedUtc = fly._clock.Now.AddDays(-20) });
        await db.SaveChangesAsync();

        var client = await game.Get<TimeTalksService>().ForTripAsync(game.Company.Id, job, db, default, fly._clock.Now);
        Assert.False(client.FavourUsed);
    }

    [Fact]
    public async Task AJobsPlanDrawsItsFirstOfficersLaneOnce()
    {
        var fly = new FlyingLoopTests();
        var (game, jet) = await fly.StartAsync();
        await using var _ = game;
        var job = await fly.BoardJobAsync(game);
        var pilot = await game.HiredPilotAsync();
        // The Phenom flown by two, the hired pilot named on the job as its first officer.
        await using (var db = await game.SaveAsync())
        {
            await db.AircraftTypes.Where(t => t.Icao == "E55P").ExecuteUpdateAsync(u => u.SetProperty(t => t.MinCrew, 2));
            await db.Trips.Where(t => t.Id == job.Id).ExecuteUpdateAsync(u => u.SetProperty(t => t.CopilotId, pilot.Id));
        }

        var plan = (await game.Get<ITimeTalksService>().PlanAsync(job.Id, jet.Id))!;
        Assert.Single(plan.Lanes, l => l.Id == pilot.Id);
    }

    [Fact]
    public async Task ARivalsOfferForARegularIsMadeAndMatched()
    {
        await using var game = await OperatorsMarketTests.WorldAsync(new Dictionary<string, string?>
        {
            ["News:Rivalry:Courting:Play:ChancePercent"] = "100",
        });
        await RegularsAsync(game, 80, 3);
        await game.Get<NewsRoom>().RunAsync(force: true);

        var rivals = game.Get<IRivalOfferService>();
        var offer = Assert.Single(await rivals.ListAsync());
        var matched = await rivals.DecideAsync(offer.Id, RivalAnswer.Match);
        Assert.True(matched.Done, matched.Message);
    }

    [Fact]
    public async Task ALoyalOwnersAircraftIsOfferedAndTakenToManage()
    {
        await using var game = await OperatorsMarketTests.WorldAsync(new Dictionary<string, string?>
        {
            ["Management:OfferPercentPerWeek"] = "100",
        });
        await RegularsAsync(game, 90, 6);
        await game.Get<ManagementService>().OffersAsync();

        var management = game.Get<IManagementService>();
        var offer = (await management.ListAsync()).Agreements.First();
        Assert.Empty(await management.AcceptOfferAsync(offer.Id));
        Assert.Contains((await management.ListAsync()).Agreements, a => a.Id == offer.Id && a.Status == ManagementStatus.Active);
    }

    [Fact]
    public async Task AShuttlePutOutToTenderIsListedAndBidOn()
    {
        var clock = new FlyingLoopTests.Clock();
        await using var game = await OperatorsMarketTests.WorldAsync(time: clock);
        var contracts = game.Get<IContractService>();

        await using var db = await game.SaveAsync();
        var jet = await db.Aircraft.Include(a => a.Type).SingleAsync();
        // A tender the career's jet is large enough for; the region's open shuttles are held to its target, so each
        // refresh comes once the open tenders have closed, and puts other clients' shuttles out to tender.
        ContractView? tender;
        for (var run = 0; (tender = (await contracts.ListAsync()).Contracts.FirstOrDefault(c =>
                 c.Contract.Status == ContractStatus.Tendered && c.Contract.MinClass <= jet.Type.Class)) is null && run < 10; run++)
        {
            clock.Now = clock.Now.AddHours(game.Get<BelveRo.Core.Contracts.ContractOptions>().TenderHours);
            await game.Get<ContractService>().RefreshAsync();
        }
        Assert.NotNull(tender);
        Assert.Empty(await contracts.BidAsync(tender.Contract.Id, jet.Id, BelveRo.Core.Contracts.ContractRules.ExpectedPerOccurrence(tender.Contract)));
        var listed = (await contracts.ListAsync()).Contracts.Single(c => c.Contract.Id == tender.Contract.Id);
        Assert.NotNull(listed.MyBid);
    }

    [Fact]
    public async Task TheStarterLeaseOwesNothingOnTheBalanceSheet()
    {
        await using var game = await TestGame.StartAsync();
        var starter = game.Get<IStarterService>();
        Assert.Empty(await starter.TakeStarterLeaseAsync((await starter.StarterAsync()).Offers[0].TypeName));

        var state = await game.Get<IFinanceService>().StateAsync();
        Assert.Equal(state.Loans.Where(l => l.Kind != LoanKind.Lease).Sum(l => l.Balance), state.Sheet.Loans);
    }
}
