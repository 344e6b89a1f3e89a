/*
 * The charter board and the trips, through the container AddLannetroGame builds over fresh SQLite
 * files and a new career at a shipped airport whose pilot owns a Phenom and holds its rating: a
 * world pass puts jobs on the board; booking a job moves it from the board to the Booked tab;
 * cancelling the booking settles it into the trips' history; a job booked already is refused.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Data;
using Microsoft.Extensions.DependencyInjection;

namespace BelveRo.Tests.Data;

public sealed class BoardAndTripTests : IAsyncLifetime
{
    private TestGame _game = null!;
    private IServiceProvider Services => _game.Services;
    private ICharterBoardService Board => Services.GetRequiredService<ICharterBoardService>();
    private ITripService Trips => Services.GetRequiredService<ITripService>();

    public async Task InitializeAsync()
    {
        _game = await TestGame.StartAsync();
        await _game.RatedPhenomAsync(DateTime.UtcNow);
    }

    public async Task DisposeAsync() => await _game.DisposeAsync();

    /// <summary>The world pass of a catch-up, then the board of the career's region.</summary>
    private async Task<Trip> BoardJobAsync()
    {
        Assert.Null((await Services.GetRequiredService<ICatchUpService>().RunAsync()).Problem);
        // The Phenom takes the light and smaller classes' jobs.
        return (await Board.ListAsync("SOCAL")).Jobs.First(j => !j.Job.IsFreelance && j.Job.MinClass <= AircraftClass.LightJet).Job;
    }

    [Fact]
    public async Task TheWorldPassPutsOpenJobsOnTheBoard()
    {
        var job = await BoardJobAsync();

        Assert.Equal(TripStatus.Open, job.Status);
        Assert.All(Itinerary.Of(job), l => Assert.NotEqual(l.FromIcao, l.ToIcao));
    }

    [Fact]
    public async Task BookingAJobMovesItFromTheBoardToTheBookedTab()
    {
        var job = await BoardJobAsync();

        var booked = await Trips.BookAsync(job.Id);

        Assert.Empty(booked.Blockers);
        Assert.Equal(TripStatus.Booked, booked.Trip.Status);
        var row = Assert.Single(await Trips.BookingsAsync());
        Assert.Equal((job.Id, "N300PC"), (row.Trip.Id, row.AircraftRegistration));
        Assert.DoesNotContain((await Board.ListAsync("SOCAL")).Jobs, j => j.Job.Id == job.Id);
    }

    [Fact]
    public async Task CancellingABookingSettlesItIntoTheTripsHistory()
    {
        var job = await BoardJobAsync();
        await Trips.BookAsync(job.Id);

        var settled = await Trips.CancelBookingAsync(job.Id);

        Assert.Equal(TripOutcome.Cancelled, settled.Outcome);
        Assert.Empty(await Trips.BookingsAsync());
        Assert.Null(await Trips.GetActiveTripAsync());
        Assert.Equal(TripStatus.Cancelled, Assert.Single(await Trips.RecentTripsAsync(10), t => t.Id == job.Id).Status);
    }

    [Fact]
    public async Task AJobBookedAlreadyIsRefused()
    {
        var job = await BoardJobAsync();
        await Trips.BookAsync(job.Id);

        var again = await Trips.BookAsync(job.Id);

        Assert.Null(again.Trip);
        Assert.Equal("It's booked already.", Assert.Single(again.Blockers));
    }
}
