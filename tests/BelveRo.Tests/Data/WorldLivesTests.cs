/*
 * The parts of the world that economy.json switches on for the shipped region, through the
 * container AddLannetroGame builds over the shipped files: a booked client's card names their means
 * and their trip's dossier their traits, and a household's assistant takes the client's card; a
 * world pass posts a roadshow out to tender over the shipped financial centres; a client's agenda date is
 * filed under the board's region and, once due, posted on its board; after the firms' and the operators' monthly steps a firm shows its
 * health and an operator has opened a base away from home; a lapsed project leaves an offered event group
 * and its date as they stand.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Data;

public sealed class WorldLivesTests
{
    [Fact]
    public async Task ABookedClientsCardNamesTheirMeansAndTheirTripTheirTraits()
    {
        var fly = new FlyingLoopTests();
        var (game, _) = await fly.StartAsync();
        await using var _ = game;
        var job = await fly.BoardJobAsync(game);
        await fly.TakeInHandAsync(game, job);

        var card = (await game.Get<IClientService>().CardAsync(job.ClientId!.Value))!;
        Assert.False(string.IsNullOrEmpty(card.WealthBand));
        var dossier = await game.Get<ITripDossierService>().DossierAsync(job);
        Assert.Equal(2, dossier!.Aboard?.Count);

        // The region's clients are drawn with households, some with an assistant, who takes the client's card
        // where the client's firm has no assistant of its own.
        Client client;
        string? firmAssistant;
        await using (var db = await game.SaveAsync())
        {
            Assert.Contains(await db.Clients.ToListAsync(), c => c.Household?.Assistant is { Length: > 0 });
            client = await db.Clients.SingleAsync(c => c.Id == job.ClientId);
            firmAssistant = await db.Firms.Where(f => f.Id == client.FirmId).Select(f => f.AssistantName).SingleOrDefaultAsync();
        }
        var assistant = (await game.Get<ITripService>().AssistantAsync(client.Id))!;
        Assert.Equal(firmAssistant is { Length: > 0 } ? firmAssistant : client.Household?.Assistant ?? client.Name, assistant.Name);
    }

    /// <summary>A game on the test's clock whose firms are formed by a world pass an hour on, through the clients'
    /// agenda that the shipped ClientLives section switches on (CharterBoardService.Gaps.cs:301, .FirmShares.cs:70).</summary>
    private static async Task<(TestGame Game, FlyingLoopTests.Clock Clock)> FirmsAsync(Dictionary<string, string?> options)
    {
        var clock = new FlyingLoopTests.Clock();
        var game = await TestGame.StartAsync(options, time: clock);
        clock.Now = clock.Now.AddHours(1);
        await game.Get<CatchUpService>().RunWorldAsync();
        return (game, clock);
    }

    [Fact]
    public async Task AWorldPassPostsARoadshowOutToTender()
    {
        // Every hour a roadshow hour, so the pass rolls one.
        var (game, _) = await FirmsAsync(new() { ["Roadshows:PerYearBySize:Major"] = "1000000" });
        await using var _ = game;

        var roadshow = Assert.Single(await game.Get<ITenderService>().ListAsync(), t => t.Tender.TenderKind == TenderKind.Roadshow).Tender;
        Assert.Equal(TripStatus.Tendered, roadshow.Status);
        Assert.True(Itinerary.Of(roadshow).Count >= 2);
    }

    [Fact]
    public async Task AClientsAgendaDateIsFiledUnderTheBoardsRegionAndPostedThereWhenDue()
    {
        var (game, clock) = await FirmsAsync(new());
        await using var _ = game;
        await using var db = await game.SaveAsync();
        var socal = db.ClientAgendaEntries.Where(e => e.Status == AgendaStatus.Planned
            && db.Clients.Any(c => c.Id == e.ClientId && c.RegionId == "SOCAL"));
        Assert.Contains(await socal.Select(e => e.RegionId).ToListAsync(), r => r == "SOCAL");

        // Each pass finds the board lapsed and every planned date due, until one is posted.
        for (var pass = 0; pass < 20 && !await db.Trips.AnyAsync(t => t.AgendaEntryId != null); pass++)
        {
            clock.Now = clock.Now.AddHours(1);
            await socal.Where(e => e.LastMomentUtc > clock.Now).ExecuteUpdateAsync(u => u.SetProperty(e => e.PostAtUtc, clock.Now));
            await db.Trips.Where(t => t.Status == TripStatus.Open && t.TenderKind == TenderKind.None)
                .ExecuteUpdateAsync(u => u.SetProperty(t => t.ExpiresUtc, clock.Now));
            await game.Get<CatchUpService>().RunWorldAsync();
        }

        var trip = await db.Trips.FirstAsync(t => t.AgendaEntryId != null);
        Assert.Equal("SOCAL", trip.RegionId);
        Assert.Equal(trip.Id, (await db.ClientAgendaEntries.SingleAsync(e => e.Id == trip.AgendaEntryId)).TripId);
    }

    [Fact]
    public async Task AfterTheMonthlyStepsAFirmShowsItsHealthAndAnOperatorHasANewBase()
    {
        // Operators of three aircraft, the fewest a base is opened with.
        var (game, clock) = await FirmsAsync(new() { ["Charters:Freelance:FleetSize:0"] = "3" });
        await using var _ = game;
        // Two months of days, the operators looking at the board each day: one month step at least on a full sample.
        for (var day = 0; day < 62; day++)
        {
            clock.Now = clock.Now.AddDays(1);
            await game.Get<FirmLifeService>().MonthAsync();
            await game.Get<OperatorLifeService>().MonthAsync();
        }

        Guid firmId;
        await using (var db = await game.SaveAsync())
            firmId = db.Firms.First(f => f.FoldedUtc == null).Id;
        Assert.NotNull((await game.Get<IClientService>().FirmAsync(firmId))!.Summary.Health);
        var operators = game.Get<IOperatorService>();
        var profiles = new List<OperatorProfile>();
        foreach (var o in await operators.RegionAsync()) profiles.Add((await operators.ProfileAsync(o.Name))!);
        Assert.Contains(profiles, p => p.Bases.Any(b => b.IsBase && !b.IsHome));
    }

    /// <summary>A game whose struggling firms fold at their next month and stay struggling until then: a firm
    /// with people is made to struggle and the given state seeded before that month runs.</summary>
    private static async Task<(TestGame Game, Firm Firm)> FoldAsync(Func<SaveDbContext, Firm, Task> seed)
    {
        var (game, clock) = await FirmsAsync(new()
        {
            ["FirmLife:Fold:AfterStrugglingMonths"] = "1", ["FirmLife:Fold:MonthPercent"] = "100",
            ["FirmLife:Health:StrugglingToSteadyPercent"] = "0",
        });
        await game.Get<FirmLifeService>().MonthAsync();
        await using var db = await game.SaveAsync();
        var firm = await db.Firms.FirstAsync(f => f.FoldedUtc == null && db.Clients.Any(c => c.FirmId == f.Id && c.RetiredUtc == null));
        firm.Health = "Struggling";
        await seed(db, firm);
        await db.SaveChangesAsync();
        for (var month = 0; month < 3 && (await db.Firms.AsNoTracking().SingleAsync(f => f.Id == firm.Id)).FoldedUtc is null; month++)
        {
            clock.Now = clock.Now.AddDays(32);
            await game.Get<FirmLifeService>().MonthAsync();
        }
        Assert.NotNull((await db.Firms.AsNoTracking().SingleAsync(f => f.Id == firm.Id)).FoldedUtc);
        return (game, firm);
    }

    [Fact]
    public async Task AFoldedFirmsContractOnOfferIsWithdrawn()
    {
        var contractId = Guid.NewGuid();
        var (game, _) = await FoldAsync((db, firm) =>
        {
            db.Contracts.Add(new Contract { Id = contractId, ContractKey = "FOLD-1", OriginIcao = "KVNY", DestinationIcao = "KLAS",
                Kind = ContractKind.Shuttle, Status = ContractStatus.Offered, FirmId = firm.Id });
            return Task.CompletedTask;
        });
        await using var _ = game;
        await using var db = await game.SaveAsync();
        Assert.Equal(ContractStatus.Ended, (await db.Contracts.IgnoreQueryFilters().SingleAsync(c => c.Id == contractId)).Status);
    }

    [Fact]
    public async Task AFoldedFirmsProjectDropsItsContractedDatesToCome()
    {
        var entryId = Guid.NewGuid();
        var (game, _) = await FoldAsync(async (db, firm) =>
        {
            var client = await db.Clients.FirstAsync(c => c.FirmId == firm.Id && c.RetiredUtc == null);
            var project = new ClientProject { ClientId = client.Id, FirmId = firm.Id, Status = ProjectStatus.Running };
            db.ClientProjects.Add(project);
            db.ClientAgendaEntries.Add(new ClientAgendaEntry { Id = entryId, ClientId = client.Id, ProjectId = project.Id,
                Status = AgendaStatus.Contracted, StartUtc = DateTime.UtcNow.AddDays(200) });
        });
        await using var _ = game;
        await using var db = await game.SaveAsync();
        Assert.Equal(AgendaStatus.Dropped, (await db.ClientAgendaEntries.SingleAsync(e => e.Id == entryId)).Status);
    }

    [Fact]
    public async Task ALapsedProjectLeavesAnOfferedEventGroupAndItsDateAsTheyStand()
    {
        var (game, clock) = await FirmsAsync(new());
        await using var _ = game;
        await using var db = await game.SaveAsync();
        var client = await db.Clients.FirstAsync();
        var leaves = clock.Now.AddDays(20);
        var trip = new Trip { Status = TripStatus.Open, TenderKind = TenderKind.EventGroup, ClientId = client.Id, OriginIcao = "KVNY",
            DestinationIcao = "KLAS", DepartureWindowStartUtc = leaves, DepartureWindowEndUtc = leaves.AddHours(2) };
        var project = new ClientProject { ClientId = client.Id, Status = ProjectStatus.Running };
        var date = new ClientAgendaEntry { ClientId = client.Id, ProjectId = project.Id, Status = AgendaStatus.Planned, TripId = trip.Id,
            StartUtc = leaves };
        db.AddRange(trip, project, date);
        await db.SaveChangesAsync();

        // The tender is still tracked as the project lapses, and stays offered in the database.
        await game.Get<CharterBoardService>().EndLapsedProjectAsync(db, project, clock.Now);
        await db.SaveChangesAsync();
        Assert.Equal(AgendaStatus.Planned, (await db.ClientAgendaEntries.AsNoTracking().SingleAsync(e => e.Id == date.Id)).Status);
    }
}
