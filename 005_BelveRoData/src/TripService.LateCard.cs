/*
 * Assembles the late-arrival card for one trip by forecasting its stops, finding the first late
 * one, and collecting what has already been told to the client about it. Earlier "late" notices
 * decide who the card addresses; when there are none, TellAsync picks the contact. The first late
 * stop then drives the notice lead and band, the remedy list, the first-departure no-show clock,
 * and the reaction asked about a proposed new time.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    /// <summary>
    /// The captain's board for a trip that is running late, or `null` when it is not
    /// on course to be: the forecast is worked out fresh here, never cached, so the
    /// board and the flight detail keep no separate count of where the aircraft is.
    /// </summary>
    public async Task<LateCard?> LateCardAsync(
        SaveDbContext db, Trip trip, CancellationToken ct)
    {
        // The card exists only for a trip that is forecast late and belongs to a company; every
        // other trip gets null.
        if (!LateForecast.Forecasts(trip) || trip.CompanyId is not Guid companyId) return null;
        var o = LateOptions;
        var now = Now;
        // The loaded navigation is used first, then a lookup by id; a trip without a ClientId goes
        // on with a null client.
        var client = trip.Client ?? (trip.ClientId is Guid id
            ? await db.Clients.FindAsync([id], ct)
            : null);
        var stops = await ForecastAsync(db, trip, ct);
        var late = LateForecast.FirstLate(stops);
        // The last thing actually said: read from the trip's notices rather than
        // counted on the trip, so the card sees who last heard it.
        var contacts = await db.ClientContacts.AsNoTracking()
            .Where(c => c.TripId == trip.Id && c.Kind == "late")
            .OrderBy(c => c.Stop)
            .ToListAsync(ct);
        // Notices are sorted by stop, so this is the one for the furthest stop told, or null if
        // nobody has been told yet.
        var told = contacts.LastOrDefault();
        var (toName, assistant) = told is not null
            ? (told.ToName, told.ToAssistant)
            : await TellAsync(db, client, trip.ClientName, ct);
        var (rapport, points) = await RapportAsync(db, client, toName, assistant, companyId, ct);
        // A crew trip has no captain to note it, so the note is presented as
        // the crew's own.
        var noted = trip.IsCrewTrip ? "crew" : trip.Legs.Any(LegProgress.HasLeft) ? "captain" : "dispatch";
        // With no late stop the lead is 0, and the band below is still picked for that zero lead.
        var lead = late is null ? 0 : LateNotices.Lead(now, late.DueUtc);
        var band = LateNotices.Band(lead, o);
        var gourmand = Gourmand(client);
        // When cabin services are off, the card says why instead of going quiet.
        // And only through a leg that exists: a late forecast may name a stop
        // past the last leg, and that stop is booked on nothing.
        IReadOnlyList<RemedyStatus> remedies = Array.Empty<RemedyStatus>();
        if (late is not null)
        {
            var leg = LegForStop(trip, late.Stop);
            // Quotes are fetched only when the late stop has a leg and _cabins is set; otherwise every
            // price is null and nothing counts as booked.
            var quotes = leg is not null && _cabins is not null
                ? await _cabins.RemedyQuotesAsync(db, trip, leg, ct)
                : new RemedyQuotes(null, false, null, false);
            // With no leg for the stop, one is built from the trip's origin to the late stop's
            // airport and marked occupied, so remedies can still be listed.
            var remedyLeg = leg ?? new TripLeg
            {
                FromIcao = trip.OriginIcao, ToIcao = late.ToIcao,
                Stop = late.Stop, IsOccupied = true,
            };
            // The reason for having no booking service is BookingServicesWait when there is no
            // leg, the "off in this world" text when _cabins is null, and null when quotes were
            // fetched.
            remedies = LateNotices.Remedies(
                    trip, late, remedyLeg,
                    quotes.CateringUsd, quotes.CarUsd, quotes.CateringAtTop, gourmand,
                    quotes.CarBooked, o,
                    servicesBlocked: leg is null ? BookingServicesWait
                        : _cabins is null
                            ? "Cabin services are off in this world."
                            : null)
                .ToList();
        }
        // The first-departure clock, measured the way the rule is written:
        // counted from the aircraft's leaving, at first departure, only while
        // the trip has not taken off (`BelveRo.Core.Trips.TripRules.NoShowLimitUtc`).
        DateTime? noShowLimit = null, noShowMinutes = null;
        // The clock applies only while stop 1 is late, has a departure time, the trip has no
        // block-out, and no occupied leg has left.
        if (late is not null && late.Stop == 1 && late.LeavesUtc is { } noShowFirst
            && trip.FirstBlockOutUtc is null && !trip.Legs.Any(l => l.IsOccupied && LegProgress.HasLeft(l)))
        {
            noShowLimit = TripRules.NoShowLimitUtc(trip, _money.Penalties);
            // The limit is pushed back by how late the departure is forecast: limit 10:30, leaving
            // 10:00 forecast 10:20, gives 10:50.
            noShowMinutes = noShowLimit + (late.ForecastUtc - noShowFirst);
        }
        var tells = contacts.Select(c => View(c, o)).ToList();
        string? toldTwice = null;
        if (late is not null)
        {
            // A notice for this stop with at least one update means the client has heard twice
            // already.
            toldTwice = trip.IsCrewTrip
                ? "The crew's dispatch tells them by itself."
                : contacts.FirstOrDefault(c => c.Stop == late.Stop) is { Updates: >= 1 }
                    ? "They've been told twice already: land by the time you gave them."
                    : null;
        }
        // Both deltas fall back to 0 when _reputation is null or has no "DeliveredLate" entry.
        var loyaltyDelta = _reputation?.LoyaltyDelta.GetValueOrDefault("DeliveredLate") ?? 0;
        var outcomeDelta = _reputation?.OutcomeDelta.GetValueOrDefault("DeliveredLate") ?? 0;
        string? saidEta = null, saidNone = null;
        // The reaction is asked only once: any earlier move response, or the feature being off,
        // skips it.
        if (late is not null && contacts.All(c => c.MoveAnswer is null) && o.MoveTime.Enabled)
        {
            var (miss, minutes) = await MoveAskAsync(db, trip, late,
                LateNotices.DefaultTime(late, o), client, companyId, points, ct);
            // A miss reason replaces the odds word, so at most one of the two is set.
            if (miss is not null) saidNone = miss;
            else saidEta = LateNotices.OddsWord(minutes, o.MoveTime);
        }
        // The default and latest times stay null when nothing is late, and the trip's
        // loading-delayed status is passed as a flag.
        return new LateCard(
            trip.Id, trip.ClientName, trip.ClientId, toName, assistant, rapport,
            points, noted, stops, late, late is null ? null : LateNotices.DefaultTime(late, o),
            lead, band.Name, band.SharePercent, remedies, tells,
            loyaltyDelta, outcomeDelta, toldTwice, saidEta,
            saidNone,
            LateNotices.Share(lead, null, gourmand, points, o),
            noShowLimit, noShowMinutes,
            trip.Status == TripStatus.Accepted,
            late is null ? null : LateNotices.LatestTime(late, o));
    }
}
