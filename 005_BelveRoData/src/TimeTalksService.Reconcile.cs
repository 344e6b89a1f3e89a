/*
 * Runs one pass over client requests to move booked flights. It reads the overdue open asks and,
 * when moves are enabled, the candidate booked trips in one short-lived database context, then
 * closes it before acting on anything. Each overdue ask is accepted by default, and each fitting
 * trip whose drawn ask is due gets a new ask. Each item is handled inside its own company scope
 * and a turn from _game. One item's failure is logged and skipped, while cancellation still
 * propagates. The result counts asks answered plus asks raised.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Client asks to move a booked flight: open asks left unanswered past the answer window
/// are accepted by default, and booked trips that fit are drawn and asked anew.
/// </summary>
public sealed partial class TimeTalksService : ITimeTalksService
{
    public async Task<int> ReconcileAsync(DateTime now, CancellationToken ct)
    {
        ClientMoveOptions moves = Moves;
        List<Trip> drawn = [];
        List<(Guid Id, Guid CompanyId)> agreements;
        int done = 0;

        await using (SaveDbContext db = await _saves.CreateDbContextAsync(ct))
        {
            // The client's asks that have been open past the answer window, oldest first.
            DateTime cutoff = now.AddHours(-moves.AnswerHours);
            // Lifting the "Company" filter reads asks of every company, and Take(MostAPass) caps
            // how many are answered in one pass.
            var unanswered = await db.TimeAgreements.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(a => a.Kind == "client"
                            && a.Concession == "asked" && a.CreatedUtc <= cutoff)
                .OrderBy(a => a.CreatedUtc).Take(MostAPass)
                .Select(a => new { a.Id, a.CompanyId }).ToListAsync(ct);
            agreements =
                unanswered.Select(a => (a.Id, a.CompanyId)).ToList();

            // New asks are only drawn when moves are enabled; the open ones are answered either way.
            if (moves.Enabled)
            {
                // Booked trips of a company that have not flown yet and carry no client ask so far.
                IQueryable<Guid> asked = db.TimeAgreements.IgnoreQueryFilters(["Company"])
                    .Where(a => a.Kind == "client").Select(a => a.TripId);
                // Because asked stays a query, the "no client ask yet" test runs in the database
                // as a subquery.
                drawn = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
                    .Include(t => t.Legs)
                    .Where(t => t.Status == TripStatus.Booked && t.CompanyId != null
                                && t.FirstBlockOutUtc == null && !asked.Contains(t.Id))
                    .ToListAsync(ct);
            }
        }

        double[] hours = moves.NoticeHours;
        // NoticeHours counts only when it has exactly two entries, and then its first entry is
        // used: [48, 72] gives 48, while an empty array or [12] falls back to 24.
        double noticeHours = hours is { Length: 2 } ? hours[0] : 24;

        // Open asks past the answer window are accepted by default.
        foreach ((Guid id, Guid companyId) in agreements) try
        {
            // The scope ties the answer to the ask's own company, because the reads above bypassed
            // the company filter.
            using var scope = CompanyScope.For(companyId);
            using var turn = await _game.EnterAsync(ct);
            ClientMoveAnswer end = await AnswerClientMoveAsync(id, "accept", true, now, ct);
            _news?.Add(companyId, end.Line, now);
            ++done;
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogError(ex, "Answering the client's ask {Ask} by its default failed", id);
        }

        // Take(2000) bounds how many trips are examined, and the break below bounds how many are
        // counted.
        foreach (Trip trip in drawn.Where(ClientMoves.Fits).Take(2000))
        {
            // The clock starts at acceptance, or at posting when the trip was never accepted.
            ClientMoveAsk? ask = ClientMoves.Draw(trip, trip.AcceptedUtc ?? trip.PostedUtc, moves,
                _charters.Bookings.MinLeadHours);
            // A trip is skipped when no ask is drawn, when the ask is not due yet, or when too
            // little notice is left: with 24 notice hours, a flight 20 hours away is skipped.
            if (ask is null || ask.AskUtc > now || (ask.FromUtc - now).TotalHours < noticeHours)
                continue;
            try
            {
                using var scope = CompanyScope.For(trip.CompanyId!.Value);
                using var turn = await _game.EnterAsync(ct);
                // A null result means nothing was posted, so nothing is counted.
                if (await AskAsync(trip.Id, now, ct) is { } voice)
                {
                    _news?.Add(trip.CompanyId!.Value, voice, now);
                    ++done;
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                _logger.LogError(ex, "Posting the client's ask on booking {Trip} failed", trip.Id);
            }
            // done already includes default answers, and this check is reached only after a trip
            // passes the skip, so when answers alone reach MostAPass, one trip is still attempted.
            if (done >= TimeTalksService.MostAPass) break;
        }
        if (done > 0)
            _logger.LogInformation("Clients' asks to move: {Count} asked or answered", done);
        return done;
    }
}
