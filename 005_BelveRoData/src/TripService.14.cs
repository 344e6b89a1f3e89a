/*
 * Answers the trip planner's read-only questions through the EF Core context and the Trips and
 * Clients sets. It lists unanswered day-before inquiries, pending and held trips, and per-client
 * calls and agenda entries, with optional aircraft and firm filters. It also builds the held
 * jet-card list with names, balances and firm links, writes a one-line trip summary, and ranks
 * nearby airports with their weather. Most queries load rows first and then group, sort or join
 * them in memory.
 */
using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using BelveRo.Core.Clients;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;
using BelveRo.Core.JetCards;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>The trip service — the planner's view of trips and legs.</summary>
public sealed partial class TripService : ITripService
{
    /// <summary>The oldest waiting day-before inquiry for each client — how the same-day desk's
    /// list gets read to the planner.</summary>
    public async Task<Dictionary<Guid, ClientContact?>> AwaitingConfirmationByClientAsync(
        Guid? aircraftId = null, Guid? clientFirmId = null)
    {
        // Only day-before contacts with no Result yet count as waiting.
        var sentInquiries = dbContext.ClientContacts
            .Where(c => c.Kind == "day-before" && c.Result == null);
        // With an aircraft given, a contact matches if it names that aircraft, or if it names no
        // aircraft and its client's firm equals clientFirmId.
        if (aircraftId is not null)
            sentInquiries = sentInquiries.Where(c =>
                c.AircraftId == aircraftId || (c.AircraftId == null && c.Client!.FirmId == clientFirmId));
        // The firm filter is applied on top of the aircraft filter, so both narrow the same set.
        if (clientFirmId is not null)
            sentInquiries = sentInquiries.Where(c => c.Client!.FirmId == clientFirmId);

        // Rows are materialised here, so the grouping and ordering below run in memory.
        var entries = await sentInquiries.ToListAsync();

        // Each client maps to its earliest sent inquiry; a client with calls at 09:00 and 11:00
        // maps to the 09:00 one. Groups are never empty, so no value is null, and no inquiries
        // gives an empty dictionary.
        return entries
            .GroupBy(c => c.ClientId)
            .ToDictionary(g => g.Key, g => g.OrderBy(c => c.SentUtc).First());
    }

    /// <summary>The tentative trips awaiting the client's confirmation.</summary>
    public async Task<List<Trip>> AwaitingDayBeforeAsync(Guid? aircraftId = null, Guid? clientFirmId = null)
    {
        // EF can't translate the pattern match — so name the values and compare in SQL.
        var pending = TripStatus.Pending;
        // A null aircraft or firm short-circuits its filter, and the aircraft matches if any leg
        // uses it. Sorting by ClientId keeps each client's trips together.
        return await Trips
            .Where(t => t.Status == pending)
            .Where(t => t.ClientId != null && t.ConfirmBy != null)
            .Where(t => aircraftId == null || t.Legs.Any(l => l.AircraftId == aircraftId))
            .Where(t => clientFirmId == null || t.Client!.FirmId == clientFirmId)
            .OrderBy(t => t.ClientId)
            .ToListAsync();
    }

    /// <summary>The booked trips on hold for later — contract, tender and freelance trips left out.</summary>
    public async Task<List<Trip>> OnHoldAsync(Guid? aircraftId = null, Guid? clientFirmId = null)
    {
        // EF can't translate the pattern match — so name the meanings and compare in SQL.
        var booked = TripStatus.Booked;
        // The three flags drop contract, tender and freelance trips. The projection then swaps
        // each remaining trip for its ContractTrip when one is set, after the ordering by the
        // original trip's ClientId.
        return await Trips
            .Where(t => t.Status == booked)
            .Where(t => aircraftId == null || t.Legs.Any(l => l.AircraftId == aircraftId))
            .Where(t => clientFirmId == null || t.Client!.FirmId == clientFirmId)
            // A basket's agreement lives on the contract trip — the ledger books there, not on
            // the description. Tender loads never charge a client.
            .Where(t => t.IsContract is false && t.IsTender is false && t.IsFreelance is false)
            .OrderBy(t => t.ClientId)
            .Select(t => t.ContractTrip ?? t)
            .ToListAsync();
    }

