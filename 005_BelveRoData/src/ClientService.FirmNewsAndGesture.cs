/*
 * Gathers what the client desk shows about a firm and carries out a client gesture. The read
 * helpers query the save database without tracking and turn rows into display lines: recent
 * roadshows, firm news, and where former clients now work. Former clients' firms are read either
 * from stored JSON or from FirmId. SendGestureAsync runs inside the entered game section, checks
 * the gesture against the offers computed for that client, moves loyalty and records a contact. A
 * paid gift also adds a ledger debit and a history entry, and one SaveChangesAsync commits
 * everything.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

/// <summary>Firms you fly, and the people in them.</summary>
public sealed partial class ClientService : IClientService
{
    /// <summary>
    /// Returns a pair for each listed client whose stored data names a firm other than firmId, and
    /// drops clients with no readable firm. When firmId is null, every client with a readable firm
    /// is kept.
    /// </summary>
    private static async Task<List<(Guid Client, Guid Firm)>> FormerAsync(SaveDbContext db, IReadOnlyCollection<Guid> clients, Guid? firmId, CancellationToken ct)
    {
        // Only Id and Data are fetched, and the firm is parsed afterwards in memory from the JSON
        // text.
        var people = await db.Clients.AsNoTracking().Where(c => clients.Contains(c.Id)).Select(c => new { c.Id, c.FirmId }).ToListAsync(ct);
        return people
            .Select(p => new { p.Id, Firm = p.FirmId })
            .Where(p => p.Firm != null && p.Firm != firmId)
            .Select(p => (p.Id, p.Firm!.Value))
            .ToList();
    }

    /// <summary>
    /// Gives null rather than throwing when the text is not a JSON object, has no "firm" property,
    /// holds a non-GUID value or fails to parse. For example, [1,2] and {"firm":"x"} both give
    /// null.
    /// </summary>
    private static Guid? FirmOfData(string? data)
    {
        if (data is null)
        {
            return null;
        }
        try
        {
            using var doc = JsonDocument.Parse(data);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("firm", out var f)
                && f.TryGetGuid(out var id)
                    ? id
                    : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>What your desk is running now for one firm, by the people it flies.</summary>
    private async Task<IReadOnlyList<string>?> RoadshowLinesAsync(SaveDbContext db, Firm firm, Guid companyId, bool isPublic, CancellationToken ct)
    {
        // Returns null rather than an empty list when _agreements is null, which sets it apart from a firm
        // with no roadshows.
        if (_agreements == null)
        {
            return null;
        }
        // The six newest roadshows are fetched first and filtered afterwards, so fewer than six
        // lines can come back even when older matching roadshows exist.
        var stops = await db.Roadshows.AsNoTracking().Where(r => r.FirmId == firm.Id).OrderByDescending(r => r.StartsUtc).Take(6).ToListAsync(ct);
        // Because && binds tighter than ||, this company's roadshows always show, and isPublic
        // only admits annual ones run by others.
        return stops.Where(r => r.CompanyId == companyId || isPublic && r.Kind == RoadshowKind.Listing)
            .Select(r =>
            {
                // A JSON null list counts as 0 cities, while malformed JSON throws.
                var cities = JsonSerializer.Deserialize<List<RoadshowStop>>(r.StopsJson)?.Count ?? 0;
                // The wording for Flown and Booked depends on whether this company ran the
                // roadshow, and any status not listed reads "being arranged".
                var state = r.Status switch
                {
                    RoadshowStatus.Flown => r.CompanyId == companyId ? "flown by you, on time throughout" : "flown on time",
                    RoadshowStatus.Missed => "missed a part",
                    RoadshowStatus.CalledOff => "called off",
                    RoadshowStatus.Booked => r.CompanyId == companyId ? "booked with you" : "booked",
                    _ => "being arranged",
                };
                return $"{r.StartsUtc:dd MMM yyyy}  ·  {Roadshows.KindText(r.Kind)}  ·  {cities} cities  ·  {state}";
            })
            .ToList();
    }

    /// <summary>Where each of a closed firm's people sits now, with that firm's name.</summary>
    private static async Task<Dictionary<Guid, (Guid, string)>> NowAtAsync(SaveDbContext db, IReadOnlyList<Client> people, Guid closedId, CancellationToken ct)
    {
        // Keeps people placed at a firm other than the closed one. ToDictionary throws if one
        // client Id appears twice in people.
        var at = people.Where(c => c.FirmId is { } id && id != closedId).ToDictionary(c => c.Id, c => c.FirmId!.Value);
        var firmIds = at.Values.Distinct().ToList();
        if (firmIds.Count == 0)
        {
            // Skips the name query when nobody has moved on.
            return new();
        }
        var names = await db.Firms.AsNoTracking().Where(f => firmIds.Contains(f.Id)).ToDictionaryAsync(f => f.Id, f => f.Name, ct);
        // People whose firm row is missing drop out, so every entry carries a name.
        return at.Where(p => names.ContainsKey(p.Value)).ToDictionary(p => p.Key, p => (p.Value, names[p.Value]));
    }

    private static async Task<IReadOnlyList<IntelRow>> FirmNewsAsync(SaveDbContext db, Firm firm, Guid companyId, IReadOnlySet<Guid> known, bool isPublic, CancellationToken ct)
    {
        // A world the janitor has opened with a short burst of announcements (the timetable, opening
        // declarations, a hotel word) would otherwise bury the firm's own days, so each source keeps only
        // its newest few.
        var lines = new List<NewsItem>();
        var news = db.NewsItems.AsNoTracking();
        if (isPublic)
        {
            // These keys carry the firm Id as 32 hex digits without hyphens (format N), matched
            // here by prefix.
            var preferred = $"account.preferred:{firm.Id:N}:";
            var office = $"account.office:{firm.Id:N}:";
            lines.AddRange(await news.Where(n => n.CompanyId == null && (n.Kind == "account.preferred" && n.Key.StartsWith(preferred) || n.Kind == "account.office" && n.Key.StartsWith(office))).OrderByDescending(n => n.AtUtc).Take(8).ToListAsync(ct));
        }
        if (known.Count > 0)
        {
            var people = known.Select(id => id.ToString("N")).ToList();
            // Arrival keys end with the client Id in N format, which is 32 characters. The length
            // guard keeps the Substring start positive and skips keys with nothing before the Id.
            lines.AddRange(await news.Where(n => n.Kind == "client.arrival" && n.CompanyId == null && n.Key.Length > 32 && people.Contains(n.Key.Substring(n.Key.Length - 32))).OrderByDescending(n => n.AtUtc).Take(8).ToListAsync(ct));
        }
        // Courting news is matched by exact key against this company's existing offers for the
        // firm.
        var offers = await db.RivalOffers.AsNoTracking().Where(o => o.CompanyId == companyId && o.FirmId == firm.Id).Select(o => o.Id).ToListAsync(ct);
        var plays = offers.Select(id => $"rival.courted:{id:N}").ToList();
        if (plays.Count > 0)
        {
            lines.AddRange(await news.Where(n => n.Kind == "rival.courted" && n.CompanyId == companyId && plays.Contains(n.Key)).OrderByDescending(n => n.AtUtc).Take(8).ToListAsync(ct));
        }
        // An item found by two queries counts once, and the newest eight remain. Id breaks ties at
        // the same time so the order stays stable.
        return [..lines.DistinctBy(n => n.Id)
            .OrderByDescending(n => n.AtUtc).ThenByDescending(n => n.Id)
            .Take(8)
            .Select(n => new IntelRow(n.AtUtc.ToString("MMM d", Inv), n.Headline))];
    }

    /// <summary>
    /// Every refusal returns a failed result with a message rather than an exception, and nothing
    /// is saved unless all checks pass.
    /// </summary>
    public async Task<GestureResult> SendGestureAsync(Guid clientId, string key, string kind, CancellationToken ct = default)
    {
        if (_contacts is null || !_contacts.GesturesOn)
        {
            return new GestureResult(false, "Gestures are off in this world.");
        }
        if (kind is not ("note" or "gift"))
        {
            return new GestureResult(false, "A note or a gift.");
        }
        // Entered before the context is created and held until return, so the relation read and
        // the loyalty write both happen within it.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // SingleAsync expects exactly one company in the save and throws otherwise.
        var company = await db.Companies.SingleAsync(ct);
        var client = await db.Clients.FirstOrDefaultAsync(x => x.Id == clientId, ct);
        if (client is null)
        {
            return new GestureResult(false, "There's no such client.");
        }
        var now = _time.GetUtcNow().UtcDateTime;
        var relation = await db.ClientRelations.FirstOrDefaultAsync(r => r.ClientId == clientId && r.CompanyId == company.Id, ct);
        var trips = await db.Trips.AsNoTracking().Where(t => t.ClientId == clientId && t.CompanyId == company.Id).ToListAsync(ct);
        // A stale or unknown key and a null offer list both fail with the same message below.
        var offers = await GestureOffersAsync(db, client, company.Id, relation, trips, now, ct);
        var g = offers?.FirstOrDefault(x => x.Key == key);
        if (g is null)
        {
            return new GestureResult(false, "There's nothing of theirs to mark now.");
        }
        // A blocked offer returns its own reason text as the failure message.
        if (g!.Blocked is { } met)
        {
            return new GestureResult(false, met);
        }
        // Checked after the offer lookup, so an unknown or blocked key reports that reason before
        // "Fly them first".
        if (relation is null)
        {
            return new GestureResult(false, "Fly them first.");
        }

        // whisper is true only when _stories is set and rates the client Secretive, and it changes the
        // loyalty delta.
        var whisper = _stories != null && _stories.DiscretionOf(client) == Discretion.Private;
        var delta = Gestures.Loyalty(kind, whisper, _contacts.Gestures);
        // A note costs nothing, and only a gift carries the offer's GiftUsd.
        var usd = kind == "gift" ? g.GiftUsd : 0m;
        // When _reputation is null, Move gets an empty band list.
        relation.Loyalty = ReputationRules.Move(relation.Loyalty, delta, _reputation?.GainBands ?? []);
        var line = Gestures.Line(kind, client.Name, g.What, usd);
        var contact = new ClientContact
        {
            CompanyId = company.Id,
            ClientId = clientId,
            Kind = "gesture",
            ToName = client.Name,
            SentUtc = now,
            Loyalty = delta,
            Line = line,
            DataJson = JsonSerializer.Serialize(new GestureData(key, kind, g.What)),
            CreatedUtc = now,
            UpdatedUtc = now,
        };
        contact.Reply = Gestures.Thanks(contact.Id, client.Name, kind);
        contact.ReplyUtc = now;
        db.ClientContacts.Add(contact);
        // Only a gift with a positive price books a negative Gifts ledger amount and a history
        // entry; a zero-priced gift records just the contact.
        if (usd > 0m)
        {
            db.LedgerEntries.Add(new LedgerEntry { CompanyId = company.Id, OccurredUtc = now, Category = LedgerCategory.VariableCost, Amount = -usd, Description = $"Gift to {client.Name}: {g.What}" });
            db.ClientHistories.Add(new ClientHistory { ClientId = clientId, CompanyId = company.Id, Kind = ClientHistoryKind.Gift, AtUtc = now, Line = Gestures.Remembered(g.Said ?? g.What), Data = JsonSerializer.Serialize(new { key, usd }) });
        }
        await db.SaveChangesAsync(ct);
        // The delta shows at most one decimal, so 2 reads "+2" and 1.5 reads "+1.5".
        return new GestureResult(true, $"{line} {contact.Reply} (+{delta:0.#} loyalty)");
    }

    /// <summary>
    /// Sets the title from Firms.ShownTitle and returns the same instance.
    /// </summary>
    private static ClientAgendaEntry Shown(ClientAgendaEntry e) { e.Title = Firms.ShownTitle(e); return e; }
    /// <summary>"Ada, Grace and a colleague": named people, then a colleague, two colleagues — how this desk's lists
    /// have always named an account's folk, joined in this world's own words.</summary>
    internal static string FirmDateParty(IEnumerable<string> named, int others)
    {
        // Sorting uses the current culture, so name order can differ between locales.
        var firm = named.OrderBy(n => n, StringComparer.CurrentCulture).ToList();
        var noun = others switch { 0 => null, 1 => "a colleague", _ => others + " colleagues" };
        // Named Grace and Ada with others 2 gives "Ada, Grace and 2 colleagues". No names with
        // others 1 gives "a colleague". No names with others 0 gives an empty string.
        return noun is null
            ? string.Join(", ", firm)
            : firm.Count == 0 ? noun : string.Join(", ", firm) + " and " + noun;
    }
}

/// <summary>What a note or a gift reads — remembered in stored data, never as a place you visit.</summary>
public sealed record GestureData(string Key, string Kind, string What);
