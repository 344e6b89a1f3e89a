/*
 * Judges a trip's one unjudged confirmation contact and writes the verdict, loyalty and client
 * line onto that contact. Trips whose settlement outcome is not booked, grounded or cancelled are
 * marked set-aside. Otherwise the last flight's aircraft registration, the sheet leg's arrival
 * point and the announcement time go to Confirmations.Judge, and a met cabin wish adds loyalty.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Cabin;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// The trip backbone's workings (<see cref="ITripService"/>).
/// </summary>
public sealed partial class TripService : ITripService
{
    /// <summary>Judging a kept charter's confirmation: forms a confirmed cabin request's wish, and sets
    /// aside a trip that has not reached a booked, grounded or cancelled outcome.</summary>
    /// <returns>The loyalty awarded and the line the client is handed on the confirmation panel
    /// (<see langword="null"/> when none is).</returns>
    public async Task<(double Loyalty, string? Line)> ConfirmAsync(
        SaveDbContext db, Trip trip, TripSettlement s, FlightLog? lastFlight, CancellationToken ct)
    {
        // Only a contact with no Result qualifies, so a confirmation already judged or set aside
        // is never picked again.
        var contact = await db.ClientContacts
            .FirstOrDefaultAsync(x => x.TripId == trip.Id && x.Kind == "confirm"
                                                          && x.Result == null, ct);
        if (contact is null) { return (Loyalty: 0, Line: null); }

        var sheet = Sheet(contact);
        if (sheet is null) { return (Loyalty: 0, Line: null); }

        var options = this.ConfirmOptions;
        if (s.Outcome is not (TripOutcome.None or TripOutcome.Stranded or TripOutcome.Cancelled))
        {
            // Setting Result keeps the query above from returning this contact on a later call,
            // while loyalty stays zero.
            contact.Result = "set-aside";
            contact.JudgedUtc = this.Now;
            return (Loyalty: 0, Line: null);
        }

        string? registration = lastFlight is null ? null : await db.Aircraft.AsNoTracking()
            .Where(a => a.Id == lastFlight.AircraftId).Select(a => a.Registration).FirstOrDefaultAsync(ct);
        string? landed = SheetLeg(trip)?.ArrivalFboId;
        // Searches only tracked entities, so an announce contact not loaded into this context
        // yields a null announcement time.
        var announced = db.ClientContacts.Local.FirstOrDefault(x =>
            x.TripId == trip.Id && x.Kind == "late")?.AnnouncedUtc;

        var result = Confirmations.Judge(sheet, registration, landed, trip.FirstBlockOutUtc, announced, options);
        // Every result other than "kept" earns ChangedLoyalty.
        double loyalty = result == "kept" ? options.ConfirmLoyalty : options.ChangedLoyalty;

        var wish = sheet.Wish;
        // The bonus needs a parsable wish, a cabin request service and a Met answer, giving
        // ConfirmLoyalty plus WishMetLoyalty on a kept trip.
        if (wish is not null
            && BelveRo.Core.Cabin.CabinRequests.TryParse(wish, out var request)
            && _cabins is not null
            && await _cabins.WishAsync(db, trip, request, ct) is RequestResult.Met)
        {
            loyalty += options.WishMetLoyalty;
        }

        // Built after the bonus, so the line carries the total loyalty.
        string? line = Confirmations.Line(result, contact.ToName, sheet, loyalty);
        contact.Result = result;
        contact.Loyalty = loyalty;
        contact.JudgedUtc = this.Now;
        contact.UpdatedUtc = this.Now;
        contact.Line = line;
        return (loyalty, line);
    }
}
