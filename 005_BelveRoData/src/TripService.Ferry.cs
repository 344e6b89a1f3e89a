/*
 * Books client trips to be flown later, plans empty positioning flights, releases return bookings
 * when the outbound trip fails, and updates aircraft after a flight. BookForLaterAsync and
 * CreateFerryAsync save their own changes. CreateFerryAsync opens its own context and gathers
 * every blocker before it changes anything. RemedyOnCardAsync and ReleaseRestAsync only add or
 * alter tracked entities on the passed context, so their caller's save commits them. All of them
 * stamp times from the shared Now, and BookForLaterAsync and ClaimedOnSave report claims to the
 * optional market service.
 */
using System.Collections.Concurrent;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Crew;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.JetCards;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Implements <see cref="ITripService"/> against the SQLite save. Each method
/// opens a DbContext, mutates state, saves and disposes, so nothing is held open
/// between UI calls.
/// </summary>
public sealed partial class TripService : ITripService
{
    /// <summary>
    /// Take <paramref name="trip"/> to be flown later ("book and hold") rather than
    /// starting it now. The pilot comes back and starts the trip from the Charter board.
    /// </summary>
    private async Task<AcceptResult> BookForLaterAsync(SaveDbContext db, Trip trip, Aircraft jet, Company company,
        bool marketJob, CancellationToken ct, TimeDeal? deal = null)
    {
        // Price the trip for this aircraft unless a rate was already agreed.
        if (!await AgreedRateAsync(db, trip, company.Id, ct) && _aircraftPricing is not null
            && AircraftPricing.AppliesTo(trip, jet.Type))
            CharterPricing.ForAircraft(trip, await _aircraftPricing.FactorAsync(jet.Type!.JetCardName, ct));
        await AddClientAsync(db, trip, company, ct);
        // An agreed deal is applied before the status and company are set, so it sees the trip as
        // it was offered.
        if (deal is not null) await deal.AgreeAsync(db, trip, company, ct);
        trip.Status = TripStatus.Booked;
        trip.CompanyId = company.Id;
        // Freelance trips are not tied to an aircraft, so a freelance booking has no
        // BookedAircraftId.
        trip.BookedAircraftId = trip.IsFreelance ? null : jet.Id;
        // The booking checks are computed before the save. Their messages come back joined by
        // spaces as BookingCheck, or null when there are none.
        var full = await BookedStepsAsync(db, trip, company.Id, jet.Type?.Class, marketJob, ct);
        // If another writer already changed the trip, the save fails and a Lost result with no
        // trip is returned. The market claim and the log line run only after a save that
        // succeeded.
        try { await db.SaveChangesAsync(ct); }
        catch (DbUpdateConcurrencyException)
        {
            // Another tab or window took this job first.
            return new AcceptResult(null, ["This job is no longer on the board."], Gone: true);
        }
        // When no market service is configured, the claim is not recorded.
        if (marketJob) _market?.Claimed(trip, Now);
        _log.LogInformation("Booked {Route} for {Client} for later: {Price:N0} USD, the client ready at {Ready:yyyy-MM-dd HH:mm}Z",
            Itinerary.Route(trip, "->"), trip.ClientName, trip.Price, trip.DepartureWindowStartUtc);
        return new AcceptResult(trip, [], BookedNote: RestNote(trip),
            // The job is taken; the booking checks come back as a note alongside it.
            EventNote: full.Count == 0 ? null : string.Join(" ", full));
    }

    /// <summary>
    /// Records the claim of <paramref name="trip"/> on the market totals once <paramref name="db"/> is saved.
    /// </summary>
    internal void ClaimedOnSave(SaveDbContext db, Trip trip)
        => _market?.OnSaved(db, b => b.Claimed(trip, Now));

    /// <summary>
    /// The note telling the pilot when and where the booked-for-later trip is to be started.
    /// </summary>
    internal static string RestNote(Trip rest)
        => $"{Itinerary.Route(rest, " → ")} is booked for later: {(rest.Pax > 1 ? "the clients are" : "the client's")} "
         + $"ready at {rest.OriginIcao} from {rest.DepartureWindowStartUtc.ToString("ddd dd MMM HH:mm", System.Globalization.CultureInfo.InvariantCulture)}Z. "
         + $"Fly other trips meanwhile. Be back at {rest.OriginIcao} with the aircraft before then, and start it from the Charter board, Booked.";

