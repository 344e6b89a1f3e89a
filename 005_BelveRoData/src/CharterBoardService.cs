/*
 * Turns one open date on a client's calendar into a priced charter job. Posting it hands the job
 * to a single company for a first-call window and marks the date as taken. DateJobAsync runs a
 * chain of guards, each returning a null job with a reason, then seeds a generator so the same
 * date draws the same job. PostDateAsync builds on it, checks that an earlier quote still matches,
 * applies an agreed price and adds the trip to the context, leaving the save to the caller. Static
 * helpers encode and decode search views whose sides Places expands into airport and region sets,
 * listings query open unexpired trips, and live flights are kept briefly behind a gate.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Events;
using BelveRo.Core.Cabin;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Market;
using BelveRo.Core.Randomness;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CharterBoardService : ICharterBoardService
{
    // Builds the job for one date on a client's calendar, or says why there is none.
    internal async Task<(Trip? Job, string? Error)> DateJobAsync(SaveDbContext save, ClientAgendaEntry d, DateTime now, CancellationToken ct)
    {
        if (_clientLives is not { AgendaOn: true }) return (null, "Their calendar is off in this world.");
        // A date whose LastMomentUtc equals now already counts as gone, and any status other than
        // Open (Posted included) is refused, so a posted date is never offered twice.
        if (d.Status != AgendaStatus.Planned || d.LastMomentUtc <= now) return (null, "That date can't be offered any more.");
        if (d.FirmDateKey is not null || d.ProjectId is not null)
            return (null, "That date goes out with their firm's or their project's own jobs.");

        ClientData? data = LoadClientData();
        if (data is null) return (null, "The job market isn't set up.");

        Client? c = await save.Clients.FirstOrDefaultAsync(x => x.Id == d.ClientId, ct);
        if (c is null) return (null, "There's no such client.");

        // The repair runs before the intent check so the check reads the repaired state; a
        // Requested or Booked intent only blocks while IntentUntilUtc is still ahead.
        await ClientIntentStore.RepairAsync(save, c, now, ct);
        if ((c.Intent is ClientIntent.Requested or ClientIntent.Booked) && c.IntentUntilUtc > now)
            return (null, c.Name + " has a trip in the works already.");

        WorldGeo geo = await GeoAsync(ct);
        // The date's origin is used only while the client is still there, ignoring case; otherwise
        // the trip leaves from where the client is now, e.g. origin EGLL but client at LFPG gives
        // LFPG.
        string from = string.Equals(c.CurrentIcao, d.OriginIcao, StringComparison.OrdinalIgnoreCase) ? d.OriginIcao : c.CurrentIcao;
        if (string.Equals(from, d.PlaceIcao, StringComparison.OrdinalIgnoreCase))
            return (null, c.Name + " is there already.");
        if (!geo.Usable.TryGetValue(from, out var origin) || !geo.Usable.TryGetValue(d.PlaceIcao, out var place))
            return (null, "No job can be made for that date from where they are.");

        RealEvent? ev = null;
        string? eventId = d.EventId;
        if (eventId is not null)
        {
            // The event world is loaded only when the date names an event, and that event must
            // still be in it.
            AgendaWorld world = await AgendaWorldAsync(data.Regions, data.Institutions, now, ct);
            ev = world.Events.FirstOrDefault(e => e.Id == eventId);
            if (ev is null) return (null, "Its event isn't on the calendar any more.");
        }

        // The region comes from the departure airport and falls back to the client's own region
        // when no region lists that airport.
        string regionId = ClientWorld.CitiesOf(data.Regions).GetValueOrDefault(from) ?? c.RegionId;
        List<AircraftType> types = await save.AircraftTypes.AsNoTracking().ToListAsync(ct);
        IReadOnlyDictionary<AircraftClass, ClassProfile> profiles = ClassProfiles.Build(types);

        // Seeded from the world when it has a secret, so the same date draws the same job.
        IWorldSecret? secret = _services?.GetService(typeof(IWorldSecret)) as IWorldSecret;
        long seed = secret is not null ? await secret.SeedAsync(ct) : 0L;
        // With no secret, or a seed of zero, the generator is seeded from the first four bytes of
        // the date's Guid, so repeated calls for one date still draw alike.
        Random rng = seed == 0L
            ? new Random(BitConverter.ToInt32(d.Id.ToByteArray(), 0))
            : WorldRoll.Rng(seed, d.Id, "agenda-date-job");

        CharterGenerator generator = new(_options, _economy, profiles, LoadNames(), rng)
        {
            Cabin = _cabin,
            AirportOf = icao => geo.Airports.GetValueOrDefault(icao),
            Rhythm = _options.Rhythm,
            Habits = _clientHabits,
            Money = _clientMoney,
            Lives = _clientLives,
            Traits = _clientTraits,
            Styles = _options.Clients.Styles,
        };

        // Demand stays null while demand is off; when it is on, a region with no market row counts
        // as 100 percent.
        double? demand = null;
        if (_options.Market.Demand.Enabled)
        {
            MarketRegion? market = await save.MarketRegions.AsNoTracking().FirstOrDefaultAsync(r => r.RegionId == regionId, ct);
            demand = market?.DemandPercent ?? 100d;
        }
        generator.DemandPercent = demand;
        // The market rate is read from the region's rhythm index at now, and is null when the
        // index is off.
        generator.MarketPercent = _options.Rhythm.IndexOn
            ? (double)WorldRhythm.RatePercent(WorldRhythm.Index(regionId, now, _options.Rhythm), _options.Rhythm)
            : null;

        WithStops(generator, geo, profiles);
        Trip? job = generator.MakeAgendaJob(c, d, Origin(origin), place, ev, _options.Clients.EventTrips, _eventOptions ?? new EventOptions(), now);
        if (job is null) return (null, "No aircraft class fits that trip in time.");

        // The region is set on the returned job so the region listing and the counter in
        // PostDateAsync can use it.
        job.RegionId = regionId;
        return (job, null);
    }

    // Posts the date's job straight to one company, first call included, and marks the date as taken.
    internal async Task<(Trip? Job, string? Error)> PostDateAsync(SaveDbContext save, ClientAgendaEntry d, Guid companyId, decimal? priceUsd, string reason, double firstHours, DateTime now, CancellationToken ct, (string Route, int Pax, decimal Price)? quoted = null)
    {
        (Trip? job, string? error) = await DateJobAsync(save, d, now, ct);
        if (job is null) return (null, error);

        // With a quote, the post is refused when the route text or the passenger count differ; a
        // price difference is not a reason to refuse, because the agreed price is applied below.
        if (quoted is { } q && (Itinerary.Route(job, " → ") != q.Route || job.Pax != q.Pax))
            return (null, $"the trip moved since the quote ({Itinerary.Route(job, " → ")}, {job.Pax} aboard)");

        // A null, zero or negative price keeps the generated price and leaves PriceAgreed unset.
        // When the agreed price differs, MarketPrice keeps the generated figure before PriceAt
        // rewrites the job, e.g. generated 12,000 and agreed 10,500 gives MarketPrice 12,000 and a
        // job priced at 10,500.
        if (priceUsd is decimal agreed && agreed > 0m)
        {
            if (agreed != job.Price)
            {
                job.MarketPrice = job.Price;
                CharterPricing.PriceAt(job, agreed);
            }
            job.PriceAgreed = true;
        }

        job.DirectToPlayer = true;
        job.OfferedToCompanyId = companyId;
        job.FirstCallReason = reason;
        DateTime firstUntil = now.AddHours(firstHours);
        // The first-call window never outlasts the job, e.g. now 10:00, firstHours 6 and expiry
        // 14:00 give 14:00.
        job.FirstCallUntilUtc = firstUntil < job.ExpiresUtc ? firstUntil : job.ExpiresUtc;

        // Only added to the context here; the caller's save writes the trip and the date change
        // together.
        save.Trips.Add(job);
        // The counter call runs only when the job has a region and _marketEvents is present.
        if (job.RegionId is string region)
            _marketEvents?.Add(save, region, 1, 0, 0, now);

        d.Status = AgendaStatus.Posted;
        d.TripId = job.Id;
        d.UpdatedUtc = now;

        // Intent is recorded only when intents are on; the client is loaded again here, and a
        // missing client is skipped.
        if (_clientLives?.IntentOn ?? false)
        {
            Client? c = await save.Clients.FirstOrDefaultAsync(x => x.Id == d.ClientId, ct);
            if (c is not null) ClientIntents.Requested(c, job, now);
        }

        return (job, null);
    }

    /// <summary>
    /// Each side is escaped, so ';', '=' and '|' inside a value can't break ParseFind's split; the
    /// past flag is written only when true.
    /// </summary>
    public static string FindView(string from, string to, bool pastClients) =>
        $"{FindPrefix}from={Uri.EscapeDataString(PlaceSearch.Clean(from))};to={Uri.EscapeDataString(PlaceSearch.Clean(to))}{(pastClients ? ";past=1" : "")}";

    /// <summary>
    /// Sides are joined with '|', the separator Places splits on.
    /// </summary>
    public static string FindView(IEnumerable<string> from, IEnumerable<string> to, bool pastClients) =>
        FindView(string.Join('|', from), string.Join('|', to), pastClients);

    /// <summary>
    /// Places recognises these four prefixes; airport and country codes are uppercased, while
    /// region ids and city text are kept as given.
    /// </summary>
    public static string AirportToken(string icao) => "a:" + icao.ToUpperInvariant();

    public static string RegionToken(string regionId) => "r:" + regionId;

    public static string CityToken(string city, string country) => "c:" + city + "/" + country;

    public static string CountryToken(string code) => "n:" + code.ToUpperInvariant();

    // One side of a search: the airports it covers, the regions it names, and the airports picked by name or city.
    internal static (HashSet<string> Airports, HashSet<string> Regions, HashSet<string> Picked) Places(string side, IEnumerable<Airport> airports, IReadOnlyList<Region> regions)
    {
        // Airports and picked names compare ignoring case, region ids exactly.
        HashSet<string> icaos = new(StringComparer.OrdinalIgnoreCase);
        HashSet<string> regionIds = new(StringComparer.Ordinal);
        HashSet<string> picked = new(StringComparer.OrdinalIgnoreCase);

        // At most 20 parts are read: the split stops at 21 pieces, leaving the rest in the last
        // one, and Take(20) drops that piece; parts longer than MostTokenChars are skipped.
        foreach (string part in side.Split('|', 21, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                     .Take(20)
                     .Where(p => p.Length <= MostTokenChars))
        {
            // An airport token is taken as given, without checking that the airport exists.
            if (part.StartsWith("a:", StringComparison.Ordinal))
            {
                icaos.Add(part[2..]);
                picked.Add(part[2..]);
            }
            else if (part.StartsWith("r:", StringComparison.Ordinal))
            {
                // Unknown region ids are ignored.
                Region? region = regions.FirstOrDefault(r => r.Id == part[2..]);
                if (region is not null)
                {
                    icaos.UnionWith(region.Airports);
                    regionIds.Add(region.Id);
                }
            }
            else if (part.StartsWith("c:", StringComparison.Ordinal))
            {
                int slash = part.LastIndexOf('/');
                (string city, string country) = slash <= 2 ? (part[2..], "") : (part[2..slash], part[(slash + 1)..]);
                List<string> found = airports
                    .Where(a => string.Equals(a.Municipality, city, StringComparison.OrdinalIgnoreCase)
                                && (country.Length == 0 || string.Equals(a.Region, country, StringComparison.OrdinalIgnoreCase)))
                    .Select(a => a.Icao)
                    .ToList();
                icaos.UnionWith(found);
                picked.UnionWith(found);
            }
            else if (part.StartsWith("n:", StringComparison.Ordinal))
            {
                // A country token adds airports whose Region field equals the code and every
                // region of that country, but none of them count as picked.
                string code = part[2..];
                icaos.UnionWith(airports.Where(a => string.Equals(a.Region, code, StringComparison.OrdinalIgnoreCase)).Select(a => a.Icao));
                foreach (Region region in regions.Where(r => string.Equals(r.Country, code, StringComparison.OrdinalIgnoreCase)))
                {
                    icaos.UnionWith(region.Airports);
                    regionIds.Add(region.Id);
                }
            }
            else
            {
                // Free text is matched against airports and regions alike, and its matches are not
                // picked.
                icaos.UnionWith(airports
                    .Where(a => PlaceSearch.AirportMatches(part, a.Icao, a.Iata, a.Name, a.Municipality, a.Region))
                    .Select(a => a.Icao));
                foreach (Region region in regions.Where(r => PlaceSearch.RegionMatches(part, r.Id, r.Name, r.Country)))
                {
                    icaos.UnionWith(region.Airports);
                    regionIds.Add(region.Id);
                }
            }
        }

        // Picked only holds airports named by airport or city tokens.
        return (icaos, regionIds, picked);
    }

    public static (string From, string To, bool PastClients)? ParseFind(string? view)
    {
        // Null unless the prefix is present; a missing key keeps its empty or false default.
        if (view is null || !view.StartsWith(FindPrefix, StringComparison.Ordinal)) return null;

        string from = "";
        string to = "";
        bool past = false;
        foreach (string pair in view[FindPrefix.Length..].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            int eq = pair.IndexOf('=');
            // Pairs without '=' are skipped and unknown keys ignored; the split is at the first
            // '=', so any later '=' stays in the value, and only "1" sets past.
            if (eq < 0) continue;
            string key = pair[..eq];
            string value = Uri.UnescapeDataString(pair[(eq + 1)..]);
            switch (key)
            {
                case "from": from = value; break;
                case "to": to = value; break;
                case "past": past = value == "1"; break;
            }
        }
        return (from, to, past);
    }

    /// <summary>
    /// Duplicates are dropped, keeping first-seen order.
    /// </summary>
    public static string RegionsView(IEnumerable<string> regionIds) =>
        string.Join(',', regionIds.Distinct(StringComparer.Ordinal));

    public static IReadOnlyList<string> RegionIdsOf(string? view)
    {
        // A view starting with '@' is not a region list and gives none.
        if (view is null || view.StartsWith('@')) return [];
        return [.. view.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.Ordinal)];
    }

    public async Task<IReadOnlyList<Trip>> RegionJobsAsync(string regionId, CancellationToken ct = default)
    {
        await using SaveDbContext save = await _saveFactory.CreateDbContextAsync(ct);
        DateTime now = _time.GetUtcNow().UtcDateTime;
        // Tenders, jobs sent straight to a company, lift jobs and expired jobs are left out, and
        // the earliest departure window comes first.
        return await save.Trips.AsNoTracking()
            .Where(t => (t.Status == TripStatus.Open)
                        && t.RegionId == regionId
                        && t.ExpiresUtc > now
                        && t.TenderKind == TenderKind.None
                        && !t.DirectToPlayer
                        && t.LiftForCompanyId == null)
            .OrderBy(t => t.DepartureWindowStartUtc)
            .ToListAsync(ct);
    }

    public async Task<IReadOnlyList<Trip>> EventJobsAsync(string eventId, CancellationToken ct = default)
    {
        await using SaveDbContext save = await _saveFactory.CreateDbContextAsync(ct);
        return await EventJobs(save, eventId).OrderBy(t => t.DepartureWindowStartUtc).ToListAsync(ct);
    }

    public async Task<int> EventJobCountAsync(string eventId, CancellationToken ct = default)
    {
        await using SaveDbContext save = await _saveFactory.CreateDbContextAsync(ct);
        return await EventJobs(save, eventId).CountAsync(ct);
    }

    /// <summary>
    /// Both the event list and the event count use this one filter, so they agree; it also requires
    /// a region but does not test LiftForCompanyId.
    /// </summary>
    private IQueryable<Trip> EventJobs(SaveDbContext save, string eventId)
    {
        DateTime now = _time.GetUtcNow().UtcDateTime;
        return save.Trips.AsNoTracking()
            .Where(t => (t.Status == TripStatus.Open)
                        && t.EventId == eventId
                        && t.RegionId != null
                        && t.ExpiresUtc > now
                        && t.TenderKind == TenderKind.None
                        && !t.DirectToPlayer);
    }

    // Other companies' flights in the air; the caller's own company is left out.
    public Task<IReadOnlyList<PlayerFlight>> PlayerFlightsAsync(CancellationToken ct = default)
    {
        // With no flight source there is nothing to show, so the list is empty.
        if (_services?.GetService(typeof(IPlayerFlightSource)) is not IPlayerFlightSource source)
            return Task.FromResult<IReadOnlyList<PlayerFlight>>([]);

        // With no current company every flight is kept; otherwise any pair whose first item is
        // that company is dropped.
        Guid? mine = CompanyScope.Current;
        return Task.FromResult<IReadOnlyList<PlayerFlight>>(
            [.. source.InTheAir().Where(f => mine is not Guid own || f.Item1 != own).Select(f => f.Item2)]);
    }

    public async Task<IReadOnlyList<AirborneFlight>> LiveFlightsAsync(CancellationToken ct = default)
    {
        LiveFlightsKept? kept = _live;
        // The fast path reads the kept answer without the gate while it is younger than LiveKeep.
        if (kept is not null && _time.GetUtcNow().UtcDateTime - kept.At < LiveKeep) return kept.Flights;

        await _liveGate.WaitAsync(ct);
        try
        {
            // The first one in reads and keeps; the rest waiting at the gate take the kept
            // answer. Failures are not kept, so the next one reads again.
            DateTime now = _time.GetUtcNow().UtcDateTime;
            // Read again after the gate, since another caller may have filled it while this one
            // waited.
            LiveFlightsKept? reread = _live;
            if (reread is not null && now - reread.At < LiveKeep) return reread.Flights;

            IReadOnlyList<AirborneFlight> list = await LiveFlightsAsync(now, ct);
            // Only a finished read replaces the kept answer; an exception leaves the older one in
            // place.
            _live = new LiveFlightsKept(now, list);
            return list;
        }
        finally
        {
            // Released in finally so that a failed read never blocks later callers.
            _liveGate.Release();
        }
    }

}
