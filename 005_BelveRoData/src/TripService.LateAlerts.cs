/*
 * Builds a client's rapport record, the late card for a trip, move-ask odds and the list of
 * late-stop alerts, all for one company. Both public methods return nothing when _contacts is null or
 * LateOn is false; otherwise each opens its own context from _saves and disposes it at the end.
 * Alerts come from forecasting every candidate trip in one shared ForecastPass, in-progress trips
 * first, so scheduled trips are forecast after the in-hand trip's stops are known. A move ask
 * first looks for a blocker, and only when there is none does it compute the odds of acceptance.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging; namespace BelveRo.Data;
public sealed partial class TripService : ITripService
{
    /// <summary>The rapport record of a client and their firm's travellers with a company:
    /// judged replies and settled trips, newest first.</summary>
    internal static async Task<List<RapportEntry>> RapportRecordAsync(SaveDbContext db,
        Client client, Guid? firmId, Guid companyId, int window, CancellationToken ct)
    {
        // With a firm, every client of that firm counts as a traveller; without one the list
        // starts empty.
        var travellers = firmId is Guid firm ? await db.Clients.AsNoTracking()
            .Where(c => c.FirmId == firm).Select(c => c.Id).ToListAsync(ct) : [];
        // The client is always included, even outside the firm, so the later queries never run on
        // an empty list, and Contains stops a duplicate.
        if (!travellers.Contains(client.Id)) travellers.Add(client.Id);
        // Only judged replies sent to the assistant count, never gestures, taking the newest up to
        // window; with window 20 at most 20 replies are read.
        var replies = await db.ClientContacts.AsNoTracking()
            .Where(c => c.CompanyId == companyId && c.ToAssistant && travellers.Contains(c.ClientId)
                 && c.Result != null && c.Kind != "gesture")
            .OrderByDescending(c => c.SentUtc).Take(window).ToListAsync(ct);
        // An unjudged timestamp falls back to the time the reply was sent.
        var record = new List<RapportEntry>(replies.Select(c => new RapportEntry(
            c.JudgedUtc ?? c.SentUtc, Rapport.PointsOf(c), c.Kind)));
        // Settled trips of these travellers; a trip whose lateness was told counts as told.
        var theirs = travellers.Select(id => (Guid?)id).ToList();
        // Trips are capped at window on their own, so the record can hold up to twice window
        // entries.
        var trips = await db.Trips.AsNoTracking()
            .Where(t => theirs.Contains(t.ClientId) && t.CompanyId == companyId && t.SettledUtc != null)
            .OrderByDescending(t => t.SettledUtc).Take(window).ToListAsync(ct);
        var ids = trips.Select(t => t.Id).ToList();
        // The query is skipped when there are no trips, and the result becomes a set of trip ids
        // that got a "late" contact.
        var told = trips.Count == 0 ? [] : (await db.ClientContacts.AsNoTracking()
            .Where(c => c.CompanyId == companyId && c.Kind == "late"
                     && ids.Contains(c.TripId!.Value)).Select(c => c.TripId!.Value).ToListAsync(ct)).ToHashSet();
        // Trip entries worth zero points are dropped, while reply entries are kept whatever their
        // points.
        record.AddRange(trips.Select(t => new RapportEntry(t.SettledUtc!.Value,
                Rapport.PointsOf(t, told.Contains(t.Id)), "trip")).Where(e => e.Points != 0));
        return record;
    }

    public async Task<LateCard?> LateCardAsync(Guid? tripId = null, CancellationToken ct = default)
    {
        if (!(_contacts?.LateOn ?? false)) return null;
        await using var db = await _saves.CreateDbContextAsync(ct);
        // With an id, the trip is loaded with its legs and client; without one, the first trip
        // from ActiveQuery is used.
        var trip = tripId is Guid id
            ? await db.Trips.Include(t => t.Legs).Include(t => t.Client).FirstOrDefaultAsync(t => t.Id == id, ct)
            : await ActiveQuery(db).FirstOrDefaultAsync(ct);
        return trip is null ? null : await LateCardAsync(db, trip, ct);
    }

    /// <summary>Whether a move can be asked of the client for a late stop:
    /// the reason it is blocked, or the odds that they accept.</summary>
    private async Task<(string? Blocked, double Chance)> MoveAskAsync(SaveDbContext db,
        Trip trip, StopForecast late, DateTime announcedUtc, Client? client, Guid companyId,
        double rapportPoints, CancellationToken ct)
    {
        var mt = LateOptions.MoveTime;
        var entry = trip.AgendaEntryId is Guid eid
            ? await db.ClientAgendaEntries.AsNoTracking().FirstOrDefaultAsync(e => e.Id == eid, ct) : null;
        // A must-go entry reaches the importance threshold, which is 3 when _lifeRules is null.
        bool mustGo = entry is not null && entry.Importance >= (_lifeRules?.LifeEvents.MustGoImportance ?? 3);
        // A blocker short-circuits with a chance of 0, so loyalty and ask history are read only
        // for asks that are not blocked.
        var blocked = LateNotices.MoveBlocker(trip, late, announcedUtc, Now, mustGo, mt);
        if (blocked is not null) return (blocked, 0);
        // Loyalty is 0 when there is no client or no relation row.
        var loyalty = client is null ? 0.0
            : (await db.ClientRelations.AsNoTracking().FirstOrDefaultAsync(
                r => r.ClientId == client.Id && r.CompanyId == companyId, ct))?.Loyalty ?? 0.0;
        // asked is true when any move answer from this client to this company was sent within the
        // last RecentAskDays days.
        var since = Now.AddDays(-mt.RecentAskDays);
        bool asked = client is not null && await db.ClientContacts.AnyAsync(
            c => c.ClientId == client.Id && c.CompanyId == companyId && c.MoveAnswer != null
                 && c.SentUtc >= since, ct);
        // Without a client, punctuality defaults to 0.77, and a rigid date means an agenda entry
        // with FlexDays of 0 or less.
        return (null, LateNotices.MoveOdds(
            LateNotices.Lead(Now, late.DueUtc), loyalty, Impatient(client),
            client?.Profile.Punctuality ?? 0.77,
            entry is not null && entry.FlexDays <= 0, asked, rapportPoints, mt));
    }

    /// <summary>
    /// A missing stop becomes 1, and the announced time falls back to the sent time; the last flag
    /// is true only when the notice is unjudged and has no updates.
    /// </summary>
    private static LateNoticeView View(ClientContact n, LateNoticeOptions o) => new(n.Id,
        Math.Max(1, n.Stop), n.AirportIcao ?? "", n.SentUtc, n.AnnouncedUtc ?? n.SentUtc, n.ToName,
        n.Remedy, n.RemedyUsd, n.SharePercent, LateNotices.Band(n.LeadMinutes, o).Name, n.Reply,
        n.Result, n.Line, n.Result is null && n.Updates < 1, n.MoveAnswer);

    /// <summary>Whether the client has the gourmand trait.</summary>
    private bool Gourmand(Client? client) =>
        client is not null && _traitRules is { Enabled: true }
        && ClientTraits.Of(client.Id, _traitRules).Any(x => x.Key == "gourmand");

    /// <summary>Whether the client has the impatient trait.</summary>
    private bool Impatient(Client? client) =>
        client is not null && _traitRules is { Enabled: true }
        && ClientTraits.Of(client.Id, _traitRules).Any(x => x.Key == "impatient");

    /// <summary>The latest occupied, uncancelled leg for <paramref name="stop"/>.</summary>
    private static TripLeg? LegForStop(Trip trip, int stop) => trip.Legs
        .Where(l => l.IsOccupied && l.Stop == stop && l.Status != LegStatus.Voided)
        .OrderByDescending(l => l.Sequence).FirstOrDefault();

    public async Task<IReadOnlyList<LateAlert>> LateAlertsAsync(CancellationToken ct = default)
    {
        if (!(_contacts?.LateOn ?? false)) return [];
        await using var db = await _saves.CreateDbContextAsync(ct);
        var o = LateOptions;
        var alerts = new List<LateAlert>();
        var trips = await ForecastTripsAsync(db, ct);
        // told holds (trip, stop) pairs that were already announced, matched against each trip's
        // first late stop.
        var told = await FollowedUpAsync(trips, db, ct);
        foreach (var (trip, stops) in await ForecastAllAsync(db, trips, ct))
        {
            // Each trip gives at most one alert, for its first late stop, and trips with no late
            // stop are skipped.
            var late = LateForecast.FirstLate(stops);
            if (late is null) continue;
            var wasTold = told.Contains((trip.Id, late.Stop));
            // A prompt needs an untold, non-crew stop at least PromptFromMinutes late; with 15
            // set, an untold stop 20 minutes late prompts and one 10 minutes late does not.
            alerts.Add(new LateAlert(
                trip.Id, late.Stop, late.ToIcao, late.MinutesLate, wasTold, trip.ClientName,
                LateNotices.DefaultTime(late, o), late.Cause, LateNotices.Band(LateNotices.Lead(Now, late.DueUtc), o).Name,
                trip.IsCrewTrip, !wasTold && !trip.IsCrewTrip && late.MinutesLate >= o.PromptFromMinutes));
        }
        return alerts;
    }

    /// <summary>Forecasts each trip in one pass, the in-progress trip first,
    /// and keeps the in-hand trip's stops on the pass.</summary>
    private async Task<List<(Trip Trip, IReadOnlyList<StopForecast> Stops)>> ForecastAllAsync(
        SaveDbContext db, IReadOnlyList<Trip> trips, CancellationToken ct)
    {
        var pass = new ForecastPass();
        var all = new List<(Trip, IReadOnlyList<StopForecast>)>();
        // In-progress trips sort first so that pass.InHand is set before any scheduled trip is
        // forecast.
        foreach (var trip in trips.OrderBy(t => t.Status == TripStatus.Accepted ? 0 : 1))
        {
            var stops = await ForecastAsync(db, trip, ct, pass);
            // Crew trips never become the in-hand trip, and with several in-progress trips the
            // last one wins.
            if (trip.Status == TripStatus.Accepted && !trip.IsCrewTrip)
            { pass.InHand = trip; pass.InHandRead = true; pass.InHandStops = stops; }
            all.Add((trip, stops));
        }
        return all;
    }

    /// <summary>The trips to forecast: in progress, or scheduled to depart
    /// within the forecast horizon.</summary>
    private async Task<List<Trip>> ForecastTripsAsync(SaveDbContext db, CancellationToken ct)
    {
        var until = Now.AddHours(LateOptions.ForecastHours);
        var inWindow = await db.Trips
            .Include(t => t.Legs).Include(t => t.Client)
            .Where(t => t.CompanyId != null &&
                (t.Status == TripStatus.Accepted ||
                 (t.Status == TripStatus.Booked && t.DepartureWindowStartUtc <= until)))
            .ToListAsync(ct);
        inWindow = inWindow.Where(LateForecast.Forecasts).ToList();
        return inWindow.Where(t => t.Status == TripStatus.Accepted || TripRules.DepartsUtc(t) <= until).ToList();
    }

    /// <summary>
    /// Without a ScopeCompanyId, a company is found only when exactly one exists; Take(2) is enough
    /// to tell one company from many, and both zero and two or more give null.
    /// </summary>
    private static async Task<Guid?> ScopedCompanyAsync(SaveDbContext db, CancellationToken ct)
        => db.ScopeCompanyId ?? (await db.Companies.AsNoTracking().Select(c => c.Id).Take(2).ToListAsync(ct)
            is [Guid one] ? one : null);
}
