/*
 * Cancels a booked trip within one database context and returns the settlement. A jet-card call,
 * or a subcharter past its set-off time, ends early with zero amounts. Otherwise the subcharter is
 * released, the refund is settled by contract terms or by rule, and the changes are saved once. A
 * separate helper turns a reason code into the text behind a drawing: an agenda entry's title, the
 * event name, or the first open closure with no source at the origin or destination airport.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;
using BelveRo.Core.Fleet;
using BelveRo.Core.Operators;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.EntityFrameworkCore.Storage;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
namespace BelveRo.Data;

/// <summary>Trips: cancel and close — the settlement figured in Core, booked against the books in Core — and the desk's day.</summary>
public sealed partial class TripService : ITripService
{
    /// <summary>Cancels a booking: per the contract terms where there is one, by the rule otherwise; and releases the subcharter it came off, should it have had one. A booking a subcharter runs can be cancelled until its set-off mark — past it, the operator's notice is returned instead. A jet card's call can't be cancelled.</summary>
    public async Task<TripSettlement> CancelBookingAsync(Guid tripId, CancellationToken ct = default)
    {
        // The whole cancellation runs inside the scope from _game.EnterAsync, which the using
        // block disposes on every return path, the early ones included.
        using (await _game.EnterAsync(ct))
        {
            await using var db = await _saves.CreateDbContextAsync(ct);
            // Only a trip still in Booked status matches, so a trip in any other status, such as
            // one already cancelled, is not found.
            var trip = await db.Trips.Include(t => t.Legs).Include(t => t.Client).SingleOrDefaultAsync(t => t.Id == tripId && t.Status == TripStatus.Booked, ct);
            if (trip is null) return null;
            // Returned before any subcharter lookup or release, so a jet-card call changes nothing
            // through this context.
            if (trip.IsJetCardCall) return new TripSettlement(TripOutcome.Cancelled, 0m, 0m, "A jet card's call: hand it to an operator instead");

            // The row is read without tracking because it only feeds the set-off check. A missing
            // row gives null and skips that check.
            Subcharter? assignment = trip.SubcharterId is { } operatedBy ? await db.Subcharters.AsNoTracking().FirstOrDefaultAsync(s => s.Id == operatedBy, ct) : null;
            // Past the subcharter's set-off mark, the operator's notice is returned instead.
            if (assignment is { Status: SubcharterStatus.Confirmed or SubcharterStatus.Confirmed or SubcharterStatus.Flying } && Now >= assignment.SetsOffUtc)
                return new TripSettlement(TripOutcome.Cancelled, 0m, 0m, SubcharterService.SetOffWords(assignment.OperatorName));
            // Runs for any linked subcharter that did not trigger the set-off return. Missing
            // operator options fall back to a new default instance.
            if (trip.SubcharterId != null) await SubcharterService.ReleaseForCancelAsync(db, trip, null, Now, _money.Penalties, _operators ?? new(), false, ct);
            TripSettlement settlement;
            // The contract path also needs the contract options, so a contract trip without it is settled by
            // the rule path below.
            if (trip.IsContract && _contractRules != null)
                settlement = await SettleContractTripAsync(db, trip, ContractTrips.Cancelled(trip, Now, _contractRules, _money, _reputation), ct);
            else
            {
                settlement = TripRules.Cancel(trip, Now, _money);
                // The rule result is booked against this same context before the single save.
                await SettleAsync(db, trip, settlement, null, false, null, ct);
            }
            // The changes tracked on this context by the release and by the booking are written
            // here in one call.
            await db.SaveChangesAsync(ct);
            _log.LogInformation("Booking {Route} cancelled: {Note}", Itinerary.Route(trip), settlement.Note);
            return settlement;
        }
    }

    /// <summary>Why a booking draws one — the dropped agenda entry's title, the moved event's name, or a current closure at either airport; else nothing.</summary>
    private async Task<string?> DrawingReasonAsync(SaveDbContext db, Trip trip, string? reason, CancellationToken ct) => reason switch
    {
        "dropped-date" when trip.AgendaEntryId is { } agendaId
            => await db.ClientAgendaEntries.AsNoTracking().Where(e => e.Id == agendaId).Select(e => e.Title).FirstOrDefaultAsync(ct),
        "event-moved" => trip.EventName,
        "closure" => await db.AirportDisruptions.AsNoTracking()
            .Where(d => d.EndedUtc == null && d.Source == null && (d.AirportIcao == trip.OriginIcao || d.AirportIcao == trip.DestinationIcao))
            .Select(d => new { d.AirportIcao, d.ExpectedEndUtc })
            .FirstOrDefaultAsync(ct) is { } closure
            ? $"{closure.AirportIcao} closed through {closure.ExpectedEndUtc.ToString("dddd", System.Globalization.CultureInfo.InvariantCulture)}"
            : null,
        _ => null,
    };
}
