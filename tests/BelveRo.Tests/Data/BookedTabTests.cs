/*
 * What the Booked tab does to a booking, through the container AddLannetroGame builds over the shipped
 * files, on a clock the test moves, the career's pilot owning a Phenom at KVNY: a client's ask to move
 * a booking, drawn by a world pass (a positioning flight planned weeks later is not in its way),
 * answered with decline keeps the trip's times and with accept moves them; a jet card's call kept is
 * not handed on at its commit point; a booking moved to another of the company's aircraft reads back on
 * it, and one moved to a smaller class is refused; a booked client trip is offered operators' aircraft,
 * hired out to one and taken back.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.JetCards;
using BelveRo.Core.Trips;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Data;

public sealed class BookedTabTests
{
    private readonly FlyingLoopTests _fly = new();

    /// <summary>A new career with a board job booked on its Phenom, one the given test takes if any.</summary>
    private async Task<(TestGame Game, Trip Job)> BookedAsync(IDictionary<string, string?>? options = null, Func<Trip, bool>? takes = null)
    {
        var (game, _) = await _fly.StartAsync(options);
        await game.Get<ICatchUpService>().RunAsync();
        var job = (await game.Get<ICharterBoardService>().ListAsync("SOCAL")).Jobs.Select(j => j.Job)
            .Where(j => !j.IsFreelance && j.DepartureWindowStartUtc > _fly._clock.Now.AddHours(12) && j.MinClass <= AircraftClass.LightJet)
            .First(j => takes?.Invoke(j) ?? true);
        Assert.Empty((await game.Get<ITripService>().BookAsync(job.Id)).Blockers);
        return (game, job);
    }

    [Theory]
    [InlineData("decline")]
    [InlineData("accept")]
    [InlineData("accept", true)]
    public async Task AClientsAskToMoveABookingAnsweredKeepsOrMovesItsTimes(string answer, bool positionedWeeksLater = false)
    {
        // Every booking's client asks once (the shipped chance is a few in a hundred), on a trip leaving more than
        // a day and a half out, so that the ask comes a day ahead at least.
        var (game, job) = await BookedAsync(new Dictionary<string, string?> { ["TimeTalks:ClientMoves:Percent"] = "100" },
            j => !j.IsDeadlineJob && TimeTalks.TripLock(j) is null && j.DepartureWindowStartUtc > _fly._clock.Now.AddHours(36));
        await using var _ = game;
        Trip booked;
        await using (var db = await game.SaveAsync())
        {
            // Held to the client's calendar, as their agenda's trips are (the board's flexible ones are never asked to move).
            await db.Trips.Where(t => t.Id == job.Id).ExecuteUpdateAsync(u => u.SetProperty(t => t.DatedBy, DateTie.Calendar));
            booked = await db.Trips.AsNoTracking().Include(t => t.Legs).SingleAsync(t => t.Id == job.Id);
            // A positioning flight planned for the jet weeks after the trip is not in the way of the ask.
            if (positionedWeeksLater)
            {
                db.PositioningPlans.Add(new PositioningPlan { CompanyId = game.Company.Id, AircraftId = booked.BookedAircraftId!.Value,
                    FromIcao = "KVNY", ToIcao = "KSNA", PlannedUtc = booked.DepartureWindowStartUtc.AddDays(30), BlockHours = 1 });
                await db.SaveChangesAsync();
            }
        }
        // The world pass at the hour the client's ask falls due, an hour after the last at the soonest, as the news room
        // runs its storylines (the clients' asks among them) once an hour at most.
        var draw = ClientMoves.Draw(booked, booked.AcceptedUtc ?? booked.PostedUtc, game.Get<TimeTalkOptions>().ClientMoves,
            game.Get<CharterOptions>().Bookings.MinLeadHours);
        Assert.NotNull(draw);
        _fly._clock.Now = draw.AskUtc > _fly._clock.Now.AddHours(1) ? draw.AskUtc : _fly._clock.Now.AddHours(1);
        await game.Get<ICatchUpService>().RunAsync();
        var talks = game.Get<ITimeTalksService>();
        var ask = Assert.Single(await talks.ClientMovesAsync(), a => a.TripId == job.Id);

        var said = await talks.DecideClientMoveAsync(ask.Id, answer);

        Assert.True(said.Done, said.Line);
        Assert.Equal(answer == "accept" ? ask.ToUtc : ask.FromUtc, Assert.Single(await game.Get<ITripService>().BookingsAsync()).DepartsUtc);
    }

    [Fact]
    public async Task AJetCardsCallKeptIsNotHandedOnAtItsCommitPoint()
    {
        var (game, job) = await BookedAsync();
        await using var _ = game;
        // The booking as a call on its client's jet card.
        await using (var db = await game.SaveAsync())
        {
            var card = new JetCard { CompanyId = game.Company.Id, Status = JetCardStatus.Active, ClientId = job.ClientId,
                HolderName = job.ClientName, CardClass = AircraftClass.LightJet, Seats = 6, Hours = 25, HoursLeft = 25, HomeIcao = "KVNY" };
            db.JetCards.Add(card);
            (await db.Trips.SingleAsync(t => t.Id == job.Id)).JetCardId = card.Id;
            await db.SaveChangesAsync();
        }

        Assert.Empty(await game.Get<IJetCardService>().CommitCallAsync(job.Id));
        _fly._clock.Now = JetCards.CommitUtc(job.DepartureWindowStartUtc, game.Get<JetCardOptions>());
        await game.Get<ICatchUpService>().RunAsync();

        await using var save = await game.SaveAsync();
        var kept = await save.Trips.AsNoTracking().SingleAsync(t => t.Id == job.Id);
        Assert.Equal((TripStatus.Booked, null, null), (kept.Status, kept.SubcharterId, kept.CallFailToldUtc));
    }

    [Fact]
    public async Task ABookingMovedToAnotherOfTheFleetsAircraftReadsBackOnItAndToASmallerClassIsRefused()
    {
        var (game, job) = await BookedAsync();
        await using var _ = game;
        var trips = game.Get<ITripService>();
        Aircraft phenom, baron;
        await using (var db = await game.SaveAsync())
        {
            var types = await db.AircraftTypes.Where(t => t.Icao == "E55P" || t.Icao == "BE58").ToDictionaryAsync(t => t.Icao, t => t.Id);
            phenom = new Aircraft { CompanyId = game.Company.Id, AircraftTypeId = types["E55P"], Registration = "N301PC", LocationIcao = "KVNY", YearBuilt = 2024 };
            baron = new Aircraft { CompanyId = game.Company.Id, AircraftTypeId = types["BE58"], Registration = "N58BG", LocationIcao = "KVNY", YearBuilt = 2024 };
            db.Aircraft.AddRange(phenom, baron);
            await db.SaveChangesAsync();
        }

        Assert.Empty(await trips.MoveToAircraftAsync(job.Id, phenom.Id));
        Assert.Equal("N301PC", Assert.Single(await trips.BookingsAsync()).AircraftRegistration);
        Assert.Contains("smaller than the class", Assert.Single(await trips.MoveToAircraftAsync(job.Id, baron.Id)));
    }

    [Fact]
    public async Task ABookedClientTripIsHiredOutToAnOperatorsAircraftAndTakenBack()
    {
        // The region's operators fly three aircraft each, so its four freelance gigs, each holding one till it
        // lapses, can't hold them all (with the shipped one to three, they sometimes do).
        var (game, job) = await BookedAsync(new Dictionary<string, string?>
            { ["Charters:Freelance:FleetSize:0"] = "3", ["Charters:Freelance:FleetSize:1"] = "3" });
        await using var _ = game;
        var (subcharters, trips) = (game.Get<ISubcharterService>(), game.Get<ITripService>());
        var offer = (await subcharters.OffersAsync(job.Id))!.Offers[0];
        // The quote is paid when it's hired: a new career borrows it.
        Assert.Empty(await game.Get<IFinanceService>().TakeLoanAsync(200_000m, 1));

        var hired = await subcharters.HireAsync(job.Id, offer.OperatorAircraftId, offer.Quote);

        Assert.True(hired.Done, hired.Message);
        Assert.Equal(offer.OperatorName, Assert.Single(await trips.BookingsAsync()).OperatedBy);
        var recalled = await subcharters.RecallAsync(job.Id);
        Assert.True(recalled.Done, recalled.Message);
        Assert.Null(Assert.Single(await trips.BookingsAsync()).OperatedBy);
    }
}
