/*
 * Decides which of a client's other trips to queue for cancellation after a trip settles. A poor
 * outcome checks every open trip with the same company one by one, passing each to
 * ClientCancels.AfterPoorTrip with a random source and the client's Steadiness style effect.
 * Separately, unless the firm pays directly, the trip's revenue is added to this year's spend. If
 * that crosses the budget threshold, the single least important eligible trip, from any company,
 * is queued. Both paths use MustGoAsync and QueueClientCancelsAsync.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    public async Task SettleClientCancelsAsync(SaveDbContext db, Client client, Guid companyId,
        Trip settled, TripOutcome outcome, double? comfortShown, decimal revenue, CancellationToken ct = default)
    {
        var cancel = _cancelRules;
        // Missing or disabled settings end the method here, so the budget path below, which also
        // reads cancel, is skipped too.
        if (cancel is null || !cancel.Enabled) return;
        if (ClientCancels.Poor(outcome, comfortShown, cancel))
        {
            // A poor showing rattles the client.
            var underway = await db.Trips.AsNoTracking()
                .Where(t => t.ClientId == client.Id && t.CompanyId == companyId
                            && t.Id != settled.Id && t.ReturnOfTripId != settled.Id
                            && (t.Status == TripStatus.Booked
                                || (t.Status == TripStatus.Accepted && t.CaptainId != null)))
                .ToListAsync(ct);
            // Each trip is judged on its own, so one poor trip can queue several cancellations;
            // in-progress trips count only once a captain is assigned.
            foreach (var other in underway)
            {
                if (!ClientCancels.AfterPoorTrip(other, settled.Id, await MustGoAsync(db, other, _lifeRules, ct),
                        cancel, _rolls.Random,
                        ClientStyles.Effect(client, "Steadiness", "Cancel", _charter.Clients.Styles, 1d, Now))) continue;
                // The query above is untracked, so the trip is passed again as a query by Id.
                await QueueClientCancelsAsync(db, db.Trips.Where(t => t.Id == other.Id), "poor-trip", Now, ct);
            }
        }

        // A firm that pays direct puts nothing through the client's budget.
        var moneyCancel = _moneyRules;
        if ((moneyCancel is not null && moneyCancel.Enabled)
            && !await FirmSpend.FirmPaysAsync(db, settled, ct)
            && _money.CharterRatesPerHour.TryGetValue(ClassProfiles.RateKey(client.PreferredClass), out var tripRate)
            && BelveRo.Core.Clients.ClientMoney.Of(client, tripRate, (double?)settled.MarketPercent,
                moneyCancel) is { } clientMoney)
        {
            // Spend stored under an earlier TripYear counts as zero, starting each year afresh.
            var spentBefore = client.TripYear == Now.Year ? client.SpentThisYear : 0m;
            // Percentages before and after adding this revenue are both given, so the check sees
            // the change this trip causes.
            if (ClientCancels.CrossesBudget(
                    ClientCancels.BudgetUsedPercent(spentBefore, clientMoney.Budget, Now.DayOfYear,
                        cancel.BudgetFloorDays),
                    ClientCancels.BudgetUsedPercent(spentBefore + revenue, clientMoney.Budget, Now.DayOfYear,
                        cancel.BudgetFloorDays), cancel))
            {
                // Dropping the Company filter lets trips with any company compete; trips whose
                // cancellation is already due by Now are left out.
                var candidates = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
                    .Where(t => t.ClientId == client.Id && t.Id != settled.Id && t.ReturnOfTripId != settled.Id
                                && (t.ClientCancelDue == null || t.ClientCancelsAtUtc > Now)
                                && (t.Status == TripStatus.Booked || t.Status == TripStatus.Booked
                                    || (t.Status == TripStatus.Accepted && t.CaptainId != null)))
                    .ToListAsync(ct);
                var ranked = new List<(Trip, int, bool)>();
                // Contract, tender and freelance trips are never ranked.
                foreach (var t in candidates.Where(t => !t.IsContract && !t.IsTender && !t.IsFreelance))
                {
                    // A trip with no agenda entry ranks at 1; an entry id that matches no row
                    // yields 0 from FirstOrDefaultAsync.
                    var importance = t.AgendaEntryId is { } entry
                        ? await db.ClientAgendaEntries.AsNoTracking()
                            .Where(x => x.Id == entry)
                            .Select(x => x.Importance)
                            .FirstOrDefaultAsync(ct)
                        : 1;
                    ranked.Add((t, importance, await MustGoAsync(db, t, _lifeRules, ct)));
                }
                // At most one trip is queued per settlement.
                var least = ClientCancels.LeastImportant(ranked);
                if (least is not null)
                {
                    // The filter is dropped again so a trip of another company is still found.
                    await QueueClientCancelsAsync(db,
                        db.Trips.IgnoreQueryFilters(["Company"]).Where(t => t.Id == least.Id),
                        "budget", Now, ct);
                }
            }
        }
    }
}