    /// <summary>
    /// Plan an empty positioning flight of the active aircraft from its present field to
    /// <paramref name="toIcao"/>. No passengers and no revenue; it is to be flown within the week.
    /// </summary>
    public async Task<AcceptResult> CreateFerryAsync(string toIcao, CancellationToken ct = default)
    {
        // The value from _game.EnterAsync is disposed when the method returns, so every step below
        // runs inside it.
        using var _g = await _game.EnterAsync(ct);
        // Normalised so that " kjfk " becomes "KJFK" before the length check and the comparison
        // with the aircraft's field.
        toIcao = toIcao.Trim().ToUpperInvariant();
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        var jet = await FleetQueries.ActiveAircraftAsync(db, ct);
        var blockers = new List<string>();
        // Returns at once because every later check dereferences jet.Type.
        if (jet?.Type is null) return new AcceptResult(null, new[] { "You have no aircraft to position." });
        // A delivery due time still in the future blocks the flight. A due time that has passed,
        // or none at all, does not.
        if (jet.DeliveryDueUtc is { } due && due > Now)
            blockers.Add($"{jet.Registration} is still being delivered (due {due:MMM d HH:mm}Z).");
        if (jet.InFlightSinceUtc is not null)
            blockers.Add(jet.Registration + " is flying: land and park first.");
        // A trip in hand still owns the aircraft.
        if (await db.Trips.AnyAsync(
            t => t.Status == TripStatus.Accepted && t.CaptainId == null, ct))
            blockers.Add("Finish your trip in hand first. Or send it back to bookings, or cancel it (Trip page).");
        // The same-field check runs only for a four-letter code, so one bad entry gives one
        // message.
        if (toIcao.Length != 4) blockers.Add("Enter the destination's four-letter ICAO code.");
        else if (toIcao == jet.LocationIcao) blockers.Add(jet.Registration + " is already at " + toIcao + ".");
        // The distance is looked up only for a four-letter code. When no blocker was raised, nm is
        // therefore non-null, which the nm! below relies on.
        var nm = toIcao.Length == 4 ? await DistanceNmAsync(jet.LocationIcao, toIcao, ct) : null;
        if (toIcao.Length == 4 && nm is null) blockers.Add(toIcao + " isn't in the airport database.");
        // Sandbox companies skip the rating, reach and first-officer checks. The rating check is
        // also skipped when no pilot service is present.
        if (!company.IsSandbox && _pilots is not null
            && !await _pilots.CanFlyAsync(jet.Type.JetCardName, ct))
            blockers.Add("You aren't rated for the " + jet.Type.DisplayName + ". Earn it on the Pilot page.");
        // The pilot has to be able to reach the aircraft.
        if (!company.IsSandbox)
            blockers.AddRange(await PilotReachBlockersAsync(company, jet.LocationIcao,
                jet.Registration + " at " + jet.LocationIcao, ct));
        // Filled in by the condition below only when the type needs two pilots. Otherwise it stays
        // null, and so does CopilotId.
        CrewMember? firstOfficer = null;
        if (!company.IsSandbox && CrewRules.NeedsFirstOfficer(jet.Type)
            && (firstOfficer = await FirstOfficerForAsync(db, jet.Type, ct, jet.LocationIcao)) is null)
            blockers.Add(jet.Registration + " needs two pilots: hire a rated first officer (Crew page).");
        // Every blocker is returned together, so the pilot sees all problems at once. No state has
        // been changed up to this point.
        if (blockers.Count > 0) return new AcceptResult(null, blockers);
        // Uses the maximum cruise speed, else the jet-card cruise speed, else 0. With 0, block
        // hours are set to 0 and EstimateBlockHours is never called.
        var kt = jet.Type.MaxCruiseKtas ?? jet.Type.JetCardCruiseKtas ?? 0;
        var trip = new Trip
        {
            IsFerry = true, Status = TripStatus.Accepted, CompanyId = company.Id,
            AcceptedUtc = Now, PostedUtc = Now,
            OriginIcao = jet.LocationIcao, DestinationIcao = toIcao,
            DistanceNm = Math.Round(nm!.Value),
            EstimatedBlockHours = kt > 0 ? CharterPricing.EstimateBlockHours(nm.Value, kt, _money.BlockTime) : 0,
            Type = TripType.Executive, Pax = 0, MinClass = jet.Type.Class, Price = 0m, PayoutPercent = 100m,
            ClientName = "Positioning flight", ClientGroup = ClientGroup.Corporate,
            // A week to fly it, from the moment it is taken.
            DepartureWindowStartUtc = Now, DepartureWindowEndUtc = Now.AddDays(7), ExpiresUtc = Now.AddDays(7),
            RegionId = _boardTime is not null ? await _boardTime.RegionIdAsync(jet.LocationIcao, ct) : null,
            CopilotId = firstOfficer?.Id,
        };
        // One planned leg from the aircraft's current field to the destination, tied to this
        // aircraft.
        trip.Legs.Add(new TripLeg
        {
            TripId = trip.Id, CompanyId = company.Id, Sequence = 1, FromIcao = trip.OriginIcao,
            ToIcao = toIcao, IsOccupied = true, Stop = 1, AircraftId = jet.Id,
            Status = LegStatus.Pending,
        });
        // Gives this new leg a flight number before the save.
        AssignFlightNumbers(trip);
        // Captured before the pilot is moved, so ByGround can compare the two fields. For example,
        // a pilot at KTEB with the aircraft at KJFK gives "You went by ground from KTEB to KJFK."
        var pilotWas = company.PilotLocationIcao;
        // The reach check has already confirmed the aircraft is within ground range. A pilot with
        // no location, or a sandbox company, is left where they are, and ByGround then returns
        // null.
        if (!company.IsSandbox && company.PilotLocationIcao is not null)
            company.PilotLocationIcao = jet.LocationIcao;
        // The positioned aircraft becomes the company's active aircraft.
        company.ActiveAircraftId = jet.Id;
        trip.Briefing = "Positioning flight: move " + jet.Registration + ", " + jet.Type.DisplayName
            + ", from " + await AirportNameAsync(trip.OriginIcao, ct) + " to "
            + $"{await AirportNameAsync(toIcao, ct)}, {trip.DistanceNm:N0} nm, about {trip.EstimatedBlockHours:0.0} h block. "
            + "No passengers and no revenue: fuel, maintenance and fees are the company's. "
            + "Plan it in SimBrief, dispatch, and fly it within the week; cancelling costs nothing.";
        db.Trips.Add(trip);
        // One save commits the trip, its leg and the company's pilot location and active aircraft
        // together.
        await db.SaveChangesAsync(ct);
        _log.LogInformation("Ferry planned {Origin}->{Destination} ({Nm:N0} nm) for {Registration}",
            trip.OriginIcao, toIcao, trip.DistanceNm, jet.Registration);
        return new AcceptResult(trip, [], TravelNote: ByGround(pilotWas, company.PilotLocationIcao));
    }

