/*
 * Cancels a trip and reverses what it earned, writing negative ledger entries for its money and
 * negative reputation events for its reputation and loyalty. Money is netted against earlier
 * take-backs, so cancelling twice returns nothing the second time. Client counts, contract flight
 * and operator standing are reversed only on the first cancel. Reputation is reversed only while
 * none of the trip's reputation events already carries the take-back reason. Each reversal appends
 * a readable line to the caller's list.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Cancelling a trip: what it was paid, its client's count, its contract
/// flight, the operator's record of it and the reputation it earned are
/// taken back.
/// </summary>
public sealed partial class FlightSessionService
{
    /// <summary>
    /// Mark the trip cancelled and take back what it earned, adding a line
    /// to <paramref name="taken"/> for each thing that came back.
    ///
    /// The client's count, the contract flight and the operator's standing
    /// are taken back only if the trip was not already cancelled; its
    /// reputation and the client's loyalty are taken back only once.
    /// </summary>
    public async Task CancelAsync(
        SaveDbContext db, Trip trip, Guid companyId, string reason, string route,
        List<string> taken, CancellationToken ct)
    {
        string path = Itinerary.Route(trip, " → ");
        // Read before the status is overwritten on the next line; checked afterwards, it would
        // always be false.
        bool countOnIt = trip.Status != TripStatus.Cancelled;
        (trip.Status, trip.Outcome, trip.OutcomeNote) = (TripStatus.Cancelled, TripOutcome.Cancelled, reason);

        var ledger = await db.LedgerEntries.Where(e =>
            e.TripId == trip.Id
            && (e.Category == LedgerCategory.CharterRevenue
                || e.Category == LedgerCategory.TripServiceIncome)).ToListAsync(ct);
        var paid = 0m;
        foreach (var group in ledger.GroupBy(e => e.Category))
        {
            // Positive entries count, less earlier take-backs, found by their TakenBack prefix;
            // other negative entries are ignored. Example: fares +300 and +200 with an earlier
            // take-back of -500 give 0, so nothing is added again.
            var amount = group.Where(e => e.Amount > 0).Sum(e => e.Amount)
                       + group.Where(e => e.Amount < 0 && e.Description.StartsWith(TakenBack))
                              .Sum(e => e.Amount);
            if (amount <= 0) continue;
            // The description starts with TakenBack, so a later cancel nets this entry out.
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = companyId, OccurredUtc = Now, Category = group.Key, Amount = -amount,
                TripId = trip.Id, Description = $"{TakenBack}: {path}, flight {route} cancelled",
            });
            paid += amount;
        }
        // Goodwill joins the same total, so all money appears as one line in the list.
        paid += await SubcharterService.TakeBackGoodwillAsync(
            db, trip.Id, $"{TakenBack}: {path}, flight {route} cancelled", Now, _operators, ct);
        if (paid > 0) taken.Add(Usd.Text(paid));

        if (countOnIt)
        {
            if (await TakeBackClientCountsAsync(db, companyId, trip, ct))
                taken.Add("the trip on its client's count and what it cost them");
            if (await TakeBackContractFlightAsync(db, trip, reason, ct))
                taken.Add("its contract flight, now counted as missed");
            // The operator standings may be null. The trip is keyed by its Id in "N" form, 32 hex
            // digits without hyphens.
            if (_standings is not null
                && await _standings.TakeBackAsync(
                    db, companyId, trip.Id.ToString("N"), Now, ct) > 0)
                taken.Add("its standing with the operator it flew for");
        }

        var events = await db.ReputationEvents.Where(e => e.TripId == trip.Id).ToListAsync(ct);
        // The events added below carry the TakenBack reason, so this block runs only once per
        // trip.
        if (events.Count > 0 && !events.Any(e => e.Reason.StartsWith(TakenBack)))
        {
            // SingleAsync throws unless there is exactly one company row.
            var company = await db.Companies.SingleAsync(ct);
            var client = trip.ClientId is { } cid
                ? await db.ClientRelations.FirstOrDefaultAsync(
                    r => r.ClientId == cid && r.CompanyId == companyId, ct) : null;
            // Since && binds tighter than ||, the referral is cleared when a second one is owed,
            // or when one falls due on or after the trip settled.
            if (client is not null
                && (client.SecondReferralOwed
                    || client.ReferralDueUtc is { } due && trip.SettledUtc is { } done && due >= done))
            {
                client.ReferralDueUtc = null;
                client.SecondReferralOwed = false;
                taken.Add("the referral it earned");
            }
            foreach (var group in events.GroupBy(e => e.Group))
            {
                // Only gains are taken back. Deltas +2 and -1 give lost = 2.
                var lost = group.Sum(e => Math.Max(0, e.Delta));
                var fee = client is null ? 0
                    : group.Sum(e => Math.Max(0, e.LoyaltyDelta ?? 0));
                if (lost <= 0 && fee <= 0) continue;

                double after;
                // A null group key stands for the pilot reputation.
                if (group.Key is { } g)
                    company.SetReputation(g, after =
                        ReputationRules.Move(company.Reputation(g), -lost, null));
                else company.PilotReputation = after =
                    ReputationRules.Move(company.PilotReputation, -lost, null);
                if (client is not null && fee > 0)
                    client.Loyalty = ReputationRules.Move(client.Loyalty, -fee, null);

                // Stored as negative amounts rounded to two places, with the values after the
                // move.
                db.ReputationEvents.Add(new ReputationEvent
                {
                    CompanyId = companyId, Group = group.Key, OccurredUtc = Now,
                    Delta = -Math.Round(lost, 2), After = after, TripId = trip.Id,
                    LoyaltyDelta = client is null ? null : -Math.Round(fee, 2),
                    LoyaltyAfter = client?.Loyalty,
                    Reason = $"{TakenBack}: {path}, flight {route} cancelled",
                });
                // Written with up to two decimals using the Text format provider.
                if (lost > 0) taken.Add($"{lost.ToString("0.##", Text)} reputation");
                if (fee > 0) taken.Add($"{fee.ToString("0.##", Text)} of the client's loyalty");
            }
        }
    }
}
