/*
 * Builds the public charter draws for one airport in two layers. WorldPartAsync gathers the
 * field's own share (board inputs, events in a date window, resident and second-home counts, firms
 * based or with offices there), and DrawsAsync keeps it per airport until its expiry time, then
 * rebuilds it. On every call DrawsAsync reads the company's known clients, second homes, ties and
 * contract firms from a new context. It merges them into the kept inputs with a record copy and
 * passes the result to AirportDraws.Build.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Airports;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Clients;
using BelveRo.Core.Events;

namespace BelveRo.Data;

/// <summary>
/// The airports desk's ledger of public charters. The draw is computed on the fly
/// from real inputs (board field + client list), so the ledger can't drift from the
/// tradeables: a wanted airport gets an ask or is absent. The field's share of the
/// world is kept briefly and read again once it expires; the company's own knowledge
/// is read fresh on every draw.
/// </summary>
public sealed class AirportDrawService(
    IDbContextFactory<SaveDbContext> saveFactory, CharterBoardService board,
    AirportDrawOptions options, TimeProvider time, EventStore? events = null,
    EventOptions? eventOptions = null)
{
    private readonly IDbContextFactory<SaveDbContext> _db = saveFactory;
    private readonly CharterBoardService _board = board;
    private readonly AirportDrawOptions _opt = options;
    private readonly TimeProvider _time = time;
    private readonly EventStore? _events = events;
    private readonly EventOptions? _eventOptions = eventOptions;
    /// <summary>
    /// Kept world parts keyed by ICAO code, compared ignoring case; an entry stays until its Until
    /// time has passed.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, WorldPart> _kept =
        new(StringComparer.OrdinalIgnoreCase);

    public bool Enabled => _opt.Enabled;

    public async Task<IReadOnlyList<AirportDraw>> DrawsAsync(string? icao, CancellationToken ct = default)
    {
        // A disabled service, or a blank code, yields an empty list rather than an error; so does
        // an airport the board doesn't list.
        if (!_opt.Enabled || string.IsNullOrWhiteSpace(icao)) return Array.Empty<AirportDraw>();
        var home = icao.Trim().ToUpperInvariant();
        var (airports, _) = await _board.AirportsAsync(ct);
        if (!airports.ContainsKey(home)) return Array.Empty<AirportDraw>();
        var now = _time.GetUtcNow().UtcDateTime;
        // The entry is rebuilt when it is missing or once now reaches its Until time, so a part
        // expiring at 12:05 is read again on a call made at 12:05.
        if (!_kept.TryGetValue(home, out var part) || part.Until <= now)
        {
            // Bounds memory: once more than 4096 airports are kept, every entry is dropped before
            // the new one is stored.
            if (_kept.Count > 4096) _kept.Clear();
            _kept[home] = part = await WorldPartAsync(home, now, ct);
        }
        await using var db = await _db.CreateDbContextAsync(ct);
        // SingleAsync expects exactly one company row and throws when there is none or more than
        // one.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var (known, companyFirms) = await CityProfileService.CompanyClientsAsync(db, company.Id, ct);
        // Name lists (honest display) plus a contract-firm lookup set, so a
        // draw can say who this is — and whether they're someone we know.
        var fieldFirmIds = new List<Guid>(part.Firms.Select(f => f.Id));
        // Ids of firms at this field that employ at least one of the company's known clients; it
        // drives the known/other split below.
        var knownFirms = (await db.Clients.AsNoTracking()
            .Where(c => known.Contains(c.Id) && c.FirmId != null
                        && fieldFirmIds.Contains(c.FirmId.Value))
            .Select(c => c.FirmId!.Value).Distinct().ToListAsync(ct)).ToHashSet();
        var knownNames = await db.Clients.AsNoTracking()
            .Where(c => c.RetiredUtc == null && c.HomeIcao == home && known.Contains(c.Id))
            .Select(c => c.Name).ToListAsync(ct);
        // Sorting in memory with ordinal comparison gives the same order whatever collation the
        // database uses.
        knownNames = knownNames.OrderBy(n => n, StringComparer.Ordinal).ToList();
        var homeIds = await CityProfileService.HomesAsync(db, companyFirms, [home], ct);
        var homes = await db.Clients.AsNoTracking()
            .Where(c => homeIds.Contains(c.Id))
            .Select(c => new { c.Id, c.Name })
            .ToListAsync(ct);
        homes = homes.OrderBy(c => c.Name, StringComparer.Ordinal).ToList();
        var ties = await CityProfileService.TiesAsync(
            db, companyFirms, [.. part.Inputs.Institutions.Select(x => x.Id)], ct);
        // Groups the tie tuples by their second element, each key mapping to the distinct first
        // elements.
        var tiedByName = ties.GroupBy(t => t.Item2, StringComparer.Ordinal)
            .ToDictionary(g => g.Key,
                g => (IReadOnlyList<Guid>)new List<Guid>(g.Select(t => t.Item1).Distinct()),
                StringComparer.Ordinal);
        // SameBase splits the field's firms into those headquartered here and those with only an
        // office here.
        var kept = part.Firms.Where(f => f.SameBase).ToList();
        var others = part.Firms.Where(f => !f.SameBase).ToList();
        var headIds = kept.Where(f => knownFirms.Contains(f.Id))
            .OrderBy(f => f.Name, StringComparer.Ordinal)
            .ToList();
        // Fills the company slots that WorldPartAsync left empty. For example, with three firms
        // headquartered here and one of them known, HeadOffices holds that one name and
        // OtherHeadOffices is 2. The kept part itself is never changed.
        var inputs = part.Inputs with
        {
            KnownClients = knownNames.ToList(),
            KnownSecondHomes = homes.Select(c => c.Name).ToList(),
            MySecondHomes = homes.Select(c => c.Id).ToList(),
            Tied = tiedByName,
            KnownHeadIds = headIds.Select(f => (f.Id, f.Name)).ToList(),
            HeadOffices = headIds.Select(f => f.Name).ToList(),
            OtherHeadOffices = kept.Count(f => !knownFirms.Contains(f.Id)),
            Offices = others.Where(f => knownFirms.Contains(f.Id)).Select(f => f.Name)
                .OrderBy(n => n, StringComparer.Ordinal).ToList(),
            OtherOffices = others.Count(f => !knownFirms.Contains(f.Id))
        };
        return AirportDraws.Build(inputs, _opt);
    }

    /// <summary>
    /// Inputs carries only the field's share; Firms flags each firm as headquartered here or not;
    /// Until is the UTC expiry instant.
    /// </summary>
    private sealed record WorldPart(AirportDrawInputs Inputs,
        IReadOnlyList<(Guid Id, string Name, bool SameBase)> Firms, DateTime Until);

    private async Task<WorldPart> WorldPartAsync(
        string icao, DateTime now, CancellationToken ct)
    {
        var fieldInputs = await _board.FieldInputsAsync(icao, ct);
        // The date is taken from the UTC time.
        var today = DateOnly.FromDateTime(now);
        var window = new List<(string, DateOnly, string)>();
        if (_events != null)
        {
            // The window ends at least one day ahead even when EventDays is zero or negative.
            foreach (var re in await _events.ListAsync(today.AddDays(-7),
                today.AddDays(Math.Max(1, _opt.EventDays)), ct))
            {
                // Events at other airports, or already over, are skipped; one that began earlier
                // but still runs is listed as starting today.
                if (!string.Equals(re.AirportIcao, icao, StringComparison.OrdinalIgnoreCase)
                    || re.LastDay < today) continue;
                window.Add((re.Name, re.LocalDate < today ? today : re.LocalDate,
                    _eventOptions is { } opt ? EventRules.Tier(re, opt)?.Name ?? "" : ""));
            }
        }
        await using var db = await _db.CreateDbContextAsync(ct);
        var residents = await db.Clients.AsNoTracking()
            .Where(c => c.HomeIcao == icao
                && c.RetiredUtc == null).CountAsync(ct);
        var here = await SecondHomesHereAsync(db, icao, ct);
        // Monthly detail is only queried when at least one second home exists here.
        var hereMonths = here > 0
            ? await CityProfileService.SecondHomeMonthsAsync(db, icao, ct)
            : Array.Empty<IReadOnlyList<int>>();
        // LIKE is a coarse substring prefilter; the exact comma-split check below then rejects a
        // longer code that merely contains these letters.
        var pattern = "%" + icao + "%";
        var firms = await db.Firms.AsNoTracking()
            .Where(f => f.FoldedUtc == null && (f.HqIcao == icao
                || EF.Functions.Like(f.Offices, pattern)))
            .Select(f => new
            {
                f.Id,
                f.Name,
                f.HqIcao,
                f.Offices
            })
            .ToListAsync(ct);
        var firmsHere = firms
            .Select(f => (f.Id, f.Name, SameBase: string.Equals(f.HqIcao, icao,
                StringComparison.OrdinalIgnoreCase)))
            .Where(f => f.SameBase || firms.First(x => x.Id == f.Id).Offices.Split(',',
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Contains(icao, StringComparer.OrdinalIgnoreCase))
            .ToList();
        // The company-specific positions are left empty or zero here, because this part is kept
        // and shared across calls. The demand tuple is only set when both Demand and Region are
        // present.
        var inputs = new AirportDrawInputs(
            icao, fieldInputs.Curated, fieldInputs.Characters, fieldInputs.InSeasonFactor,
            fieldInputs.Institutions, fieldInputs.Teams, window, today, fieldInputs.SeasonProfile,
            residents, here, [], [], 0, [], 0,
            fieldInputs.Demand is { } demand && fieldInputs.Region is { } region
                ? (demand.Item1, demand.Item2, demand.Item3, region.Name, demand.Item4)
                : null,
            null, null, null, null, hereMonths);
        // KeepMinutes is floored at one, so a zero or negative setting still keeps the part for a
        // minute.
        return new WorldPart(inputs, firmsHere, now.AddMinutes(Math.Max(1, _opt.KeepMinutes)));
    }

    // Clients still active whose profile lists a second home at this airport.
    internal static Task<int> SecondHomesHereAsync(SaveDbContext db, string icao, CancellationToken ct)
    {
        // PostgreSQL matches with jsonb containment: the probe is a one-element array holding an
        // object with only Icao, so any SecondHomes element with that Icao matches. The count is
        // cast to int because count returns bigint there.
        if (DatabaseProvider.IsPostgres(db.Database))
        {
            var probe = JsonSerializer.Serialize(new[] { new { Icao = icao } });
            return db.Database.SqlQuery<int>(
                    $"SELECT count(*)::int AS \"Value\" FROM \"Clients\" WHERE \"RetiredUtc\" IS NULL AND (\"Profile\" -> 'SecondHomes') @> {probe}::jsonb")
                .SingleAsync(ct);
        }
        // Other providers use the SQLite JSON functions, walking each SecondHomes element. In both
        // queries the column is named Value, as SqlQuery needs for a scalar result, and the
        // interpolated values are sent as parameters.
        return db.Database.SqlQuery<int>(
                $"SELECT count(*) AS \"Value\" FROM \"Clients\" WHERE \"RetiredUtc\" IS NULL AND EXISTS (SELECT 1 FROM json_each(\"Profile\", '$.SecondHomes') WHERE json_extract(value, '$.Icao') = {icao})")
            .SingleAsync(ct);
    }
}
