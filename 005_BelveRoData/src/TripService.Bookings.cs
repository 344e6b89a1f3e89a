/*
 * Assembles the bookings list from one database context: it loads the company, its booked trips,
 * any en-route trip without a captain, the fleet and the live subcharters, then builds one
 * BookingView per booking in departure order. Per booking it works out the aircraft, the leg costs
 * and the cancellation wording, and any operator recall fee. It also adds the lock message, any
 * empty repositioning leg, the first-officer line, a schedule clash, luggage fit, client
 * confirmation and the leg schedule. The lookups built before the loop are shared read-only by
 * every row.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Operators;
using BelveRo.Core.Clients;
using BelveRo.Core.Crew;
using BelveRo.Core.Trips;
using BelveRo.Data;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    // The bookings list, every standing booking, oldest departure first. A freelance booking
    // flies on nobody's plane, so it makes no call on it: in clash terms it is unassigned.
    public async Task<IReadOnlyList<BookingView>> BookingsAsync(CancellationToken ct)
    {
        // One context serves the whole call and is disposed when the method returns; every query
        // is read-only.
        await using var board = await _saves.CreateDbContextAsync(ct);
        var now = Now;
        // SingleAsync throws unless exactly one company row exists.
        var company = await board.Companies.AsNoTracking().SingleAsync(ct);
        var planes = await board.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Booked && t.CompanyId == company.Id)
            .ToListAsync(ct);
        var peopled = await board.Trips.AsNoTracking()
            .Where(t => t.Status == TripStatus.Accepted && t.CaptainId == null)
            .ToListAsync(ct);
        // Left as a query, not a list, so it is composed into the aircraft query below instead of
        // being loaded first.
        var assigned = board.CrewLegs
            .Where(l => l.Phase != CrewLegPhase.Waiting && l.Phase != CrewLegPhase.Done)
            .Select(l => l.AircraftId);
        var ownPlane = await board.Aircraft.AsNoTracking()
            .Where(a => a.InFlightSinceUtc != null && !assigned.Contains(a.Id))
            .Select(a => a.Registration).FirstOrDefaultAsync(ct);
        var fleet = await board.Aircraft.AsNoTracking().Include(a => a.Type).ToListAsync(ct);
        var hanger = fleet.ToDictionary(a => a.Id);
        // Falls back to the first aircraft in the fleet when none is on an active crew leg, and is
        // null only for an empty fleet.
        var airborne = fleet.FirstOrDefault(a => assigned.Contains(a.Id)) ?? fleet.FirstOrDefault();
        // Keyed by trip, so two live subcharters on one trip make this throw.
        var outsource = await board.Subcharters.AsNoTracking()
            .Where(s => s.Status == SubcharterStatus.Confirmed || s.Status == SubcharterStatus.Positioning || s.Status == SubcharterStatus.Flying)
            .ToDictionaryAsync(s => s.TripId, ct);
        var clashOf = await ClashFinderAsync(
            board, company,
            peopled,
            planes.Where(PlayersOwn).ToList(),
            ct,
            planes.Where(CrewsQueued).ToList(),
            airborne?.Id);
        // OfType drops bookings with no client, and Distinct keeps the lookup list short.
        var bookingClientIds = planes.Select(b => b.ClientId).OfType<Guid>().Distinct().ToList();
        // Clients are queried only when luggage checking is on and some booking has a client;
        // otherwise rows get an empty lookup.
        var clientsById = LuggageOn is not null && bookingClientIds.Count > 0
            ? await board.Clients.AsNoTracking().Where(c => bookingClientIds.Contains(c.Id)).ToDictionaryAsync(c => c.Id, ct)
            : new Dictionary<Guid, Client>();
        var confirmations = await ConfirmationViewsAsync(board, planes, ct);
        var rows = new List<BookingView>(planes.Count);
        foreach (var trip in planes.OrderBy(TripRules.DepartsUtc))
        {
            var kind = KindOf(trip);
            // Only a live subcharter is found here, so a trip whose subcharter has left those
            // states gets null.
            var subcharter = trip.SubcharterId is { } subId ? outsource.GetValueOrDefault(trip.Id) : null;
            // Freelance and sold-off trips use no own plane. A booked aircraft missing from the
            // fleet gives null, and an unbooked trip takes the fallback plane.
            var own = !trip.IsFreelance && trip.SubcharterId is null
                ? trip.BookedAircraftId is { } plane ? hanger.GetValueOrDefault(plane) : airborne
                : null;
            var (legHours, legKind, legCost, feels) = Costs(trip, now);
            // The generic wording covers a sold-off trip whose subcharter record is no longer
            // live.
            string? operatorPaying = trip.SubcharterId is null ? null : subcharter?.OperatorName ?? "an operator";
            string? operatorStep = null;
            // Once the operator's set-off time has passed, its wording replaces the cost wording,
            // and no recall fee is added.
            if (subcharter is not null && now >= subcharter.SetsOffUtc)
            {
                operatorStep = SubcharterService.SetOffWords(subcharter.OperatorName);
                feels = $"{subcharter.OperatorName} has set off: it can't be cancelled now";
            }
            else if (trip.IsJetCardCall)
            {
                operatorStep = "A jet card's call: hand it to an operator instead";
                feels = "the holder's to call off, not the company's";
            }
            else if (subcharter is not null)
            {
                // Calling a sold job back costs a share of its quote, by the hours left to departure.
                var fee = Subcharters.RecallFee(subcharter.Quote, Math.Max(0, (TripRules.DepartsUtc(trip) - now).TotalHours), _money.Penalties);
                if (fee > 0)
                {
                    legCost += fee;
                    feels = $"{feels}, and {subcharter.OperatorName} keeps {Usd.Text(fee)} of its quote";
                }
            }
            // A sold-off flight is in its operator's hands; otherwise a trip in hand or a plane
            // in the air holds back every booking.
            var locked = operatorPaying is not null ? $"{operatorPaying} is flying it for you." : peopled.Count switch
            {
                > 0 => "Finish your trip in hand first. Or send it back to bookings (Trip page).",
                _ => ownPlane is not null ? $"{ownPlane} is flying: land and park first." : null,
            };
            string? hint = null;
            // The plane placed elsewhere than the first leg flies over empty first, leaving earlier by that leg's hours.
            BookingEmptyLeg? away = null;
            var departs = TripRules.DepartsUtc(trip);
            // A plane already at the origin, or a distance that comes back null, gives no hint and
            // no empty leg.
            if (own is not null && own.LocationIcao != trip.OriginIcao
                && await DistanceNmAsync(own.LocationIcao, trip.OriginIcao, ct) is { } nm)
            {
                hint = FlightCosts.RepositionText(Math.Round(nm), own.LocationIcao, own.Type, _money);
                if (own.Type is { } ownType && FlightCosts.Estimate(Math.Round(nm), ownType, _money) is { } estimate)
                {
                    var (hours, cost) = estimate;
                    // For example, a 14:00 first leg with a 1.5-hour empty leg gives 12:30, which
                    // the first-officer search uses; the row still shows the booked departure.
                    departs = departs.AddHours(-hours);
                    away = new BookingEmptyLeg(own.LocationIcao, Math.Round(nm), Math.Round(hours, 2), cost);
                }
            }
            // The booking's own first officer, when the aircraft calls for one (never on a sandbox).
            var type = own?.Type;
            (string, Guid?, bool)? copilotLine = type is not null && !company.IsSandbox && CrewRules.NeedsFirstOfficer(type) && trip.BookedCaptainId is null
                ? await FoAdvice(board, type, own!.LocationIcao, now, departs, ct) : null;
            // A freelance, sold-off or already crewed booking is not checked for clashes.
            var clash = trip.IsFreelance || operatorPaying is not null || trip.BookedCaptainId is not null ? null : clashOf(trip);
            rows.Add(new BookingView(
                trip,
                kind,
                subcharter?.Registration ?? own?.Registration ?? trip.OperatorAircraftRegistration,
                subcharter?.TypeName ?? own?.Type?.JetCardName ?? trip.OperatorAircraftType,
                TripRules.DepartsUtc(trip),
                MissedUtc(trip),
                legHours,
                legKind,
                legCost,
                feels,
                clash?.Text,
                locked,
                hint,
                copilotLine?.Item1,
                copilotLine?.Item2,
                copilotLine?.Item2 is not null ? own!.LocationIcao : null,
                copilotLine?.Item3 ?? false,
                Itinerary.EndsUtc(trip),
                clash?.WithId,
                away,
                own?.Id,
                await BookingLuggageAsync(trip, own, clientsById, ct),
                operatorPaying,
                operatorStep,
                confirmations.GetValueOrDefault(trip.Id),
                Itinerary.IsMultiLeg(trip) ? LegSchedule.Rows(trip, now, _money.Penalties, _charter.Itineraries.MaxWaitHours) : null));
        }

        // Rows stay in departure order, with one per booked trip of the company.
        return rows;
    }
}
