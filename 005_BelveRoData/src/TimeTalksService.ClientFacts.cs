/*
 * Gathers, for one trip, the client facts the time-talks gate weighs before a new departure time
 * is agreed, and packs them into a single TalkClient. Everything is read with no tracking. Client
 * sensitivity, loyalty, firm preference and recent agreements come first. Then comes whether the
 * trip's own agenda entry forces it to go. Last come the nearest committed trips and agenda dates
 * either side of the trip, which give a latest-before bound and an earliest-after bound.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>
/// Reads what the time-talks gate reasons over out of the database. The world time comes in as
/// `now`; the patience and cooldown windows are measured back from it.
/// </summary>
public sealed partial class TimeTalksService : ITimeTalksService
{
    /// <summary>
    /// Every read is scoped to companyId except the other-trips query, which ignores the "Company"
    /// filter. An unknown client still gets a result built from defaults.
    /// </summary>
    public async Task<TalkClient> ForTripAsync(Guid companyId, Trip trip, SaveDbContext db, CancellationToken ct, DateTime now)
    {
        // A trip without a ClientId has no client, so everything keyed on the client below falls
        // back.
        BelveRo.Core.Domain.Client? client = trip.ClientId is { } id
            ? await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == id, ct)
            : null;

        // The configured mean sensitivity applies unless a known client's own traits replace it.
        double sensitivity = _clientMoney is { MeanSensitivity: > 0 and < 1 }
            ? _clientMoney.MeanSensitivity
            : 0.4;
        if (client is not null)
        {
            (int, double Average)? traits = ClientMoney.Traits(client, _clientMoney);
            // A client whose traits resolve replaces the configured or 0.4 default with their own
            // average.
            if (traits is { } t) sensitivity = t.Average;
        }

        // Unknown clients start with zero standing.
        double standing = client is null ? 0 : await ClientRelations.LoyaltyAsync(db, client.Id, companyId, ct);

        // A client whose firm prefers this company counts as a colleague.
        Guid? firmId = client?.FirmId;
        bool colleagues = firmId is { } f && await db.Firms.AsNoTracking()
            .AnyAsync(x => x.Id == f && x.PreferredCompanyId == companyId, ct);

        DateTime patience = now.AddDays(-_options.PatienceDays);
        DateTime cooldown = now.AddDays(-_options.FavourCooldownDays);
        // One query must serve both windows, so it reaches back to the older bound: with 30
        // patience days and 14 cooldown days, since is now minus 30 days.
        DateTime since = patience < cooldown ? patience : cooldown;

        // Without a client, only clientless agreements made on this very trip are counted.
        List<TimeAgreement> agreements = client is not null
            ? await db.TimeAgreements.AsNoTracking()
                .Where(a => a.ClientId == client.Id && a.CompanyId == companyId && a.CreatedUtc >= since).ToListAsync(ct)
            : await db.TimeAgreements.AsNoTracking()
                .Where(a => a.TripId == trip.Id && a.ClientId == null && a.CompanyId == companyId && a.CreatedUtc >= since).ToListAsync(ct);

        IEnumerable<TimeAgreement> yours = agreements.Where(a => a.Concession != TimeAgreement.Favour && a.CreatedUtc >= patience);
        // Non-rebook agreements share DateTime.MinValue, so several on one trip count once, while
        // each rebook counts apart: two confirmations plus rebooks at t1 and t2 on trip A give 3.
        int promises = yours.Select(a => (a.TripId, Rebook: a.Kind == "rebook" ? a.CreatedUtc : DateTime.MinValue)).Distinct().Count();
        // Only favours owed to this same company strain the talks.
        bool verbalStrain = agreements.Any(a => a.Concession == TimeAgreement.Favour && a.CompanyId == companyId && a.CreatedUtc >= cooldown);

        // A move asked for THIS trip cannot be the one that breaks it.
        ClientAgendaEntry? entry = trip.AgendaEntryId is { } eid
            ? await db.ClientAgendaEntries.AsNoTracking().FirstOrDefaultAsync(e => e.Id == eid, ct)
            : null;
        // Importance 3 is the must-go threshold when no life-event settings are loaded.
        bool mustGo = ClientLifeEvents.MustGo(trip, entry?.Importance, _lives?.LifeEvents.MustGoImportance ?? 3);
        // An entry with zero or negative flex days pins the date.
        string? tripCap = entry is { FlexDays: <= 0 } ? "A fixed date of theirs: it can't move" : null;

        DateTime? deadline = null, offDate = null;
        if (client is not null)
        {
            // A timetable: keep this trip clear of their other coloured dates. The entry that asked
            // for THIS trip (mustGo above) must not count against it, its own departure would break
            // the nearest-date rule and refuse the very trip that fits only after it.
            DateTime start = TripRules.DepartsUtc(trip), end = Itinerary.EndsUtc(trip);
            // Dates need 12 hours between them unless the agenda settings say otherwise.
            TimeSpan gap = TimeSpan.FromHours(_lives?.Agenda.MinHoursBetweenDates ?? 12);

            // Trips that return from this one are left out, as are contract trips not tied to an
            // agenda entry. The projection loads only the fields the departure and end
            // calculations read.
            List<Trip> others = await db.Trips.IgnoreQueryFilters(["Company"]).AsNoTracking()
                .Where(t => t.ClientId == client.Id && t.Id != trip.Id
                    && (t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted || t.Status == TripStatus.Completed)
                    && (t.ReturnOfTripId == null || t.ReturnOfTripId != trip.Id)
                    && (t.ContractId == null || t.AgendaEntryId != null))
                .Select(t => new Trip { Id = t.Id, Status = t.Status, ClientId = t.ClientId, OriginIcao = t.OriginIcao,
                    DestinationIcao = t.DestinationIcao, DepartureWindowStartUtc = t.DepartureWindowStartUtc,
                    DepartureWindowEndUtc = t.DepartureWindowEndUtc, DeadlineUtc = t.DeadlineUtc,
                    EstimatedBlockHours = t.EstimatedBlockHours, DistanceNm = t.DistanceNm, ItineraryJson = t.ItineraryJson })
                .ToListAsync(ct);
            foreach (Trip other in others)
            {
                DateTime odep = TripRules.DepartsUtc(other), oend = Itinerary.EndsUtc(other);
                // The latest earlier finish becomes the deadline, and the soonest later departure
                // becomes the off date; a trip overlapping this one moves neither.
                if (oend <= start) deadline = Later(deadline, oend);
                else if (odep >= end) offDate = Earlier(offDate, odep);
            }

            // Only agenda dates within 30 days either side are considered, and this trip's own
            // entry is excluded.
            List<DateTime> dated = await db.ClientAgendaEntries.AsNoTracking()
                .Where(e => e.ClientId == client.Id && e.Id != trip.AgendaEntryId
                    && e.Status != AgendaStatus.FlownElsewhere && e.Status != AgendaStatus.Dropped
                    && e.StartUtc > start.AddDays(-30) && e.StartUtc < end.AddDays(30))
                .Select(e => e.StartUtc).ToListAsync(ct);
            foreach (DateTime d in dated)
            {
                // An agenda date at or before departure pushes the deadline to that date plus the
                // gap (10:00 with 12 hours gives 22:00). A date after the end pulls the off date
                // back by the gap. Dates inside the trip count for neither.
                if (d <= start) deadline = Later(deadline, d + gap);
                else if (d >= end) offDate = Earlier(offDate, d - gap);
            }
        }

        // A missing or zero punctuality falls back to the configured reference, and an unknown
        // client gets an empty archetype.
        return new TalkClient(
            client?.ArchetypeId ?? "",
            client?.Profile is { Punctuality: > 0 } p ? p.Punctuality : _options.PunctualityReference,
            sensitivity, standing, colleagues,
            promises, verbalStrain,
            entry?.FlexDays, mustGo, deadline, offDate, tripCap);
    }
}