    /// <summary>The sentence naming how the resting pilot got to the aircraft, or null when they didn't move.</summary>
    private static string? ByGround(string? from, string? to) => from is not null && to is not null && from != to
        ? $"You went by ground from {from} to {to}." : null;

    /// <summary>
    /// Why the pilot can't get to <paramref name="icao"/> right now: still travelling, or
    /// further away than ground transport covers. Empty when the pilot has no location.
    /// </summary>
    private async Task<List<string>> PilotReachBlockersAsync(Company company, string icao, string what, CancellationToken ct)
    {
        var blockers = new List<string>();
        // With no pilot location there is nothing to check, so every reach blocker is skipped.
        if (company.PilotLocationIcao is not { } at) return blockers;
        // The ground-transport range comes from the charter options. The same limit is shown in
        // the message.
        double reach = _charter.NearbyOriginMaxNm;
        if (company.PilotArrivesUtc is { } arrive && arrive > Now)
            blockers.Add($"You're still on your way to {at}: you land {arrive:HH:mm}Z (in {(arrive - Now).TotalHours:0.#} h).");
        var nm = await DistanceNmAsync(at, icao, ct);
        // The same field is always reachable. An unknown distance blocks, as does one beyond the
        // range. For example, with a 50 nm reach an aircraft 80 nm away blocks, and the message
        // includes the 80 nm.
        if (at != icao && (nm is null || nm > reach))
            blockers.Add($"You're at {at}{(nm is { } d ? $", {d:N0} nm from {what}" : "")}. Fly there by airline on the Pilot page first (ground transport covers {reach:N0} nm).");
        return blockers;
    }

    /// <summary>
    /// Flight numbers for the trip's legs that have none yet. Existing ones are never re-rolled.
    /// </summary>
    private void AssignFlightNumbers(Trip trip)
    {
        // Only legs with a null or empty number get one, drawn with the shared _random. Calling
        // this again leaves existing numbers unchanged.
        foreach (var l in trip.Legs.Where(l => string.IsNullOrEmpty(l.FlightNumber))) l.FlightNumber = FlightNumbers.Random(_random);
    }

    // Accepted trips in hand, with their legs and client.
    private static IQueryable<Trip> ActiveQuery(SaveDbContext db) =>
        db.Trips.Include(t => t.Legs).Include(t => t.Client)
          .Where(t => t.Status == TripStatus.Accepted && t.CaptainId == null);

