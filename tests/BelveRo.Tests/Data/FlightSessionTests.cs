/*
 * A tracked flight through FlightSessionService in the container AddLannetroGame builds: a session
 * opened on a dispatched positioning leg, tracked off the stand and finished with its report settles
 * the leg, and a second finish answers with the stored result.
 */
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;
using BelveRo.Data;
using Microsoft.EntityFrameworkCore;

namespace BelveRo.Tests.Data;

public sealed class FlightSessionTests
{
    [Fact]
    public async Task AFinishedSessionSettlesItsLegAndAnswersAgainWithItsResult()
    {
        await using var game = await TestGame.StartAsync();
        var jet = new Aircraft { CompanyId = game.Company.Id, Registration = "N300PC", LocationIcao = "KVNY", YearBuilt = 2024 };
        await using (var save = await game.SaveAsync())
        {
            jet.AircraftTypeId = (await save.AircraftTypes.SingleAsync(t => t.Icao == "E55P")).Id;
            save.Aircraft.Add(jet);
            foreach (var code in new[] { "EMB-505", "ME" })
                save.PilotRatings.Add(new PilotRating { CompanyId = game.Company.Id, Code = code, EarnedUtc = DateTime.UtcNow });
            await save.SaveChangesAsync();
        }
        var trips = game.Get<ITripService>();
        Assert.Empty((await trips.CreateFerryAsync("KBUR")).Blockers);
        await trips.DispatchAsync(new OfpSummary(DateTime.UtcNow, "KVNY", "KBUR", null, "E55P", "N300PC", 2000, 20, "DCT", 0));
        var sessions = game.Get<FlightSessionService>();

        var opened = await sessions.OpenAsync(jet.Id, FlightPurpose.Company, "flight-1");
        Assert.Empty(opened.Blockers);
        Assert.NotNull(opened.Session.LegId);
        // The session opened half an hour ago, the flight it reports inside that time.
        var now = DateTime.UtcNow;
        await using (var save = await game.SaveAsync())
            await save.FlightSessions.Where(s => s.Id == opened.Session.Id)
                .ExecuteUpdateAsync(u => u.SetProperty(s => s.OpenedUtc, now.AddMinutes(-30)));
        FlightPosition At(long sequence, int minutes, FlightPhase phase) =>
            new(sequence, now.AddMinutes(minutes), now.AddMinutes(minutes), 34.2098, -118.49, 800, 0, 0, true, phase, false);
        var tracked = await sessions.RecordAsync(opened.Session.Id, [At(1, -26, FlightPhase.Preflight), At(2, -25, FlightPhase.TaxiOut)], null, 2, default);
        Assert.Equal(now.AddMinutes(-25), tracked!.BlockOutUtc);
        var log = new FlightLog
        {
            Outcome = FlightOutcome.Valid, BlockOutUtc = now.AddMinutes(-25), TakeoffUtc = now.AddMinutes(-20),
            LandingUtc = now.AddMinutes(-8), BlockInUtc = now.AddMinutes(-5), FuelBlockOutLb = 2000, FuelBlockInLb = 1500,
        };
        var report = new FlightResult(log, "E55P", (34.2098, -118.49), (34.2007, -118.359));

        var finished = await sessions.FinishAsync(opened.Session.Id, report, null, null, default);

        Assert.Equal(FlightSessionStatus.Settled, finished!.Session.Status);
        await using (var save = await game.SaveAsync())
        {
            var leg = await save.TripLegs.SingleAsync(l => l.Id == opened.Session.LegId);
            Assert.Equal((LegStatus.Flown, finished.Session.FlightLogId), (leg.Status, leg.FlightLogId));
        }
        var again = await sessions.FinishAsync(opened.Session.Id, report, null, null, default);
        Assert.Equal((finished.Session.FlightLogId, finished.Session.ResultNote), (again!.Session.FlightLogId, again.Session.ResultNote));
    }
}
