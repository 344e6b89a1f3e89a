/*
 * Builds, once per call, the set of player companies that have work due and, for each one, the
 * steps to run. It does this with cheap existence-style queries against the save database, not by
 * loading every company. DueAsync opens one save context and runs each query from Reads in turn,
 * OR-ing each query's step into a per-company flag value. It then adds checks that cannot be
 * written as a single query: parked aircraft that have spent a night outside, which needs
 * longitudes from the world database; cruising flights from an optional flight source; and crew
 * who belong to no company. Reads checks the options each time it is enumerated, so a disabled
 * feature contributes no query.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Finance;
using BelveRo.Core.Fleet;
using BelveRo.Core.Happenings;
using BelveRo.Core.JetCards;
using BelveRo.Core.Operators;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>
/// The companies whose queues one game tick must move, split four ways over the ticks. The sweep reads a handful of
/// columns a tick, so the companies with nothing due cost almost nothing, and only those with something to do are walked.
/// </summary>
public sealed class CompanyDue(IDbContextFactory<SaveDbContext> saveFactory, IDbContextFactory<WorldDbContext> worldFactory,
    TimeProvider time, FleetOptions fleet, CrewOptions crew, FinanceOptions finance, FacilityOptions facilities,
    HappeningOptions? happenings = null, DisruptionOptions? disruptions = null, IServiceProvider? services = null,
    ClientContactsOptions? contacts = null, JetCardOptions? jetCards = null, AcquisitionOptions? acquisitions = null)
{
    /// <summary>
    /// The mask in Swept splits companies evenly only while this is a power of two.
    /// </summary>
    public const int SweepTicks = 4;
    /// <summary>
    /// Compares the low bits of the id's first byte with the tick's remainder. For example, a first
    /// byte of 46 gives 46 &amp; 3 = 2, so that company is swept on ticks 2, 6, 10 and so on.
    /// </summary>
    public static bool Swept(Guid company, long tick) => (company.ToByteArray()[0] & (SweepTicks - 1)) == tick % SweepTicks;

    /// <summary>The companies with something to do now, each with the steps its queue is due for.</summary>
    public async Task<IReadOnlyDictionary<Guid, CompanyStep>> DueAsync(CancellationToken ct = default)
    {
        // A single "now" is shared by every query, so all reads judge against the same instant.
        DateTime now = time.GetUtcNow().UtcDateTime;
        // Only companies that at least one check finds become keys, so a company with nothing due
        // is absent rather than mapped to an empty value.
        var due = new Dictionary<Guid, CompanyStep>();
        // A company found by several reads collects every step through the bitwise OR. A new id
        // starts from the enum's zero value.
        void Mark(Guid id, CompanyStep step) => due[id] = due.GetValueOrDefault(id) | step;

        // One context serves every read, and each read is awaited before the next starts, because
        // a context cannot run two queries at once. Distinct runs in the query, so each company id
        // comes back once per read.
        await using SaveDbContext db = await saveFactory.CreateDbContextAsync(ct);
        foreach (var r in Reads())
            foreach (var id in await r.Companies(db, now).Distinct().ToListAsync(ct)) Mark(id, r.Step);

        // the parked aircraft: a night outside since its last wear check puts its company's deliveries due
        var facilityAwaits = await db.Aircraft.AsNoTracking().Where(a => a.DeliveryDueUtc == null && a.InFlightSinceUtc == null).Select(a => new { a.CompanyId, a.LocationIcao, a.WearCheckedUtc })
            .ToListAsync(ct);
        // Longitudes come from the separate world database. They are fetched once for all distinct
        // locations, not once per aircraft.
        Dictionary<string, double> longitudes = await LongitudesAsync(facilityAwaits.Select(a => a.LocationIcao), ct);
        // Only aircraft neither awaiting delivery nor flying are listed. One with no wear check
        // yet fails the pattern and is always marked. One that has been checked is skipped if the
        // check is not in the past, if its airport has no known longitude, or if no night outside
        // has passed since the check.
        foreach (var a in facilityAwaits)
            if (a.WearCheckedUtc is { } last && (last >= now
                || !longitudes.TryGetValue(a.LocationIcao, out double lon)
                || AircraftMarket.NightsOutside(last, now, lon, []) <= 0)) continue;
            else Mark(a.CompanyId, CompanyStep.Deliveries);

        // Both conditions must hold: happenings enabled and a flight source registered. Only
        // flights in the "Cruise" phase that are not suspended mark their company.
        if (happenings is { Enabled: true } && services?.GetService(typeof(IPlayerFlightSource)) is IPlayerFlightSource flights)
            foreach (var (company, flight) in flights.InTheAir())
                if (flight is { Phase: "Cruise", Suspended: false }) Mark(company, CompanyStep.Happenings);

        // Counts crew with no company who need a role. The query has
        // the same shape as the per-company role read below, but with CompanyId null.
        bool hasCrew = await db.Crew.AnyAsync(c => c.CompanyId == null && (c.Status == CrewStatus.Hired && c.Role == null), ct);
        // Such unowned crew have no company to attach to, so only the oldest non-deleted company
        // is marked for Salaries. If there is no live company, nothing is marked.
        if (hasCrew)
            if (await db.Companies.Where(c => c.DeletedUtc == null).OrderBy(c => c.CreatedUtc).Select(c => (Guid?)c.Id).FirstOrDefaultAsync(ct) is { } first)
                Mark(first, CompanyStep.Salaries);
        return due;
    }

    /// <summary>One read of the queues: the step it puts due, its name, and the query of the companies it finds.</summary>
    internal sealed record Read(CompanyStep Step, string Name, Func<SaveDbContext, DateTime, IQueryable<Guid>> Companies);

    /// <summary>
    /// The reads are yielded lazily, so each option test runs whenever the sequence is enumerated.
    /// Name is a label only; the query and the step are what DueAsync uses.
    /// </summary>
    internal IEnumerable<Read> Reads()
    {
        // An aircraft whose delivery time has arrived.
        yield return new(CompanyStep.Deliveries, "a delivery due", (db, now) => db.Aircraft
            .Where(a => a.DeliveryDueUtc != null && a.DeliveryDueUtc <= now).Select(a => a.CompanyId));

        // A rental with no end time counts as due on every tick, as does one whose end has passed.
        yield return new(CompanyStep.Deliveries, "rented out: an NPC renter's day over, or a player renting it",
            (db, now) => db.Aircraft.Where(a => a.RentedOutTo != null
                    && (a.RentedOutUntilUtc == null || a.RentedOutUntilUtc <= now))
                .Select(a => a.CompanyId));
        // Only with both rent-out flags on. Every aircraft with an hourly rate and no renter is
        // then returned on every tick, whatever the hour.
        if (fleet is { RentOutEnabled: true, RentOutNpcRenters: true })
            yield return new(CompanyStep.Deliveries, "offered for rent: the NPC renters' look, a draw at its local hour",
                (db, now) => db.Aircraft.Where(a => a.RentOutHourlyRate != null && a.RentedOutTo == null)
                    .Select(a => a.CompanyId));
        // Every open rental marks its company on every tick, because this read has no time test.
        yield return new(CompanyStep.Deliveries, "renting: the day settled, the owner's recall, the end",
            (db, _) => db.AircraftRentals.Where(r => r.EndedUtc == null).Select(r => r.CompanyId));

        // the crew: a wage, a quick hire's hours up, a course over, pay held after it, a role to set, arrivals and leavings
        yield return new(CompanyStep.Salaries, "a monthly salary due",
            (db, now) => db.Crew.Where(c => c.CompanyId != null && c.Status == CrewStatus.Hired
                    && c.Contract == CrewContract.Monthly && c.NextPayUtc <= now)
                .Select(c => c.CompanyId!.Value));
        // The cutoff is a fixed number of hours back. With QuickHireHours of 8 and now at 12:00,
        // anyone hired on demand at or before 04:00 matches, as does anyone whose training still
        // runs past now.
        yield return new(CompanyStep.Salaries, "a quick hire's hours up, or one on a course", (db, now) =>
        {
            DateTime hiredBy = now.AddHours(-crew.QuickHireHours);
            return db.Crew
                .Where(c => c.CompanyId != null && c.Status == CrewStatus.Hired
                    && c.Contract == CrewContract.QuickHire
                    && (c.HiredUtc <= hiredBy || c.TrainingUntilUtc > now))
                .Select(c => c.CompanyId!.Value);
        });
        // A course still marked Underway whose end time has passed.
        yield return new(CompanyStep.Salaries, "a course over",
            (db, now) => db.CrewTrainings.Where(t => t.Status == CrewTrainingStatus.Booked && t.EndsUtc <= now).Select(t => t.CompanyId));
        // Active crew whose held-pay period has ended.
        yield return new(CompanyStep.Salaries, "pay held after a course, its months over",
            (db, now) => db.Crew.Where(c => c.CompanyId != null && c.Status == CrewStatus.Hired
                    && c.PayHeldUntilUtc <= now).Select(c => c.CompanyId!.Value));
        // Hired crew with no role set match. This read has no time test.
        yield return new(CompanyStep.Salaries, "a pilot's role or handling to set", (db, _) => db.Crew
            .Where(c => c.CompanyId != null
                && (c.Status == CrewStatus.Hired && c.Role == null)).Select(c => c.CompanyId!.Value));
        // Active crew whose arrival time has come.
        yield return new(CompanyStep.Salaries, "a pilot arriving",
            (db, now) => db.Crew.Where(c => c.CompanyId != null && c.Status == CrewStatus.Hired && c.ArrivesUtc <= now).Select(c => c.CompanyId!.Value));
        // Anyone with a nights-away start is returned on every tick, because this read has no time
        // test.
        yield return new(CompanyStep.Salaries, "a pilot away: nights counted at the home's 03:00, home again",
            (db, _) => db.Crew.Where(c => c.CompanyId != null && c.Status == CrewStatus.Hired && c.NightsAwayFromUtc != null).Select(c => c.CompanyId!.Value));
        // The window looks forward rather than back. With NoticeDays of 30, or 30 when no
        // acquisition options are given, a pilot leaving on day 20 matches from day -10 onward.
        yield return new(CompanyStep.Salaries, "a bought operator's pilot giving notice or leaving", (db, now) =>
        {
            DateTime noticeBy = now.AddDays(acquisitions?.Crew.NoticeDays ?? 30);
            return db.Crew
                .Where(c => c.CompanyId != null && c.Status == CrewStatus.Hired
                    && c.LeavesUtc != null && c.LeavesUtc <= noticeBy)
                .Select(c => c.CompanyId!.Value);
        });

        // the facilities: a month's rent, its aircraft gone, or whether it should run overnight
        yield return new(CompanyStep.Facilities, "a monthly hangar's rent due", (db, now) => db.HangarRentals
            .Where(h => h.Kind == HangarKind.Monthly && h.EndedUtc == null && h.NextPayUtc <= now).Select(h => h.CompanyId));
        // IgnoreQueryFilters removes only the filter named "Deleted". Without it, deleted aircraft
        // would be hidden and this subquery would always be empty.
        yield return new(CompanyStep.Facilities, "a monthly hangar whose aircraft left the fleet", (db, _) =>
        {
            var gone = db.Aircraft.IgnoreQueryFilters(["Deleted"]).Where(a => a.DeletedUtc != null);
            return db.HangarRentals.Where(h => h.Kind == HangarKind.Monthly && h.EndedUtc == null
                && gone.Any(a => a.Id == h.AircraftId)).Select(h => h.CompanyId);
        });
        // Matches a nightly rental that is still open, has never been billed, or was billed short
        // of its end date. So a rental stays due until its billing reaches its end.
        yield return new(CompanyStep.Facilities, "a nightly hangar running, or its nights to its end",
            (db, _) => db.HangarRentals.Where(h => h.Kind == HangarKind.Nightly
                    && (h.EndedUtc == null || h.NightsBilledThroughUtc == null || h.NightsBilledThroughUtc < h.EndedUtc))
                .Select(h => h.CompanyId));
        // Every unsold FBO marks its company on every tick.
        yield return new(CompanyStep.Facilities, "an FBO owned: its income, priced as it runs",
            (db, _) => db.OwnedFbos.Where(f => f.SoldUtc == null).Select(f => f.CompanyId));
        // An offered contract whose offer deadline has passed.
        yield return new(CompanyStep.Facilities, "an FBO contract's offer lapsing", (db, now) => db.FboContracts
            .Where(c => c.Status == FboContractStatus.Offered && c.OfferExpiresUtc <= now).Select(c => c.CompanyId));
        // Compares against the first of the current month. On the 1st, a contract with
        // MonthFromUtc in the previous month becomes due.
        yield return new(CompanyStep.Facilities, "an FBO contract's month to settle", (db, now) =>
        {
            DateTime month = new(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            return db.FboContracts.Where(c => c.Status == FboContractStatus.Active && c.MonthFromUtc < month)
                .Select(c => c.CompanyId);
        });
        // Sums card fuel per company and chain over the last 90 days. A company qualifies if any
        // single chain reaches OfferFromGallons90d. It is dropped if it holds any active or
        // offered contract, or if any contract was offered to it in the last 30 days, whatever the
        // chain.
        if (facilities.Contracts.Enabled)
            yield return new(CompanyStep.Facilities, "an FBO chain's contract to offer, on 90 days' fuel", (db, now) =>
            {
                DateTime since = now.AddDays(-90);
                DateTime lately = now.AddDays(-30);
                double gallons = facilities.Contracts.OfferFromGallons90d;
                var busy = db.FboUses.Where(u => u.Kind == FboUseKind.Fuel && u.ChainKey != null && u.AtUtc >= since)
                    .GroupBy(u => new { u.CompanyId, u.ChainKey }).Where(g => g.Sum(u => u.Gallons) >= gallons)
                    .Select(g => g.Key.CompanyId);
                return busy.Where(company => !db.FboContracts.Any(c => c.CompanyId == company
                    && (c.Status == FboContractStatus.Active || c.Status == FboContractStatus.Offered || c.OfferedUtc > lately)));
            });

        // Any fitted option whose next fee time has passed.
        yield return new(CompanyStep.WifiPlans, "a Wi-Fi plan's month due", (db, now) => db.AircraftOptions.Where(o => o.NextFeeUtc <= now).Select(o => o.CompanyId));
        // Uses the same named filter bypass as the hangar read above, so that deleted aircraft can
        // be found.
        yield return new(CompanyStep.WifiPlans, "a fitted item whose aircraft left the fleet", (db, _) =>
        {
            var gone = db.Aircraft.IgnoreQueryFilters(["Deleted"]).Where(a => a.DeletedUtc != null);
            return db.AircraftOptions.Where(o => o.DeletedUtc == null && gone.Any(a => a.Id == o.AircraftId)).Select(o => o.CompanyId);
        });

        // The company is due if it has never been checked or was last checked before this month
        // began. A check on the last day of one month makes it due again at midnight on the 1st.
        yield return new(CompanyStep.Bank, "the bank's first look, or a month's end since its last", (db, now) =>
        {
            DateTime month = new(now.Year, now.Month, 1, 0, 0, 0, DateTimeKind.Utc);
            return db.Companies.Where(c => c.DeletedUtc == null && (c.FinanceCheckedUtc == null || c.FinanceCheckedUtc < month)).Select(c => c.Id);
        });
        // An active loan whose next payment date has passed.
        yield return new(CompanyStep.Bank, "a payment due", (db, now) => db.Loans.Where(l => l.Status == LoanStatus.Active && l.NextDueUtc <= now).Select(l => l.CompanyId));
        // Matches once missed payments reach the configured default count, or once an asset lease
        // has made its full term of payments. The && binds before the ||.
        yield return new(CompanyStep.Bank, "a loan to call, or a lease's term over",
            (db, _) => db.Loans.Where(l => l.Status == LoanStatus.Active && (l.MissedInARow >= finance.DefaultAfterMissedPayments
                || l.Kind == LoanKind.Lease && l.PaymentsMade >= l.TermMonths)).Select(l => l.CompanyId));

        // Every open offer marks its company on every tick. The given time is not used.
        yield return new(CompanyStep.EmptyLegs, "an empty leg on offer",
            (db, now) => db.EmptyLegOffers.Where(o => o.Status == EmptyLegStatus.Offered).Select(o => o.CompanyId));

        // the bookings: a leg to close, a sub-charter to advance, a trip whose window comes due
        yield return new(CompanyStep.Bookings, "a booking past its start", (db, now) => db.Trips
            .Where(t => t.Status == TripStatus.Booked && t.CompanyId != null && t.ExpiresUtc <= now && t.SubcharterId == null).Select(t => t.CompanyId!.Value));
        // Marks the company for any sub-charter that is reserved, under way or stranded, with no
        // time test.
        yield return new(CompanyStep.Bookings, "a sub-charter under way", (db, now) => db.Subcharters
            .Where(s => s.Status == SubcharterStatus.Confirmed || s.Status == SubcharterStatus.Flying || s.Status == SubcharterStatus.Positioning).Select(s => s.CompanyId));
        // In progress with no captain assigned and a window start already passed.
        yield return new(CompanyStep.Bookings, "a trip in hand past its window's start: a no-show, a client stranded",
            (db, now) => db.Trips.Where(t => t.Status == TripStatus.Accepted && t.CompanyId != null
                && t.CaptainId == null && t.DepartureWindowStartUtc <= now).Select(t => t.CompanyId!.Value));
        if (jetCards is { Enabled: true })
        {
            // A confirmed jet-card booking, not sub-chartered, whose call has not been kept.
            yield return new(CompanyStep.Bookings, "a jet card's call not handed over yet",
                (db, _) => db.Trips.Where(t => t.Status == TripStatus.Booked && t.JetCardId != null
                        && t.SubcharterId == null && t.CallKeptUtc == null && t.CompanyId != null)
                    .Select(t => t.CompanyId!.Value));
            // Every active jet card marks its company on every tick.
            yield return new(CompanyStep.Bookings, "a jet card active: its ends and its renewal",
                (db, now) => db.JetCards.Where(c => c.Status == JetCardStatus.Active).Select(c => c.CompanyId));
        }
        // Marks the company for any agreement that is active or reported off.
        yield return new(CompanyStep.Bookings, "a managed aircraft's agreement held: its months",
            (db, now) => db.ManagementAgreements.Where(a => a.Status == ManagementStatus.Active || a.Status == ManagementStatus.Notice)
                .Select(a => a.CompanyId));

        // the happenings and the weather: asks to expire and promises to judge, a leg cleared under way, and a crew's
        // next leg going in while a field under it is shut
        yield return new(CompanyStep.Happenings, "a happening to default, or a promise to judge", (db, now) => db.TripHappenings
                .Where(h => h.Choice == null && h.AnswerByUtc <= now || h.Choice == HappeningChoice.Promise && !h.Judged)
                .Select(h => h.CompanyId));
        // The happenings read above runs whatever the options. The reads below run only when
        // happenings are enabled.
        if (happenings is { Enabled: true })
        {
            // Every in-progress trip with a captain matches on every tick.
            yield return new(CompanyStep.Happenings, "a crew's trip in hand, before its next leg",
                (db, now) => db.Trips.Where(t => t.Status == TripStatus.Accepted && t.CompanyId != null && t.CaptainId != null).Select(t => t.CompanyId!.Value));
            // Needs both the weather choice and disruptions enabled. For each in-progress trip,
            // the subquery looks for an open disruption at either end of any leg that has not yet
            // blocked out.
            if (happenings.WeatherChoice is { Enabled: true } && disruptions is { Enabled: true })
                yield return new(CompanyStep.Happenings, "a trip in hand whose next legs touch a closed field",
                    (db, now) => db.Trips.Where(t => t.Status == TripStatus.Accepted && t.CompanyId != null
                        && db.AirportDisruptions.Any(d => d.EndedUtc == null
                            && t.Legs.Any(l => l.BlockOutUtc == null && (d.AirportIcao == l.FromIcao || d.AirportIcao == l.ToIcao))))
                        .Select(t => t.CompanyId!.Value));
        }

        // the contacts: a trip in hand or a booking within the forecast wanting a message; one whose flight has slipped
        // past the difference while it is still planned wanting to be judged; a confirmation past its hour wanting its
        // answer; and the day before a booking wants an ask to settle
        if (contacts is { LateOn: true })
        {
            // Read from the options once, when this part of the iterator runs. It is not read
            // again per query.
            double forecastHours = contacts.LateNotice.ForecastHours;
            yield return new(CompanyStep.Timing, "a trip in hand, or a booking within the forecast's hours",
                (db, now) =>
                {
                    // An in-progress trip always matches. A confirmed booking matches only when
                    // its window starts within forecastHours from now.
                    DateTime soon = now.AddHours(forecastHours);
                    return db.Trips.Where(t => t.CompanyId != null
                            && (t.Status == TripStatus.Accepted || t.Status == TripStatus.Booked && t.DepartureWindowStartUtc <= soon))
                        .Select(t => t.CompanyId!.Value);
                });
        }
        // Each contact read has its own flag, so any of them can run without the others.
        if (contacts is { ConfirmOn: true })
            yield return new(CompanyStep.Timing, "a confirmation's reply due",
                (db, now) => db.ClientContacts.Where(c => c.Kind == "confirm" && c.Reply == null && c.ReplyUtc <= now)
                    .Select(c => c.CompanyId));
        // Matches a late notice that has no result yet.
        if (contacts is { Enabled: true })
            yield return new(CompanyStep.Timing, "a late notice to judge",
                (db, _) => db.ClientContacts.Where(c => c.Kind == "late" && c.Result == null)
                    .Select(c => c.CompanyId));
        if (contacts is { AssistantOn: true })
        {
            // Reaches one hour past FromHours. With FromHours of 24, a booking starting within 25
            // hours matches.
            double dayBeforeHours = contacts.Assistant.DayBefore.FromHours + 1;
            // The && groups inside each side of the ||. A plans or prefers contact needs a missing
            // reply whose reply time has passed. A quote or day-before contact needs only a
            // missing result.
            yield return new(CompanyStep.Timing, "an assistant's answer due, or an ask to settle", (db, now) => db.ClientContacts
                .Where(c => (c.Kind == "plans" || c.Kind == "prefers") && c.Reply == null && c.ReplyUtc <= now
                    || (c.Kind == "quote" || c.Kind == "day-before") && c.Result == null)
                .Select(c => c.CompanyId));
            // Only confirmed bookings with a client whose window starts by the cutoff.
            yield return new(CompanyStep.Timing, "a booking within the day-before change's hours", (db, now) =>
            {
                DateTime soon = now.AddHours(dayBeforeHours);
                return db.Trips.Where(t => t.CompanyId != null && t.Status == TripStatus.Booked
                        && t.ClientId != null && t.DepartureWindowStartUtc <= soon).Select(t => t.CompanyId!.Value);
            });
        }

        // the contracts running
        yield return new(CompanyStep.ContractFlights, "a contract running", (db, _) => db.Contracts
            .Where(c => c.Status == ContractStatus.Active && c.CompanyId != null).Select(c => c.CompanyId!.Value));

    }

    /// <summary>The longitude of each of the given airports found in the world database.</summary>
    private async Task<Dictionary<string, double>> LongitudesAsync(IEnumerable<string> icaos, CancellationToken ct)
    {
        // Duplicate locations collapse here. With no aircraft parked, the world database is never
        // opened.
        var wanted = icaos.Distinct().ToList();
        if (wanted.Count == 0) return [];
        await using WorldDbContext world = await worldFactory.CreateDbContextAsync(ct);
        // Airports missing from the world database are left out of the result. The parked-aircraft
        // loop in DueAsync skips those aircraft unless they have never had a wear check.
        return await world.Airports.AsNoTracking().Where(a => wanted.Contains(a.Icao)).ToDictionaryAsync(a => a.Icao, a => a.Longitude, ct);
    }
}
