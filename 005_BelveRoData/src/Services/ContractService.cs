/*
 * Advances every active contract of the single company by one step, in a fixed order: record
 * flight results, recount the tallies, end the contract if the client has given up, extend
 * recurring schedules, book due flights, try a renewal, then close it if everything is settled.
 * All occurrences and their trips are loaded up front and shared across contracts. The world draw
 * is built at most once per tick. All changes are saved together at the end, and the returned
 * notes are written for the player.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Aircraft;
using BelveRo.Core.Calibration;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Planning;
using BelveRo.Core.Ratings;
using BelveRo.Core.Regulation;
using BelveRo.Core.Services;
using BelveRo.Core.Weather;
using QualificationService = BelveRo.Core.Aircraft.QualificationService;

namespace BelveRo.Data.Services;

public sealed partial class ContractService : IContractService
{
    public async Task<IReadOnlyList<string>> TickAsync(CancellationToken ct = default)
    {
        // The game lock is held for the whole tick, including the final save.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _dbFactory.CreateDbContextAsync(ct);

        // SingleOrDefault expects at most one company; with none there is nothing to advance.
        var company = await db.Companies.SingleOrDefaultAsync(ct);
        if (company is null)
        {
            return Array.Empty<string>();
        }

        var contracts = await db.Contracts
            .Where(c => c.Status == ContractStatus.Active && c.CompanyId == company.Id)
            .ToListAsync(ct);

        if (contracts.Count == 0)
        {
            return Array.Empty<string>();
        }

        var now = Now;
        var notes = new List<string>();
        var ids = contracts.Select(c => c.Id).ToList();

        // One query loads occurrences for all active contracts, and each contract's share is then
        // filtered in memory.
        var occurrences = await db.ContractOccurrences
            .Where(o => ids.Contains(o.ContractId))
            .ToListAsync(ct);

        var tripIds = occurrences
            .Where(o => o.TripId != null)
            .Select(o => o.TripId!.Value)
            .ToList();

        var trips = await db.Trips
            .Where(t => tripIds.Contains(t.Id))
            .ToDictionaryAsync(t => t.Id, ct);

        // Filled on first need by a recurring extension or a renewal, then reused for every later
        // contract.
        DrawWorld? world = null;

        foreach (var contract in contracts)
        {
            var owned = occurrences.Where(o => o.ContractId == contract.Id)
                .OrderBy(o => o.Sequence).ToList();

            await ResultsAsync(db, contract, owned, trips, now, ct);
            // Tallying runs after results are recorded, so the counts include flights that just
            // finished.
            ContractRules.Tally(contract, owned);

            if (ContractRules.EndsEarly(contract, _endRules))
            {
                EndForMisses(contract, owned, trips, now);
                notes.Add($"{Who(contract)} ended its {Kind(contract)} {Route(contract)} after {contract.MissedCount} missed flights.");
                logger.LogWarning("Contract {Key} ended by the client after {Missed} missed", contract.ContractKey, contract.MissedCount);
                // An ended contract skips extension, booking, renewal and completion.
                continue;
            }

            if (contract.Kind == ContractKind.Recurring)
            {
                // New occurrences join owned so booking and the settled check see them.
                owned.AddRange(
                    await MoreGamesAsync(db, contract, owned, world ??= await DrawWorldAsync(db, ct), now, ct));
            }

            await BookDueAsync(db, contract, owned, now, ct);

            var outcome = await RenewAsync(db, contract, owned, world ??= await DrawWorldAsync(db, ct), now, ct);
            if (outcome is not null)
            {
                notes.Add(outcome);
            }

            if (ContractRules.AllSettled(owned))
            {
                // A recurring contract stays open until its end time even when every occurrence is
                // settled.
                if (contract.Kind != ContractKind.Recurring || now >= contract.EndsUtc)
                {
                    // With FlownCount 5, LateCount 1, five flown occurrences and MissedCount 2,
                    // the note reads "4 of 5 flown on time, 2 missed."
                    var grade = $"{contract.FlownCount - contract.LateCount} of {owned.Count(o => o.Status == OccurrenceStatus.Flown)} flown on time";
                    var rem = contract.MissedCount > 0 ? $", {contract.MissedCount} missed." : ".";
                    var final = grade + rem;
                    contract.Status = ContractStatus.Completed;
                    contract.EndedUtc = now;
                    contract.EndNote = $"Completed: {final}";
                    notes.Add($"{Owner(contract)} {Kind(contract)} {Route(contract)} is complete: {final}");
                }
            }
        }

        // Nothing is persisted until this single save.
        await db.SaveChangesAsync(ct);
        return notes;
    }
}
