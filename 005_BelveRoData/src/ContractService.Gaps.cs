/*
 * The contract book's small shared pieces its halves read under one name: running a pass under the
 * game lock, the weekly roll of a loyal client's direct offer, and the turn of the book that runs
 * the steps ContractService.cs holds.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class ContractService : IContractService
{
    /// <summary>Runs the work inside the game lock; a caller already holding it joins its hold.</summary>
    private async Task<T> RunLockedAsync<T>(Func<Task<T>> work)
    {
        using var _ = await _game.EnterAsync();
        return await work();
    }

    /// <summary>
    /// Whether this relation's client offers its company a contract directly this week: a stable
    /// roll per client, company and week under DirectOfferPercentPerWeek.
    /// </summary>
    private bool DirectOfferDue(ClientRelation r, string week) =>
        ContractRules.StableUnit($"{r.ClientId:N}:{r.CompanyId:N}:direct:{week}") * 100 < options.DirectOfferPercentPerWeek;

    /// <summary>
    /// One turn of the book over every active contract: its booked legs settle from their trips,
    /// further team legs are drawn, due legs are booked and overdue ones cancelled, a held trip the
    /// client booked for themselves is released, and the contract ends for its missed flights or
    /// completes once every leg has settled, when its renewal is offered. Everything is saved once;
    /// returns one line for each thing that happened.
    /// </summary>
    public Task<IReadOnlyList<string>> AdvanceAsync(CancellationToken ct = default)
        => RunLockedAsync(async () =>
        {
            var msgs = new List<string>();
            var now = Now;
            _told.Clear();
            await using var db = await dbFactory.CreateDbContextAsync(ct);
            var open = await db.Contracts.Where(c => c.Status == ContractStatus.Active).ToListAsync(ct);
            if (open.Count == 0)
                return (IReadOnlyList<string>)msgs;
            var world = await DrawWorldAsync(db, ct);
            var ids = open.Select(c => c.Id).ToList();
            var legs = (await db.ContractOccurrences.Where(o => ids.Contains(o.ContractId)).ToListAsync(ct))
                .GroupBy(o => o.ContractId).ToDictionary(g => g.Key, g => g.ToList());
            var tripIds = legs.Values.SelectMany(l => l).Where(l => l.TripId != null).Select(l => l.TripId!.Value).ToList();
            var byTrip = await db.Trips.Where(t => tripIds.Contains(t.Id)).ToDictionaryAsync(t => t.Id, ct);
            foreach (var c in open)
            {
                var mine = legs.GetValueOrDefault(c.Id) ?? [];
                await ResultsAsync(db, c, mine, byTrip, now, ct);
                mine.AddRange(await MoreGamesAsync(db, c, mine, world, now, ct));
                await BookDueAsync(db, c, mine, now, ct);
                foreach (var leg in mine.Where(l => l.Status == OccurrenceStatus.Booked))
                {
                    if (c.ClientId is { } clientId && byTrip.GetValueOrDefault(leg.TripId ?? Guid.Empty) is { Status: TripStatus.Booked } t
                        && await ClientBookedThenAsync(db, clientId, t, ct))
                    {
                        ContractRules.Release(t, "The client booked the seats themselves.");
                        t.SettledUtc = now;
                        leg.Status = OccurrenceStatus.Cancelled;
                        leg.Note = "It is the client's own booking now; not flown, not charged.";
                        leg.SettledUtc = now;
                    }
                }
                ContractRules.Tally(c, mine);
                if (ContractRules.EndsEarly(c, options))
                {
                    EndForMisses(c, mine, byTrip, now);
                    Tell(msgs, c.CompanyId, c.EndNote ?? $"Contract {c.ContractKey} ended.", now);
                }
                else if (mine.Count > 0 && ContractRules.AllSettled(mine))
                {
                    c.Status = ContractStatus.Completed;
                    c.EndedUtc = now;
                    msgs.Add($"Contract {c.ContractKey}: done");
                    if (await RenewAsync(db, c, mine, world, now, ct) is { } line)
                        Tell(msgs, c.CompanyId, line, now);
                }
            }
            await db.SaveChangesAsync(ct);
            foreach (var (company, line, utc) in _told)
                news?.Add(company, line, utc);
            _told.Clear();
            return msgs;
        });
}
