/*
 * Settles a won undercut by checking three conditions in order: the aircraft is still in the
 * fleet, the booking service reports no blockers, and the company's cash covers the fee. The first
 * check that fails ends the play through EndAsync with a Failed status and a line naming the route
 * and the reason, and returns that call's result. When all three pass, the method releases the
 * trip's lift and pays the fee to the operator, debiting the company. It then books the trip,
 * marks the play Won, records standing, sends the notices and saves once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed partial class UndercutService
{
    /// <summary>
    /// Settles an undercut the player has won. The aircraft named on the play must still be
    /// in the fleet and clear to fly the trip, and the company must be able to cover the
    /// operator's cancellation fee. Otherwise the play fails. When it goes through, the fee
    /// is paid to the operator and the booking is made in the original operator's name at
    /// the offered price.
    /// </summary>
    public async Task<int> ResolveAsync(
        SaveDbContext db, UndercutPlay play, Company company, Trip trip,
        string route, DateTime now,
        CancellationToken ct = default)
    {
        // A play with no AircraftId gives a null aircraft, so it fails the same way as a
        // soft-deleted one, which the DeletedUtc filter leaves out.
        var aircraft = play.AircraftId is { } id
            ? await db.Aircraft.Include(a => a.Type)
                .FirstOrDefaultAsync(a => a.Id == id && a.DeletedUtc == null, ct)
            : null;

        // Type is loaded through Include, so an aircraft whose type does not load also counts as
        // having left the fleet.
        if (aircraft?.Type == null)
            return await EndAsync(db, company, play, UndercutStatus.Failed,
                Undercut.FailedLine(route, "that aircraft has left the fleet."), now, ct);

        // A tail that cannot fly this trip may not enter as a substitute.
        var blockers = await _trips.UndercutBlockersAsync(db, trip, aircraft, company, ct);
        // Only the first blocker reason goes into the failure line, even when there are several.
        if (blockers.Count > 0)
            return await EndAsync(db, company, play, UndercutStatus.Failed,
                Undercut.FailedLine(route, blockers[0]), now, ct);

        // All checks finish before anything changes, so a failed play leaves the lift, the
        // operator and the ledger untouched. A fee exactly equal to the cash on hand passes.
        if (play.Fee > await LedgerQueries.CashAsync(db, ct))
        {
            return await EndAsync(db, company, play, UndercutStatus.Failed,
                Undercut.FailedLine(route,
                    $"the {Usd(play.Fee)} fee is more than the company holds."), now, ct);
        }

        // Release the lift held for the trip, then pay the operator's fee.
        var @operator = play.OperatorName;
        // The lift is credited back even when the fee is zero.
        await _clearance.CreditBackAsync(db, trip, ct);
        if (play.Fee > 0)
        {
            var op = await db.Operators.FirstOrDefaultAsync(
                o => o.Id == play.OperatorId, ct);
            if (op != null)
            {
                op.Cash += play.Fee;
                op.WindowRevenue += play.Fee;
            }
        }
        if (play.Fee > 0)
        {
            // The negative Amount records the fee as money leaving the company, tied to the trip
            // through TripId.
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = company.Id,
                OccurredUtc = now,
                Category = LedgerCategory.Penalty,
                Amount = -play.Fee,
                Description = $"Cancellation fee covered: {@operator}",
                TripId = trip.Id,
            });
        }

        // The gap is measured between the operator's price and the offered price. The
        // booking is made in the original operator's name at the offered price.
        var gapPct = Undercut.GapPercent(play.OperatorPrice, play.OfferedPrice);
        // Any extra lines the booking returns are appended to the won message below.
        var side = await _trips.BookWonAsync(db, trip, aircraft, company,
            play.OfferedPrice, @operator, ct);

        // Status and ResolvedUtc are set before StandingAsync and Tell, which receive the play.
        play.Status = UndercutStatus.Won;
        play.ResolvedUtc = now;
        await StandingAsync(db, company.Id, play, "undercut.won", now, ct);

        await Tell(db, company, "won", play,
            Undercut.WonLine(@operator, route, gapPct, play.Fee)
                + (side.Count > 0 ? " " + string.Join(" ", side) : ""), "Good");
        if (_options.PublicLine.Enabled)
            await PublicAsync(db, play, company, trip.OriginIcao, now, ct);
        // Tracked changes made above, such as the added ledger entry and the edited operator and
        // play, are pending until this save.
        await SaveAndToastAsync(db, ct);
        _logger.LogInformation(
            "{Company} won {Operator}'s booking {Route} at {Price}, fee {Fee}",
            company.Name, @operator, route, play.OfferedPrice, play.Fee);
        return 1;
    }
}
