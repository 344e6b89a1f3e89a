/*
 * Decides how many relief pilots a trip leg needs, finds pilots to fill those seats, and turns the
 * result into readiness checks or dispatch bookings. ReliefNeededAsync supplies the seat count and
 * flight hours. The readiness path walks each seat, keeping a rostered relief pilot where possible
 * and otherwise searching via ReliefForAsync. SetReliefPilotAsync seats a leg's relief through
 * CreateLegAsync (TripService.LegRelief.cs). StretchDay and
 * PayStretchAsync lengthen a quick hire's day and pay for extra hours. Every path reads the shared
 * _crewTime field and does nothing without it.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Fleet;
using BelveRo.Core.Crew;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    // How many relief pilots the leg needs, with its flight hours.
    internal async Task<(int Needed, double Hours)> ReliefNeededAsync(
        SaveDbContext db, Trip trip, TripLeg leg, AircraftType type, CancellationToken ct)
    {
        // Returns no relief when _crewTime is not loaded, when the trip is freelance, or when the type
        // needs no first officer.
        if (_crewTime is null || trip.IsFreelance || !CrewRules.NeedsFirstOfficer(type)) return (0, 0);
        // Sandbox companies never need relief. SingleAsync throws unless exactly one company row
        // exists.
        if ((await db.Companies.AsNoTracking().SingleAsync(ct)).IsSandbox) return (0, 0);
        // With no known flight hours for the leg, no seat count can be worked out.
        if (await LegFlightHoursAsync(leg, type, ct) is not { } hours) return (0, 0);
        // The count can be negative, meaning no crew covers the leg. ReliefChecksAsync turns that
        // into a failing check.
        return (CrewRules.ReliefPilotsNeeded(hours, type, _crewTime.Ai.Duty), hours);
    }


    // A trip's relief-pilot rows in seat order, each with its pilot when active
    // (or in any status when asked).
    internal static async Task<List<(TripReliefPilot Row, CrewMember? Pilot)>> ReliefOfAsync(
        SaveDbContext db, Guid tripId, CancellationToken ct, bool anyStatus = false)
    {
        // Rows come back in seat order, so callers can look up a seat directly.
        var rows = await db.TripReliefPilots.Where(r => r.TripId == tripId).OrderBy(r => r.Seat).ToListAsync(ct);
        var ids = rows.Select(r => r.CrewMemberId).ToList();
        // All the trip's pilots are loaded in one query. A row whose crew id has no Crew record
        // gets a null pilot.
        var pilots = await db.Crew.Where(c => ids.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct);
        return rows.Select(r =>
        {
            var pilot = pilots.GetValueOrDefault(r.CrewMemberId);
            // The row is kept even when its pilot is dropped, so an empty seat stays visible. Only
            // active pilots count unless anyStatus is set.
            return (r, pilot is not null && (anyStatus || pilot.Status == CrewStatus.Hired) ? pilot : null);
        }).ToList();
    }

    /// <summary>
    /// Collects the ids of every pilot committed to a live company trip (booked, in progress or
    /// bench queued). It covers the trip-level captain and copilot and each leg's captain, copilot
    /// and engine pilot. exceptTripId keeps the calling trip from counting its own crew.
    /// </summary>
    internal static async Task<HashSet<Guid>> WithPlayerAsync(
        SaveDbContext db, CancellationToken ct, Guid? exceptTripId = null)
    {
        var trips = await db.Trips
            .Where(t => t.CompanyId != null && (t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted)).ToListAsync(ct);
        // Null seats are filtered out before unwrapping, so unassigned seats add nothing.
        return trips.Where(t => t.Id != exceptTripId)
            .SelectMany(t => new[] { t.CaptainId, t.CopilotId })
            .Where(id => id is not null).Select(id => id!.Value).ToHashSet();
    }

    // Just the relief pilots.
    internal static async Task<HashSet<Guid>> ReliefIdsAsync(
        SaveDbContext db, Guid tripId, CancellationToken ct) =>
        (await db.TripReliefPilots.Where(r => r.TripId == tripId)
            .Select(r => r.CrewMemberId).ToListAsync(ct)).ToHashSet();

    /// <summary>
    /// Gathers pilots on booked or in-progress company trips, including each trip's
    /// booked captain and first officer, and adds the relief pilots on those trips.
    /// exceptTripId keeps the calling trip from counting its own crew.
    /// </summary>
    internal static async Task<HashSet<Guid>> OnCrewTripsAsync(SaveDbContext db, CancellationToken ct, Guid? exceptTripId = null)
    {
        var trips = await db.Trips
            .Where(t => t.Id != exceptTripId && t.CompanyId != null && (t.Status == TripStatus.Booked
                || t.Status == TripStatus.Accepted)).ToListAsync(ct);
        var onCrew = trips.SelectMany(t => new[] { t.CaptainId, t.CopilotId, t.BookedCaptainId, t.BookedFirstOfficerId })
            .Where(id => id is not null).Select(id => id!.Value).ToHashSet();
        // When no trip names anyone, this returns early and relief rows are not queried at all.
        if (onCrew.Count == 0) return onCrew;
        var relief = await db.TripReliefPilots.Where(r => trips.Select(t => t.Id).Contains(r.TripId))
            .Select(r => r.CrewMemberId).ToListAsync(ct);
        var hit = onCrew.Concat(relief).ToHashSet();
        return hit;
    }

    // People queued in the bench queue, each with the earliest queued booking that names them.
    internal static async Task<Dictionary<Guid, Trip>> QueuedPilotsAsync(
        SaveDbContext db, CancellationToken ct)
    {
        // Reads bench-queued bookings that have a booked captain, without tracking, because the
        // result is only used for lookups.
        var queued = await db.Trips.AsNoTracking().Include(t => t.Legs)
            .Where(t => t.Status == TripStatus.Booked
                && t.BookedCaptainId != null)
            .ToListAsync(ct);
        var ids = queued.Select(t => t.Id).ToList();
        var relief = (await db.TripReliefPilots.AsNoTracking().Where(r => ids.Contains(r.TripId))
            .ToListAsync(ct)).ToLookup(r => r.TripId, r => r.CrewMemberId);
        var byPilot = new Dictionary<Guid, Trip>();
        // Bookings are walked in departure order, so TryAdd keeps the earliest one per pilot. A
        // pilot on 09:00Z and 14:00Z bookings maps to the 09:00Z booking.
        foreach (var booking in queued.OrderBy(TripRules.DepartsUtc))
            foreach (var id in new Guid?[] { booking.BookedCaptainId, booking.BookedFirstOfficerId }
                         .OfType<Guid>().Concat(relief[booking.Id]))
                byPilot.TryAdd(id, booking);
        return byPilot;
    }

    // The queued bookings departing within the queue lead time plus a day of `now`.
    internal static Dictionary<Guid, Trip> NearQueued(
        Dictionary<Guid, Trip> queued, DateTime now, CrewOptions? options) =>
        queued.Where(q => TripRules.DepartsUtc(q.Value) <
                          now.AddHours((options?.Ai.QueueLeadHours ?? 12) + 24))
              .ToDictionary(q => q.Key, q => q.Value);

    /// <summary>
    /// Formats with the invariant culture so day names and times read the same on every machine.
    /// </summary>
    internal static string QueuedCaution(string name, Trip booking) => string.Create(
        CultureInfo.InvariantCulture,
        $"{name} is queued for {Itinerary.Route(booking, " → ")} on {TripRules.DepartsUtc(booking):ddd HH:mm}Z.");


    /// <summary>
    /// Picks one pilot for a relief seat at atIcao, skipping anyone in exclude: the free, rated pilot
    /// the first officer search ranks first. Null when nobody fits.
    /// </summary>
    private Task<CrewMember?> ReliefForAsync(
        SaveDbContext db, AircraftType type, string atIcao,
        IReadOnlySet<Guid> exclude, CancellationToken ct) => FirstOfficerForAsync(db, type, ct, atIcao, exclude);

    // Everyone riding the trip, plus its copilot.
    private static async Task<HashSet<Guid>> NotReliefAsync(SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // Used as the exclusion set for relief searches, so nobody already riding, and not the
        // copilot either, is proposed as relief.
        var riding = await RidingAsync(db, trip, ct);
        if (trip.CopilotId is { } copilot) riding.Add(copilot);
        return riding;
    }

    private async Task<List<ReadinessCheck>> ReliefChecksAsync(
        SaveDbContext db, Trip trip, TripLeg leg, AircraftType type, DateTime now,
        CancellationToken ct, Guid? previewedFo = null)
    {
        var (needed, hours) = await ReliefNeededAsync(db, trip, leg, type, ct);
        // No checks when no relief is needed or the leg has already left.
        if (needed == 0 || LegProgress.HasLeft(leg)) return [];
        // A negative count yields a single failing check that asks for a fuel stop.
        if (needed < 0) return [new ReadinessCheck("Relief pilot", NoCrewCovers(hours), false, false)];
        var checks = new List<ReadinessCheck>();
        var seats = await ReliefOfAsync(db, trip.Id, ct);
        var not = await NotReliefAsync(db, trip, ct);
        var busy = await OnCrewTripsAsync(db, ct, trip.Id);
        // previewed grows as seats are filled, so later seats never propose a pilot already placed
        // in this run or the previewed first officer.
        var previewed = new HashSet<Guid>(not);
        if (previewedFo is { } f) previewed.Add(f);
        for (var seat = 1; seat <= needed; seat++)
        {
            // A seat with no row gives a default tuple, so its pilot is null.
            var p = seats.FirstOrDefault(s => s.Row.Seat == seat).Pilot;
            // For a done leg, the seat passes only when ReliefPilotNotAboard gives no reason, and
            // the passing line names the pilot at the leg's origin.
            if (leg.Status == LegStatus.Flown)
                checks.Add(CrewRules.ReliefPilotNotAboard(p, seat, leg.FromIcao, now, _crewTime!) is { } why
                    ? new ReadinessCheck("Relief pilot", why, false, true)
                    : new ReadinessCheck("Relief pilot", p!.Name + ", at " + leg.FromIcao + ".", true));
            else
            {
                // Each seat avoids everyone previewed so far plus the pilots held in other seats.
                // Its own rostered pilot stays eligible.
                var avoid = new HashSet<Guid>(previewed);
                avoid.UnionWith(seats.Where(s => s.Row.Seat != seat && s.Pilot is not null)
                    .Select(s => s.Pilot!.Id));
                // The rostered pilot is kept only if available now, not avoided and not on another
                // crew trip. Otherwise a fresh search runs for this seat.
                var named = p is not null && CrewRules.Available(p, _crewTime!, now)
                    && !avoid.Contains(p.Id) && !busy.Contains(p.Id)
                    ? p : await ReliefForAsync(db, type, leg.FromIcao, avoid, ct);
                // Recording the chosen pilot stops seat 2 from picking the same person found for
                // seat 1.
                if (named is not null) previewed.Add(named.Id);
                checks.Add(named is null
                    ? new ReadinessCheck("Relief pilot", NeedsRelief(hours, seat), false, true)
                    : await CrewReadinessAsync(named, leg.FromIcao, now, "Relief pilot", ct));
            }
        }
        return checks;
    }

    /// <summary>
    /// The 0.# format drops a zero fraction: 14.0 hours prints as "14 h" and 13.5 as "13.5 h".
    /// </summary>
    internal static string NoCrewCovers(double hours) => string.Create(CultureInfo.InvariantCulture,
        $"{hours:0.#} h nonstop: past any crew's limit. Plan a fuel stop.");

    /// <summary>
    /// Seat 1 asks for a captain rated on the type; any later seat asks for a second rated captain.
    /// </summary>
    internal static string NeedsRelief(double hours, int seat) => string.Create(CultureInfo.InvariantCulture,
        $"{hours:0.#} h nonstop: hire or quick hire {(seat <= 1 ? "a captain rated on it" : "a second rated captain")}.");

    // A quick hire's day ends no earlier than report, block time and release after `now`.
    private void StretchDay(CrewMember p, DateTime now, double? blockMinutes)
    {
        // Only quick-contract pilots with a known quick-hire end are changed.
        if (_crewTime is null || p.Contract != CrewContract.QuickHire
            || CrewRules.QuickHireEndsUtc(p, _crewTime) is not { } ends) return;
        // With 60 report minutes, 300 block minutes and 30 release minutes, departure at 08:00Z
        // gives 14:30Z.
        var stretched = now.AddMinutes(_crewTime.ReportMinutesBeforeDeparture + (blockMinutes ?? 0) + _crewTime.Ai.Duty.ReleaseMinutes);
        // The day is only ever lengthened, never shortened.
        if (stretched > ends) p.DayEndsUtc = stretched;
    }

    // A quick hire whose landed leg runs past their paid hours is paid the extra, once per trip.
    private async Task PayStretchAsync(
        SaveDbContext db, Trip trip, FlightLog log, CrewMember p, CancellationToken ct)
    {
        // Pays only quick hires with a hire time, on a landed flight with both block times.
        if (_crewTime is null || p.Contract != CrewContract.QuickHire || p.HiredUtc is not { } hired
            || log.Outcome != FlightOutcome.Valid || log.BlockOutUtc is not { } off
            || log.BlockInUtc is not { } on) return;
        var paidLine = "Day pilot " + p.Name + ": ";
        // Once per trip: an existing crew entry with the same prefix and suffix, dated no later
        // than block-in (where this leg's own entry is dated), means this pilot was already paid.
        if (await db.LedgerEntries.AnyAsync(e => e.TripId == trip.Id
            && e.Category == LedgerCategory.CrewPay && e.Description.StartsWith(paidLine)
            && e.Description.EndsWith("h more for the long leg") && e.OccurredUtc <= on, ct)) return;
        var release = on.AddMinutes(_crewTime.Ai.Duty.ReleaseMinutes);
        // Paid time runs to hire time plus QuickHireHours. A later DayEndsUtc that falls no later
        // than block-out extends the paid time.
        var oldRelease = hired.AddHours(_crewTime.QuickHireHours);
        if (p.DayEndsUtc is { } d && d <= off && d > oldRelease) oldRelease = d;
        if (release <= oldRelease) return;
        // Extra hours round up to the next tenth: 67 minutes is 1.1167 h, which becomes 1.2 h.
        var hours = Math.Ceiling((release - oldRelease).TotalHours * 10) / 10.0;
        // Pay rounds to whole units, away from zero. At an hourly 85, 1.2 h gives 102.
        var pay = decimal.Round(CrewRules.QuickHireHourly(p.DayRate, _crewTime) * (decimal)hours, 0, MidpointRounding.AwayFromZero);
        // The day end moves to block-in even when pay comes out at zero.
        p.DayEndsUtc = on;
        if (pay > 0) db.LedgerEntries.Add(new LedgerEntry
        {
            CompanyId = trip.CompanyId!.Value,
            OccurredUtc = on,
            Category = LedgerCategory.CrewPay,
            Amount = -pay,
            TripId = trip.Id,
            AircraftId = log.AircraftId,
            Description = FormattableString.Invariant($"Day pilot {p.Name}: {hours:0.0} h more for the long leg"),
        });
    }

    /// <summary>
    /// Seats the relief pilots the next leg's block time calls for on the trip in hand (CreateLegAsync).
    /// Returns whether every seat is filled, and what to say.
    /// </summary>
    public async Task<(bool Ok, string Message)> SetReliefPilotAsync(CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var trip = await ActiveQuery(db).FirstOrDefaultAsync(ct);
        var leg = trip is null ? null : TripRules.NextLeg(trip);
        if (trip is null || leg is null) return (false, "There's no leg to fly.");
        if (LegProgress.HasLeft(leg)) return (false, "Take the seat before this leg flies.");
        if ((await AircraftForAsync(db, trip, ct))?.Type is not { } type) return (false, "There's no aircraft for this leg.");
        var company = await db.Companies.SingleAsync(ct);
        var check = await CreateLegAsync(db, trip, leg, type, company, new OfpCheck([], []), leg.OfpPlannedBlockMinutes, ct);
        if (!check.Ok) return (false, string.Join(" ", check.Errors));
        await db.SaveChangesAsync(ct);
        return (true, check.Warnings.Count > 0 ? string.Join(" ", check.Warnings) : "The relief seats are filled.");
    }
}