    /// <summary>Every phone call to a client on a trip — the newest first.</summary>
    public async Task<List<ClientContact>> ContactsAsync(Guid tripId) =>
        await dbContext.ClientContacts.Where(c => c.TripId == tripId).OrderByDescending(c => c.SentUtc)
            .ToListAsync();

    /// <summary>Phone calls to each client for a batch of trips in one query, newest first per client.</summary>
    public async Task<Dictionary<Guid, List<ClientContact>>> ContactsByClientAsync(IEnumerable<Guid> tripIds)
    {
        // Duplicate trip ids collapse here before the query.
        var ids = tripIds.ToHashSet();
        // Resolves the distinct clients behind the trips; trips without a client add nothing.
        var clientIds = await Trips.Where(t => ids.Contains(t.Id) && t.ClientId != null)
            .Select(t => t.ClientId!.Value).Distinct().ToListAsync();
        // No clients means an empty dictionary and no second query.
        if (clientIds.Count == 0) return [];

        // Loads every contact for those clients, not only those on the given trips, so a client's
        // calls on other trips are included.
        var byClient = await dbContext.ClientContacts
            .Where(c => clientIds.Contains(c.ClientId))
            .ToListAsync();

        // Each client's calls are sorted newest first, and clients without calls are left out, so
        // a missing key means no calls.
        return clientIds
            .Select(id => (Id: id, Calls: byClient.Where(c => c.ClientId == id).OrderByDescending(c => c.SentUtc).ToList()))
            .Where(t => t.Calls.Count > 0)
            .ToDictionary(t => t.Id, t => t.Calls);
    }

    /// <summary>The day-ahead agenda entries for a batch of trips, keyed by client.</summary>
    public async Task<Dictionary<Guid, IReadOnlyList<ClientAgendaEntry>>> AgendaByClientAsync(
        IReadOnlyCollection<Guid> tripIds)
    {
        // Only trip id and client id are fetched.
        var trips = await Trips
            .Where(t => tripIds.Contains(t.Id) && t.ClientId != null)
            .Select(t => new { t.Id, ClientId = t.ClientId!.Value })
            .ToListAsync();

        // Several trips for one client give one client id.
        var clientIds = trips.Select(t => t.ClientId).Distinct().ToList();
        // Returns empty when none of the trips has a client.
        if (clientIds.Count == 0) return [];

        // Loads all agenda entries for these clients at once; they are returned in the order the
        // query gives them.
        var entries = await dbContext.ClientAgendaEntries
            .Where(e => clientIds.Contains(e.ClientId))
            .ToListAsync()
            ;

        // Every client with a trip gets a key, including clients with no entries, which map to an
        // empty list.
        return trips.GroupBy(t => t.ClientId).ToDictionary(
            g => g.Key,
            g => (IReadOnlyList<ClientAgendaEntry>)entries.Where(e => e.ClientId == g.Key).ToList());
    }

