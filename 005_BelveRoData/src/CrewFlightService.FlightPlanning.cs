/*
 * Works out the crew for a trip's remaining legs by splitting them into hops and asking how many
 * relief pilots each hop needs. The method returns at most one outcome: no extra crew, the relief
 * pilots found, a fuel-stop plan that removes the need for relief, or a reason naming the problem
 * leg. Relief pilots are searched for only when no hop is past every limit; fuel stops are tried
 * when that search falls short.
 */
namespace BelveRo.Data;

using BelveRo.Core.Crew;
using BelveRo.Core.Domain;

public sealed partial class CrewFlightService
{
    private async Task<(List<CrewMember> Crew, string? Reason, IReadOnlyDictionary<Guid, IReadOnlyList<string>>? StopPlan)> ExtendedCrewForRouteAsync(
        SaveDbContext db, Trip trip, Guid aircraftId, AircraftType type, IReadOnlyList<TripLeg> pending,
        IReadOnlyDictionary<Guid, IReadOnlyList<string>>? stops, double cruise, DateTime dutyFrom, DateTime judgedAt,
        IReadOnlySet<Guid>? exclude, IReadOnlyList<Guid>? held, IReadOnlySet<Guid>? thereWith, IReadOnlyList<AircraftType>? types,
        CancellationToken ct)
    {
        List<(string From, string To, double Hours, int NeedsExtended)> hops = (await HopsAsync(pending, stops, cruise, ct))
            .Select(h => (h.From, h.To, h.Hours, CrewRules.ReliefPilotsNeeded(h.Hours, type, Ai.Duty)))
            .ToList();
        (string? From, string? To, double Hours, int NeedsExtended) pastLimit = hops.FirstOrDefault(h => h.NeedsExtended < 0);
        int level = hops.Count == 0 ? 0 : hops.Max(h => h.NeedsExtended);
        // No hops gives level 0, so an empty leg list ends here with nothing needed.
        if (level <= 0 && pastLimit.From == null)
            return ([], null, null);

        (DateTime Departure, DateTime Arrival) span = SpanOf(trip, Now);
        // Duty runs to the later of the trip's arrival and dutyFrom plus all hop hours: from 08:00
        // with hops of 3 h and 4 h gives 15:00, unless arrival is 16:00.
        DateTime dutyTo = span.Arrival > dutyFrom + TimeSpan.FromHours(hops.Sum(h => h.Hours))
            ? span.Arrival : dutyFrom + TimeSpan.FromHours(hops.Sum(h => h.Hours));
        (DateTime Report, DateTime Release) dutyWindow = (
            dutyFrom.AddMinutes(-crew.ReportMinutesBeforeDeparture),
            dutyTo.AddMinutes(Ai.Duty.ReleaseMinutes));

        List<CrewMember> reliefCrew = pastLimit.From == null
            ? await CaptainsForAsync(trip, exclude, type, types, judgedAt, dutyWindow, held, pending[0].FromIcao, thereWith, db, aircraftId, level, ct)
            : [];
        if (pastLimit.From == null && reliefCrew.Count >= level)
            return (reliefCrew, null, null);

        // The two-pilot limit, less 0.1 and the taxi-and-climb allowance, is divided by
        // DistanceFactor and scaled by cruise, then clamped at zero.
        double pilotHours = Math.Max(0, (CrewDutyRules.FlightLimit(2, Ai.Duty) - 0.1 - economy.BlockTime.TaxiClimbAllowanceHours)
                                              / economy.BlockTime.DistanceFactor * cruise);
        (IReadOnlyDictionary<Guid, IReadOnlyList<string>>? plan, IReadOnlyList<string> short2) = await trips.VetFuelStopsAsync(trip, type, pilotHours, ct);
        IReadOnlyDictionary<Guid, IReadOnlyList<string>>? extended = plan;
        // The stop plan is kept only if the planner left nothing in short2 and every re-split hop
        // needs no relief.
        if (short2.Count == 0 && (await HopsAsync(pending, extended, cruise, ct)).All(h => CrewRules.ReliefPilotsNeeded(h.Hours, type, Ai.Duty) == 0))
            return ([], null, extended);

        if (pastLimit.From != null)
            return ([], string.Create(Inv, $"{pastLimit.From} → {pastLimit.To}: {pastLimit.Hours:0.#} h, past any crew's limit. Add a fuel stop."), null);

        (string from, string to, double hours, _) = hops.MaxBy(h => h.Hours);
        return ([], string.Create(Inv, $"{from} → {to}: {hours:0.#} h, over {CrewDutyRules.FlightLimit(2, Ai.Duty):0} h. Hire a rated captain."), null);
    }
}
