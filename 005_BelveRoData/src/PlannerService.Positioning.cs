/*
 * Drafts, cancels and starts positioning plans for one aircraft. DraftAsync checks the destination
 * and the time, then works out where the aircraft will be at that moment from delivered trips and
 * other planned moves. It then prices a ferry crew or estimates block hours from distance and
 * cruise speed. Cancelling and starting both claim a plan through TakeAsync's status swap from
 * "planned", so only one of them wins. Starting then runs the ferry-crew or own-flight path and
 * records the outcome in a fresh context.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class PlannerService : IPlannerService
{
    /// <summary>
    /// Returns either a plan with no problems or a null plan with a list of problems. Passing
    /// `moving` leaves that plan out of the location history, so a plan being re-drafted does not
    /// count as its own earlier move.
    /// </summary>
    private async Task<(PositioningPlan? Plan, IReadOnlyList<string> Problems)> DraftAsync(SaveDbContext db, Guid companyId, Guid aircraftId,
        string toIcao, DateTime plannedUtc, bool byFerryCrew, CancellationToken ct, Guid? moving = null)
    {
        DateTime now = this.Now;
        toIcao = toIcao.Trim().ToUpperInvariant();
        // Non-UTC kinds are relabelled as UTC without shifting the clock value.
        plannedUtc = plannedUtc.Kind == DateTimeKind.Utc ? plannedUtc : DateTime.SpecifyKind(plannedUtc, DateTimeKind.Utc);
        Aircraft? aircraft = await db.Aircraft.AsNoTracking()
            .Include(a => a.Type)
            .FirstOrDefaultAsync(a => a.Id == aircraftId, ct);
        // Returns at once because later steps read the type's cruise speeds.
        if (aircraft?.Type is null)
        {
            return (null, new[] { "That aircraft isn't in the fleet." });
        }
        List<string> list = new List<string>();
        if (toIcao.Length != 4)
        {
            list.Add("Enter the destination's four-letter ICAO code.");
        }
        if (plannedUtc <= now)
        {
            list.Add("Plan it for a time still to come.");
        }
        IEnumerable<(DateTime EndsUtc, string At)> source = (await db.Trips.AsNoTracking()
                                                             .Where(t => t.Status == TripStatus.Completed && t.BookedAircraftId == aircraftId)
                                                             .ToListAsync(ct)).Select(t => (Itinerary.EndsUtc(t), t.DestinationIcao));
        // Each planned move counts as arriving at PlannedUtc plus BlockHours, alongside the end
        // times of delivered trips.
        IEnumerable<(DateTime EndsUtc, string At)> enumerable = source.Concat((await db.PositioningPlans.AsNoTracking()
                                                                    .Where(p => p.AircraftId == aircraftId && p.Status == "planned" && p.Id != moving)
                                                                    .ToListAsync(ct)).Select(p => (p.PlannedUtc.AddHours(p.BlockHours), p.ToIcao)));
        // Picks the stop that ends latest at or before the planned time. With a trip ending 10:00
        // at EGLL, a move arriving 14:00 at LFPG and a planned time of 12:00, `from` is EGLL. With
        // no earlier stop, the aircraft's current LocationIcao is used.
        string from = (from l in enumerable
                       where l.EndsUtc <= plannedUtc
                       orderby l.EndsUtc
                       select l.At).LastOrDefault() ?? aircraft.LocationIcao;
        if (from == toIcao)
        {
            list.Add(aircraft.Registration + " will be at " + toIcao + " then.");
        }
        // Distance is looked up only for a four-letter code that differs from `from`; a null
        // result here means the airport is unknown.
        double? nm = ((toIcao.Length == 4 && from != toIcao) ? await this._board.DistanceNmAsync(from, toIcao, ct) : null);
        if (toIcao.Length == 4 && from != toIcao && nm is null)
        {
            list.Add(toIcao + " isn't in the airport database.");
        }
        decimal fee = 0m;
        double num = 0.0;
        // The quote is requested only when every earlier check has passed.
        if (byFerryCrew && list.Count == 0)
        {
            (FerryQuote, string?) tuple = await this._fleet.QuotePlannedFerryAsync(aircraftId, from, toIcao, plannedUtc, ct);
            (FerryQuote ferryQuote, string? failure) = tuple;
            if (failure is not null)
            {
                list.Add(failure);
            }
            else
            {
                decimal plannedFee = ferryQuote.FeeUsd;
                double hours = ferryQuote.Hours;
                num = hours;
                fee = plannedFee;
            }
        }
        if (list.Count > 0)
        {
            return (null, list);
        }
        double? num2 = aircraft.Type.MaxCruiseKtas;
        // Uses MaxCruiseKtas when set, otherwise JetCardCruiseKtas, or 0 when neither is set.
        double num3 = ((num2 == null ) ? aircraft.Type.JetCardCruiseKtas.GetValueOrDefault() : num2.GetValueOrDefault());
        // Quoted hours win when positive; with no usable cruise speed the plan gets 1.0 hour. `nm`
        // is non-null here because any missing distance would already have returned problems.
        double num4 = ((num > 0.0) ? num : ((!(num3 > 0.0)) ? 1.0 : CharterPricing.EstimateBlockHours(nm!.Value, num3, _economy.BlockTime)));
        return (new PositioningPlan
        {
            CompanyId = companyId,
            AircraftId = aircraft.Id,
            Registration = aircraft.Registration,
            FromIcao = from,
            ToIcao = toIcao,
            PlannedUtc = plannedUtc,
            BlockHours = num4,
            ByFerryCrew = byFerryCrew,
            QuotedFee = fee
        }, Array.Empty<string>());
    }

    public async Task<bool> CancelPositioningAsync(Guid planId, CancellationToken ct = default(CancellationToken))
    {
        await using SaveDbContext db = await _saves.CreateDbContextAsync(ct);
        // Only a plan still "planned" becomes "dropped"; the result is TakeAsync's.
        return await this.TakeAsync(db, planId, "planned", "dropped", "Cancelled: nothing was charged.", ct);
    }

    public async Task<PositioningResult> StartPositioningAsync(Guid planId, CancellationToken ct = default(CancellationToken))
    {
        PositioningPlan? plan;
        Guid? activeId;
        // This first context is disposed before the ferry or trip work runs.
        await using (SaveDbContext db = await _saves.CreateDbContextAsync(ct))
        {
            plan = await db.PositioningPlans.AsNoTracking()
                .FirstOrDefaultAsync(p => p.Id == planId && p.Status == "planned", ct);
            // Reads ActiveAircraftId from the first company row; it is used only by the own-flight
            // check.
            activeId = await db.Companies.AsNoTracking()
                .Select(c => (Guid?)c.ActiveAircraftId).FirstOrDefaultAsync(ct);
            // Moving the plan to "starting" claims it, so a concurrent start or cancel no longer
            // finds it "planned".
            if (plan is null || !await this.TakeAsync(db, planId, "planned", "starting", null, ct))
            {
                return new PositioningResult(null, new[] { "That positioning plan is no longer there." });
            }
        }
        Guid? tripId = null;
        IReadOnlyList<string> problems;
        try
        {
            if (plan.ByFerryCrew)
            {
                problems = await this._fleet.FerryPlannedAsync(plan.AircraftId, plan.FromIcao, plan.ToIcao, plan.QuotedFee, ct);
            }
            else if (activeId != plan.AircraftId)
            {
                problems = new[] { "Make " + plan.Registration + " your active aircraft first (Fleet page), then start it." };
            }
            else
            {
                AcceptResult acceptResult = await this._trips.CreateFerryAsync(plan.ToIcao, ct);
                tripId = acceptResult.Trip?.Id;
                problems = acceptResult.Blockers;
            }
        }
        catch
        {
            // Without this, a throw would leave the plan in "starting", where TakeAsync put it.
            await this.SettleAfterThrowAsync(planId);
            throw;
        }
        await using SaveDbContext db3 = await _saves.CreateDbContextAsync(ct);
        PositioningPlan row = await db3.PositioningPlans.FirstAsync(p => p.Id == planId, ct);
        // Any problem puts the plan back to "planned" so it can be started again. TripId is set
        // only on the own-flight path.
        if (problems.Count > 0)
        {
            row.Status = "planned";
        }
        else
        {
            row.Status = "started";
            row.TripId = tripId;
            row.Note = (plan.ByFerryCrew ? "A ferry crew flies it." : "Your positioning flight: dispatch and fly it.");
        }
        row.UpdatedUtc = this.Now;
        await db3.SaveChangesAsync(ct);
        return problems.Count > 0 ? new PositioningResult(row, problems) : new PositioningResult(row, Array.Empty<string>());
    }

    private static string Surname(string name)
    {
        // Returns the last space-separated word, so "a b c" gives "c". A blank name comes back
        // unchanged.
        string[] array = name.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (array != null && array.Length > 0)
        {
            return array[array.Length - 1];
        }
        return name;
    }

    /// <summary>
    /// Formats the stored clock value without converting it, for example "Mon 14:05Z".
    /// </summary>
    private static string Day(DateTime t) => t.ToString("ddd HH:mm", CultureInfo.InvariantCulture) + "Z";

    /// <summary>
    /// Builds the log text from the registration, the route, the planned day and time, and the
    /// given outcome.
    /// </summary>
    internal static string PositioningLog(PositioningPlan p, string what) => $"Positioning {p.Registration} {p.FromIcao} → {p.ToIcao}, {Day(p.PlannedUtc)}: {what}";

    private sealed record FlownRow(Guid Id, Guid AircraftId, Guid? CaptainId, Guid? CopilotId, FlightPurpose Purpose, string FromIcao, string ToIcao, DateTime OutUtc, DateTime InUtc);
}
