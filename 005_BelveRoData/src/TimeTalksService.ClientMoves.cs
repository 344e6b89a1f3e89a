// The client asks to move a booking; the desk judges it. Moving a booking
// empties the flight it left, so a real move carries a credit and a little
// loyalty, and the desk's messages say "move" and "booking".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TimeTalksService : ITimeTalksService
{
    public async Task<IReadOnlyList<ClientMoveView>> ClientMovesAsync(
        CancellationToken ct = default)
    {
        // Each call opens its own context. The awaits below run one at a time on it, because an EF
        // Core context does not allow parallel operations.
        await using SaveDbContext db =
            await _saves.CreateDbContextAsync(ct);

        // The client's open move asks.
        List<TimeAgreement> stored = await db.TimeAgreements
            .AsNoTracking()
            .Where(a => a.Kind == "client" && a.Concession == "asked")
            .OrderBy(a => a.CreatedUtc)
            .ToListAsync(ct);

        // With no open asks, this returns before any trips are loaded.
        if (stored.Count == 0)
        {
            return Array.Empty<ClientMoveView>();
        }

        // Their bookings, and what each is run on.
        List<Guid> ids = stored.Select(a => a.TripId).ToList();
        // Only trips still Booked are loaded. An ask whose trip is gone or no longer booked is
        // dropped by the filter on the loop below.
        Dictionary<Guid, Trip> booked = await db.Trips
            .AsNoTracking()
            .Include(t => t.Legs)
            .Where(
                t => ids.Contains(t.Id)
                    && (int)t.Status == (int)TripStatus.Booked)
            .ToDictionaryAsync(t => t.Id, ct);

        var views = new List<ClientMoveView>();
        foreach (TimeAgreement row in stored.Where(
            a => booked.ContainsKey(a.TripId)))
        {
            // The clash is worked out for the time the client asked for (ToUtc), judged at the
            // current time. The rows are handled in ask order, oldest first.
            views.Add(this.View(row, booked[row.TripId]) with
            {
                Clash = await this.ClashIfTakenAsync(
                    db, booked[row.TripId], row.ToUtc, this.Now, ct),
            });
        }

        return views;
    }

    /*
     *     The way out of a clash: move the booking to just after the other
     *     one, or to just before it, snapped to the step. Keep the move the
     *     client takes that no longer clashes, for the least credit. None:
     *     the desk's reason why.
     */
    public async Task<WayOut> MoveThisAsync(Guid bookingId, Guid otherId,
        CancellationToken ct)
    {
        // When talks are disabled, or the company or either trip is missing, the caller gets null
        // rather than a WayOut with a reason.
        if (!_options.Enabled)
        {
            return null;
        }

        DateTime now = this.Now;
        await using SaveDbContext db =
            await _saves.CreateDbContextAsync(ct);
        Company air = await db.Companies.AsNoTracking().FirstOrDefaultAsync(ct);

        if (air is null)
        {
            return null;
        }

        Trip asked = await LoadTripAsync(bookingId);

        if (asked is null)
        {
            return null;
        }

        Trip other = await LoadTripAsync(otherId);

        if (other is null)
        {
            return null;
        }

        string what = $"Ask {Surname(asked.ClientName)} to move";

        // A Problem reason takes priority. The status check applies only when Problem reports
        // nothing.
        string problem = Problem(asked, air.Id, now)
            ?? (asked.Status == TripStatus.Booked ? null
                : "Only a booking can be moved.");

        if (problem is not null)
        {
            return new WayOut("move", bookingId, what, null, problem);
        }

        TalkClient talk = await this.ForTripAsync(air.Id, asked, db, ct, now);
        // The step is never below one minute, so the snap helpers never divide by zero. For
        // example, SnapMinutes 0 gives a 1 minute step.
        TimeSpan step = TimeSpan.FromMinutes(
            Math.Max(1, _options.SnapMinutes));
        TimeSpan turn = TimeSpan.FromMinutes(_options.TurnMinutes);

        // The whole length of the booking is used so that the earlier way ends one turn before the
        // other booking departs.
        TimeSpan span = Itinerary.EndsUtc(asked) - TripRules.DepartsUtc(asked);
        WayOut best = null;
        string whyNot = null;

        // Each way out: after theirs, or before it.
        DateTime[] ways =
        {
            SnapLater(Itinerary.EndsUtc(other) + turn),
            SnapEarlier(TripRules.DepartsUtc(other) - span - turn),
        };

        foreach (DateTime at in ways)
        {
            // A fresh untracked copy is loaded for each way, so one try does not carry into the
            // next.
            Trip current = await LoadTripAsync(bookingId);

            if (current is null)
            {
                // If the booking has vanished, the loop stops and the fallback below gives the
                // reason.
                break;
            }

            TalkQuote result = TimeTalks.Apply(
                current,
                new[] { new TalkAsk(1, at, MoveScope.FromHere) },
                talk, _options, _economy.Penalties,
                _charters.Itineraries.MaxWaitHours, now, true,
                this.Bounds(now, false), null);

            // Only the first refusal reason is kept for the final message.
            if (!result.Yes)
            {
                whyNot ??= result.Reason;
                continue;
            }

            // A way that was accepted but makes no move, or that still clashes, is skipped without
            // a reason. If every way ends like this, the result reads "No time they'd take clears
            // it."
            if (!result.Moves || TripTimings.Clash(
                current, other, now, _economy.Penalties))
            {
                continue;
            }

            decimal charge = TimeTalks.CreditUsd(
                current.Price, result.CreditPercent);

            // The shift is measured from the first leg's start on the booking as first loaded. For
            // example, with a leg at 12:00 and at = 14:45, hours is 2.75 and the text shows "2.8 h
            // later".
            TimeSpan by = at - TripRules.LegStartUtc(asked, 1);
            double hours = by.TotalHours;
            string direction = hours > 0 ? "later" : "earlier";

            // The comparison is strictly less, so on a tie the after-way, tried first, is kept.
            if (best is null || charge < best.Usd)
            {
                best = new WayOut(
                    "move", bookingId,
                    string.Create(CultureInfo.InvariantCulture,
                        $"Ask {Surname(asked.ClientName)} to leave "
                            + $"{Math.Abs(hours):0.#} h {direction}"),
                    charge,
                    string.Create(CultureInfo.InvariantCulture,
                        $"Clears the overlap with {Itinerary.Route(other, " → ")}; "
                            + $"check the empty flight between them on the "
                            + $"planner sheet. A {result.CreditPercent:0.#}% "
                            + $"credit and {_options.RebookLoyalty:0.#} of "
                            + $"their loyalty for moving a booking."));
            }
        }

        return best
            ?? new WayOut(
                "move", bookingId, what, null,
                whyNot is null
                    ? "No time they'd take clears it."
                    : $"They won't move far enough: {whyNot}.");

        Task<Trip> LoadTripAsync(Guid id) =>
            db.Trips.AsNoTracking()
                .Include(t => t.Legs)
                .FirstOrDefaultAsync(t => t.Id == id, ct);

        // This rounds up to the next multiple of the step and keeps the Kind. For example, with
        // other ending at 14:07, a 30 min turn and a 15 min step, 14:37 becomes 14:45. A value
        // already on the step stays as it is.
        DateTime SnapLater(DateTime value) =>
            new DateTime(
                (value.Ticks + step.Ticks - 1) / step.Ticks * step.Ticks,
                value.Kind);

        // This rounds down to a multiple of the step. For example, with other departing at 10:00,
        // a span of 3 h and a turn of 30 min, 06:30 stays 06:30, and 06:38 would become 06:30.
        DateTime SnapEarlier(DateTime value) =>
            new DateTime(value.Ticks / step.Ticks * step.Ticks, value.Kind);
    }
}
