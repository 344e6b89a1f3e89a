/*
 * Tracked flights through FlightSessionService in the container AddLannetroGame builds, on a
 * dispatched positioning leg from KVNY: a session opened, tracked off the stand and finished with
 * its report settles the leg, and a second finish answers with the stored result; while it is open
 * another flight is refused, and discarding it undoes its block-out.
 */
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Data;

public sealed class FlightSessionTests
{
    private static readonly DateTime Now = DateTime.UtcNow;

    /// <summary>A Phenom at KVNY with its pilot rated, a ferry to KBUR dispatched, and a session opened on it half an hour ago, tracked off the stand 25 minutes ago.</summary>
    private static async Task<(FlightSessionService Sessions, FlightSession Session)> OffTheStandAsync(TestGame game)
    {
        var jet = await game.RatedPhenomAsync(Now);
        var trips = game.Get<ITripService>();
        Assert.Empty((await trips.CreateFerryAsync("KBUR")).Blockers);
        await trips.DispatchAsync(new OfpSummary(Now, "KVNY", "KBUR", null, "E55P", "N300PC", 2000, 20, "DCT", 0));
        var sessions = game.Get<FlightSessionService>();
        var opened = await sessions.OpenAsync(jet.Id, FlightPurpose.Company, "flight-1");
        Assert.Empty(opened.Blockers);
        await using (var save = await game.SaveAsync())
            await save.FlightSessions.ExecuteUpdateAsync(u => u.SetProperty(s => s.OpenedUtc, Now.AddMinutes(-30)));
        FlightPosition At(long sequence, int minutes, FlightPhase phase) =>
            new(sequence, Now.AddMinutes(minutes), Now.AddMinutes(minutes), 34.2098, -118.49, 800, 0, 0, true, phase, false);
        var tracked = await sessions.RecordAsync(opened.Session.Id, [At(1, -26, FlightPhase.Preflight), At(2, -25, FlightPhase.TaxiOut)], null, 2, default);
        Assert.Equal(Now.AddMinutes(-25), tracked!.BlockOutUtc);
        return (sessions, tracked);
    }

    /// <summary>The report of a flight from KVNY's stand to KBUR's, blocked in 5 minutes ago.</summary>
    private static FlightResult Report() => new(new FlightLog
    {
        Outcome = FlightOutcome.Valid, BlockOutUtc = Now.AddMinutes(-25), TakeoffUtc = Now.AddMinutes(-20),
        LandingUtc = Now.AddMinutes(-8), BlockInUtc = Now.AddMinutes(-5), FuelBlockOutLb = 2000, FuelBlockInLb = 1500,
    }, "E55P", (34.2098, -118.49), (34.2007, -118.359));

    [Fact]
    public async Task AFinishedSessionSettlesItsLegAndAnswersAgainWithItsResult()
    {
        await using var game = await TestGame.StartAsync();
        var (sessions, session) = await OffTheStandAsync(game);
        var report = Report();

        var finished = await sessions.FinishAsync(session.Id, report, null, null, default);

        Assert.Equal(FlightSessionStatus.Settled, finished!.Session.Status);
        await using (var save = await game.SaveAsync())
        {
            var leg = await save.TripLegs.SingleAsync(l => l.Id == session.LegId);
            Assert.Equal((LegStatus.Flown, finished.Session.FlightLogId), (leg.Status, leg.FlightLogId));
        }
        var again = await sessions.FinishAsync(session.Id, report, null, null, default);
        Assert.Equal((finished.Session.FlightLogId, finished.Session.ResultNote), (again!.Session.FlightLogId, again.Session.ResultNote));
    }

    [Fact]
    public async Task AnotherFlightIsRefusedWhileOneIsOpenAndADiscardUndoesItsBlockOut()
    {
        await using var game = await TestGame.StartAsync();
        var (sessions, session) = await OffTheStandAsync(game);

        var other = await sessions.OpenAsync(session.AircraftId, FlightPurpose.Company, "flight-2");
        var discarded = await sessions.DiscardAsync(session.Id);

        Assert.True(other.InProgress);
        Assert.Equal(FlightSessionStatus.Abandoned, discarded!.Status);
        Assert.Null(await sessions.CurrentAsync());
        await using var save = await game.SaveAsync();
        Assert.Null((await save.TripLegs.SingleAsync(l => l.Id == session.LegId)).BlockOutUtc);
        Assert.Null((await save.Aircraft.SingleAsync(a => a.Id == session.AircraftId)).InFlightSinceUtc);
    }

    [Fact]
    public async Task ACancelOnReviewVoidsTheFlaggedFlightAndCancelsItsSettledTrip()
    {
        await using var game = await TestGame.StartAsync();
        var (sessions, session) = await OffTheStandAsync(game);
        // Filed with no trace, the flight is flagged for review.
        Assert.True(FlightSessionService.IsFlagged((await sessions.FinishAsync(session.Id, Report(), null, null, default))!.Session));

        var cancelled = await sessions.CancelOnReviewAsync(session.Id, "no trace", "reviewer");

        Assert.Null(cancelled!.Refusal);
        Assert.Equal(FlightSessionStatus.Rejected, cancelled.Session.Status);
        await using var save = await game.SaveAsync();
        Assert.Equal(FlightOutcome.Voided, (await save.FlightLogs.SingleAsync(l => l.Id == cancelled.Session.FlightLogId)).Outcome);
        Assert.Equal(TripStatus.Cancelled, (await save.Trips.SingleAsync(t => t.Id == session.TripId)).Status);
    }
}
