/*
 * Produces the parts of a client's assistant card from the save database: the latest thank-you
 * across a firm's travellers, the first preference not yet asked or known, a date the client
 * mentioned and why it can't be booked, an open quote, and a pending trip move with any blocker.
 * AssistantAsync is the public entry. It returns null unless the assistant feature is on, opens
 * one save context, and passes it with a single UTC time to AssistantCardAsync. The helpers all
 * read without tracking and return null when there is nothing to show. CrossesOwnAsync tests a
 * shifted trip against the client's other active trips and agenda entries with a twelve-hour
 * margin on each side.
 */
using System.ComponentModel.DataAnnotations;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Happenings;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Management;
using BelveRo.Core.Operators;
using BelveRo.Core.Clients;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class TripService : ITripService
{
    public const string ClientCancelledKind = "client.cancelled";

    /// <summary>
    /// Each public call creates its own context from this factory and disposes it at the end, so no
    /// context is shared between calls.
    /// </summary>
    private readonly IDbContextFactory<SaveDbContext> _saves;
    private readonly IDbContextFactory<WorldDbContext> _world;
    private readonly EconomyOptions _money;
    private readonly CharterOptions _charter;
    private readonly TimeProvider _time;
    private readonly ILogger<TripService> _log;
    private readonly PilotService _pilots;
    private readonly FleetOptions _fleet;
    private readonly MaintenanceOptions _maintenance;
    private readonly ReputationOptions _reputation;
    private readonly IMetarHistory _history;
    private readonly WeatherWaiverOptions _waiver;
    private readonly CharterBoardService _boardTime;
    private readonly CrewOptions _crewTime;
    private readonly AircraftPricingService _aircraftPricing;
    private readonly FuelService _fuel;
    private readonly MarketEventLog _marketLog;
    private readonly CharterDataFiles _files;
    private readonly CabinService _cabins;
    private readonly CabinOptions _cabinRules;
    private readonly ContractOptions _contractRules;
    private readonly OperatorOptions _operators;
    private readonly EventCrowdService _crowds;
    private readonly EventSlotService _slots;
    private readonly FboArrivals _crew;
    private readonly HappeningOptions _happenings;
    private readonly IServiceProvider _services;
    private readonly ClientLifeOptions _clientLife;
    private readonly CompanyNewsLog _news;
    private readonly ClientTraitOptions _traitRules;
    private readonly ClientMemoryOptions _memoryRules;
    private readonly ClientStoryService _story;
    private readonly ClientHabitsOptions _habitRules;
    private readonly ClientLivesOptions _lifeRules;
    private readonly DisruptionOptions _disruptionRules;
    private readonly ClientMoneyOptions _moneyRules;
    private readonly AccountsOptions _accountRules;
    private readonly MarketTotals _market;
    private readonly Newswire _wire;
    private readonly ClientCancelOptions _cancelRules;
    private readonly LuggageOptions _luggageRules;
    /// <summary>
    /// Null means the whole contacts feature is absent; AssistantAsync and AssistantSettings both
    /// treat that as off or as defaults.
    /// </summary>
    private readonly ClientContactsOptions? _contacts;
    private readonly OperatorRelationStore _relations;
    private readonly JetCardService _jetCard;
    private readonly FirmLifeOptions _firmRules;
    private readonly PassOnOptions _passOnRules;
    private readonly ManagementOptions _managementRules;
    private readonly ManagementService _management;
    private readonly OutcomeRolls _rolls;
    private readonly GameLock _game;
    private MotiveTemplates _templates;
    private readonly Random _random;
    private IReadOnlyDictionary<string, string> _countries = new Dictionary<string, string>();

    private const string BookingServicesWait =
        "Once the booking is started, from the Trip page: a notice sent now can't add it later.";
    private const int MostContacts = 40;

    /// <summary>
    /// Reads the injected TimeProvider on every access, which is why AssistantAsync reads it once
    /// and passes that value down, so every check in one card uses the same instant.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;
    /// <summary>
    /// When contacts or its Assistant block is missing, a new default AssistantOptions is built on
    /// each access.
    /// </summary>
    private AssistantOptions AssistantSettings => _contacts?.Assistant ?? new AssistantOptions();

    /// <summary>
    /// Their open card with the assistant: what it says, what it wants, what
    /// it has on the calendar. Null when the feature is off.
    /// </summary>
    public async Task<AssistantCard?> AssistantAsync(
        Guid clientId, Guid? tripId = null, CancellationToken ct = default)
    {
        // The property pattern fails for a null _contacts as well as for AssistantOn false, so no
        // database work happens when the feature is off.
        if (_contacts is not { AssistantOn: true }) return null;
        await using var db = await _saves.CreateDbContextAsync(ct);
        return await AssistantCardAsync(db, clientId, tripId, Now, ct);
    }

    // The firm she travels for when tonight's person is an assistant, named in
    // the bio or not. Null when she's filing for herself.
    private Guid? AssistantFirm(Client client, string? tell, bool assistant)
    {
        // A firm is returned only for an assistant contact whose client has a FirmId, and only if
        // household tracking is off or the household's assistant differs from tell. With
        // households on, a null tell matches a missing Household, so that case returns null too.
        if (assistant && client.FirmId is { } firm && (_lifeRules is { HouseholdOn: false } || client.Household?.Assistant != tell)) return firm;
        return null;
    }

    // The latest thank-you sent to an assistant, counted for every traveller
    // on the same firm's sheet, so the card and the agent agree on it.
    private static async Task<ClientContact?> ThanksSentAsync(
        SaveDbContext db, Client client, Guid? firmId, Guid companyId, CancellationToken ct)
    {
        // Without a firm the list starts empty and holds only the client once the next step runs.
        var travellers = firmId is { } firm
            ? await Queryable.Select(Queryable.Where(EntityFrameworkQueryableExtensions.AsNoTracking(db.Clients), c => c.FirmId == firm), c => c.Id).ToListAsync(ct)
            : new List<Guid>();
        // Adds the client even when the firm query missed them, and never adds a duplicate.
        if (!travellers.Contains(client.Id)) travellers.Add(client.Id);
        // Matches thanks contacts addressed to an assistant at this company for any listed
        // traveller, newest SentUtc first; null when none were sent.
        return await Queryable.Where(EntityFrameworkQueryableExtensions.AsNoTracking(db.ClientContacts), c => c.CompanyId == companyId && c.Kind == "thanks" && c.ToAssistant && travellers.Contains(c.ClientId)).OrderByDescending(c => c.SentUtc).FirstOrDefaultAsync(ct);
    }

    // Her one unknown, if there is one: the first preference not yet asked on
    // one of her trips at this company and not already known.
    private async Task<KeptPreference?> UnknownPreferenceAsync(SaveDbContext db, Client client, Guid companyId, CancellationToken ct)
    {
        var lives = _lifeRules;
        if (lives is not { PreferencesOn: true }) return null;
        // Takes the soft requirements of every trip this client has at this company, whatever its
        // status.
        var sent = await Queryable.Where(EntityFrameworkQueryableExtensions.AsNoTracking(db.Trips), t =>
                t.ClientId == client.Id && t.CompanyId == companyId)
            .Select(t => t.SoftRequirements).ToListAsync(ct);
        // Entries are semicolon-separated, trimmed and compared ignoring case: "Window seat; ;
        // quiet cabin" yields two entries, and a later "QUIET CABIN" counts as already asked.
        var asked = sent.SelectMany(s => s.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Preferences already known for the client count as asked, so they are never offered
        // again.
        asked.UnionWith(await ClientWishesAsync(db, companyId, client.Id, ct));
        // The order from ClientPreferences.Of decides which preference comes first; null once
        // every one has been asked or is known.
        return ClientPreferences.Of(client, lives.Preferences,
                ClientPreferences.LeanFor(client, lives.Preferences, _traitRules, _moneyRules))
            .FirstOrDefault(p => !asked.Contains(p.Request));
    }

    // The date they told the assistant about, with the reason it can't be
    // booked when it can't.
    private static async Task<AssistantDate?> ToldDateAsync(
        SaveDbContext db, ClientContact? plans, DateTime now, CancellationToken ct)
    {
        // The plans data is read only after the client has replied; without a reply there is no
        // date.
        var d = plans?.Reply is null ? null : AssistantActions.Read(plans.DataJson);
        // An entry id, a title and a start time are all required; missing any of them shows no
        // date.
        if (d?.EntryId is not { } entryId || d.Title is null || d.StartUtc is not { } start) return null;
        var entry = await EntityFrameworkQueryableExtensions.FirstOrDefaultAsync(
            EntityFrameworkQueryableExtensions.AsNoTracking(db.ClientAgendaEntries),
            e => e.Id == entryId, ct);
        // Checks run in order and the first match gives the reason: a missing entry or a Posted or
        // Done status, then Booked, then any other status except Open, then an Open entry whose
        // LastMomentUtc is at or before now. A null reason means the date can be booked.
        var why = entry is null || entry.Status is AgendaStatus.Posted or AgendaStatus.Contracted
            ? "Their plans changed: that date is gone."
            : entry.Status == AgendaStatus.Contracted
                ? "Posted already: it's on the Charter board."
                : entry.Status != AgendaStatus.Planned
                    ? "It's spoken for already."
                    : entry.LastMomentUtc <= now
                        ? "Too late to post it now: they'll go with another operator." : null;
        // The bookable flag is exactly the absence of a reason.
        return new AssistantDate(entryId, d.Title, d.PlaceIcao, start, why == null, why);
    }

    private static AssistantQuote? QuoteView(
        ClientContact? quote, DateTime now, AssistantOptions o)
    {
        // A quote that already has a Result is settled and is not shown.
        if (quote is null || quote.Result != null) return null;
        var d = AssistantActions.Read(quote.DataJson);
        // An unquoted request is dropped once its answer-by time has passed, and a missing
        // answer-by counts as long past. Once a price is quoted, it stays visible after the
        // deadline.
        if (d is null || (d.QuotedUsd is null && (d.AnswerByUtc ?? DateTime.MinValue) <= now)) return null;
        // The lower and upper price bounds come from the market price and the quote options, not
        // from the client.
        var (lo, hi) = AssistantActions.Bounds(d.MarketUsd, o.Quote);
        // A missing route shows as empty text; a missing start or answer-by time falls back to
        // now.
        return new AssistantQuote(quote.Id, d.Route ?? "",
            d.StartUtc ?? now, d.Pax, d.MarketUsd, lo, hi,
            d.AnswerByUtc ?? now, d.QuotedUsd, AssistantActions.OddsLine(d.MarketUsd, o.Quote));
    }

    // Their trip move the assistant can still take: asked about, not answered,
    // cutoff ahead. Null when there's nothing to offer.
    private async Task<AssistantAsk?> AskViewAsync(
        SaveDbContext db, ClientContact? ask, DateTime now, CancellationToken ct)
    {
        // The ask closes at the cutoff itself: an answer-by equal to now already returns null.
        if (ask is null || ask.Result != null || ask.TripId is not { } tripId
            || AssistantActions.Read(ask.DataJson) is not { } d
            || d.AnswerByUtc is not { } by || by <= now) return null;
        // Legs are loaded with the trip so the blocker check receives the full itinerary.
        var trip = await EntityFrameworkQueryableExtensions.Include(EntityFrameworkQueryableExtensions.AsNoTracking(db.Trips), t => t.Legs)
            .FirstOrDefaultAsync(t => t.Id == tripId, ct);
        // A deleted trip still yields the ask, with a fixed blocker text instead of a check.
        var blocker = trip is null ? "The booking is gone." : await AssistantChangeBlockerAsync(db, trip, d, now, ct);
        return new AssistantAsk(ask.Id, tripId, d.Route ?? "", ask.Reply ?? "", by, blocker,
            AssistantActions.DayBeforeChange(d.Route ?? "", d));
    }

    // Whether a book/reschedule would collide with something already on the
    // client's calendar, INCLUDING their adopted agenda. The agenda could sit
    // physically behind a dispatched leg (recorded after it), so the
    // comparison is a symmetric overlap with a gap, never a one-sided
    // time-travel check that would wave a conflict through.
    private static async Task<bool> CrossesOwnAsync(
        SaveDbContext db, Trip trip, DateTime fromUtc, DateTime toUtc, CancellationToken ct)
    {
        // Trips with no client cannot clash with anything.
        if (trip.ClientId is not { } client) return false;
        var delta = toUtc - fromUtc;
        // The whole trip is shifted by the move. Moving it from 10:00 to 10:00 the next day gives
        // a delta of 24h, so a Monday 14:00–18:00 trip becomes Tuesday 14:00–18:00.
        DateTime start = TripRules.LegStartUtc(trip, 1) + delta, end = Itinerary.EndsUtc(trip) + delta;
        const int gap = 12;
        // With the twelve-hour gap, that Tuesday trip is checked against the range from 02:00
        // Tuesday to 06:00 Wednesday.
        var hi = end.AddHours(gap);
        var lo = start.AddHours(-gap);
        // Only assigned or dispatched trips of the same client count, and the overlap is strict:
        // another window of 05:00–07:00 Wednesday clashes, but one starting exactly at 06:00 does
        // not.
        var trips = await EntityFrameworkQueryableExtensions.AnyAsync(
            EntityFrameworkQueryableExtensions.AsNoTracking(db.Trips),
            t => t.ClientId == client && t.Id != trip.Id
                 && (t.Status == TripStatus.Booked || t.Status == TripStatus.Accepted)
                 && t.DepartureWindowStartUtc < hi && t.DepartureWindowEndUtc > lo, ct);
        // A trip clash answers at once and skips the agenda query.
        if (trips) return true;
        // The agenda is her OWN evening-out, routinely planted days ahead —
        // without this, any reschedule near an adopted date silently
        // double-books her. Same symmetric overlap, same gap.
        return await EntityFrameworkQueryableExtensions.AnyAsync(
            EntityFrameworkQueryableExtensions.AsNoTracking(db.ClientAgendaEntries),
            e => e.ClientId == client && e.TripId != trip.Id
                 && (e.Status == AgendaStatus.Planned || e.Status == AgendaStatus.Contracted)
                 && e.StartUtc > lo
                 && e.StartUtc < hi, ct);
    }

    /// <summary>
    /// Every contact built here goes out on the dispatch channel, with its sent, created and
    /// updated times all set to the same now, and its name and assistant flag copied from the card.
    /// </summary>
    private static ClientContact NewContact(Guid companyId, Guid clientId, string kind, AssistantCard card, DateTime now) => new()
    {
        CompanyId = companyId, ClientId = clientId, Kind = kind,
        ToName = card.Name, ToAssistant = card.ToAssistant, Channel = "dispatch",
        SentUtc = now, CreatedUtc = now, UpdatedUtc = now,
    };
    /// <summary>
    /// The uint cast keeps the index between 0 and 2 when the hash is negative, and the same id
    /// always gets the same reply.
    /// </summary>
    private static string ThanksWords(Guid id) => new[]
    {
        "How kind. It's always a pleasure working with your team.",
        "Thank you, that was thoughtful.",
        "What a lovely surprise. Thank you!",
    }[(int)((uint)id.GetHashCode() % 3)];
}