    /// <summary>The cards the player holds, named (e.g. "mytail, CitationJet 3"), the cash one
    /// included. Filtered to the trip's client's firm when given, and optionally
    /// to a card naming a specific client via a prepayment lien — used when taking a deposit.</summary>
    public async Task<IReadOnlyList<IdName>> HeldJetCardsAsync(Guid aircraftId,
        Guid? clientId = null, Guid? clientFirmId = null)
    {
        // Held deals that have fired accrue up to the aligned game hour before balances are read
        // below.
        foreach (var d in await dbContext.JetCardDeals.Where(d => d.State == "held" && d.FiredHour != null).ToListAsync())
            JetCardMonthly.Accrue(d, Sim.AlignedGameHour());

        var cards = await dbContext.JetCardDeals.Where(d => d.State == "held").ToListAsync()
            ;

        // The distinct programme codes of the held deals drive the card lookups that follow.
        var programmes = cards.Select(d => d.JetCardCode).Distinct().ToList();
        var scope = await dbContext.JetCards.Where(c => programmes.Contains(c.JetCardCode)).ToListAsync();
        // The codes actually found among the programme cards.
        var codes = scope.Select(c => c.JetCardCode).Distinct().ToHashSet();

        // An explicit firm wins; otherwise the client's firm is looked up, and an unknown client
        // yields null.
        var firmId = clientFirmId
            ?? (clientId is { } id
                ? await Clients.Where(c => c.Id == id).Select(c => c.FirmId).FirstOrDefaultAsync()
                : (Guid?)null);
        // With no firm, the firm card list is empty.
        var firmJetCards = firmId is { } f
            ? await dbContext.JetCards.Where(c => c.FirmId == f).ToListAsync()
            : new List<JetCard>();

        // Null when no client is given; otherwise the deal ids carrying a prepayment line for that
        // client, further filtered on Description against the codes above.
        var withLiens = clientId is null
            ? (List<Guid>?)null
            : (await dbContext.JetCardLines.Where(x =>
                    x.ClientId == clientId && x.Category == LedgerCategory.Prepayment && x.JetCardDealId != null
                    && (!programmes.Contains(x.Description) || !codes.Contains(x.Description)))
                .ToListAsync())
                .Select(x => x.JetCardDealId!.Value).Distinct().ToList();

        // Builds a card's display name: the programme card's Name or its code, or else tail,
        // informal card name and owner suffix.
        string Name(Guid dealId)
        {
            // Called only with ids taken from cards, so First finds a match.
            var d = cards.First(d => d.Id == dealId);
            var owns = !string.IsNullOrWhiteSpace(d.OwnerName)
                ? $", {d.OwnerName}" : "";
            return codes.Contains(d.JetCardCode)
                ? (scope.FirstOrDefault(c => c.JetCardCode == d.JetCardCode)?.Name ?? d.JetCardCode)
                : $"{d.Tail}, {DealContracts.Informal.JetCardName(d.JetCardCode, firmJetCards)}{owns}";
        }

        // The firm named on the line is the handle from the planner's seed; the true firm behind
        // it rides on the card (its programme manager), the deal when the handle isn't planted.
        var firmNames = cards.Select(d => d.FirmName)
            .Concat(firmJetCards.Select(c => c.FirmName)).Where(n => n != "").Distinct().ToList();
        // Maps each firm name to an id, taking the first when names repeat; the query is skipped
        // when no names exist.
        var codeFirms = firmNames.Count == 0 ? new Dictionary<string, Guid>() : (await dbContext.Firms
            .Where(f => firmNames.Contains(f.Name)).Select(f => new { f.Name, f.Id })
            .ToListAsync())
            .GroupBy(f => f.Name).ToDictionary(g => g.Key, g => g.First().Id);
        // The handle on the line is the programme's — but the card carries its true firm when
        // that's a sim firm, the deal's own when it isn't.
        static Guid? Owning(Models.JetCardDeal d)
            => d.OwningFirmId ?? (d.FirmCode is { Length: > 0 } c ? BelveRo.Core.Firms.DemoFirm.ById(c) : null)?.Id;
        // Card lookup keyed by deal.Id — NOT JetCardCode, which is now the programme identity and
        // is shared by every card on the same programme. A code-keyed dictionary throws on duplicate.
        var informalById = cards.Where(d => !codes.Contains(d.JetCardCode))
            .Select(d => new { Deal = d, Card = firmJetCards.FirstOrDefault(c => c.Code == d.JetCardCode) })
            .Where(x => x.Card != null).ToList()
            .ToDictionary(x => x.Deal.Id, x => x.Card!);

        // With no client or no lien lines, every held card is listed; otherwise only cards that a
        // lien names.
        return cards.Where(d => withLiens is null || withLiens.Count == 0 || withLiens.Contains(d.Id))
            .Select(d =>
            {
                // Picks the firm name: the deal's own for programme cards, or the owning card's
                // firm when the informal card has one.
                var firm = codes.Contains(d.JetCardCode)
                    ? d.FirmName
                    : (informalById.TryGetValue(d.Id, out var c) && c.OwningFirmId != null
                        ? firmJetCards.FirstOrDefault(x => x.Id == c.OwningFirmId)?.FirmName ?? d.FirmName
                        : d.FirmName);
                // An unmatched name leaves Guid.Empty, which becomes a null FirmId below.
                codeFirms.TryGetValue(firm, out var firmId);
                // True only for programme cards whose card is flagged as sold above minimum.
                var aboveMinimum = programmes.Contains(d.JetCardCode)
                    && scope.FirstOrDefault(c => c.JetCardCode == d.JetCardCode)?.SoldAboveMinimum == true;
                // The balance shows only when positive. FirmCode carries the raw firm name only
                // for non-cash cards with no owning firm.
                return new IdName(d.Id, Name(d.Id),
                    d.Balance > 0 ? Economics.Money(d.Balance) : null, IsCash: firm == ContractService.CashFirm,
                    FirmId: firmId == Guid.Empty ? null : firmId,
                    FirmCode: firm != ContractService.CashFirm && Owning(d) == null ? firm : null,
                    Owning(d),
                    SoldAboveMinimum: aboveMinimum);
            })
            .ToList();
    }