    /// <summary>
    /// The accepted, crewed trip <paramref name="tripId"/>, with its legs and client.
    /// </summary>
    internal static IQueryable<Trip> CrewTripQuery(SaveDbContext db, Guid tripId) =>
        db.Trips.Include(t => t.Legs).Include(t => t.Client)
          .Where(t => t.Id == tripId && t.Status == TripStatus.Accepted && t.CaptainId != null);

    /// <summary>
    /// Book the jet-card remedy for <paramref name="money"/> on a jet-card call as ledger entries.
    /// </summary>
    private async Task RemedyOnCardAsync(SaveDbContext db, Trip trip, decimal money, CancellationToken ct)
    {
        // Does nothing unless the trip is a jet-card call and a jet-card service is present.
        if (!trip.IsJetCardCall || _jetCard is null) return;
        // Each remedy line becomes a ledger entry tied to this trip and its company, which must be
        // set. The entries are only added here and are written by the caller's save.
        foreach (var line in await _jetCard.RemedyAsync(db, trip, money, ct))
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = trip.CompanyId!.Value, OccurredUtc = Now, Category = line.Category,
                Amount = line.Amount, Description = line.Description, TripId = trip.Id,
            });
    }

    /// <summary>
    /// The client's traits, or none when traits are off, there is no client, or a positioning
    /// flight is among the trip's flights.
    /// </summary>
    private IReadOnlyList<ClientTrait> TraitsFor(Client? client, FlightLog? lastFlight, IReadOnlyList<FlightLog> flights)
    {
        // The options are read once into a local, and the pattern requires that they exist and are
        // enabled.
        var options = _traitRules;
        // Both the last flight and every flight in the list are checked, so one positioning flight
        // anywhere removes all traits.
        if (options is { Enabled: true } && client is not null
            && lastFlight?.Purpose != FlightPurpose.Company
            && !flights.Any(f => f.Purpose == FlightPurpose.Company))
            return ClientTraits.Of(client.Id, options);
        // Positioning flights, disabled traits and trips with no client all give this same empty
        // list.
        return Array.Empty<ClientTrait>();
    }

    /// <summary>
    /// When the client never got to where the rest of the trip starts, release the trip's
    /// booked-for-later remainder at no charge.
    /// </summary>
    private async Task ReleaseRestAsync(SaveDbContext db, Trip trip, TripSettlement s, CancellationToken ct)
    {
        // On-time, late and very-late outcomes mean the client arrived. Any other outcome goes on
        // to release the remainder.
        if (s.Outcome is TripOutcome.Delivered or TripOutcome.DeliveredLate) return;
        // Only trips still Booked as this trip's return are released. Trips already started,
        // settled or cancelled are left alone.
        var booked = await db.Trips
            .Where(t => t.ReturnOfTripId == trip.Id && t.Status == TripStatus.Booked)
            .ToListAsync(ct);
        foreach (var rest in booked)
        {
            // The changes are tracked on the caller's context and take effect with its save.
            rest.Status = TripStatus.Cancelled;
            rest.Outcome = TripOutcome.Cancelled;
            rest.OutcomeNote = trip.ClientName + " never got to " + rest.OriginIcao + ", so the rest of the trip is off, at no charge.";
            rest.SettledUtc = Now;
            _log.LogInformation("Booking {Route} released: {Note}", Itinerary.Route(rest, " → "), rest.OutcomeNote);
        }
    }

    /// <summary>
    /// Move the aircraft to where the flight landed, burn its fuel, and add airframe hours
    /// and a cycle for a completed flight.
    /// </summary>
    private void UpdateJet(Aircraft jet, FlightLog log)
    {
        // The aircraft moves only after a completed flight that recorded an arrival field.
        // Otherwise it stays where it was.
        if (log.Outcome == FlightOutcome.Valid && log.ArrivalIcao is { } arrived)
            jet.LocationIcao = arrived;
        // Fuel is burned whatever the outcome, unlike the hours and cycles below.
        BurnFuel(jet, log);
        // Hours and a cycle are added only when the flight completed and has both takeoff and
        // landing times.
        if (log.Outcome == FlightOutcome.Valid && log.TakeoffUtc is not null && log.LandingUtc is { } landed)
        {
            // Rounded to two decimals. For example, 1234.56 plus 1.333 airborne hours gives
            // 1235.89.
            jet.AirframeHours = Math.Round(jet.AirframeHours + FlightCosts.AirborneActiveHours(log, landed), 2);
            jet.Cycles += 1;
        }
    }
}
