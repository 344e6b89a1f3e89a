/*
 * Hands booked trips that already have a chosen captain and aircraft over to that crew, and
 * returns how many hand-overs succeeded. Trips are read once without tracking, then handled one by
 * one in order of their window start. Trips still beyond the lead window only get a pre-check, and
 * busy crews or aircraft lead to a note. Two in-memory maps carry state between runs: _queueTries
 * holds a per-trip crew key and a time before which the trip is not retried, and _queueChecked
 * holds timestamps that are pruned here.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CrewFlightService
{
    public async Task<int> AssignMissingCrewAsync(DateTime nowUtc, CancellationToken ct)
    {
        List<Trip> candidates;
        // The context is disposed before any per-trip work, so later steps open their own
        // contexts.
        await using (var db = await saveFactory.CreateDbContextAsync(ct))
        {
            candidates = await db.Trips.AsNoTracking()
                .Include(t => t.Legs)
                .Where(t => t.Status == TripStatus.Booked && t.BookedCaptainId != null && t.BookedAircraftId != null)
                .ToListAsync(ct);
        }

        // With the assistant off, every candidate gets the same note and nothing is handed over.
        if (!Ai.Enabled)
        {
            foreach (var t in candidates)
                await QueueNoteAsync(t.Id, AiOffLine, true, ct);
            return 0;
        }

        // Retry entries whose wait ended more than an hour ago are dropped, and _queueChecked
        // entries older than two hours are dropped next.
        foreach (var kv in _queueTries.ToArray())
        {
            var (k, (_, till)) = kv;
            if (till < nowUtc.AddHours(-1)) _queueTries.TryRemove(k, out _);
        }
        foreach (var kv in _queueChecked.ToArray())
        {
            var (k, t0) = kv;
            if (t0 < nowUtc.AddHours(-2)) _queueChecked.TryRemove(k, out _);
        }
        // The companies whose queue changed since the last pass (QueueChanged); each mark is
        // taken off as it is read.
        var scopedCompanyIds = candidates.Select(t => t.CompanyId).OfType<Guid>().Distinct()
            .Where(id => _queueChanged.TryRemove(id, out _)).ToHashSet();

        var done = 0;
        // Ordering by Id after the window start keeps the pass order stable when start times tie.
        foreach (var t in candidates.OrderBy(t => SpanOf(t, nowUtc).Item1).ThenBy(t => t.Id))
        {
            if (t.QueueProblem == "Its aircraft changed: its crew is checked for it again.")
            {
                await RecheckAsync(t.Id, ct);
                continue;
            }
            var startsAt = SpanOf(t, nowUtc).Item1;
            // For example, with QueueLeadHours 6 and a start at 14:00, a run at 07:00 only
            // pre-checks, because 08:00 is after 07:00. A run at 08:00 goes on.
            if (startsAt.AddHours(-Ai.QueueLeadHours) > nowUtc)
            {
                await ReviewQueueAsync(t, t.CompanyId is Guid cid && scopedCompanyIds.Contains(cid), nowUtc, ct);
                continue;
            }
            var key = $"{t.BookedAircraftId}|{t.BookedCaptainId}|{t.BookedFirstOfficerId}";
            // The key holds the aircraft, captain and first officer, so changing any of them makes
            // a waiting trip eligible again at once.
            if (_queueTries.TryGetValue(t.Id, out var qt) && qt.Item1 == key && qt.Item2 > nowUtc) continue;
            if (await LaunchAsync(t.Id, ct)) continue;

            string? reason;
            await using (var full = await saveFactory.CreateDbContextAsync(ct))
            {
                reason = await CrewClashAsync(full, t, t.BookedAircraftId!.Value, t.BookedCaptainId, t.BookedFirstOfficerId, ct);
            }
            if (reason == null)
            {
                var result = await HandOverCoreAsync(t.Id, t.BookedAircraftId!.Value, t.BookedCaptainId!.Value, t.BookedFirstOfficerId, true, ct);
                if (result.Ok)
                {
                    done++;
                    _queueTries.TryRemove(t.Id, out _);
                    await QueueNoteAsync(t.Id, null, false, ct);
                }
                else
                {
                    // A failed hand-over waits 10 minutes. No note is written when the trip is
                    // gone.
                    _queueTries[t.Id] = (key, nowUtc.AddMinutes(10));
                    if (!result.Gone)
                        await QueueNoteAsync(t.Id, CouldntTakeLine + string.Join(" ", result.Problems), true, ct);
                }
                continue;
            }
            var flying = nowUtc >= startsAt;
            // If a trip that has not started passes its pre-check, its note is left unchanged and
            // it waits 2 minutes.
            if (!flying && await ReviewQueueAsync(t, t.CompanyId is Guid companyId && scopedCompanyIds.Contains(companyId), nowUtc, ct))
            {
                _queueTries[t.Id] = (key, nowUtc.AddMinutes(2));
                continue;
            }
            string note = flying
                ? string.Create(QueueInv, $"{ClashLine}{reason} at its time. Fly it yourself or give it to another crew before {TripRules.NoShowLimitUtc(t, economy.Penalties):ddd HH:mm}Z, or it's missed.")
                : $"Waits: {reason}.";
            await QueueNoteAsync(t.Id, note, flying, ct);
            // A trip that has started is retried after 5 minutes and one still waiting after 2.
            _queueTries[t.Id] = (key, nowUtc.AddMinutes(flying ? 5 : 2));
        }

        return done;
    }
}
