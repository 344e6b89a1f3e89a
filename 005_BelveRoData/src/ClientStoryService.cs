/*
 * Posts capped news items about charter clients through the newswire, and raises a client's
 * loyalty when approval is shared. Each cap counts saved news items across every company, since
 * the "Company" query filter is ignored, plus items still pending as Added in the change tracker,
 * so several posts in one unsaved batch still respect the limits. ShareNoticeAsync and
 * ShareEffectAsync both find their client through ClientOfFlightAsync. Loyalty is written only
 * after the newswire accepts the share post.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.News;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

/// <summary>
/// The client stories that earn their own time — the world noticing, inside the caps: at
/// most <c>MaxPerDay</c> a day and <c>MaxPerEvent</c> per event.
/// </summary>
public sealed class ClientStoryService(
    Newswire newswire, ReputationOptions reputation, TimeProvider time, ILogger<ClientStoryService> logger)
{
    /// <summary>
    /// Each kind string also opens its items' keys, and the per-event arrival count relies on
    /// arrival keys starting with this kind, the event id and a colon.
    /// </summary>
    public const string ArrivalKind = "client.arrival";
    /// <summary>A company client's sharing, as news.</summary>
    public const string SharedKind = "client.shared";
    public const string WordKind = "client.word";

    /// <summary>
    /// Posts a public word-of-mouth item for a trip, up to <c>PublicPerDay</c> a day.
    /// True if the item was posted.
    /// </summary>
    public async Task<bool> PostWordAsync(
        SaveDbContext db, Trip trip, NotableKind kind, string client, string? company,
        WordOfMouthOptions o, CancellationToken ct = default)
    {
        // A None kind or a daily cap of zero or less posts nothing.
        if (kind == NotableKind.None || o.PublicPerDay <= 0) return false;
        // UTC midnight of the current time, so items stamped at or after it count toward today's
        // cap.
        var day = time.GetUtcNow().UtcDateTime.Date;
        var posted = await db.NewsItems.IgnoreQueryFilters(["Company"]).CountAsync(n => n.Kind == WordKind && n.AtUtc >= day, ct);
        // The saved count plus pending word items. For example, with PublicPerDay 3, two saved and
        // one pending give 3, and nothing is posted.
        if (Count(db, n => n.Kind == WordKind && n.AtUtc >= day, posted) >= o.PublicPerDay) return false;
        var line = WordOfMouth.PublicLine(kind, client, company, trip);
        // Departure items go to the origin airport and every other kind to the destination.
        var origin = kind == NotableKind.Departure ? trip.OriginIcao : trip.DestinationIcao;
        // An empty RegionId is passed as null. The key holds the trip id in N format, which is 32
        // hex digits with no hyphens.
        var post = NewsPost.Airport(origin,
            string.IsNullOrEmpty(trip.RegionId) ? null : trip.RegionId, WordKind, line,
            $"{WordKind}:{trip.Id:N}") with { Weight = o.PublicWeight };
        var added = await newswire.PostAsync(db, post, ct);
        if (added)
            logger.LogInformation("Word of mouth, public: {Line}", line);
        return added;
    }

    private ClientStoriesOptions Options => newswire.Options.ClientStories;

    public Discretion DiscretionOf(Client client) => ClientStories.DiscretionOf(client.Id, client.Group, Options);
    public Discretion DiscretionOf(Firm firm) => Firms.DiscretionOf(firm, Options);

    /// <summary>
    /// Posts the arrival note for a landed event leg's passenger client, if the edition tells it and the
    /// caps allow. True if a note was posted.
    /// </summary>
    public async Task<bool> PostArrivalAsync(
        SaveDbContext db, Trip trip, Client client, string? flownBy, CancellationToken ct = default)
    {
        var o = Options;
        // The edition must be on, the trip must carry a non-empty event id, and the event tier
        // must meet MinEventTier.
        if (!o.Enabled || trip.EventId is not { Length: > 0 } eventId
            || !ClientStories.Notable(trip.EventTier, o.MinEventTier)) return false;
        // Only clients whose discretion is exactly Normal get an arrival note. Trips with no
        // passengers are left out as well.
        if (trip.IsFerry || trip.IsFreelance || trip.Pax <= 0
            || DiscretionOf(client) != Discretion.Neutral)
            return false; // ferries and operated flights aren't what passengers notice; quiet people neither

        var day = time.GetUtcNow().UtcDateTime.Date;
        // The trailing colon keeps an event id such as "ab" from matching the keys of an event
        // "abc".
        var prefix = $"{ArrivalKind}:{eventId}:";

        // Saved and pending arrivals for this event, across all companies and all days.
        var forEvent = Count(db, n => n.Key.StartsWith(prefix),
            await db.NewsItems.IgnoreQueryFilters(["Company"]).CountAsync(n => n.Key.StartsWith(prefix), ct));
        var forDay = Count(db, n => n.Kind == ArrivalKind && n.AtUtc >= day,
            await db.NewsItems.IgnoreQueryFilters(["Company"]).CountAsync(n => n.Kind == ArrivalKind && n.AtUtc >= day, ct));
        // Math.Max turns a negative cap into zero, which blocks every post. For example,
        // MaxPerEvent -1 becomes 0, and a count of 0 is already at the cap.
        if (forEvent >= Math.Max(0, o.MaxPerEvent) || forDay >= Math.Max(0, o.MaxPerDay)) return false;

        // The trip's client company is preferred over the client's own, and a missing event name
        // reads as "the event".
        var line = ClientStories.ArrivalLine(client.Name, trip.ClientCompany ?? client.Company,
            trip.DestinationIcao, trip.EventName ?? "the event", flownBy);
        var post = NewsPost.Airport(trip.DestinationIcao, null, ArrivalKind, line,
            $"{prefix}{client.Id:N}") with { Weight = o.Weight };
        var added = await newswire.PostAsync(db, post, ct);
        if (added)
            logger.LogInformation("{Client} is in the news: {Line}", client.Name, line);
        return added;
    }

    /// <summary>Whether the edition's client stories are on — the flight-logging pass's gate for the share nudge.</summary>
    public bool StoriesOn => Options.Enabled;

    /// <summary>The <paramref name="saved"/> count plus the entries in the pending batch that <paramref name="added"/> catches.</summary>
    private static int Count(SaveDbContext db, Func<NewsItem, bool> added, int saved) =>
        saved + db.ChangeTracker.Entries<NewsItem>().Count(e => e.State == EntityState.Added && added(e.Entity));

    /// <summary>The charter client a logged flight flew for, with its relationship — null when the flight carries no client.</summary>
    private static async Task<(Client Client, ClientRelation Relation)?> ClientOfFlightAsync(
        SaveDbContext db, FlightLog log, CancellationToken ct)
    {
        // Loads the client with the trip that has a leg pointing at this log within the log's
        // company.
        var trip = await db.Trips.Include(t => t.Client)
            .FirstOrDefaultAsync(t => t.CompanyId == log.CompanyId && t.Legs.Any(l => l.FlightLogId == log.Id), ct);
        var client = trip?.Client;
        // A non-null client means the trip was found.
        if (client is null || trip!.IsFerry || trip.IsFreelance || trip.Pax <= 0) return null;
        // The tracked relation is checked before the database query, so a relation changed earlier
        // in this unsaved batch is the one used.
        var relation = db.ClientRelations.Local.FirstOrDefault(r => r.ClientId == client.Id && r.CompanyId == log.CompanyId)
            ?? await db.ClientRelations.FirstOrDefaultAsync(r => r.ClientId == client.Id && r.CompanyId == log.CompanyId, ct);
        // A missing relation, or one with no trips flown, counts as no client.
        return relation is { TripsFlown: > 0 } ? (client, relation) : null;
    }

    /// <summary>
    /// The share nudge's client notice for the client a logged flight flew for. Null when the stories
    /// are off or the flight carries no client.
    /// </summary>
    public async Task<string?> ShareNoticeAsync(SaveDbContext db, FlightLog log, CancellationToken ct = default)
    {
        if (!Options.Enabled || await ClientOfFlightAsync(db, log, ct) is not (var client, _)) return null;
        return ClientStories.ShareNotice(client.Name, DiscretionOf(client), Options);
    }

    /// <summary>
    /// The discretion the card shows beside a client's name — null where the stories are off.
    /// </summary>
    public string? CardDiscretion(Client client) =>
        !Options.Enabled ? null : ClientStories.DiscretionName(DiscretionOf(client));

    /// <summary>
    /// The share nudge's client effect: the relationship rises by the client's share loyalty, with a
    /// company story of the sharing. Nothing when the stories are off, the flight carries no client
    /// or the share loyalty is zero.
    /// </summary>
    public async Task ShareEffectAsync(SaveDbContext db, FlightLog log, CancellationToken ct = default)
    {
        var o = Options;
        if (!o.Enabled || await ClientOfFlightAsync(db, log, ct) is not (var client, var relation)) return;
        var discretion = DiscretionOf(client);
        // The loyalty step depends on the client's discretion. A zero step posts nothing and
        // changes nothing.
        var loyalty = ClientStories.ShareLoyalty(discretion, o);
        if (loyalty == 0) return; // nothing to pass on
        // Route text such as "EGLL-LFPB", built from the log's departure and arrival codes.
        var route = log.DepartureIcao + "-" + log.ArrivalIcao;
        var before = relation.Loyalty;
        // The new loyalty comes from ReputationRules.Move with the reputation gain bands. The
        // story quotes the actual change, rounded to two decimals, rather than the requested step.
        var after = ReputationRules.Move(before, loyalty, reputation.GainBands);
        // A company item with a fixed weight of 40, keyed per company and flight log.
        var post = NewsPost.Company(log.CompanyId, SharedKind,
            ClientStories.ShareLine(client.Name, discretion, route, Math.Round(after - before, 2)),
            $"{SharedKind}:{log.CompanyId:N}:{log.Id:N}") with { Weight = 40 };
        // If the newswire declines the post, the relationship stays as it was.
        if (!await newswire.PostAsync(db, post, ct)) return;
        relation.Loyalty = after;
    }
}
