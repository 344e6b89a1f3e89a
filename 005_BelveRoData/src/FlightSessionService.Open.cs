/*
 * Opens a flight session for one aircraft only after every check has passed, and runs the whole
 * attempt inside the gate, which is released in the finally block. It first reads the single
 * company and any open session. A repeat request for the same flight and aircraft gets that open
 * session back. Any other open session blocks the request. Otherwise it collects messages from the
 * purpose checks, rental terms, crew trips, leg start rules and crew readiness. One message or
 * more returns no session. With none, it saves a new open session, linked to the trip's pending
 * leg where the purpose matches.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class FlightSessionService
{
    public async Task<FlightOpenResult> OpenAsync(
        Guid aircraftId, FlightPurpose purpose, string clientFlightId,
        CancellationToken ct = default, bool stream = false, bool serverCabin = false)
    {
        var gr = await _game.EnterAsync(ct);
        try
        {
            await using var db = await _saves.CreateDbContextAsync(ct);
            // SingleAsync expects exactly one company row and throws if there are none or several.
            var company = await db.Companies.AsNoTracking().SingleAsync(ct);
            if (company.DeletedUtc is not null)
                return new(null, ["The company is closed: make a new one to fly again."], false);

            var open = await db.FlightSessions.FirstOrDefaultAsync(s => s.Status == FlightSessionStatus.Open, ct);
            // A retry with the same client flight id and aircraft counts as a resume and gets no
            // messages. Anything else is a conflict, and only this branch sets the third value to
            // true.
            if (open is not null)
                return open.ClientFlightId == clientFlightId && open.AircraftId == aircraftId
                    ? new(open, [], false)
                    : new(open, ["Another flight is in progress: finish or discard it first."], true);

            var trip = await _trips.GetActiveTripAsync(ct);
            // leg is null whenever there is no active trip, so later checks on leg also cover the
            // missing trip.
            var leg = trip is null ? null : TripRules.NextLeg(trip);
            var problems = new List<string>();

            // A checkride is started from the pilot page, which hands over the aircraft it was
            // booked in.
            switch (purpose)
            {
                case FlightPurpose.Checkride:
                    // With no checkride source the booking reads as absent, so the caller gets the
                    // sign-up message.
                    var ride = _pilot is null ? null : await _pilot.BookedCheckrideAsync(ct);
                    if (ride is null) problems.Add("No checkride is booked: sign up at a school on the Pilot page first.");
                    else if ((ride.AircraftId ?? Guid.Empty) != aircraftId)
                        problems.Add(ride.AircraftId is null
                            ? "The checkride is flown in the school's aircraft."
                            : "That isn't the aircraft the checkride is booked in.");
                    else problems.AddRange(await _pilot.CheckrideStartProblemsAsync(ct));
                    break;
                case FlightPurpose.Freelance:
                    // A freelance flight needs the active trip to be freelance and flown in this
                    // OperatorAircraftId. The fleet check is skipped.
                    if (trip is null || !trip.IsFreelance || trip.OperatorAircraftId != aircraftId)
                        problems.Add("That isn't the aircraft of the company's freelance job.");
                    break;
                default:
                    // Charter and every other non-checkride, non-freelance purpose must name an
                    // aircraft in the fleet.
                    var fleetPlane = await db.Aircraft.AnyAsync(a => a.Id == aircraftId, ct);
                    if (!fleetPlane) problems.Add("That aircraft isn't in the company's fleet.");
                    break;
            }

            // A rental aircraft is theirs while the agreement runs (FleetService.RentalStopAsync).
            if (_fleet is not null && purpose != FlightPurpose.Freelance)
            {
                var plane = await db.Aircraft.AsNoTracking()
                    .FirstOrDefaultAsync(a => a.Id == aircraftId && a.Tenure == AircraftTenure.Rented
                        && a.RentedFromAircraftId != null, ct);
                // Only used aircraft with a RentedFromAircraftId are checked. A non-null message
                // from RentalStopAsync blocks the flight.
                if (plane is not null && await FleetService.RentalHandbackProblemAsync(db, plane, "flight", _fleet, Now, ct) is { } wait)
                    problems.Add(wait);
            }
            if (purpose != FlightPurpose.Freelance)
            {
                // The unfinished crew leg with the lowest Sequence is reported. Any leg not yet
                // Done or Cancelled holds the aircraft.
                var crewLeg = await db.CrewLegs.AsNoTracking()
                    .Where(l => l.AircraftId == aircraftId && l.Phase != CrewLegPhase.Done
                        && l.Phase != CrewLegPhase.Cancelled)
                    .OrderBy(l => l.Sequence)
                    .FirstOrDefaultAsync(ct);
                if (crewLeg is not null)
                    problems.Add($"That aircraft is with a crew on its trip ({crewLeg.FromIcao} → {crewLeg.ToIcao}) until it's back.");
            }

            // Trip start rules apply only while the next leg is still Pending, and never to a
            // checkride.
            if (purpose != FlightPurpose.Checkride && trip is not null && leg is not null
                && leg.Status is LegStatus.Pending or LegStatus.Dispatched)
                problems.AddRange(TripRules.StartBlockers(trip, leg, Now));

            // A charter leg that hasn't left yet needs its crew aboard.
            if (purpose == FlightPurpose.Company && trip is not null && !trip.IsFreelance
                && leg is not null && leg.Status is LegStatus.Pending or LegStatus.Dispatched && leg.BlockOutUtc is null)
            {
                // Readiness is checked only before the leg has a block-out time, so a leg already
                // under way is not held back.
                var aReadiness = await _trips.ReadinessAsync(ct: ct);
                if (aReadiness is not null)
                    problems.AddRange(Readiness.CrewNotAboard(aReadiness.Checks).Select(c => c.Text));
            }

            // Every check runs before this return, so the caller sees all the reasons together
            // rather than only the first.
            if (problems.Count > 0) return new(null, problems, false);

            // trip! holds because leg is non-null only when trip is. A charter on a freelance
            // trip, for example, fails the last test and leaves the session unlinked.
            var onLeg = purpose != FlightPurpose.Checkride
                && leg is not null
                && leg.Status is LegStatus.Pending or LegStatus.Dispatched
                && (purpose == FlightPurpose.Freelance) == trip!.IsFreelance;
            // ServerCabin ends up true only when the flight is also streamed.
            var session = new FlightSession
            {
                CompanyId = company.Id,
                AircraftId = aircraftId,
                Purpose = purpose,
                ClientFlightId = clientFlightId,
                Status = FlightSessionStatus.Open,
                OpenedUtc = Now,
                // A flight on the trip's pending leg carries its trip and leg; any other leaves them null.
                TripId = onLeg ? trip!.Id : null,
                LegId = onLeg ? leg!.Id : null,
                Streamed = stream,
                ServerCabin = stream & serverCabin,
            };
            db.FlightSessions.Add(session);
            // The save happens inside the gate, so a later open attempt finds this session open.
            await db.SaveChangesAsync(ct);
            // The leg suffix is logged whenever there is a next leg, even when the session was not
            // linked to it.
            _logger.LogInformation("Flight session {Id} opened for {Company}: {Purpose} flight {Flight}{Leg}",
                session.Id, company.Name, purpose, clientFlightId,
                leg is null ? "" : $", leg {leg.FromIcao}->{leg.ToIcao}");
            return new(session, [], false);
        }
        finally { gr?.Dispose(); }
    }
}
