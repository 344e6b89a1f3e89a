/*
 * Lands a due crew leg: it gathers the arrival weather, captain and runway ends, passes them with
 * the leg's seed to the shared leg rules, and writes the scores onto the leg without saving it.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

public sealed partial class CrewFlightService : ICrewFlightService
{
    /// <summary>
    /// Lands a due leg. The touchdown, ride and handling slips are scored against the arrival station's
    /// weather at the due minute, that station's runway crosswind and the captain's handling. The leg is
    /// then marked landed, with taxi-in as its next moment.
    /// </summary>
    private async Task LandAsync(SaveDbContext db, CrewLeg leg, Aircraft jet, DateTime due, DateTime now, CancellationToken ct)
    {
        // A set arrival station takes precedence over the planned destination.
        var icao = leg.ArrivalIcao ?? leg.ToIcao;
        var wx = await MetarAtAsync(icao, due, now, ct);
        var person = await db.Crew.AsNoTracking().FirstOrDefaultAsync(c => c.Id == leg.CaptainId, ct);
        // With no matching captain, 3 is passed to the touchdown and slip rules in place of a
        // handling value.
        int bounces = person is null ? 3 : CrewService.Handling(person);
        double crosswind = CrewLegRules.CrosswindKt(await RunwayEndsAsync(icao, ct), wx,
            ratings?.Checkride ?? new CheckrideOptions { CalmWindKt = 3.0 });
        var (touchdown, hits) = CrewLegRules.Touchdown(leg.Seed, bounces, crosswind, wx, Ai);
        var (verticalBase, lateralBase) = await GetRidingRmsAsync(jet.Type.Class, now, db, ct);
        var (vertical, lateral) = CrewLegRules.Ride(leg.Seed, verticalBase, lateralBase,
            CrewLegRules.Gusty(wx, Wx) || leg.GustyAtDeparture, wx?.Convective is true || leg.StormAtDeparture, Ai);
        var (bank, overspeed) = CrewLegRules.Slips(leg.Seed, bounces, Ai);

        leg.TouchdownFpm = touchdown;
        leg.Bounces = hits;
        leg.RideVerticalRmsG = vertical;
        leg.RideLateralRmsG = lateral;
        leg.SteepBankSeconds = bank;
        leg.OverspeedSeconds = overspeed;
        leg.LandingUtc = due;
        leg.Phase = CrewLegPhase.Landed;
        // Times run from the due minute rather than now, so a late run keeps the scheduled
        // timeline.
        leg.NextMomentUtc = due.AddMinutes(Ai.TaxiInMinutes);
        // A touchdown of -212.4 reads "212 fpm", and crosswind is only noted above the free limit.
        CrewLegRules.Note(leg, due, string.Create(Inv,
            $"Landed at {icao} at {Math.Abs(touchdown):0} fpm{(hits > 0 ? ", with a bounce" : "")}{(crosswind > Ai.CrosswindFreeKt ? $", {crosswind:0} kt across" : "")}."));
    }
}