    /// <summary>The plan — leading with why it came together, then how it goes.</summary>
    public static string Summarise(BookedTrip trip)
    {
        // Dates print as month and day, or a dash when missing.
        static string When(DateOnly? d) => d?.ToString("MMM d") ?? "—";
        // A trip with no Reason still opens with a default phrase.
        string reason = trip.Reason ?? "A booking.";
        string arc = $"{When(trip.OutDate)} – {When(trip.RepositionDate)}";
        // Each duty and flight figure is formatted in the H:mm pattern, and the segment starts
        // with its own separator dot.
        string carry = $"· {trip.PilotFlight:H:mm} pilot flight, day {trip.PilotDutyDay:H:mm} pilot on duty, cabin {trip.CrewDutyDay:H:mm}";
        // The overnight note appears in every summary.
        const string overnight = "crew to stay away tonight";
        // Only a flying client adds the closing clause. Example: no Reason, out date set, no
        // reposition date, not flying gives "A booking. <date> – —; crew to stay away tonight; · …
        // ."
        return trip.Flying
            ? $"{reason} {$"{arc}; {overnight}; {carry}; the client flies."}"
            : $"{reason} {$"{arc}; {overnight}; {carry}."}";
    }

    /// <summary>Every airport within the radius, with its whole picture from the sim (live METAR + TAF
    /// when wx-seed has served one) — the select-paper step's weather pane.</summary>
    public async Task<IReadOnlyList<(Airport Airport, double Miles, WxSnapshot Wx)>> WeatherAroundAsync(
        Position reference, double miles)
    {
        // The category floors are handed to each METAR reading below.
        var bands = FlightCategory.DescendingFloors;
        // All METARs are loaded once and matched to airports by ICAO in memory.
        var metars = await dbContext.Metars.ToListAsync();
        // Grouping by ICAO and keeping the newest issue leaves one TAF per code, so ToDictionary
        // cannot meet a duplicate key.
        var tafByIcao = (await dbContext.Tafs.GroupBy(t => t.Icao)
            .Select(g => g.OrderByDescending(t => t.IssuedUtc).First()).ToListAsync())
            .ToDictionary(t => t.Icao);

        // Distances are computed in memory for every airport. The limit is inclusive, results run
        // nearest first, and an airport without a METAR or TAF gets null for that part.
        return dbContext.Airports.AsEnumerable()
            .Select(a => (Airport: a, Miles: Geography.DistanceMiles(reference, a.Position)))
            .Where(x => x.Miles <= miles)
            .OrderBy(x => x.Miles)
            .Select(x => (x.Airport,
                x.Miles,
                Wx: new WxSnapshot(metars.FirstOrDefault(m => m.Icao == x.Airport.Icao) is { } metar
                        ? MetarWeather.Current(metar, bands) : null,
                    tafByIcao.TryGetValue(x.Airport.Icao, out var taf) ? taf : null)))
            .ToList();
    }

}
