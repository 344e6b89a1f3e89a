/*
 * Finds the cheapest hired crew for a trip and gathers a pilot's existing duty. HireWayOutAsync
 * takes the aircraft, captain and first-officer choices from ChoicesAsync and stops at the first
 * blocking problem. It then prices up to three captains through QuoteAsync and keeps the cheapest.
 * DutySpansAsync reads the pilot's recorded duties and the legs they are flying or have flown from
 * the given context, and turns both into duty spans.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;


namespace BelveRo.Data;

/// <summary>A trip flies with hired pilots: a captain and, where the aircraft needs one, a first officer.
/// The cheapest workable pairing is offered, or the reason no one can take the trip.</summary>
public sealed partial class CrewFlightService : ICrewFlightService
{
    /// <summary>The cheapest way to fly the trip with hired crew: up to three qualified captains are quoted,
    /// each with the first officer if one is needed.</summary>
    private async Task<WayOut> HireWayOutAsync(Guid tripId, string action, string title, CancellationToken ct)
    {
        var choices = await ChoicesAsync(tripId, null, ct);
        // Any problem that ChoicesAsync reports blocks the trip, and only the first one is shown.
        if (choices.Problems.Count > 0)
            return new WayOut(action, tripId, title, null, choices.Problems[0]);
        // With no aircraft chosen, the first aircraft's first problem explains why; the fixed text
        // covers an empty list or an aircraft with no problems.
        if (choices.AircraftId is not Guid aircraftId)
            return new WayOut(action, tripId, title, null,
                choices.Aircraft.FirstOrDefault()?.Problems.FirstOrDefault() ?? "No aircraft of yours can take it.");

        // Only captains marked Ok are quoted, at most three, in the order ChoicesAsync returns
        // them.
        var captains = choices.Captains.Where(c => c.Ok).Take(3).ToList();
        if (captains.Count == 0)
        {
            var why = choices.Captains.FirstOrDefault()?.Problems.FirstOrDefault();
            // The first letter of the reason is lower-cased so it reads as a clause after the
            // colon, e.g. "Out of hours" becomes "out of hours".
            return new WayOut(action, tripId, title, null, why != null
                ? $"No hired captain can take it: {char.ToLowerInvariant(why[0])}{why.Substring(1)}"
                : "No hired captain can take it.");
        }

        // The first officer must be Ok and must differ from at least one quoted captain, so a
        // pilot who is the only captain candidate is not also picked as first officer.
        var firstOfficer = choices.NeedsFirstOfficer
            ? choices.FirstOfficers.FirstOrDefault(o => o.Ok && captains.Any(c => c.Id != o.Id))
            : null;
        if (choices.NeedsFirstOfficer && firstOfficer == null)
            return new WayOut(action, tripId, title, null, "It needs a first officer, and none hired can sit beside the captain.");

        WayOut? best = null;
        string? firstProblem = null;
        foreach (var captain in captains)
        {
            // When the first officer is this same captain, another Ok first officer is sought, and
            // the captain is skipped if none is found, so one pilot is never put in both seats.
            var officer = firstOfficer?.Id == captain.Id
                ? choices.FirstOfficers.FirstOrDefault(o => o.Ok && o.Id != captain.Id)
                : firstOfficer;
            if (choices.NeedsFirstOfficer && officer == null)
            {
                firstProblem ??= "It needs a first officer, and none hired can sit beside the captain.";
                continue;
            }
            var quote = await QuoteAsync(tripId, aircraftId, captain.Id, officer?.Id, ct);
            if (!quote.Ok)
            {
                // The first failed quote's reason is kept to explain the outcome if no captain can
                // be priced.
                firstProblem ??= quote.Problems[0];
                continue;
            }
            var cost = quote.CrewPay + quote.Travel + quote.NightsAway;
            // Only a strictly lower cost replaces the best, so ties keep the earlier captain;
            // costs 900, 800 and 800 keep the second captain.
            if (best != null && !(cost < best.Usd))
                continue;
            best = new WayOut(action, tripId, title, cost,
                $"Capt. {captain.Name}{(officer == null ? "" : " with " + officer.Name)}: {captain.Detail}.");
        }
        return best ?? new WayOut(action, tripId, title, null, firstProblem ?? "No hired captain can take it.");
    }

    /// <summary>The duty periods a pilot is already carrying outside this trip, looking back 400 days:
    /// recorded duties and the planned duty of legs already under way or flown.</summary>
    public async Task<IReadOnlyList<DutySpan>> DutySpansAsync(Guid pilotId, Guid exceptTripId, DateTime now, SaveDbContext db, CancellationToken ct)
    {
        var since = now.AddDays(-400);
        // Recorded duties count if they end after the cutoff, even when they began before it.
        var setups = await db.CrewDuties.AsNoTracking().Where(d => d.CrewMemberId == pilotId && d.EndUtc > since).ToListAsync(ct);
        // These are legs of other trips where the pilot holds any of the four seats. Scheduled and
        // cancelled legs are dropped, and no date filter applies to them.
        var operated = await db.CrewLegs.AsNoTracking()
            .Where(l => (l.CaptainId == pilotId || l.FirstOfficerId == pilotId || l.ReliefPilotId == pilotId
                || l.ReliefPilot2Id == pilotId) && l.TripId != exceptTripId
                && l.Phase != CrewLegPhase.Planned && l.Phase != CrewLegPhase.Cancelled)
            .Select(l => new
            {
                l.PlannedReportUtc,
                l.PlannedBlockOutUtc,
                l.PlannedBlockInUtc,
                l.FirstOfficerId,
                l.ReliefPilotId,
                l.ReliefPilot2Id,
            })
            .ToListAsync(ct);
        var spans = new List<DutySpan>();
        spans.AddRange(setups.Select(DutySpan.Of));
        // Each leg gives its report time, planned block-in, block hours and the pilots aboard: the
        // captain and each seat filled. For example, block-out 10:00 and block-in 13:30 give 3.5 hours.
        spans.AddRange(CrewDutyRules.Planned(operated.Select(l => (l.PlannedReportUtc, l.PlannedBlockInUtc,
            (l.PlannedBlockInUtc - l.PlannedBlockOutUtc).TotalHours,
            1 + (l.FirstOfficerId != null ? 1 : 0) + (l.ReliefPilotId != null ? 1 : 0) + (l.ReliefPilot2Id != null ? 1 : 0))),
            Ai.Duty));
        return new List<DutySpan>(spans);
    }
}
