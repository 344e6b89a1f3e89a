/*
 * Static helpers for the partial ClientService that turn clients, relations, trips, firms and
 * history rows into display records, working only on the values and lookups passed in. Client
 * summaries come from pairing a client with its optional relation, then filling defaults where no
 * relation exists. Agenda entries get a date kind only when the client has flown the matching trip
 * type. For firm pages, each person gets a standing line, and the firm gets health and deal text,
 * from dictionaries prepared beforehand.
 */
using System.Text.Json;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class ClientService
{
    /// <summary>
    /// When several rows share a kind and line, the row kept is whichever the source sequence put
    /// first.
    /// </summary>
    static ClientHistory FirstOfGroup(IGrouping<(ClientHistoryKind, string), ClientHistory> g) => g.First();

    /// <summary>
    /// Returns the raw timestamp beside the row so callers can sort by date, since the display text
    /// only keeps month and year.
    /// </summary>
    static (DateTime At, IntelRow Row) IntelOf(ClientHistory h)
        => (h.AtUtc, new IntelRow(h.AtUtc.ToString("MMM yyyy", Inv), h.Line));

    /// <summary>
    /// The trip must have a client, because a null ClientId throws at .Value.
    /// </summary>
    static FirmTripRow TripRowOf(Trip t)
        => new(t.Id, t.ClientId!.Value, t.ClientName, t.DepartureWindowStartUtc, Itinerary.Route(t, " → "), t.Status, t.Outcome, t.Price);

    /// <summary>
    /// A null DataJson, or JSON that is the literal null, gives a null key; malformed JSON throws
    /// JsonException.
    /// </summary>
    static string? GestureKey(ClientContact x)
        => x.DataJson is { } json ? JsonSerializer.Deserialize<GestureData>(json)?.Key : null;

    static bool IsClosed(Trip t)
        => t.Status is TripStatus.Completed or TripStatus.Cancelled;

    /// <summary>
    /// Matches the exact Blocked text, so any other wording counts as still markable.
    /// </summary>
    static bool StillMarkable(GestureOffer x) => x.Blocked != "Too long ago to mark now.";

    static (Client Client, ClientRelation? Relation) WithRelation(Client c, IReadOnlyDictionary<Guid, ClientRelation> relations)
        => (c, relations.GetValueOrDefault(c.Id));

    static ClientSummary SummaryOf(
        (Client Client, ClientRelation? Relation) x,
        MotiveTemplates templates,
        IReadOnlyDictionary<Guid, string> firms,
        IReadOnlyDictionary<Guid, string> prints)
    {
        // Without a relation, loyalty and trips are 0, dormant is false and card words stay null.
        // With one, stored CardWords win and LoyalWords is only the fallback. A FirmId missing
        // from firms yields a null id and name.
        var (c, r) = x;
        return new ClientSummary(c.Id, c.Name, c.Company, c.Group,
            r?.Loyalty ?? 0,
            r?.TripsFlown ?? 0,
            r?.IsDormant ?? false,
            c.LastTripUtc,
            r?.CardCollectedUtc,
            r?.CardWords ?? (r == null ? null : LoyalWords.Say(templates, c.Id, c.Group)),
            c.Profile.Role,
            c.Profile.Industry,
            c.HomeIcao,
            c.FirmId is { } known && firms.ContainsKey(known) ? c.FirmId : null,
            c.FirmId is { } named ? firms.GetValueOrDefault(named) : null,
            c.FirmId is { } printed && prints.TryGetValue(printed, out var print) ? print : null);
    }

    // Shows the airport's city where it is known, otherwise the code itself.
    static string CityOf(string icao, (string Municipality, string Name)? airport)
        => airport is { } a ? FlightStories.CityName(a.Municipality, a.Name, icao) : icao;

    static bool IsTripHere(Client c, Guid clientId, string destinationIcao)
        => clientId == c.Id && destinationIcao == c.CurrentIcao;

    // Trip-bound dates only count once the client has flown that kind of trip.
    static (ClientAgendaEntry Entry, ClientDateKind? Kind) DateKindOf(ClientAgendaEntry e, IReadOnlyCollection<TripType>? flownKinds)
    {
        // Family and season dates always count. For example, a client who has flown only
        // Leisure gets a null kind for a business date, and a null flownKinds nulls every
        // trip-bound kind.
        ClientDateKind? kind = e.Kind switch
        {
            AgendaKind.Family => ClientDateKind.Family,
            AgendaKind.Season => ClientDateKind.SeasonMove,
            AgendaKind.Business when flownKinds?.Contains(TripType.Executive) == true => ClientDateKind.Business,
            AgendaKind.Event when flownKinds?.Contains(TripType.Executive) == true => ClientDateKind.Event,
            _ => null,
        };
        return (e, kind);
    }

    /// <summary>
    /// Pairs whose first id has no creation date are dropped rather than given a default.
    /// </summary>
    static IEnumerable<(Guid Id, Guid FirmId, DateTime CreatedUtc)> Dated(
        IEnumerable<(Guid, Guid)> pairs, IReadOnlyDictionary<Guid, DateTime> made)
        => pairs.Where(f => made.ContainsKey(f.Item1)).Select(f => (f.Item1, f.Item2, made[f.Item1]));

    static FirmLifeBits LifeBitsOf(Firm f, IReadOnlyDictionary<Guid, string> names, IEnumerable<(Guid Buyer, string Name)> buying)
    {
        string? deal = null;
        // A firm that doesn't trade gets no health, no health date and no deal line.
        if (f.Trades)
        {
            // Being bought takes precedence; if the buyer's name is unknown, the firm's own
            // purchase offer is checked instead.
            if (f.DealBuyerFirmId is { } b && names.GetValueOrDefault(b) is { } buyer)
                deal = FirmLife.InTalksToBeBought(buyer);
            else
            {
                // With no match FirstOrDefault returns a default tuple, so the Buyer comparison
                // tells a real offer from none.
                var offer = buying.FirstOrDefault(x => x.Buyer == f.Id);
                deal = offer.Buyer == f.Id ? FirmLife.InTalksToBuy(offer.Name) : null;
            }
        }
        return new FirmLifeBits(
            f.Trades ? FirmHealth.Of(f.Health) : null,
            f.Trades ? f.HealthSinceUtc : null,
            f.ParentFirmId,
            f.ParentFirmId is { } p ? names.GetValueOrDefault(p) : null,
            deal,
            f.FoldedUtc);
    }

    /// <summary>
    /// Rows without a firm never match; a null firmId accepts any firm.
    /// </summary>
    static bool InFirm((Guid, Guid?) h, Guid? firmId)
        => h.Item2 is { } f && (firmId is null || f == firmId);

    static FirmPerson PersonOf(
        Client c, Firm firm,
        IReadOnlyDictionary<Guid, ClientRelation> relations,
        IReadOnlyDictionary<Guid, (Guid Id, string Name)> nowAt,
        Guid? booker, FirmSummary summary)
    {
        var rel = relations.GetValueOrDefault(c.Id);
        var here = c.FirmId == firm.Id;
        // For current staff, or anyone not in nowAt, Name stays null, so the line reads "Moved on"
        // and no new-firm id is given.
        var at = here ? default : nowAt.GetValueOrDefault(c.Id);
        // Checks run in order: retired, left, dormant, booker of an open account, flown, else
        // booked.
        var line = c.RetiredUtc.HasValue ? "Retired"
            : !here ? (at.Name != null ? "Now at " + at.Name : "Moved on")
            : rel is { IsDormant: true } ? "Won't fly with you"
            : c.Id == booker && summary.Open ? "Books for the account"
            : rel is { TripsFlown: > 0 } ? "Flies with you"
            : "Booked with you";
        return new FirmPerson(c.Id, c.Name, c.Profile.Role,
            Math.Round(rel?.Loyalty ?? 0, 1),
            rel?.TripsFlown ?? 0,
            line,
            at.Name != null ? at.Id : null);
    }

    static bool IsReferred(Client c, IReadOnlySet<Guid> known, Company company)
        => !known.Contains(c.Id) && c.ReferredForCompanyId == company.Id;

    static FirmPerson IntroducedOf(Client c, IEnumerable<ClientHistory> introducedRows, IEnumerable<Client> clients)
    {
        // The referrer's name is appended only when that client is found in clients.
        var row = introducedRows.FirstOrDefault(h => h.ClientId == c.Id);
        string line;
        if (row == null)
            line = "Introduced to you";
        else
        {
            var by = clients.FirstOrDefault(x => x.Id == c.ReferredById);
            line = "Introduced " + row.AtUtc.ToString("MMM d", Inv) + (by != null ? " by " + by.Name : "");
        }
        return new FirmPerson(c.Id, c.Name, "", 0, 0, line, null);
    }
}
