/*
 * The board's small shared pieces its halves read under one name: the special board views and the
 * caps of a place search, how long the live-flights answer is kept, the world a client's agenda
 * is drawn from, a travel agreement's first call on a job, and the join of a shared firm date.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    /// <summary>Starts a place search's view id (FindView, ParseFind).</summary>
    public const string FindPrefix = "@find:";

    /// <summary>The board view of past clients' trips anywhere.</summary>
    public const string PastClientsAnywhereView = "@past-anywhere";

    /// <summary>The board view from the trip in progress's destination.</summary>
    public const string NextStopView = "@next";

    /// <summary>The longest place token a search reads.</summary>
    private const int MostTokenChars = 120;

    /// <summary>The most trips a place search returns.</summary>
    private const int MostFound = 500;

    /// <summary>The most board jobs that get the fuel-stop and luggage checks.</summary>
    private const int MostVerdicts = 40;

    /// <summary>The news kind of a client's life change.</summary>
    private const string ClientLifeKind = "client.life";

    /// <summary>The news kind of a regular's call to fly them to their team's final.</summary>
    private const string FinalCallKind = "client.final";

    /// <summary>When set, the firm networks' draws repeat for this seed.</summary>
    internal int? Seed { get; init; }

    /// <summary>The most fuel-stop searches kept before the cache is emptied.</summary>
    private const int MostRoutesKept = 5000;

    /// <summary>How near another region airport must lie for a curated destination not to be remote.</summary>
    private const double RemoteReachNm = 100;

    /// <summary>The whole of a price, in percent.</summary>
    private const double FullPercent = 100;

    /// <summary>How long the live flights answer is kept before it is read again.</summary>
    private static readonly TimeSpan LiveKeep = TimeSpan.FromSeconds(30);

    /// <summary>
    /// The events of the agenda's horizon, the school breaks by upper-cased country, each airport's
    /// region and the institutions' index.
    /// </summary>
    private async Task<AgendaWorld> AgendaWorldAsync(IReadOnlyList<Region> regions, IReadOnlyList<Institution> institutions,
        DateTime now, CancellationToken ct)
    {
        var from = DateOnly.FromDateTime(now);
        var to = from.AddDays((int)Math.Ceiling(_clientLives?.Agenda.HorizonDays ?? 30) + 1);
        IReadOnlyList<RealEvent> events = _events is null ? [] : await _events.ListAsync(from, to, ct);
        await using var world = await _worldFactory.CreateDbContextAsync(ct);
        var breaks = (await world.SchoolBreaks.AsNoTracking().Where(b => b.End >= from && b.Start <= to).ToListAsync(ct))
            .GroupBy(b => b.CountryCode.ToUpperInvariant())
            .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
        return new AgendaWorld(events, breaks, ClientWorld.CitiesOf(regions), InstitutionIndex.Of(institutions));
    }

    /// <summary>
    /// Gives a firm's job to the company holding its travel agreement first, for FirstCallHours.
    /// An agreement an operator holds only marks the job as the agreement's.
    /// </summary>
    private static void FirstCall(Trip job, TravelAgreement agreement, DateTime now, AgreementOptions options)
    {
        job.AgreementId = agreement.Id;
        if (agreement.CompanyId is not { } holder)
            return;
        job.DirectToPlayer = true;
        job.OfferedToCompanyId = holder;
        job.FirstCallReason = $"Your travel agreement with {agreement.FirmName}";
        var until = now.AddHours(options.FirstCallHours);
        job.FirstCallUntilUtc = job.ExpiresUtc is { } cap && until < cap ? until : job.ExpiresUtc;
    }

    /// <summary>The firm's running agreement held by a company, the latest started; null when none.</summary>
    private static Task<TravelAgreement?> HeldAgreementAsync(SaveDbContext save, Guid firmId, DateTime now, CancellationToken ct)
        => save.TravelAgreements.IgnoreQueryFilters(["Company"])
            .Where(a => a.FirmId == firmId && a.Status == AgreementStatus.Active && a.CompanyId != null && a.StartsUtc <= now)
            .OrderByDescending(a => a.StartsUtc)
            .FirstOrDefaultAsync(ct);

    /// <summary>How far a trip's origin lies from where the flying starts; null when either airport is unknown.</summary>
    private static double? AwayNm(WorldGeo geo, string? from, string to)
        => from is not null && geo.Airports.TryGetValue(from, out var a) && geo.Airports.TryGetValue(to, out var b)
            ? GeoMath.DistanceNm(a.Latitude, a.Longitude, b.Latitude, b.Longitude) : null;

    /// <summary>
    /// A random home airport in the client's region, its origins read once per region into
    /// <paramref name="origins"/>; the client's own home when the region has none.
    /// </summary>
    private static string HomeInRegion(WorldGeo geo, Dictionary<string, List<OriginAirport>> origins, Region? region,
        string home, Random random)
    {
        if (region is null)
            return home;
        if (!origins.TryGetValue(region.Id, out var list))
            origins[region.Id] = list = RegionOrigins(region, geo);
        return list.Count == 0 ? home : list[random.Next(list.Count)].Icao;
    }

    /// <summary>
    /// A client who moved home: one standing at the old home now stands at the new one, and the
    /// planned dates that left from the old home leave from the new one.
    /// </summary>
    private static async Task MovedAsync(SaveDbContext save, Client c, string from, DateTime now, CancellationToken ct)
    {
        if (string.Equals(c.CurrentIcao, from, StringComparison.OrdinalIgnoreCase))
            c.CurrentIcao = c.HomeIcao;
        foreach (var e in await save.ClientAgendaEntries
                     .Where(e => e.ClientId == c.Id && e.Status == AgendaStatus.Planned && e.OriginIcao == from).ToListAsync(ct))
        {
            e.OriginIcao = c.HomeIcao;
            e.UpdatedUtc = now;
        }
    }

    /// <summary>
    /// The firm's owed months of change (Firms.Draw): an office at an airport of its region, or a
    /// takeover by a parent named from the company name pools. Each change goes into the history of
    /// the colleagues who travel to it, and an office opened as a project is drafted for them.
    /// </summary>
    private async Task DrawFirmAsync(SaveDbContext save, Firm firm, IReadOnlyCollection<Guid> ids, WorldGeo geo,
        AccountsOptions accounts, DateTime now, CancellationToken ct, IReadOnlyDictionary<string, string> regionOf)
    {
        var places = geo.Usable.Values.Where(a => regionOf.GetValueOrDefault(a.Icao) == firm.RegionId)
            .OrderBy(a => a.Icao, StringComparer.Ordinal).ToList();
        var names = LoadNames();
        var inputs = new FirmInputs(
            r => places.Count == 0 ? null : places[r.Next(places.Count)] is var p ? (CityOf(geo, p.Icao) ?? p.Name, p.Icao) : null,
            r => names.CompanyPrefixes[r.Next(names.CompanyPrefixes.Count)] + " " + names.CompanySuffixes[r.Next(names.CompanySuffixes.Count)],
            OfficeAsProject: _clientLives?.ProjectsOn == true,
            NameListTakeovers: names.CompanyPrefixes.Count > 0 && names.CompanySuffixes.Count > 0);
        foreach (var change in Firms.Draw(firm, now, inputs, accounts))
        {
            var kind = change.Kind == FirmChangeKind.Office ? ClientHistoryKind.FirmOffice : ClientHistoryKind.FirmTakeover;
            foreach (var id in ids)
                save.ClientHistories.Add(new ClientHistory { ClientId = id, Kind = kind, AtUtc = change.AtUtc, Line = change.Line });
            if (change.Kind == FirmChangeKind.Office && inputs.OfficeAsProject)
                await FirmOfficeAsync(save, firm, change, ids, [], regionOf, geo, now, ct);
        }
    }

    /// <summary>What each region posted per class between <paramref name="from"/> and <paramref name="now"/>.</summary>
    private static async Task<IReadOnlyDictionary<string, IReadOnlyDictionary<AircraftClass, int>>> PostedByClassAsync(
        SaveDbContext save, IReadOnlyList<string> regionIds, DateTime from, DateTime now, CancellationToken ct)
        => (await save.Trips.AsNoTracking()
                .Where(t => t.RegionId != null && regionIds.Contains(t.RegionId) && t.PostedUtc >= from && t.PostedUtc < now
                    && !t.IsFreelance && t.TenderKind == TenderKind.None)
                .GroupBy(t => new { t.RegionId, t.MinClass })
                .Select(g => new { g.Key.RegionId, g.Key.MinClass, Jobs = g.Count() })
                .ToListAsync(ct))
            .GroupBy(x => x.RegionId!)
            .ToDictionary(g => g.Key, g => (IReadOnlyDictionary<AircraftClass, int>)g.ToDictionary(x => x.MinClass, x => x.Jobs));

    /// <summary>Whether an event pulls charter demand from the region: some pull at the distance from its nearest airport.</summary>
    private bool EventReaches(RealEvent e, Region region, WorldGeo geo)
    {
        var at = e.Latitude is { } lat && e.Longitude is { } lon ? (lat, lon)
            : e.AirportIcao is { } icao && geo.Airports.TryGetValue(icao, out var a) ? (a.Latitude, a.Longitude) : ((double, double)?)null;
        if (at is not { } point)
            return false;
        var nm = region.Airports.Where(geo.Airports.ContainsKey).Select(i => geo.Airports[i])
            .Select(x => GeoMath.DistanceNm(x.Latitude, x.Longitude, point.Item1, point.Item2))
            .DefaultIfEmpty(double.MaxValue).Min();
        return EventRules.PullPercent(e, nm, _eventOptions ?? new EventOptions()) > 0;
    }

    /// <summary>An event as the forecast counts it: its name, tier, importance and days.</summary>
    private ForecastEvent ToForecastEvent(RealEvent e, DateTime now)
        => new(e.Name, EventRules.Tier(e, _eventOptions ?? new EventOptions())?.Name ?? "", e.Importance, e.LocalDate, e.LastDay);

    /// <summary>True when both airports are known and lie within <paramref name="maxNm"/> of each other.</summary>
    private static bool WithinReach(WorldGeo geo, string from, string to, double maxNm)
        => geo.Airports.TryGetValue(from, out var a) && geo.Airports.TryGetValue(to, out var b)
            && GeoMath.DistanceNm(a.Latitude, a.Longitude, b.Latitude, b.Longitude) <= maxNm;

    /// <summary>
    /// The other rows of a shared firm date fly on the job this row posts: they are posted with it,
    /// and their clients are named aboard. Returns the date's title with who comes along.
    /// </summary>
    private async Task<string?> JoinSharedDateAsync(SaveDbContext save, Trip job, ClientAgendaEntry entry,
        IReadOnlyList<ClientAgendaEntry> shared, DateTime now, CancellationToken ct)
    {
        foreach (var other in shared)
        {
            other.Status = AgendaStatus.Posted;
            other.TripId = job.Id;
            other.UpdatedUtc = now;
        }
        var ids = shared.Select(e => e.ClientId).ToList();
        var names = await save.Clients.AsNoTracking().Where(c => ids.Contains(c.Id)).OrderBy(c => c.Id)
            .Select(c => c.Name).ToListAsync(ct);
        if (names.Count == 0)
            return null;
        job.AboardNames = string.Join(", ", names);
        return $"{entry.Title}, with {job.AboardNames}";
    }
}
