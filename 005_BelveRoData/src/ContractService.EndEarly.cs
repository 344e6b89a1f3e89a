/*
 * Ends an active recurring contract ahead of schedule, doing all its reads and one final save
 * through a single database context inside the scope from _game.EnterAsync. It loads the
 * contract's occurrences in sequence order along with their linked trips and refuses if any trip
 * is in flight. It then runs ResultsAsync and ReleaseOverdue over that data before deciding what
 * is still pending. Each pending occurrence is charged, labelled with-notice or missed, and
 * settled, and its planned trip is closed. The summed penalty becomes one ledger debit, standing
 * is adjusted, and the contract is marked Ended.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    public async Task<string?> EndAsync(Guid contractId, CancellationToken ct = default)
    {
        using (await _game.EnterAsync(ct))
        {
            await using SaveDbContext db = await dbFactory.CreateDbContextAsync(ct);
            DateTime now = Now;

            // SingleAsync throws unless exactly one company row exists.
            Company company = await db.Companies.SingleAsync(ct);
            Contract? contract = await db.Contracts.SingleOrDefaultAsync(x => x.Id == contractId, ct);
            // The pattern rejects both a missing contract and a non-active one, and the ownership
            // check turns away another company's contract with the same message.
            if (contract is not { Status: ContractStatus.Active } || contract.CompanyId != company.Id)
                return "This contract isn't one you're flying.";

            List<ContractOccurrence> occurrences = await db.ContractOccurrences
                .Where(o => o.ContractId == contract.Id)
                .OrderBy(o => o.Sequence)
                .ToListAsync(ct);
            // Only occurrences that carry a trip id contribute, and the dictionary lets the loop
            // below find each occurrence's trip by id.
            List<Guid> tripIds = occurrences.Where(o => o.TripId is not null).Select(o => o.TripId!.Value).ToList();
            Dictionary<Guid, Trip> trips = await db.Trips.Include(t => t.Legs)
                .Where(t => tripIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct);

            // This check comes before anything is changed, so a refusal leaves the context
            // untouched and unsaved.
            if (trips.Values.Any(t => t.Status == TripStatus.Accepted))
                return "One of its flights is under way: finish it, or cancel it on the Trip page, first.";

            await ResultsAsync(db, contract, occurrences, trips, now, ct);
            ReleaseOverdue(occurrences, now);

            // Pending is read only after ResultsAsync and ReleaseOverdue, so occurrences they
            // settle are not charged again here.
            List<ContractOccurrence> stranded = occurrences.Where(o => o.Status == OccurrenceStatus.Scheduled).ToList();
            // With nothing stranded, the tally is saved but the contract keeps its Active status.
            if (stranded.Count == 0)
            {
                ContractRules.Tally(contract, occurrences);
                await db.SaveChangesAsync(ct);
                return "Every flight of this contract is settled: there's nothing left to end, and it completes on its own.";
            }

            decimal penalty = 0;
            foreach (ContractOccurrence occ in stranded)
            {
                decimal due = ContractRules.EndPenalty(occ, now, options);
                penalty += due;

                // With NoticeHours of 48, a departure 50 h away counts as with notice and one 47 h
                // away as missed; exactly 48 h counts as with notice.
                bool withNotice = (occ.DepartsUtc - now).TotalHours >= options.NoticeHours;
                string note = withNotice
                    ? $"You ended the contract: {options.NoticedCancelPenaltyPercent:0}% of its price, with notice."
                    : $"You ended the contract under {options.NoticeHours:0} h before it: {options.MissedPenaltyPercent:0}% of its price, as a miss.";

                // Only a planned trip found in the dictionary is closed, but the occurrence is
                // settled either way.
                if (occ.TripId is Guid tripId && trips.TryGetValue(tripId, out Trip? trip)
                    && trip.Status == TripStatus.Booked)
                {
                    ContractRules.EndedEarly(trip, due, note);
                    trip.SettledUtc = now;
                }

                occ.Status = withNotice ? OccurrenceStatus.Cancelled : OccurrenceStatus.Missed;
                occ.Penalty = due;
                occ.Note = note;
                occ.SettledUtc = now;
            }

            string what = $"{Owner(contract)} {Kind(contract)} {Route(contract)}";
            // A zero total writes no ledger entry, and a positive one is booked as a negative
            // amount.
            if (penalty > 0)
            {
                db.LedgerEntries.Add(new LedgerEntry
                {
                    CompanyId = company.Id,
                    OccurredUtc = now,
                    Category = LedgerCategory.Penalty,
                    Amount = -penalty,
                    Description = Clip($"Contract ended early: {what}, {stranded.Count} flight" +
                                       $"{(stranded.Count == 1 ? "" : "s")} cancelled"),
                });
            }

            // Standing is adjusted even when the total penalty is zero.
            await ApplyStandingAsync(db, company, contract,
                options.MissedLoyalty, reputation.OutcomeDelta.GetValueOrDefault("Cancelled"),
                $"Ended the {what} contract early", now, ct);

            ContractRules.Tally(contract, occurrences);
            contract.Status = ContractStatus.Ended;
            contract.EndedUtc = now;
            contract.EndNote = $"You ended it early: {stranded.Count} flight" +
                               $"{(stranded.Count == 1 ? "" : "s")} cancelled, {Usd.Text(penalty)} in penalties.";
            // ??= keeps any renewal decision time that was already recorded.
            contract.RenewalDecidedUtc ??= now;

            await db.SaveChangesAsync(ct);
            log.LogInformation("Contract {Key} ended early by {Company}: {Count} flights, {Total:N0} USD",
                contract.ContractKey, company.Name, stranded.Count, penalty);

            return contract.EndNote;
        }
    }
}
