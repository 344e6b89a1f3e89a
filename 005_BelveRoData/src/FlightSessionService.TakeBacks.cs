/*
 * Reverses the effects of flight sessions and trips that a review cancels, and looks after session
 * telemetry. For a cancelled flight it offsets the rental ledger entries, undoes client and
 * contract tallies, and undoes or moves the block-out times a session recorded. The private
 * helpers take a caller's SaveDbContext and only change tracked entities, so nothing they do is
 * saved here. OpenSessionsAsync and PruneAsync each open and dispose their own context from _saves.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

public sealed partial class FlightSessionService
{
    /// <summary>Takes back the rental fee and the owner's share recorded on a cancelled flight, and tells the owner.</summary>
    private async Task<string?> TakeBackRentalHoursAsync(
        SaveDbContext context, FlightLog log, string route, CancellationToken cancel)
    {
        var rental = await context.AircraftRentals.IgnoreQueryFilters(["Company"])
            .FirstOrDefaultAsync(r => r.AircraftId == log.AircraftId, cancel);
        // With no rental on the aircraft, or a rental without an owner company, null is returned
        // and nothing changes.
        if (rental is not { OwnerCompanyId: { } ownerId }) return null;

        // Both directions recorded on this flight, netted per firm and category.
        var entries = await context.LedgerEntries.IgnoreQueryFilters(["Company"])
            .Where(e => e.FlightLogId == log.Id
                && (e.Category == LedgerCategory.RentalIncome || e.Category == LedgerCategory.AircraftRental))
            .ToListAsync(cancel);
        // The offsets carry the same FlightLogId and category as the originals, so once they are
        // saved a second call finds each group netting to zero and adds nothing.
        decimal charged = 0m, paid = 0m;
        foreach (var pair in entries.GroupBy(e => (e.CompanyId, e.Category)))
        {
            var net = pair.Sum(e => e.Amount);
            if (net == 0m) continue;
            context.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = pair.Key.CompanyId, OccurredUtc = Now, Category = pair.Key.Category,
                Amount = -net, FlightLogId = log.Id,
                Description = $"Taken back on review: rental flight hours {route}, the flight cancelled",
            });
            // Owner-share nets add to paid and fee nets subtract from charged. For example, a fee
            // net of -50 and an owner share of +40 give offsets of +50 and -40, with charged 50
            // and paid 40.
            if (pair.Key.Category == LedgerCategory.RentalIncome) paid += net; else charged -= net;
        }
        // Null when every group already netted to zero, so the rental, aircraft and notice stay
        // untouched.
        if (paid == 0m && charged == 0m) return null;

        // Only the owner's share comes off the rental's Paid and the owning aircraft's
        // RentalEarned. The renter's fee is returned through the ledger offsets alone.
        rental.Paid -= paid;
        if (rental.OwnerAircraftId is { } owningAircraftId)
        {
            var owned = await context.Aircraft.IgnoreQueryFilters(["Company"]).FirstOrDefaultAsync(a => a.Id == owningAircraftId, cancel);
            if (owned is not null) owned.RentalEarned -= paid;
        }
        // The owner is only told when its share changed, and not at all when _news is null.
        if (paid != 0m) _news?.Add(
            ownerId, $"A flight {route} by your aircraft's renter was cancelled on review: the {Usd.Text(paid)} it paid for its hours is taken back.", Now);
        return $"the rental hours both ways ({Usd.Text(charged)} back to you, {Usd.Text(paid)} from the aircraft's owner)";
    }

    /// <summary>
    /// Takes back the client tallies the trip added: the company's relation with the
    /// client, and the client's count and spend for the year.
    /// </summary>
    private async Task<bool> TakeBackClientCountsAsync(
        SaveDbContext context, Guid companyId, Trip trip, CancellationToken cancel)
    {
        // What the client spent on this trip: the revenue less the penalty, plus any
        // credit used on the trip.
        if (trip.Revenue <= 0m || trip.ClientId is not { } clientId) return false;
        // Credit entries are picked out only by the "Credit used" prefix on their description.
        var credited = await context.LedgerEntries
            .Where(e => e.TripId == trip.Id && (e.Category == LedgerCategory.Penalty || e.Category == LedgerCategory.VariableCost)
                && e.Description.StartsWith("Credit used"))
            .Select(e => e.Amount).ToListAsync(cancel);
        // Each part is floored at zero. Revenue 1000 with penalty 1200 gives 0 before the credits,
        // so credits summing to 300 make spent 300.
        var spent = Math.Max(0m,
            Math.Max(0m, trip.Revenue - trip.PenaltyAmount) + credited.Sum());
        var changed = false;

        // This company's own books.
        var relation = await context.ClientRelations
            .FirstOrDefaultAsync(r => r.ClientId == clientId && r.CompanyId == companyId, cancel);
        // Only a relation with flown trips is decremented, so the count never goes below zero.
        if (relation is { TripsFlown: > 0 })
        { relation.TripsFlown--; relation.LifetimeSpend = Math.Max(0m, relation.LifetimeSpend - spent); changed = true; }

        // The client's own tally for the year. A fare the firm paid is not the client's
        // spend, so only the trip count comes off.
        var client = await context.Clients.FirstOrDefaultAsync(c => c.Id == clientId, cancel);
        // The year's tally is only touched while it still counts the year the trip settled in, or
        // the current year if it never settled. A tally from another year is left alone.
        if (client is not null && client.TripsThisYear > 0
            && client.TripYear == (trip.SettledUtc ?? Now).Year)
        {
            var clientSpend = await FirmSpend.FirmPaysAsync(context, trip, cancel) ? 0m : spent;
            client.TripsThisYear--; client.SpentThisYear = Math.Max(0m, client.SpentThisYear - clientSpend); changed = true;
        }
        // True when either the relation or the client changed.
        return changed;
    }

    /// <summary>Take back a cancelled flight's contract occurrence and tallies, and its comfort.</summary>
    private async Task<bool> TakeBackContractFlightAsync(
        SaveDbContext context, Trip trip, string reason, CancellationToken cancel)
    {
        if (trip.ContractId is not { } contractId) return false;
        // Only flown or entered occurrences match. An occurrence already marked missed is not
        // found, so a repeat call returns false.
        var occurrence = await context.ContractOccurrences.FirstOrDefaultAsync(o =>
            o.TripId == trip.Id && o.ContractId == contractId
            && (o.Status == OccurrenceStatus.Flown || o.Status == OccurrenceStatus.FlownLate), cancel);
        var contract = await context.Contracts.FirstOrDefaultAsync(c => c.Id == contractId, cancel);
        if (occurrence is null || contract is null) return false;

        occurrence.Status = OccurrenceStatus.Missed;
        occurrence.Note = reason;
        // The tally is rebuilt from every occurrence of the contract. The occurrence changed above
        // is already tracked, so the query returns that same instance, now missed.
        ContractRules.Tally(contract, await context.ContractOccurrences.Where(o => o.ContractId == contractId).ToListAsync(cancel));

        // Only the last flight's rating counts toward the contract: take just that back.
        if (_reputation is not null && contract.ComfortRated > 0)
        {
            // The rating is taken from the highest-sequence occupied leg that has a flight log.
            var logId = await context.TripLegs.Where(l => l.TripId == trip.Id && l.IsOccupied && l.FlightLogId != null)
                .OrderByDescending(l => l.Sequence).Select(l => l.FlightLogId).FirstOrDefaultAsync(cancel);
            if (logId is not null)
            {
                var log = await context.FlightLogs.FirstOrDefaultAsync(f => f.Id == logId, cancel);
                // The rating is computed again from the log with _reputation.Comfort and the aircraft's
                // type, and is null when the log is gone or Rate gives none.
                var rating = log is null ? null : PassengerComfort.Rate(log, _reputation.Comfort, trip,
                    await context.Aircraft.Where(a => a.Id == log.AircraftId).Select(a => a.Type).FirstOrDefaultAsync(cancel))?.Rating;
                if (rating is { } r)
                {
                    // With a single rating the total and count reset to zero. Otherwise the rating
                    // comes off: a total of 14 over 3 with r = 5 becomes 9 over 2.
                    if (contract.ComfortRated == 1) { contract.ComfortTotal = 0; contract.ComfortRated = 0; }
                    else { contract.ComfortTotal = Math.Max(0, contract.ComfortTotal - r); contract.ComfortRated -= 1; }
                }
            }
        }
        // True once the occurrence is marked missed, whether or not a comfort rating came off.
        return true;
    }

    /// <summary>
    /// Keeps every problem line except those starting with ClockNote, compared ordinally.
    /// </summary>
    private static IReadOnlyList<string> AnsweredProblems(FlightSession s)
        => [.. Lines(s.Problems).Where(l => !l.StartsWith(ClockNote, StringComparison.Ordinal))];

    /// <summary>
    /// Whether a finished session carries problems the review has not yet answered:
    /// not open, not cancelled, and not yet reviewed.
    /// </summary>
    public static bool IsFlagged(FlightSession s)
        => s is not null && s.Status != FlightSessionStatus.Abandoned
            && s.Status != FlightSessionStatus.Open && s.Problems is not null
            && !s.ReviewedUtc.HasValue;

    /// <summary>The sessions still open.</summary>
    public async Task<IReadOnlyList<FlightSession>> OpenSessionsAsync(CancellationToken cancel = default)
    {
        // Each call gets a fresh context that is disposed on return.
        await using var context = await _saves.CreateDbContextAsync(cancel);
        // The sessions come back untracked, so changes made to them are not saved through this
        // context.
        return await context.FlightSessions.AsNoTracking()
            .Where(s => s.Status == FlightSessionStatus.Open).ToListAsync(cancel);
    }

    /// <summary>
    /// Deletes the track points, traces, recordings and stream chunks of sessions past
    /// their keep. The trips, logs and ledger entries are left alone.
    /// </summary>
    public async Task<int> PruneAsync(CancellationToken cancel = default)
    {
        await using var context = await _saves.CreateDbContextAsync(cancel);
        var now = Now;
        // Each cutoff lies that many days before now. With TrackPointDays of 30, sessions finished
        // more than 30 days ago lose their points.
        var points = now.AddDays(-_options.TrackPointDays);
        var traces = now.AddDays(-_options.TraceDays);
        var recordings = now.AddDays(-_options.RecordingDays);

        // Track points go for any finished session, cancelled ones included.
        var gonePoints = context.FlightSessions.Where(s => s.Status != FlightSessionStatus.Open && s.FinishedUtc < points).Select(s => s.Id);
        // Traces stay for cancelled sessions and for sessions with problems that are not yet
        // reviewed.
        var goneTraces = context.FlightSessions.Where(s => s.Status != FlightSessionStatus.Open && s.Status != FlightSessionStatus.Abandoned
            && (s.Problems == null || s.ReviewedUtc != null) && s.FinishedUtc < traces).Select(s => s.Id);
        // Recordings age from review time. An unreviewed session's null ReviewedUtc never compares
        // as earlier, so its recordings stay.
        var goneRecordings = context.FlightSessions.Where(s => s.ReviewedUtc < recordings).Select(s => s.Id);
        // Raw stream chunks go two days after the session finished.
        var goneStreams = context.FlightSessions.Where(s => s.Status != FlightSessionStatus.Open
            && s.FinishedUtc < now.AddDays(-2)).Select(s => s.Id);
        // The id queries run as subqueries inside each delete, which goes straight to the database
        // without the change tracker or SaveChanges. The total counts rows across all four tables.
        var removed = await context.FlightTrackPoints.Where(p => gonePoints.Contains(p.SessionId)).ExecuteDeleteAsync(cancel)
                    + await context.FlightTraces.Where(t => goneTraces.Contains(t.SessionId)).ExecuteDeleteAsync(cancel)
                    + await context.FlightRecordings.Where(r => goneRecordings.Contains(r.SessionId)).ExecuteDeleteAsync(cancel)
                    + await context.FlightStreamChunks.Where(c => goneStreams.Contains(c.SessionId)).ExecuteDeleteAsync(cancel);
        // The log line is only written when something was removed.
        if (removed > 0) _logger.LogInformation("Flight retention removed {Count} rows", removed);
        return removed;
    }

    /// <summary>Clears what the session's block-out set: the aircraft's flight, and the leg's and trip's block-out where they still hold that time.</summary>
    private static async Task UndoBlockOutAsync(SaveDbContext context, FlightSession session, CancellationToken cancel)
    {
        // A session with no block-out leaves everything as it was.
        if (session.BlockOutUtc is not { } blockOut) return;

        var aircraft = await context.Aircraft.FirstOrDefaultAsync(a => a.Id == session.AircraftId, cancel);
        // The aircraft's in-flight time is cleared whatever value it holds.
        if (aircraft is not null) aircraft.InFlightSinceUtc = null;

        // The leg is only cleared while it still holds this session's time, so a later block-out
        // is kept.
        if (session.LegId is { } legId
            && await context.TripLegs.FirstOrDefaultAsync(l => l.Id == legId, cancel) is { } leg
            && leg.BlockOutUtc == blockOut)
            leg.BlockOutUtc = null;

        // The same holds for the trip's first block-out.
        if (session.TripId is { } tripId
            && await context.Trips.FirstOrDefaultAsync(t => t.Id == tripId, cancel) is { } trip
            && trip.FirstBlockOutUtc == blockOut)
            trip.FirstBlockOutUtc = null;
    }

    /// <summary>Moves the block-out the session reported by <paramref name="shift"/>, on the leg and trip where they still hold it.</summary>
    private static async Task ShiftToldBlockOutAsync(SaveDbContext context, FlightSession session, TimeSpan shift, CancellationToken cancel)
    {
        // With no reported block-out there is nothing to shift.
        if (session.BlockOutUtc is not { } told) return;

        // A leg still holding 10:00, with a shift of 15 minutes, becomes 10:15. A leg holding any
        // other time is left alone.
        if (session.LegId is { } legId
            && await context.TripLegs.FirstOrDefaultAsync(l => l.Id == legId, cancel) is { } leg
            && leg.BlockOutUtc == told)
            leg.BlockOutUtc = told + shift;

        if (session.TripId is { } tripId
            && await context.Trips.FirstOrDefaultAsync(t => t.Id == tripId, cancel) is { } trip
            && trip.FirstBlockOutUtc == told)
            trip.FirstBlockOutUtc = told + shift;

        // The session is moved last, since the comparisons above need its old time. It moves even
        // when neither the leg nor the trip matched.
        session.BlockOutUtc = told + shift;
    }
}
