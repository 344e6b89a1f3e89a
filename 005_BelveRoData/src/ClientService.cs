/*
 * Assembles a client card from the save database, revealing most of it only once the player's
 * company has booked the client. CardAsync loads the client, the save's single company, their
 * relation and recent trips, then decides "booked" from those trips. Only a booked client gets the
 * real record and the extra sections: institution ties, memory, spending band, calendar, intel,
 * household life events, gesture offers, assistant rapport, styles, states and holiday lines. An
 * unbooked client gets the stripped copy from Disclosed. Most collaborators and option sets are
 * optional, and a missing one or a disabled flag turns its section into null rather than an error.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// Reads the client cards: who the client is, what band they're rated in, who's picking the phone up,
/// and the last few trips — booked, flown, or still open. A client the player has never booked shows
/// only what is openly known about them.
/// </summary>
public sealed partial class ClientService : IClientService
{
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly TimeProvider _time;
    private readonly TripDossierService? _dossier;
    private readonly IDbContextFactory<WorldDbContext>? _worldFactory;
    private readonly Core.Reputation.ReputationOptions? _reputation;
    private readonly Core.Clients.ClientsMapOptions? _clientsMap;
    private readonly Core.Clients.ClientMemoryOptions? _clientMemory;
    private readonly Core.Clients.ClientLifeOptions? _clientLife;
    private readonly EventStore? _events;
    private readonly Core.Events.EventOptions? _eventOptions;
    private readonly AirportStore? _airports;
    private readonly ClientStoryService? _stories;
    private readonly Core.Clients.ClientMoneyOptions? _clientMoney;
    private readonly Core.Clients.ClientLivesOptions? _clientLives;
    private readonly Core.Clients.LoyaltyFadeOptions? _loyaltyFade;
    private readonly Core.Clients.AccountsOptions? _accounts;
    private readonly Core.Clients.ClientTraitOptions? _clientTraits;
    private readonly Core.Clients.ClientCancelOptions? _clientCancels;
    private readonly Core.Clients.ClientContactsOptions? _contacts;
    private readonly GameLock _game;
    private readonly Core.Clients.AgreementOptions? _agreements;
    private readonly Core.Clients.FirmLifeOptions? _firmLife;
    private readonly Core.Charters.CharterOptions? _charters;
    private readonly CharterBoardService? _board;
    /// <summary>
    /// Cap on trip rows read for the card, newest first; LifeAsync reuses it as the database
    /// pre-fetch size for history rows before its own filtering.
    /// </summary>
    private const int TripLines = 50;
    /// <summary>
    /// Cap on household life rows shown, applied after the knowledge filter in LifeAsync.
    /// </summary>
    private const int LifeLines = 10;
    private static readonly TripStatus[] Moved =
        [TripStatus.Completed, TripStatus.Cancelled, TripStatus.Cancelled, TripStatus.Cancelled];
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    /// <summary>
    /// Cap on open trips listed on the card, soonest departure first.
    /// </summary>
    private const int FirmTripLines = 10;
    private const int FirmNewsLines = 8;

    /// <summary>
    /// Only the save factory and clock are required; every other dependency defaults to null, which
    /// switches off the card section that needs it.
    /// </summary>
    public ClientService(IDbContextFactory<SaveDbContext> saveFactory, TimeProvider time, TripDossierService? dossier = null, IDbContextFactory<WorldDbContext>? worldFactory = null, Core.Reputation.ReputationOptions? reputation = null, Core.Clients.ClientsMapOptions? clientsMap = null, Core.Clients.ClientMemoryOptions? clientMemory = null,
        Core.Clients.ClientLifeOptions? clientLife = null,
                         EventStore? events = null, Core.Events.EventOptions? eventOptions = null,
        AirportStore? airports = null,
        ClientStoryService? stories = null, Core.Clients.ClientMoneyOptions? clientMoney = null,
        Core.Clients.ClientLivesOptions? clientLives = null, Core.Clients.LoyaltyFadeOptions? loyaltyFade = null,
                                  Core.Clients.AccountsOptions? accounts = null, Core.Clients.ClientTraitOptions? clientTraits = null,
        Core.Clients.ClientCancelOptions? clientCancels = null,
        Core.Clients.ClientContactsOptions? contacts = null, GameLock? game = null,
        Core.Clients.AgreementOptions? agreements = null, Core.Clients.FirmLifeOptions? firmLife = null,
        Core.Charters.CharterOptions? charters = null, CharterBoardService? board = null)
    {
        _saveFactory = saveFactory; _time = time; _dossier = dossier; _worldFactory = worldFactory; _reputation = reputation; _clientsMap = clientsMap; _clientMemory = clientMemory;
        _clientLife = clientLife;
        _events = events; _eventOptions = eventOptions;
        _airports = airports;
        _stories = stories; _clientMoney = clientMoney;
        _clientLives = clientLives; _loyaltyFade = loyaltyFade;
        _accounts = accounts; _clientTraits = clientTraits;
        _clientCancels = clientCancels;
        // A fresh GameLock is made when none is supplied, so _game is never null, unlike the other
        // optional fields.
        _contacts = contacts; _game = game ?? new GameLock();
        _agreements = agreements; _firmLife = firmLife; _charters = charters; _board = board;
    }

    /// <summary>
    /// A card the player has no booking history with shows what is openly known and nothing more — the name,
    /// the firm it keeps, its home airport, when it last travelled and the outline of its profile.
    /// No trip lines, no complaint, no calendar.
    /// </summary>
    internal static Client Disclosed(Client c) => new()
    {
        Id = c.Id, Name = c.Name, Group = c.Group, Company = c.Company, HomeIcao = c.HomeIcao,
        LastTripUtc = c.LastTripUtc, CreatedUtc = c.CreatedUtc, UpdatedUtc = c.UpdatedUtc,
        Profile = new ClientProfile
        {
            Role = c.Profile.Role, Industry = c.Profile.Industry, Teams = [.. c.Profile.Teams],
            BooksForGroup = c.Profile.BooksForGroup,
        },
    };

    /// <summary>
    /// Returns null only when no client has this id; every read uses no tracking, so building a
    /// card never changes saved rows.
    /// </summary>
    public async Task<ClientCard?> CardAsync(Guid clientId, CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var client = await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == clientId, ct);
        if (client is null) return null;
        // SingleAsync assumes the save holds exactly one company; zero or several company rows
        // make this throw.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var relation = await db.ClientRelations.AsNoTracking().FirstOrDefaultAsync(r => r.ClientId == clientId && r.CompanyId == company.Id, ct);
        // Only this company's trips, the 50 with the latest departure window start, in that order.
        var trips = await db.Trips.AsNoTracking().Where(t => t.ClientId == clientId && t.CompanyId == company.Id)
            .OrderByDescending(t => t.DepartureWindowStartUtc).Take(TripLines).ToListAsync(ct);
        var now = _time.GetUtcNow().UtcDateTime;
        // Open tenders are not limited to this company: any open, unexpired, transactional trip
        // qualifies, but a direct offer counts only when it names no company or names this one.
        var open = await db.Trips.AsNoTracking().Where(t => t.ClientId == clientId && t.Status == TripStatus.Open
            && t.ExpiresUtc > now && t.TenderKind == TenderKind.None
            && (!t.DirectToPlayer || t.OfferedToCompanyId == null || t.OfferedToCompanyId == company.Id))
            .OrderBy(t => t.DepartureWindowStartUtc).Take(FirmTripLines).ToListAsync(ct);
        // Booked is judged only from the 50 newest trips, so a client with 60 trips whose newest
        // 50 were all cancelled reads as not booked.
        var booked = trips.Any(t => t.Status is TripStatus.Accepted or TripStatus.Completed);
        // Runs only when the intent option is on, before any other section is read.
        if (_clientLives?.IntentOn == true) await ClientIntentStore.RepairAsync(db, client, now, ct);
        // A booked client shows the institutions they are tied to, named from the world file.
        IReadOnlyList<ClientTie> ties = [];
        // Ties need a booked client, the dossier service and at least one tie in the profile;
        // otherwise the empty list stays.
        if (booked && _dossier is not null && client.Profile.Ties.Count > 0)
        {
            var ctx = await _dossier.MotiveContextAsync(ct);
            var atlas = Core.Clients.InstitutionIndex.Of(ctx.Institutions);
            var tiesOut = new List<ClientTie>();
            foreach (var tie in client.Profile.Ties)
            {
                // A tie whose institution id is absent from the world index is dropped without a
                // line.
                var inst = atlas.Find(tie.Id);
                if (inst is not null) tiesOut.Add(new ClientTie(Core.Clients.TieRoles.Phrase(tie.Role),
                    inst.Name, inst.Kind, inst.City, inst.AirportIcao));
            }
            ties = tiesOut;
        }
        // What this client remembers of this company.
        Core.Clients.ClientMemory? memory = booked && _clientMemory is { Enabled: true } memoryOptions
            ? await ClientMemoryReader.RecallAsync(db, clientId, company.Id, null, memoryOptions, ct,
                _clientLives, now, _contacts?.LateNotice)
            : null;
        // The latest complaint is taken for any company and whether or not the client is booked.
        var complaint = await db.ClientComplaints.AsNoTracking().Where(c => c.ClientId == clientId)
            .OrderByDescending(c => c.CreatedUtc).FirstOrDefaultAsync(ct);
        // The client's spending band is named only once they have booked.
        var memberBand = booked && Core.Clients.ClientMoney.Traits(client, _clientMoney) is { } traits
            ? Core.Clients.ClientMoney.BandWord(traits.Item1, _clientMoney) : null;
        // A client with no relation row is read as having flown zero trips.
        var styles = booked ? Core.Clients.ClientStyles.Facts(client,
            relation?.TripsFlown ?? 0,         _charters?.Clients.Styles) : null;
        // What is true of the client right now, read against the game clock.
        List<string>? states = booked && _charters?.Clients.Styles.States is { Enabled: true } stateOptions
            ? Core.Clients.ClientStates.Lines(client, stateOptions, now).ToList() : null;
        // An empty memory is passed as null, and each trip line's route is the itinerary joined
        // with arrows.
        return new ClientCard(booked ? client : Disclosed(client), relation, booked,
            trips.Select(t => new ClientTripLine(t.Id, t.DepartureWindowStartUtc,
                Core.Trips.Itinerary.Route(t, " → "), t.Status, t.Outcome, t.Price, t.EventName)).ToList(),
            open,
            ties,
            memory is { IsEmpty: false } ? memory : null,
            complaint is null ? null : View(complaint, now),
            booked ? await CalendarAsync(client, now,
                // Only the trip types the player has actually flown for this client.
                trips.Where(t => t.Status == TripStatus.Completed).Select(t => t.Type).ToHashSet(), db, ct)
                : null,
            booked ? _stories?.CardDiscretion(client) : null,
            memberBand,
            booked ? await IntelAsync(db, client, relation, trips, now, ct) : null,
            booked ? await LifeAsync(db, client, company.Id, relation, trips, ct) : null,
            booked ? await GestureOffersAsync(db, client, company.Id, relation, trips, now, ct) : null,
            booked ? await RapportWordsAsync(db, client, company.Id, ct) : null,
            styles is { Count: > 0 } ? styles : null,
            states is { Count: > 0 } ? states : null,
            // Where the client holidays abroad — names from the world file only.
            booked ? AbroadLines(client) : null);
    }

    /// <summary>
    /// Returns null when there is no charter board, the abroad feature is off, or the home country
    /// maps to no culture zone.
    /// </summary>
    private IReadOnlyList<string>? AbroadLines(Client client)
    {
        var zones = _board?.Culture();
        if (zones is null || !_board!.CultureOptions.AbroadOn) return null;
        // The home country comes from the first region listing the home airport, and is null when
        // no region does.
        var here = _board.Regions().FirstOrDefault(r => r.Airports.Contains(client.HomeIcao))?.Country;
        var zone = zones.ZoneOf(here);
        if (zone is null) return null;
        var lines = new List<string>();
        foreach (var icao in client.Profile.HolidayIcaos)
        {
            // A place that names countries counts only for clients from one of them.
            var hit = zone.Abroad.FirstOrDefault(a =>
                a.Places.Contains(icao) && (a.Countries is not { Count: > 0 } || a.Countries.Contains(here ?? "", StringComparer.OrdinalIgnoreCase)));
            if (hit is null) continue;
            // All months in May to September give "Summers", e.g. 6, 7, 8; all in November to
            // March give "Winters", e.g. 12, 1, 2; a mix such as 3 and 6, or no months at all,
            // gives "Often".
            var when = hit.Months is { Count: > 0 } m && m.All(x => x is >= 5 and <= 9)
                ? "Summers" : hit.Months is { Count: > 0 } m2 && m2.All(x => x >= 11 || x <= 3)
                    ? "Winters" : "Often";
            // Falls back to the bare ICAO code when the board has no place name for it.
            lines.Add($"{when} in {_board.PlaceName(icao) ?? icao} ({icao})");
        }
        // Null rather than an empty list when no holiday airport matched, so the card omits the
        // section.
        return lines.Count == 0 ? null : lines;
    }

    /// <summary>What the assistant who takes the call leads with: the firm's assistant when the
    /// client's firm names one, otherwise the household's. None when rapport is off or no assistant
    /// is named; names from the save, nothing invented.</summary>
    private async Task<string?> RapportWordsAsync(SaveDbContext db, Client client, Guid companyId, CancellationToken ct)
    {
        // Null when contact options are absent or rapport is off.
        if (_contacts is not { RapportOn: true } options) return null;
        // The firm's assistant is looked up only when the client belongs to a firm.
        var firmAssistant = client.FirmId is { } fid
            ? await db.Firms.AsNoTracking().Where(f => f.Id == fid).Select(f => f.AssistantName).FirstOrDefaultAsync(ct)
            : null;
        // The household assistant is used when the lives options are absent or HouseholdOn is
        // true; only an explicit false suppresses it.
        var name = firmAssistant is { Length: > 0 } fa ? fa
            : _clientLives?.HouseholdOn != false ? client.Household?.Assistant : null;
        if (name is not { Length: > 0 }) return null;
        var reading = Core.Clients.Rapport.Of(
            await TripService.RapportRecordAsync(db, client, firmAssistant is { Length: > 0 } ? client.FirmId : null, companyId,
                options.Rapport.Window, ct), options.Rapport);
        return $"{name}: {Core.Clients.Rapport.Words(reading)}";
    }

    /// <summary>Life events of the client's household that the player has come to know: rows of this
    /// company or unattributed ones, newest first, capped so the card stays a card.</summary>
    private async Task<IReadOnlyList<BelveRo.Core.Clients.IntelRow>?> LifeAsync(SaveDbContext db, Client client,
        Guid companyId, ClientRelation? relation, IReadOnlyList<Trip> trips, CancellationToken ct)
    {
        // Null when lives options are absent or life events are off.
        if (_clientLives is not { LifeEventsOn: true } options) return null;
        // A collected card means the player is treated as knowing every row, attributed or not.
        var holder = relation is not null && relation.CardCollectedUtc.HasValue;
        // Latest departure among accepted, flown or in-flight trips; null when there are none,
        // which hides every unattributed row unless the card is held.
        var lastTrip = trips.Where(t => t.Status is TripStatus.Accepted or TripStatus.Completed)
            .Select(t => (DateTime?)t.DepartureWindowStartUtc).Max();
        // Up to 50 newest rows are fetched, the knowledge filter runs in memory, and then 10 are
        // kept, so known rows older than the 50th are never reached.
        IReadOnlyList<ClientHistory> rows = (await db.ClientHistories.AsNoTracking()
                .Where(h => h.ClientId == client.Id
                    // This company's rows or unattributed ones, never another company's.
                    && (h.CompanyId == null || h.CompanyId == companyId))
                .OrderByDescending(h => h.AtUtc).Take(TripLines).ToListAsync(ct))
            .Where(IsPlayersKnowledge).Take(LifeLines).ToList();
        if (rows.Count == 0) return null;
        // Rows of this company are rephrased through LastTimeLine with the client's name;
        // unattributed rows show their line as stored, each dated as month and year in invariant
        // culture.
        return rows.Select(h => new BelveRo.Core.Clients.IntelRow(
            h.AtUtc.ToString("MMM yyyy", CultureInfo.InvariantCulture),
            h.CompanyId is null ? h.Line : ClientMemoryReader.LastTimeLine(client.Name, h.Line))).ToList() is { Count: > 0 } visible ? visible : null;

        // A row is known to the player when it is this company's own or the card has been collected;
        // otherwise only when it happened before the latest booked trip.
        bool IsPlayersKnowledge(ClientHistory h)
        {
            // This company's own rows, or any row once the card is held, are always known.
            if ((h.CompanyId == companyId || holder)) return true;
            // Otherwise a row is known only when it happened strictly before the latest booked
            // trip's departure window start.
            return lastTrip is { } last && h.AtUtc < last;
        }
    }
}
