/*
 * Moves one company's crew-positioning plan forward one step per call. It reads the plan as a
 * snapshot and changes it only through writes that require its status to still be "planned", so
 * two calls running at once change it at most once. It drops the plan when the company closed,
 * when the booking is lost or flown by an operator, when plans are paused, or when it is late. It
 * follows a moved booking's departure and gives the due-soon notice once. A due ferry-crew plan is
 * claimed as "starting", handed to the ferry planner with no context open, then settled as
 * started, dropped or planned again.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Planning and sending on assignment, run inside the game's own tick and the world's own clock.
/// </summary>
public sealed partial class PlannerService : IPlannerService
{
    /// <summary>
    /// Returns true when this call dropped or started the plan. Returns false when the plan stays
    /// planned or another process changed it first.
    /// </summary>
    public async Task<bool> ProgressAsync(Guid id, Guid companyId, DateTime now, PositioningPlanOptions o, CancellationToken ct)
    {
        PositioningPlan plan;
        await using (var context = await _saves.CreateDbContextAsync(ct))
        {
            // FirstAsync throws when no plan has this id, and the snapshot is untracked, so no
            // later SaveChanges writes to it.
            plan = await context.PositioningPlans.AsNoTracking().FirstAsync(p => p.Id == id, ct);
            if (plan.Status != "planned") return false;

            // A closed company's plan is dropped with no notice, and the result of the drop is
            // returned as it stands.
            if (await context.Companies.IgnoreQueryFilters().AnyAsync(c => c.Id == plan.CompanyId && c.DeletedUtc != null, ct))
                return await TakeAsync(context, id, "planned", "dropped", "The company closed, so it's dropped at no cost.", ct);

            if (plan.ForTripId is { } forTrip)
            {
                // Only the query filter named Company is lifted, so a trip that filter would hide
                // is still found.
                var trip = await context.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking().FirstOrDefaultAsync(t => t.Id == forTrip, ct);

                // A booking the plan was tied to and that no longer stands, so the plan is refused before
                // anyone is sent by it.
                if (trip is null || trip.CompanyId != plan.CompanyId ||
                    trip.Status is TripStatus.Completed or TripStatus.Cancelled or TripStatus.Voided)
                {
                    if (!await TakeAsync(context, id, "planned", "dropped", "the booking it was for is no longer booked, so it's dropped at no cost.", ct)) return false;
                    // Notices go to the companyId argument, and when there is no notice sink only
                    // the drop takes effect.
                    _news?.Add(companyId, PositioningLog(plan, "the booking it was for is no longer booked, so it's dropped at no cost."), now);
                    return true;
                }

                // An operator flies the booking, so there is nothing left to position for.
                if (trip.SubcharterId is not null)
                {
                    if (!await TakeAsync(context, id, "planned", "dropped", "an operator flies the booking it was for, so it's dropped at no cost.", ct)) return false;
                    _news?.Add(companyId, PositioningLog(plan, "an operator flies the booking it was for, so it's dropped at no cost."), now);
                    return true;
                }

                // The booking was moved after the plan was made: the plan's departure follows it, and the
                // player is told so they can look at its time.
                if (trip.Status == TripStatus.Booked
                    && TripRules.LegStartUtc(trip, 1) is var departs && departs != plan.ForDepartsUtc)
                {
                    // The Status filter leaves a plan alone if another process took it meanwhile,
                    // and a count of 1 means this call moved it.
                    var moved = await context.PositioningPlans.Where(p => p.Id == id && p.Status == "planned")
                        .ExecuteUpdateAsync(s => s.SetProperty(p => p.ForDepartsUtc, departs), ct) == 1;
                    if (moved) _news?.Add(companyId, PositioningLog(plan,
                        $"the booking it's for now leaves at {Day(departs)}: look at its time."), now);
                }
            }

            string? drop;
            // Say DropAfterHours is 6 and PlannedUtc is 10:00. At 15:30 the plan is kept, and at
            // 16:01 it is dropped as late. A ferry-crew plan is never dropped as late while plans
            // are enabled.
            if (o.Enabled && (plan.ByFerryCrew || now <= plan.PlannedUtc.AddHours(o.DropAfterHours))) drop = null;
            else if (!o.Enabled) drop = "positioning plans are paused in this world, so it's dropped at no cost.";
            else drop = "not started in time, so it's dropped at no cost.";

            if (drop is not null)
            {
                if (!await TakeAsync(context, id, "planned", "dropped", drop, ct)) return false;
                _news?.Add(companyId, PositioningLog(plan, drop), now);
                return true;
            }

            if (!plan.Noticed)
            {
                // The !Noticed condition means the due-soon notice is given at most once, even
                // across concurrent calls.
                var noticed = await context.PositioningPlans
                    .Where(p => p.Id == id && p.Status == "planned" && !p.Noticed)
                    .ExecuteUpdateAsync(s => s.SetProperty(p => p.Noticed, true), ct) == 1;
                if (noticed) _news?.Add(companyId, PositioningLog(plan,
                    plan.ByFerryCrew ? "due soon; a ferry crew takes it at its time." : "due soon; start it from the Charter board, Booked."), now);
            }

            // Only a ferry crew is started from here, once its time less the early start has come; any
            // other plan is started by the player.
            if (!plan.ByFerryCrew || plan.PlannedUtc.AddMinutes(-o.StartEarlyMinutes) > now) return false;

            // With StartEarlyMinutes at 30 and PlannedUtc at 10:00, this claim is first tried at
            // 09:30.
            if (!await TakeAsync(context, id, "planned", "starting", null, ct)) return false;   // a concurrent process has it otherwise
        }

        // Outside any context: by now the plan is `starting`, and the call should not hold a pooled
        // connection. A thrown call is settled so the plan is not left holding its claim.
        IReadOnlyList<string> grounded;
        try
        {
            // An empty list means the ferry crew took the move, and otherwise the first entry
            // becomes the drop note.
            grounded = await _fleet.FerryPlannedAsync(plan.AircraftId, plan.FromIcao, plan.ToIcao, plan.QuotedFee, ct);
        }
        catch
        {
            // The claim is settled before the exception is thrown on.
            await SettleAfterThrowAsync(id);
            throw;
        }

        await using (var context = await _saves.CreateDbContextAsync(ct))
        {
            // This read is tracked, so the assignments below are written by SaveChangesAsync.
            var current = await context.PositioningPlans.FirstAsync(p => p.Id == id, ct);
            // A refusal at 09:40 for a 10:00 plan sets it back to planned. A refusal at or after
            // 10:00 drops it.
            if (grounded.Count > 0 && now < current.PlannedUtc)
            {
                // Before its own time a refusal is not final: set back to planned so it is tried again
                // rather than dropped.
                current.Status = "planned";
                current.UpdatedUtc = now;
                await context.SaveChangesAsync(ct);
                return false;
            }
            (current.Status, current.Note, current.UpdatedUtc) = grounded.Count == 0
                ? ("started", "A ferry crew flies it.", now)
                : ("dropped", grounded[0] + " Nothing was charged.", now);
            await context.SaveChangesAsync(ct);
            // The notice is built from the saved entity, so a drop carries the planner's first
            // reason.
            _news?.Add(companyId, PositioningLog(current, grounded.Count == 0 ? "a ferry crew has it." : $"dropped: {current.Note}"), now);
        }
        return true;
    }

}
