/*
 * Runs one pass under the game guard on a fresh DbContext, reading the clock once so every
 * deadline test and timestamp in the pass uses the same instant. It first settles existing
 * happenings, then, if happenings are enabled, posts weather choices and rolls at most one new
 * happening per accepted trip's next leg. All changes stay in the context until a single save at
 * the end. Outcome texts and notices are gathered into a log, and blank entries are dropped before
 * it is returned.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Happenings;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The SQLite implementation of <see cref="ITripService"/>: a trip's happenings, judged and
/// posted on its own DbContext inside game time.
/// </summary>
public sealed partial class TripService : ITripService
{
    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> LifeOnceAsync(CancellationToken ct = default)
    {
        // The discard keeps the guard alive until the method returns, so the whole pass, including
        // the save, runs inside it.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var now = Now;
        var opts = _happenings ?? new();
        var log = new List<string>();
        // This selects unanswered happenings past their deadline.
        var debriefed = await db.TripHappenings.Where(h => h.Choice == null && h.AnswerByUtc <= now)
            .ToListAsync(ct);
        foreach (var h in debriefed)
        {
            var trip = await db.Trips.Include(t => t.Legs).Include(t => t.Client)
                .SingleOrDefaultAsync(t => t.Id == h.TripId, ct);
            var leg = trip?.Legs.FirstOrDefault(l => l.Id == h.LegId);
            // A happening whose trip or leg no longer loads is skipped and stays as it is.
            if (trip is null || leg is null)
            {
                continue;
            }
            // Once the trip is no longer accepted, an open happening takes its default choice with
            // no outcome and no log line.
            if (h.IsOpen && trip.Status != TripStatus.Accepted)
            {
                h.Choice = HappeningRules.Default(h);
                h.ResolvedBy = HappeningResolver.Default;
                h.ResolvedUtc = now;
                h.Judged = true;
                h.Outcome = null;
            }
            else if (h.IsOpen)
            {
                var tail = await ResolveDefaultAsync(db, trip, leg, h, opts, ct);
                // The extra text is appended with a space only when non-empty.
                log.Add(h.Outcome + (string.IsNullOrEmpty(tail) ? "" : " " + tail));
            }
            else if (HappeningRules.Judge(h, trip, leg, opts))
            {
                log.Add(h.Outcome ?? "");
            }
        }
        if (opts.Enabled)
        {
            await WeatherChoiceTickAsync(db, now, opts, log, ct);

            // Without live flights the set is empty, so no company trip passes the check below.
            var cruising = (LiveFlights?.InTheAir() ?? Array.Empty<(Guid Id, PlayerFlight Flight)>())
                .Where(f => f.Flight is { Phase: "Cruise", Suspended: false })
                .Select(f => f.CompanyId).ToHashSet();
            var onTheWay = await db.Trips.Include(t => t.Legs).Where(t => t.Status == TripStatus.Accepted).ToListAsync(ct);
            foreach (var trip in onTheWay)
            {
                var happenings = await db.TripHappenings.Where(h => h.TripId == trip.Id).ToListAsync(ct);
                if (!HappeningRules.Takes(trip, happenings, opts))
                {
                    continue;
                }
                var leg = TripRules.NextLeg(trip);
                // One happening per leg: a leg that already has any happening is never rolled
                // again.
                if (leg is null || happenings.Any(h => h.LegId == leg.Id))
                {
                    continue;
                }
                if (trip.IsCrewTrip)
                {
                    // Only a leg that has not left the blocks yet is rolled here.
                    if (leg.BlockOutUtc is not null || !HappeningRules.Rolls(leg.Id, "before", opts.PreDepartureChancePercent))
                    {
                        continue;
                    }
                    var acType = await AircraftForAsync(db, trip, ct);
                    var miss = await PostAsync(db, trip, leg, acType, opts, ct);
                    // A posted happening is resolved at once by the office with its kind's default
                    // choice.
                    if (miss is not null)
                    {
                        await ResolveAsync(db, trip, leg, miss, BelveRo.Core.Happenings.HappeningRules.Default(miss.Kind), HappeningResolver.Default, opts, ct);
                        log.Add(miss.Outcome ?? "");
                    }
                    continue;
                }
                if (trip.CompanyId is not { } handler || !cruising.Contains(handler))
                {
                    continue;
                }
                // The window must exist and includes both ends, so now equal to until still rolls.
                if (HappeningRules.InFlightWindow(trip, leg, opts) is not (var from, var until)
                    || now < from || now > until
                    || !HappeningRules.Rolls(leg.Id, "sooner", opts.InFlightChancePercent))
                {
                    continue;
                }
                var happening = HappeningRules.Post(trip, leg, HappeningKind.ArriveSooner, now, opts,
                    HappeningRules.Seeded(leg.Id, "minutes"));
                db.TripHappenings.Add(happening);
                var card = HappeningRules.Card(happening, trip, leg, opts);
                log.Add($"{card.Title}: answer on the Trip page or the tablet by {happening.AnswerByUtc.ToString("HH:mm", Inv)}Z. {card.DefaultText}");
            }
        }
        // Nothing from this pass is stored if it fails or is cancelled before this save.
        await db.SaveChangesAsync(ct);
        // Entries from null outcomes are empty strings and are removed here.
        return log.Where(n => n.Length > 0).ToList();
    }
}
