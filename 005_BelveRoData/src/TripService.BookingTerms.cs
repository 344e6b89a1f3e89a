/*
 * Holds, clash checks and miss times all work off the same trips. Moving a trip reconciles its
 * event holds against where its legs now land. Two paths gather the company's booked and committed
 * trips, split them with PlayersOwn and CrewsQueued, and pass them to ClashFinderAsync:
 * ClashForAsync does this for a trip in work, BookingTermsAsync for an offered job.
 * BookingTermsAsync and SendBackToBookingsAsync each open their own context and share MissedUtc,
 * so the deadline quoted when taking a job and when sending it back follows one rule.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The trip loop: moving holds, booking terms, clashes and sending trips back.
/// </summary>
public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Move the hold that guards a moved trip.
    ///
    /// Slot by slot, because a hold is one day at one place: the legs that
    /// still fall on the same day and airport keep their slot and their
    /// person; the day a leg lands on somewhere fresh takes a new hold
    /// there; the day nothing lands on any more lets its hold go.
    /// </summary>
    private async Task RehomeMovedAsync(SaveDbContext db, Trip trip, Guid companyId,
        DateTime now, CancellationToken ct)
    {
        // Where each leg will land: destination, and the day it gets there.
        var lands = Itinerary.Of(trip)
            .Select(x => (x.ToIcao, Day: EventSlots.Day(x.WindowStartUtc.AddHours(x.BlockHours))))
            .ToHashSet();
        // Those still held on days or airports no leg lands on: nothing lands
        // there any more, the hold and its person go.
        var stale = await db.EventSlots
            .Where(s => s.TripId == trip.Id).ToListAsync(ct);
        // Holds are matched on the (airport, day) pair by position, so a hold whose pair equals
        // any landing keeps its row. For example, a leg into EGLL that moves from day 3 to day 4
        // drops the (EGLL, 3) hold. The removal is only staged in the context and is not saved
        // here.
        db.EventSlots.RemoveRange(stale.Where(s => !lands.Contains((s.AirportIcao, s.Day))));
        // Held takes its equipment from the class of what it books.
        var jetId = trip.BookedAircraftId;
        // The class is null when the trip has no booked aircraft or that aircraft row is missing,
        // and it is passed to HoldAsync as it is.
        AircraftClass? cls = jetId is { } j
            ? (await db.Aircraft.AsNoTracking().Where(a => a.Id == j)
                .Select(a => (AircraftClass?)a.Type.Class).FirstOrDefaultAsync(ct))
            : null;
        // A null ClientCancelsAtUtc counts as not yet due: the lifted <= yields false, which is
        // then negated, so the plans still roll.
        if (_slots != null) await _slots.HoldAsync(db, trip, companyId, ct, cls);
        // A move that brings a cancellation not yet due rolls its plans on.
        if (trip.ClientCancelDue == "plans"
            && !(trip.ClientCancelsAtUtc <= now))
            await RollPlansAsync(db, trip, ct);
    }

    /// <summary>
    /// The invariant culture keeps the decimal point as '.', and the sections give 2.34 → "+2.3",
    /// -1.0 → "-1" and 0 → "0".
    /// </summary>
    private static string Signed(double v)
        => v.ToString("+0.#;-0.#;0", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// "  Ana Ruiz" gives "Ana". An empty or all-space name has no parts, so it is returned
    /// unchanged.
    /// </summary>
    private static string FirstName(string name)
        => name.Split(' ', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? name;

    /// <summary>The names of the given clients, keyed by id.</summary>
    private static async Task<Dictionary<Guid, string>> ClientNamesAsync(SaveDbContext db,
        IEnumerable<Guid> ids, CancellationToken ct)
    {
        var list = ids.Distinct().ToList();
        // An empty id set returns without querying the database. Ids with no client row are simply
        // absent from the result.
        if (list.Count == 0) return new Dictionary<Guid, string>();
        return await db.Clients.AsNoTracking().Where(c => list.Contains(c.Id))
            .ToDictionaryAsync(c => c.Id, c => c.Name, ct);
    }

    /// <summary>The first state line for a client, when client states are on.</summary>
    private async Task<string?> StateLineAsync(SaveDbContext db, Guid clientId, DateTime now,
        CancellationToken ct)
    {
        var o = _charter.Clients.Styles.States;
        if (o == null || !o.Enabled) return null;
        // A tracked entity is checked first, so changes not yet saved in this context are seen.
        // Otherwise the client is read untracked from the store.
        var c = db.Clients.Local.FindEntry(clientId)?.Entity
            ?? await db.Clients.AsNoTracking().FirstOrDefaultAsync(x => x.Id == clientId, ct);
        // Null when states are off, the client is missing, or it has no lines.
        return c == null ? null : ClientStates.Lines(c, o, now).FirstOrDefault();
    }

    /// <summary>Which kind of booking a trip is.</summary>
    internal static BookingKind KindOf(Trip b) =>
        b.IsOwnerTrip ? BookingKind.Owner
            : b.IsJetCardCall ? BookingKind.JetCard
            : b.IsContract ? BookingKind.Contract
            : b.IsTender ? BookingKind.Tender
            : (b.ReturnOfTripId != null ? BookingKind.Return : BookingKind.Booking);

    /// <summary>The text of the first clash a trip has with the company's
    /// booked and committed work, if any.</summary>
    internal async Task<string?> ClashForAsync(SaveDbContext db, Company company,
        Trip trip, CancellationToken ct)
    {
        // Only the named "Company" filter is lifted, so the company, deletion and self-exclusion
        // are stated explicitly here.
        var booked = await db.Trips.AsNoTracking().IgnoreQueryFilters(["Company"])
            .Where(t => t.CompanyId == company.Id && t.Id != trip.Id && t.DeletedUtc == null
                && (t.Status == TripStatus.Booked))
            .Include(t => t.Legs).ToListAsync(ct);
        // All Booked trips are passed. Committed trips go in by two separate tests, so one may
        // appear in both lists or in neither. The finder returns a function that is applied to
        // this trip.
        return (await ClashFinderAsync(db, company,
            [.. booked.Where(t => t.Status == TripStatus.Booked)],
            [.. booked.Where(t => t.Status == TripStatus.Booked && PlayersOwn(t))],
            ct,
            [.. booked.Where(t => t.Status == TripStatus.Booked && CrewsQueued(t))],
            company.ActiveAircraftId))(trip)?.Text;
    }

    /// <summary>A trip the company flies itself: no subcharter and no
    /// captain booked on it.</summary>
    internal static bool PlayersOwn(Trip b)
        => b.SubcharterId == null && b.BookedCaptainId == null;

    /// <summary>A trip queued for a hired crew: a captain booked on it.</summary>
    internal static bool CrewsQueued(Trip b) => b.BookedCaptainId != null;

    /// <summary>The terms of taking an offered job: its jet, departure, miss
    /// time and cost, any clash, repositioning and blockers.</summary>
    public async Task<BookingTerms?> BookingTermsAsync(Guid jobId, CancellationToken ct = default)
    {
        // The accept path runs first as a check. Only its Gone flag and Blockers are used.
        var check = await AcceptCoreAsync(jobId, null, ct, true, true, null);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var job = await db.Trips.AsNoTracking().Include(t => t.Legs)
            .SingleOrDefaultAsync(t => t.Id == jobId, ct);
        // Returns null when the job is missing, gone, or no longer Offered.
        if (job == null || check.Gone || job.Status != TripStatus.Open) return null;
        var now = Now;
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var booked = await db.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Booked && t.CompanyId == company.Id)
            .ToListAsync(ct);
        // In hand means Accepted with no captain. Unlike booked, this query does not filter by
        // company.
        var inHand = await db.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Accepted && t.CaptainId == null)
            .ToListAsync(ct);
        // Freelance jobs get no jet, so they also get no clash and no reposition.
        var jet = job.IsFreelance ? null : await AircraftForAsync(db, job, ct);
        var clash = job.IsFreelance
            ? null
            : (await ClashFinderAsync(db, company, inHand,
                [.. booked.Where(PlayersOwn)], ct,
                [.. booked.Where(CrewsQueued)], jet?.Id))(job)?.Text;
        // Only the miss fee and the miss cost text from Costs are used.
        var (missFee, missCost, _, _) = Costs(job, now);
        string? reposition = null;
        var type = jet?.Type;
        // A reposition line appears only when the jet has a type, sits away from the origin, and a
        // distance is known. The distance is rounded to whole nautical miles.
        if (type != null && jet!.LocationIcao != job.OriginIcao
            && await DistanceNmAsync(jet.LocationIcao, job.OriginIcao, ct) is { } nm)
            reposition = FlightCosts.RepositionText(Math.Round(nm), jet.LocationIcao, type, _money);
        return new BookingTerms(job, jet?.Registration, TripRules.DepartsUtc(job), MissedUtc(job),
            missFee, missCost, clash, reposition, check.Blockers,
            await RememberedAsync(db, job, jet, company.Id, ct));
    }

    /// <summary>When a booking counts as missed: its no-show limit, or its
    /// expiry when that is later.</summary>
    private DateTime MissedUtc(Trip booking)
    {
        var limit = TripRules.NoShowLimitUtc(booking, _money.Penalties);
        // With a limit of 14:00 and an expiry of 16:00, the result is 16:00. With no expiry, the
        // limit is used.
        return booking.ExpiresUtc is { } expires && expires > limit ? expires : limit;
    }

    /// <summary>What missing a booking and what cancelling it now would cost, each with its words;
    /// a contract trip pays the contract's percentages.</summary>
    private (decimal MissFee, string MissCost, decimal CancelFee, string CancelCost) Costs(Trip booking, DateTime now)
    {
        var contract = booking.IsContract ? _contractRules : null;
        var missPercent = contract?.MissedPenaltyPercent ?? TripRules.MissFeePercent(_money);
        var cancelPercent = contract is not null
            ? BelveRo.Core.Contracts.ContractRules.CancelNowPercent(booking, now, contract)
            : TripRules.CancelNowFeePercent(booking, now, _money);
        var missFee = Math.Round(TripRules.FeeBase(booking) * missPercent / 100m, 0);
        var cancelFee = Math.Round(TripRules.FeeBase(booking) * cancelPercent / 100m, 0);
        return (missFee, $"missing it costs {Usd.Text(missFee)} ({missPercent:0}%)",
            cancelFee, cancelFee > 0 ? $"cancelling now costs {Usd.Text(cancelFee)} ({cancelPercent:0}%)" : "cancelling now is free");
    }

    /// <summary>Put the trip in hand back on the bookings board.</summary>
    public async Task<SendBackResult> SendBackToBookingsAsync(CancellationToken ct = default)
    {
        // The game lock is held for the whole send-back, so no other game action interleaves with
        // it.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct);
        if (trip == null)
            return new SendBackResult(false, ["There's no trip in hand to send back."], null);
        var now = Now;
        var (error, setAside) = await SendTripBackAsync(db, trip, now, ct);
        // A refusal from SendTripBackAsync returns before SaveChanges, so nothing from it is
        // persisted.
        if (error != null) return new SendBackResult(false, [error], null);
        await db.SaveChangesAsync(ct);
        // Computed after the save, from the trip as sent back.
        var missed = MissedUtc(trip);
        // Item2 of Costs is the miss-cost text. Each set-aside note is appended with a leading
        // space.
        var message = Itinerary.Route(trip, " → ")
            + " is back on the Charter board, Booked: start it again by "
            + missed.ToString("ddd dd MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture)
            + "Z, or it's missed (" + Costs(trip, now).Item2
            + "). Its plan was dropped: dispatch it again once it's started."
            + string.Concat(setAside.Select(n => " " + n));
        _log.LogInformation("Trip {Route} for {Client} sent back to bookings, missed at {Missed:u}",
            Itinerary.Route(trip, " → "), trip.ClientName, missed);
        return new SendBackResult(true, [], message);
    }
}
