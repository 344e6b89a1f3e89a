/*
 * Accepts one board job for the player in a single pass. It reads the job and the company again
 * under the game lock and turns away stale, refused or conflicting requests early. It then picks
 * the aircraft and gathers every rule, maintenance, rental and reputation blocker into one list,
 * which is returned whole. A clean check either stops at a dry run, hands off to
 * BookForLaterAsync, or changes the company, client, trip, legs and holds in one tracked context.
 * SaveChangesAsync is called once, at the end, so any return before it leaves the changes made
 * here unsaved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Management;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>Posting, accepting and dismissing jobs (on a <see cref="TripService"/> instance).</summary>
public sealed partial class TripService
{
    /// <summary>
    /// Takes a job off the board. Under the game lock the job is read again and checked
    /// against the aircraft, the crew, the schedule, maintenance and reputation; if it
    /// passes, it is accepted, repriced and saved. When <paramref name="book"/> is set, or a
    /// return leg departs further out than the wait limit, the job is booked for later
    /// instead. A dry run stops after the checks.
    /// </summary>
    private async Task<AcceptResult> AcceptCoreAsync(Guid tripId, CrewTake? take, CancellationToken ct, bool book = false, bool dryRun = false, TimeDeal? agreed = null)
    {
        // The lock is held until the method returns, so the re-read below and the final save don't
        // interleave with other holders of _game.
        using var _ = await _game.EnterAsync(ct);
        await using SaveDbContext db = await _saves.CreateDbContextAsync(ct);

        // Legs are loaded because they are snapshotted and then replaced in the TripLegs set
        // further down.
        Trip? trip = await db.Trips.Include(t => t.Legs).SingleOrDefaultAsync(t => t.Id == tripId, ct);
        if (trip == null)
            return new AcceptResult(null, new[] { "This job is no longer on the board." }, Gone: true);
        // SingleAsync expects exactly one company row and throws if there are none or several.
        Company company = await db.Companies.SingleAsync(ct);

        // A job offered directly to another company isn't ours to take.
        if (trip.Status is not (TripStatus.Open or TripStatus.Booked)
            || trip.ExpiresUtc <= Now
            || (trip.DirectToPlayer && trip.OfferedToCompanyId is { } offeredTo && offeredTo != company.Id))
            return new AcceptResult(null, new[] { "This job is no longer on the board." }, Gone: true);

        // This check comes before any aircraft or crew lookup, so a subchartered booking never
        // reaches them.
        if (trip.SubcharterId != null)
            return new AcceptResult(null, new[] { "An operator is flying this booking for you: call it off on the Booked tab first." });

        // A regional job taken straight off the open board (not a tender) counts as a claim
        // on that region's activity.
        var needsClient = trip.Status == TripStatus.Open
            && trip.RegionId != null && trip.TenderKind == TenderKind.None;

        // A dormant relation between this client and the company counts as a refusal.
        if (trip.ClientId is { } tenderClient)
        {
            // Read without tracking because the result is only tested, never changed.
            var refused = await db.ClientRelations
                .AsNoTracking()
                .AnyAsync(r => r.ClientId == tenderClient && r.CompanyId == company.Id && r.IsDormant, ct);
            if (refused)
                return new AcceptResult(null, new[] { $"{trip.ClientName} won't fly with you again." });
        }

        if (take != null && trip.IsFreelance)
            return new AcceptResult(null, new[] { "A freelance job flies in the operator's aircraft with you: it isn't a crew's." });

        // The queued tuple holds aircraft, captain and first officer, in that order; all three
        // must still match the booking, or the player is told to reload.
        var queued = take?.Queued;
        if (queued is { } held
            && (trip.Status != TripStatus.Booked
                || trip.BookedAircraftId != held.Item1
                || trip.BookedCaptainId != held.Item2
                || trip.BookedFirstOfficerId != held.Item3))
        {
            return new AcceptResult(null, new[] { "Its queue changed." }, Gone: true);
        }

        if (agreed != null)
        {
            // A non-null string from MoveAsync is the refusal message and ends the accept.
            var dealBlocker = await agreed.MoveAsync(db, trip, company, book, ct);
            if (dealBlocker != null)
                return new AcceptResult(null, new[] { dealBlocker });
        }

        if (book)
        {
            // Checked against the current bookings, and only when the caller asked to book.
            var blocker = TripRules.BookBlocker(trip, Now, _charter.Bookings);
            if (blocker != null)
                return new AcceptResult(null, new[] { blocker });
        }

        // The aircraft comes from the crew's take (tracked), else from the deal (read without
        // tracking), else from AircraftForAsync.
        Aircraft? jet = take != null
            ? await db.Aircraft.Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == take.AircraftId, ct)
            : agreed?.AircraftId is { } chosen
                ? await db.Aircraft.AsNoTracking().Include(a => a.Type).FirstOrDefaultAsync(a => a.Id == chosen, ct)
                : await AircraftForAsync(db, trip, ct);
        // A null aircraft and an aircraft with no loaded type are both handled as having no
        // aircraft.
        if (jet?.Type == null)
        {
            var already = take != null ? "That aircraft isn't in the fleet." : "You have no aircraft for this job. Freelance jobs fly in an operator's aircraft.";
            return new AcceptResult(null, new[] { already });
        }

        // Whether the player is already flying a job themselves, with no hired captain.
        var parked = take == null
            && await db.Trips.AnyAsync(t => t.Status == TripStatus.Accepted && t.CaptainId == null, ct);

        // Reachability messages are kept apart so that they can replace the aircraft-location
        // blockers further down.
        var reach = new List<string>();

        // Booked for later: on request, or for a return leg that leaves beyond the wait limit.
        var payWait = book
            || (trip.Status == TripStatus.Open && trip.ReturnOfTripId != null && !trip.IsDeadlineJob
                && (trip.DepartureWindowStartUtc - Now).TotalHours > _charter.Itineraries.MaxWaitHours);

        // Reachability and reposition are only worked out for a job taken now. For example, with
        // MaxWaitHours at 48, an available return leg departing 72 hours from now sets payWait
        // even when book is false.
        if (!payWait)
        {
            if (trip.IsFreelance)
            {
                // A freelance job is flown from its origin.
                reach.AddRange(await PilotReachBlockersAsync(company, trip.OriginIcao, trip.OriginIcao, ct));
            }
            else
            {
                // The distance is only looked up again when the aircraft is somewhere other than
                // the origin and other than the remembered reposition start. Rounding stores, for
                // example, 123.6 nm as 124.
                if (trip.Status is TripStatus.Open or TripStatus.Booked && jet.LocationIcao != trip.OriginIcao
                    && trip.RepositionFromIcao != jet.LocationIcao)
                {
                    // The reposition distance is remembered on the trip.
                    if (await DistanceNmAsync(jet.LocationIcao, trip.OriginIcao, ct) is { } nm)
                    {
                        trip.RepositionFromIcao = jet.LocationIcao;
                        trip.RepositionNm = Math.Round(nm);
                    }
                    else
                    {
                        // An unknown route becomes a reach message, which also removes the
                        // aircraft-location blocker.
                        reach.Add($"The way from {jet.LocationIcao} to {trip.OriginIcao} isn't known: one of them isn't in the airport database.");
                    }
                }

                // The player has to be able to get to the aircraft.
                if (take == null && !company.IsSandbox)
                    reach.AddRange(await PilotReachBlockersAsync(company, jet.LocationIcao, $"{jet.Registration} at {jet.LocationIcao}", ct));
            }
        }

        var cabinOptions = _cabinRules;
        // Cabin state is only worked out when cabins are enabled and the job isn't freelance;
        // otherwise null goes to the rules.
        TailCabin? cabin = cabinOptions is { Enabled: true } && !trip.IsFreelance
            ? await WithSquawksAsync(db, jet,
                CabinRules.Tail(jet,
                    await CabinFitted.FittedToAsync(db, jet, ct),
                    cabinOptions), ct)
            : null;

        ManagedCharterCheck? damage = _management != null
            ? await ManagementService.CharterCheckAsync(db, jet, trip, ct)
            : null;
        // Flying a job of their own only blocks the player when this job is taken now.
        var blockers = TripRules.AcceptBlockers(trip, jet, jet.Type, parked && !payWait, Now, _charter, _money, cabin, _cabinRules, damage, _managementRules).ToList();

        // A job booked for later doesn't need the jet where it starts yet.
        if (payWait)
            blockers.RemoveAll(b => b.StartsWith("Your jet is at", StringComparison.Ordinal));

        if (_boardTime != null)
        {
            var noStop = await _boardTime.NoFuelStopsAsync(trip, jet.Type, ct);
            if (noStop != null) blockers.Add(noStop);
        }

        if (!trip.IsFreelance && trip.Status == TripStatus.Open)
        {
            var neverFits = await NeverFitsAsync(db, trip, jet.Type, ct);
            if (neverFits != null) blockers.Add(neverFits);
        }

        if (!trip.IsFreelance && !payWait && jet.InFlightSinceUtc is not null)
            blockers.Add($"{jet.Registration} is flying: land and park first.");

        // Where the pilot can't reach the job, that replaces the aircraft-location message.
        if (reach.Count > 0)
        {
            // Removal matches the rule's message text by its exact ordinal prefix, so it depends
            // on that wording staying the same.
            blockers.RemoveAll(b => b.StartsWith("Your jet is at", StringComparison.Ordinal));
            blockers.AddRange(reach);
        }

        // Crew jobs and the sandbox skip the type rating check.
        if (take == null && !company.IsSandbox && _pilots != null && !await _pilots.CanFlyAsync(jet.Type.JetCardName, ct))
            blockers.Add($"You aren't rated for the {jet.Type.DisplayName}: it needs {RatingName(jet.Type.JetCardName)}. Earn it on the Pilot page.");

        // The client's reputation floor, and the pilot reputation floor to fly for an operator.
        if (!company.IsSandbox && _reputation != null)
        {
            if (!trip.IsFreelance)
            {
                // The required reputation is compared with the company's reputation in the trip's
                // client group only.
                var must = ReputationRules.Required(trip, _reputation);
                if (must > company.Reputation(trip.ClientGroup))
                    blockers.Add($"This client needs a reputation of {must:0} with {ReputationRules.GroupName(trip.ClientGroup)} clients; yours is {company.Reputation(trip.ClientGroup):0}.");
            }
            else if (company.PilotReputation < _reputation.PilotHireFloor)
                blockers.Add($"Operators won't hire you with a pilot reputation of {company.PilotReputation:0} (they need {_reputation.PilotHireFloor:0}). It recovers over time.");
        }

        // A two-pilot type needs a rated first officer beside the player.
        if (take == null && !company.IsSandbox && !trip.IsFreelance && !payWait
            && CrewRules.NeedsFirstOfficer(jet.Type)
            && await FirstOfficerForAsync(db, jet.Type, ct) is null)
        {
            blockers.Add($"{jet.Registration} needs two pilots: hire a rated first officer (Crew page).");
        }

        if (!trip.IsFreelance && !payWait && _maintenance != null)
        {
            // Only squawks that are still open, with no FixedUtc, are considered.
            var squawks = await db.Squawks.AsNoTracking()
                .Where(s => s.AircraftId == jet.Id && s.FixedUtc == null).ToListAsync(ct);
            var tripStart = trip.DeadlineUtc ?? trip.DepartureWindowEndUtc;
            // Ready in time only when a maintenance end is set and falls at or before the
            // deadline, or the window end if there is no deadline.
            var readyInTime = jet.InMaintenanceUntilUtc is { } down && down <= tripStart;

            // Fly blockers are all kept when the aircraft is ready in time. Otherwise a blocker is
            // dropped when its text contains the Cause of any open squawk.
            blockers.AddRange(MaintenanceRules.FlyBlockers(jet, squawks, Now, _maintenance)
                .Where(b => readyInTime || !squawks.Any(s => s.Cause != null && b.Contains(s.Cause.Value.ToString()))).ToList());
            var tripEnds = Itinerary.EndsUtc(trip);
            // A deferred defect blocks when its deferral ends at or before the trip's end.
            foreach (var all in squawks.Where(s => s.DeferUntilUtc != null
                         && s.DeferUntilUtc.Value <= tripEnds))
            {
                blockers.Add($"{jet.Registration}'s deferred defect \"{all.Title}\" must be fixed by {all.DeferUntilUtc:MMM d, HH:mm}Z, before this trip ends. Repair it on the Maintenance page first.");
            }
        }

        if (!trip.IsFreelance && !payWait && FleetService.RentedOutProblem(jet) is { } out_)
            blockers.Add(out_);

        // Unlike the rented-out check, the rental stop also applies to jobs booked for later.
        if (!trip.IsFreelance && await FleetService.RentalHandbackProblemAsync(db, jet, "trip", _fleet, Now, ct) is { } stop)
            blockers.Add(stop);

        // All blockers are returned together, so the player sees every reason at once.
        if (blockers.Count > 0)
            return new AcceptResult(null, blockers);
        if (dryRun)
            return new AcceptResult(null, Array.Empty<string>());

        // Booking for later returns here, before any pilot or pricing changes; it makes the client too.
        if (payWait)
            return await BookForLaterAsync(db, trip, jet, company, needsClient, ct, agreed);

        // Where the pilot ends up: at the origin for a freelance job, at the aircraft otherwise.
        // A crew's job leaves the pilot where they are.
        var outOfBase = company.PilotLocationIcao;
        // outOfBase was read before these moves so that ByGround can report the ground trip at the
        // end.
        if (take == null)
        {
            if (trip.IsFreelance)
            {
                company.PilotLocationIcao = trip.OriginIcao;
            }
            else if (!company.IsSandbox && company.PilotLocationIcao != null)
            {
                // A pilot with no location keeps none, and in the sandbox the pilot isn't moved.
                company.PilotLocationIcao = jet.LocationIcao;
            }
        }

        // A crew's job doesn't change the player's active aircraft.
        if (take == null && !trip.IsFreelance)
            company.ActiveAircraftId = jet.Id;

        // Taken before the trip is changed, for the log line at the end.
        string clientName = trip.ClientName;

        await AddClientAsync(db, trip, company, ct);

        // Read before repricing, and used again to withhold the reputation bonus.
        var agreedBefore = await AgreedRateAsync(db, trip, company.Id, ct);

        // Without an agreed rate, the price follows the aircraft's pricing factor.
        if (!agreedBefore && _aircraftPricing != null && AircraftPricing.AppliesTo(trip, jet.Type))
            CharterPricing.ForAircraft(trip, await _aircraftPricing.FactorAsync(jet.Type.JetCardName, ct));

        // The returned requote text is joined into the result message at the end.
        var requoteLog = await RequoteForAircraftAsync(trip, jet, db, ct, true);
        await CrewQueues.ClearAsync(db, trip, ct);

        if (agreed != null)
            await agreed.AgreeAsync(db, trip, company, ct);

        // A long stop splits the trip: the rest after it becomes its own booked trip, and the
        // time agreements past the stop move with it.
        Trip? second = null;
        // kept is the stop the first trip ends at; the new trip takes the stops after it.
        if (Itinerary.LongStop(trip, _charter.Itineraries.MaxWaitHours) is { } kept)
        {
            second = Itinerary.Split(trip, kept);
            second.Status = TripStatus.Booked;
            second.CompanyId = company.Id;
            second.BookedAircraftId = trip.IsFreelance ? null : jet.Id;
            second.PostedUtc = Now;
            // The second trip expires at its no-show limit instead of a board expiry.
            second.ExpiresUtc = TripRules.NoShowLimitUtc(second, _money.Penalties);
            second.AcceptedUtc = trip.AcceptedUtc ?? Now;
            db.Trips.Add(second);
            // LoadAsync followed by a Local query also catches agreements already tracked and
            // changed above. For example, with kept at 2, an agreement at Stop 3 becomes Stop 1 on
            // the second trip.
            await db.TimeAgreements.Where(a => a.TripId == trip.Id && a.Stop > kept).LoadAsync(ct);
            foreach (var agreement in db.TimeAgreements.Local.Where(a => a.TripId == trip.Id && a.Stop > kept).ToList())
            {
                agreement.TripId = second.Id;
                agreement.ClientId = agreement.ClientId ?? second.ClientId;
                agreement.Stop -= kept;
            }
        }

        var wasBooking = trip.Status == TripStatus.Booked;
        DateTime? acceptedByNow = wasBooking ? trip.AcceptedUtc : null;
        // This snapshot of the legs lets the changes from Accept and flight numbering be synced
        // into TripLegs afterwards.
        var before = trip.Legs.ToList();
        var pick = await KeepPickAsync(db, trip, jet.Type, ct);
        TripRules.Accept(trip, company.Id, jet, jet.Type, Now, _money);
        // Whatever Accept sets, a booking ends with the acceptance time it already had.
        if (acceptedByNow != null)
            trip.AcceptedUtc = acceptedByNow.Value;

        // A freelance job sets the pilot's share; an open-board job at no agreed price earns
        // the reputation bonus.
        if (_reputation != null)
        {
            if (trip.IsFreelance)
            {
                trip.PilotSharePercent = ReputationRules.PilotShare(_charter.Freelance.PilotSharePercent, company.PilotReputation, _reputation);
            }
            else if (!trip.IsTender && !trip.IsContract && trip.WonFromName is null
                && !agreedBefore && !trip.PriceAgreed)
            {
                // Only open-board jobs earn the bonus: no tender, contract, win, or agreed price.
                trip.ReputationBonusAmount = ReputationRules.PayoutBonus(trip.Price, company.Reputation(trip.ClientGroup), _reputation);
            }
        }

        // FindAsync looks at tracked entities first, so a client created above is found before it
        // is saved.
        var client = trip.Client ?? (trip.ClientId is { } cid ? await db.Clients.FindAsync(new object[] { cid }, ct) : null);
        if (_lifeRules?.IntentOn == true && client != null
            && (!trip.IsContract || trip.AgendaEntryId != null))
            ClientIntents.Booked(client, trip, Now);

        // A reposition flown for a known client is covered by its own charge.
        trip.RepositionCoverAmount = !trip.IsFreelance && trip.RepositionFromIcao != null && client != null
            ? RepositionCover.Amount(
                await ClientRelations.LoyaltyAsync(db, client.Id, company.Id, ct),
                trip.RepositionNm,
                jet.Type.MaxCruiseKtas ?? jet.Type.JetCardCruiseKtas ?? 0,
                trip.HourlyRate, _money.BlockTime, _charter.RepositionCover)
            : 0m;

        // Flight numbers are assigned before the legs are synced and before the briefing is
        // written.
        AssignFlightNumbers(trip);
        db.TripLegs.RemoveRange(before.Where(l => !trip.Legs.Contains(l)));
        db.TripLegs.AddRange(trip.Legs.Where(l => !before.Contains(l)));

        // Only a job that was a booking carries over.
        if (wasBooking && _slots != null)
            await _slots.CarryOverAsync(db, trip, second ?? trip, ct);

        // Written after the flight numbers and legs are settled, using the airport names.
        trip.Briefing = BriefingWriter.Write(
            trip,
            await AirportNameAsync(trip.OriginIcao, ct),
            await AirportNameAsync(trip.DestinationIcao, ct),
            client);

        // Hub assets tied up by the new booking (and its second half), reported back.
        List<string> artHeld;
        if (_slots == null)
        {
            artHeld = new List<string>();
        }
        else
        {
            // Both halves of a split trip are held, and their messages are concatenated.
            var reOffered = await _slots.HoldAsync(db, trip, company.Id, ct, jet.Type?.Class);
            var reOffered2 = second == null ? Array.Empty<string>() : await _slots.HoldAsync(db, second, company.Id, ct, jet.Type?.Class);
            artHeld = reOffered.Concat(reOffered2).ToList();
        }

        // The activity entry goes into the same save as the trip.
        if (needsClient)
            _marketLog?.Add(db, trip.RegionId, 0, 1, 0, Now);

        if (take != null)
        {
            // Crew issues return before the save, so nothing changed here is kept.
            var issued = await take.Crew(db, trip, jet);
            if (issued is { Count: > 0 })
                return new AcceptResult(null, issued);
        }

        try
        {
            await db.SaveChangesAsync(ct);
        }
        catch (DbUpdateConcurrencyException)
        {
            // A concurrency conflict is reported as the job having gone, with a reload.
            return new AcceptResult(null, new[] { "This job is no longer on the board." }, Gone: true);
        }

        // The region claim is only made after the save succeeds.
        if (needsClient)
            _market?.Claimed(trip, Now);

        _log.LogInformation("Accepted trip {Origin}->{Destination} for {Client}: {Price:N0} USD + bonus {Bonus:N0}, {Legs} legs, {Kind}",
            trip.OriginIcao, trip.DestinationIcao, clientName, trip.Price, trip.UpgradeBonusAmount, trip.Legs.Count,
            trip.IsDeadlineJob ? $"deadline {trip.DeadlineUtc:yyyy-MM-dd HH:mm}Z" : $"window {trip.DepartureWindowStartUtc:yyyy-MM-dd HH:mm}Z");
        if (second != null)
            _log.LogInformation("Booked the rest after the long stop: {Route} for {Price:N0} USD, the client ready at {Ready:yyyy-MM-dd HH:mm}Z",
                Itinerary.Route(second, "->"), second.Price, second.DepartureWindowStartUtc);

        // OfType drops null parts, and an empty join becomes a null message.
        string logged = string.Join(" ", new[] { ByGround(outOfBase, company.PilotLocationIcao), requoteLog, pick }.OfType<string>());
        return new AcceptResult(trip, Array.Empty<string>(), false,
            logged.Length == 0 ? null : logged,
            second == null ? null : RestNote(second),
            artHeld.Count == 0 ? null : string.Join(" ", artHeld));
    }

    /// <summary>
    /// Gives a job without a client record one, when it is taken in hand or booked for later.
    /// </summary>
    private async Task AddClientAsync(SaveDbContext db, Trip trip, Company company, CancellationToken ct)
    {
        // A job without a client record gets one, starting where the job starts. Jobs flown
        // for an operator don't.
        const double ClientTripsPerYear = 6;
        if (trip.ClientId == null && trip.ForOperatorId == null)
        {
            var created = new Client
            {
                Name = trip.ClientName,
                Company = trip.ClientCompany,
                Group = trip.ClientGroup,
                PreferredClass = trip.MinClass,
                HomeIcao = trip.OriginIcao,
                CurrentIcao = trip.OriginIcao,
                RegionId = trip.RegionId ?? "",
                TripsPerYear = ClientTripsPerYear,
            };
            db.Clients.Add(created);
            trip.ClientId = created.Id;
            // Only agreements for this trip that have no client yet are given the new client.
            var agreements = await db.TimeAgreements.Where(a => a.TripId == trip.Id && a.ClientId == null).ToListAsync(ct);
            foreach (var agreement in agreements)
                agreement.ClientId = created.Id;

            // Loyalty already earned on the job's time agreements carries over to the new client.
            var gained = agreements.Sum(a => a.Loyalty);
            if (gained != 0)
            {
                // With two agreements holding loyalty 3 and 2, gained is 5 and moves the new
                // relation through the gain bands.
                var disposition = await ClientRelations.RelationAsync(db, created.Id, company.Id, ct);
                disposition.Loyalty = ReputationRules.Move(disposition.Loyalty, gained, _reputation?.GainBands);
            }
        }
    }
}
