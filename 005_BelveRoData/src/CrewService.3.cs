/*
 * Draws market candidates with rolled CVs and pay priced from the best aircraft their ratings
 * allow. It also searches and ranks the candidate pool, prices and books crew lifts, relocates
 * hires, and checks training eligibility. NewCandidate chains the rating draws, the hours, the
 * attribute rolls, PayFor and Named, and PayFor relies on ByName, which caches a name index in
 * _typeIndex keyed on the list instance. Names caches the parsed name lists in _names.
 * QuoteLiftAsync and BookLiftAsync both go through LiftAsync, so a quote and a booking are built
 * the same way, and each public method opens its own database context and disposes it on return.
 */
using System.Globalization;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Names;
using BelveRo.Core.Pilot;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>
/// The crewing office. Searching the market, and fixing a salary from the candidate’s CV.
/// </summary>
public sealed partial class CrewService : ICrewService
{
    /// A person who fits a <em>region's</em> cap (the shared national and continental list when on,
    /// otherwise the region's own slice of the resource), with a CV and a salary that goes with it.
    private CrewMember NewCandidate(Region region, string home, IReadOnlyList<string> first, IReadOnlyList<string> last,
        IReadOnlyList<AircraftType> types, Random random, DateTime now, IReadOnlyDictionary<string, int>? regionWeights = null)
    {
        // Every candidate carries SEP and SET; ME and type ratings are added only when the
        // multi-engine roll succeeds, so a single-engine candidate has exactly these two.
        var ratings = new List<string> { "SEP", "SET" };
        // NextDouble()*100 lies in [0,100), so a MultiEnginePercent of 0 never adds ME and 100
        // always does.
        if (random.NextDouble() * 100 < _crewOptions.MultiEnginePercent)
        {
            ratings.Add("ME");
            // The offered type ratings are the distinct non-null TypeRating values, sorted
            // ordinally, so the same Random draws the same ratings whatever order Infos is in.
            var others = _pilots.Infos.Select(i => i.TypeRating).OfType<string>().Distinct().Order(StringComparer.Ordinal).ToList();
            // A two-element range is inclusive at both ends, because of the +1 on Next's exclusive
            // upper bound; any other shape falls back to one type.
            var wanted = _crewOptions.TypeRatings is { Length: 2 } tr ? random.Next(tr[0], tr[1] + 1) : 1;
            // With no region weights an empty dictionary is passed rather than null.
            ratings.AddRange(CandidateDraws.TypeRatings(random, wanted, others, regionWeights ?? new Dictionary<string, int>(), _crewOptions.Search.RegionTypeWeightPercent));
        }
        // Same inclusive-range pattern as above, and 3000 hours when TotalHours isn't a pair.
        var hours = _crewOptions.TotalHours is { Length: 2 } h ? random.Next(h[0], h[1] + 1) : 3000;
        // Example: SEP, SET, ME and two types make five ratings, so with HoursPerRating 400 the
        // floor is (5-1)*400 = 1600, and a rolled 1200 becomes 1600.
        hours = Math.Max(hours, (ratings.Count - 1) * _crewOptions.HoursPerRating);        // a pilot can fly to what they carry
        var service = CrewRules.RollAttribute(random);      // the CV: experience, judgement, temperament, flying
        var discipline = CrewRules.RollAttribute(random);
        var handling = CrewRules.RollAttribute(random);
        // Ratings are copied into a set, so duplicates collapse. Role is null, so the per-pilot
        // yearly figure is used rather than a role-specific one.
        var (monthly, dayRate) = PayFor(new HashSet<string>(ratings), hours, service, discipline, handling, role: null, types);
        // Named also produces the id, so the Guid used for the registry name is the member's Id.
        var (name, key) = Named(region.Id, home, first, last, random, out var id);
        // The candidate starts Available, located at home, and the offer lapses after
        // CandidateDays (an inclusive range) or after 14 days.
        return new CrewMember
        {
            Name = name, NameKey = key, Id = id,
            RegionId = region.Id, HomeIcao = home, LocationIcao = home,
            Ratings = string.Join(';', ratings), TotalHours = hours,
            Service = service, Discipline = discipline, Handling = handling,
            Status = CrewStatus.Hired, MonthlySalary = monthly, DayRate = dayRate,
            AvailableUntilUtc = now.AddDays(_crewOptions.CandidateDays is { Length: 2 } d ? random.Next(d[0], d[1] + 1) : 14)
        };
    }

    /// Their catalogue type definitions by name, indexed once per catalogue.
    private Dictionary<string, AircraftType> ByName(IReadOnlyList<AircraftType> types)
    {
        // The field is read once into a local, so the check and the return use the same snapshot.
        var index = _typeIndex;
        // The cache hits only when the very same list instance is passed; an equal but different
        // list rebuilds the index and replaces it.
        if (index is not null && ReferenceEquals(index.Types, types)) return index.ByName;
        // ToDictionary throws if two types share a JetCardName.
        var built = types.ToDictionary(t => t.JetCardName);
        _typeIndex = new TypeIndex(types, built);
        return built;
    }

    /// The market rate for a person: salary to keep the seat, day rate for a casual leg, from the
    /// best aircraft they may fly and their hours.
    private (decimal Monthly, decimal DayRate) PayFor(IReadOnlySet<string> held, double hours, int service,
        int discipline, int handling, CrewRole? role, IReadOnlyList<AircraftType> types)
    {
        var byName = ByName(types);
        // Only infos the person is rated for, and whose type is in the passed catalogue, are
        // priced.
        var best = _pilots.Infos.Where(i => RatingRules.CanFly(held, i) && byName.ContainsKey(i.TypeName))
            .Select(i => byName[i.TypeName]).ToList()
            .Select(t => role is { } r ? CrewRules.YearlyFor(r, t, _economy.CostsFor(t.JetCardName))
                                       : CrewRules.PerPilotYearly(t, _economy.CostsFor(t.JetCardName)))
            .DefaultIfEmpty(0m).Max();
        var rate = CrewRules.Pay(best, hours, _crewOptions);
        // A handling of 0 is read as 3 and then clamped into 1..5, so 7 becomes 5 and -2 becomes
        // 1; service and discipline pass through unchanged.
        var factor = CrewRules.QualityPayFactor(service, discipline, Math.Clamp(handling == 0 ? 3 : handling, 1, 5), _crewOptions);
        // Both figures take the same factor and are rounded to whole units with halves away from
        // zero, so 1234.5 becomes 1235.
        return (Math.Round(rate.Monthly * factor, 0, MidpointRounding.AwayFromZero),
                Math.Round(rate.DayRate * factor, 0, MidpointRounding.AwayFromZero));
    }

    /// A candidate's name and key — from the name registry when it has one, else drawn from the lists.
    private (string Name, string? Key) Named(string regionId, string home, IReadOnlyList<string> first,
        IReadOnlyList<string> last, Random random, out Guid id)
    {
        // Every call makes a fresh id, even when the name is drawn from the lists.
        id = Guid.NewGuid();
        // When _nameRegistry is null or returns null, the name is drawn from the lists and the key stays
        // null.
        var name = _nameRegistry?.PilotName(regionId, home, id);
        // Both lists must be non-empty, or the indexing throws.
        return name is null ? (first[random.Next(first.Count)] + " " + last[random.Next(last.Count)], null)
                            : (name, NameKeys.Of(name));
    }

    /// <summary>
    /// Only a _nameRegistry whose On is true is asked to load; otherwise an already completed task is
    /// returned.
    /// </summary>
    private Task EnsureNamesAsync(CancellationToken ct) => _nameRegistry is { On: true } n ? n.EnsureAsync(ct) : Task.CompletedTask;

    private (IReadOnlyList<string> First, IReadOnlyList<string> Last) Names()
    {
        // The lists are read from disk once; later calls return the cached tuple.
        if (_names is { } cached) return cached;
        // The JSON must hold string arrays under "firstNames" and "lastNames", since GetProperty
        // throws if either is absent. The values are copied into arrays before the document is
        // disposed.
        using var doc = JsonDocument.Parse(File.ReadAllText(_dataFiles.ClientNamesJson));
        string[] List(string name) => doc.RootElement.GetProperty(name).EnumerateArray().Select(e => e.GetString()!).ToArray();
        var names = (List("firstNames"), List("lastNames"));
        _names = names;
        return names;
    }

    /// Crew who have quit in the window since last month — salaried ones, by 1 in five (the
    /// 1-in-6 bands are banded deltas around 5). Free agents are excluded; they have no quitting
    /// rate and never owed a month. The caller closes the window afterwards, company by company,
    /// whether this fired or not.
    private async Task<List<string>> LeaversAsync(SaveDbContext db, Company company, DateTime now, CancellationToken ct)
    {
        // Nothing is returned until the company has a payroll-through date, which opens the
        // window.
        if (company.PayrollThroughUtc is not { } since) return new();
        // The Name of the company's latest crew payroll entry supplies the newline-separated names
        // returned at the end.
        var last = await db.PayrollEntries.Where(e => e.CompanyId == company.Id && e.Who == PayrollWho.Crew)
            .OrderByDescending(e => e.AtUtc).Select(e => e.Name).FirstOrDefaultAsync(ct);
        if (last is null) return new();
        // Example: 61 days since the window opened gives 61/30.44 ≈ 2.0 months.
        var months = (now - since).TotalDays / 30.44;
        // A window that is empty or lies in the future yields nothing.
        if (months <= 0) return new();
        var ago = now.AddMonths(-1);
        // Counts salaried Resigned crew whose status changed inside the window but more than a
        // month before now; members with zero salary are left out.
        var resigned = await db.CrewMembers.CountAsync(c => c.CompanyId == company.Id && c.Status == CrewStatus.Released
            && c.MonthlySalary > 0 && c.StatusAtUtc != null && c.StatusAtUtc >= since && c.StatusAtUtc < ago, ct);
        if (resigned == 0) return new();
        // The chance grows with the months and is capped at 0.8, so one month gives 0.2 and two
        // give 0.36.
        var p = Math.Min(1 - Math.Pow(0.8, months), 0.8);
        // Example: 7 resigned over two months gives ceil(7*0.36) = ceil(2.52) = 3.
        var leave = (int)Math.Ceiling(resigned * p);
        var people = await db.CrewMembers.Where(c => c.CompanyId == company.Id && c.Status == CrewStatus.Released
            && c.MonthlySalary > 0 && c.StatusAtUtc != null && c.StatusAtUtc >= since && c.StatusAtUtc < ago)
            .ToListAsync(ct);
        // Rows are only marked for removal on the passed context; nothing is saved here, so the
        // caller's save makes the removal stick.
        foreach (var p2 in people) db.CrewMembers.Remove(p2);
        // At most leave names are taken from the payroll entry's lines.
        return last.Split('\n').Take(leave).ToList();
    }

    // ----- keeping their training --------------------------------------- //

    /// What it costs to keep someone's training live for one month — a coin from the non-mandatory
    /// subscriptions they hold, else none. Everyone pays for theirs from the first month; a
    /// mandatory rating has no price of its own, being what the seat is hired on.
    public async Task<IReadOnlyList<string>> KeepAsync(Guid crewId, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // The lookup is scoped to the session's company; anyone else raises CrewConflictException.
        var c = await db.CrewMembers.FirstOrDefaultAsync(x => x.CompanyId == SaveSession.CompanyId && x.Id == crewId, ct)
            ?? throw new CrewConflictException("They're not on the books.");
        // The date runs one month from now, not from the previous KeptUntilUtc, so keeping twice
        // in a row does not stack.
        c.KeptUntilUtc = _clock.GetUtcNow().UtcDateTime.AddMonths(1);
        await db.SaveChangesAsync(ct);
        // Returns the member's ratings once the save has gone through.
        return CrewRules.Ratings(c);
    }

    // -- pulling flight and cabin crew out of the way -------------------- //

    /// Lifting a set of people to one airport: what it will cost to move them and to house them, and
    /// whether the home stands for any of them. The shareholder's rung — company, no member of the
    /// company, so no home-base gate in front of the end you asked for. A pre-trip recheck reuses it.
    public async Task<LiftQuote> QuoteLiftAsync(IReadOnlyList<Guid> crewIds, bool player, string toIcao,
        CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // The people list LiftAsync also returns is dropped here; only the quote is handed back.
        var (q, _) = await LiftAsync(db, crewIds, player, toIcao, ct);
        return q;
    }

    /// The leg, the hotels and the ledger lines — everything that needs the people themselves.
    private async Task<(LiftQuote Quote, List<CrewMember> People)> LiftAsync(SaveDbContext db, IReadOnlyList<Guid> crewIds,
        bool player, string toIcao, CancellationToken ct)
    {
        var company = await F.CompanyAsync(db, player, ct);
        // Ids that don't belong to the company are quietly left out rather than failing.
        var people = await db.CrewMembers.Where(c => c.CompanyId == company.Id && crewIds.Contains(c.Id)).ToListAsync(ct);
        // JetCrewService.LiftAsync builds the quote from the world context factory, the company,
        // the people and the active aircraft on the player's or the company's side.
        return (await JetCrewService.LiftAsync(db, _world, company, people,
            await FleetQueries.ActiveAircraftAsync(db, ct, player), toIcao, ct), people);
    }

    /// Book the ticket and take what is owed out of the balance. Nothing organises a thing for you:
    /// the player who asked the cabin to be empty takes them along. The office kind of thing too —
    /// it sits on the player surface, and a charter-sim just ticketed for nobody raised no eyebrow.
    public async Task<IReadOnlyList<string>> BookLiftAsync(IReadOnlyList<Guid> crewIds, bool player, string toIcao,
        Guid aircraftId, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // The lift is requoted inside the booking's own context, so what is booked reflects the
        // data at booking time, not an earlier QuoteLiftAsync.
        var (q, people) = await LiftAsync(db, crewIds, player, toIcao, ct);
        var company = await F.CompanyAsync(db, player, ct);
        // FirstAsync throws when the aircraft isn't the company's.
        var ac = await db.Aircraft.FirstAsync(a => a.Id == aircraftId && a.CompanyId == company.Id, ct);
        // The time BookAsync returns is the one both of the following bookings use.
        var now = await JetCrewService.BookAsync(db, company, ac, q);
        // One person never takes the two jump seats at once; when the cabin won't do, there's no ticket.
        var solo = q.People.Take(2).ToHashSet();
        // BookPeople receives the members among the quote's first two People entries.
        JetCrewService.BookPeople(db, company, people.Where(p => solo.Contains(p.Id)).ToList(), ac, now);
        // BookMore receives every member listed in the quote's People.
        JetCrewService.BookMore(db, company, people.Where(p => q.People.Contains(p.Id)).ToList(), ac, now);
        // A single save commits the ticket, the charges and the people's bookings together.
        await SaveChangesAsync(db, ct);
        // Returns the quote's People entries followed by its Driven entries.
        return q.People.Concat(q.Driven).ToList();
    }

    /// What a charter of this kind, class, and distance is worth to make up a cabin for — the office
    /// crewing to build an aircraft for the fleet, the charter desk quoting it, and person-travel
    /// paying for a seat. Placements booked at the same price as what they cost to up. A total,
    /// deliberately without the long-range premium; the people who quote deal with what it is.
    internal static decimal LiftMarket(AircraftClass cls, double nm, ClassProfile profile, DateTime departsUtc,
        EconomyOptions economy, string? country, int seats)
        => CharterPricing.WithoutLongRange(CharterPricing.Quote(cls, nm, profile, departsUtc, economy, country, seats)).Total;

    // ----- the market ---------------------------------------------------- //

    /// The pool with every candidate's full CV, the search meter, and their fit with the options
    /// taken — nearest first when asked.
    public async Task<CrewSearchResult> SearchCandidatesAsync(CrewSearch search, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await F.CompanyAsync(db, search.Player, ct);
        // One now serves both the availability count and F.SearchAsync, so both judge expiry at
        // the same instant.
        var now = _clock.GetUtcNow().UtcDateTime;
        // With no scope given, the search defaults to Region.
        var scope = search.Scope ?? CrewMarketScope.Region;
        // The meter is the person's, and settled on; never a lever. A national desk widens the cap
        // with what it gives away — the continent's desks' weather at their doors is paid for here.
        var cost = SearchMeter.Cost(search.Intent, _crewOptions.Search.Mode, _crewOptions.Search.Intents);
        var region = await F.RegionOfAsync(db, ct);
        // Only a National scope, with a home base whose region is known, changes the cost.
        if (scope.HasFlag(CrewMarketScope.National) && F.RegionOf(company.HomeBaseIcao) is { } plays)
        {
            var mul = await F.DistortionAsync(db, ct);
            var factor = F.NationalDist(region, plays, mul);
            // When the region has no DistortionRate, a factor below 1 moves toward 1 by
            // ContinentPoachPercent: 0.6 with 25 gives 0.6 + 0.4*0.25 = 0.7.
            if (!region.DistortionRate.HasValue && factor < 1) factor += (1 - factor) * _crewOptions.Search.ContinentPoachPercent / 100.0;
            // Minutes are divided by the factor, rounded up and capped at Repeat.MaxMinutes, so 30
            // minutes at 0.7 gives ceil(42.86) = 43. A null cost stays null.
            cost = cost is { } c ? new SearchCost(c.Filter, Math.Min(_crewOptions.Repeat.MaxMinutes, (int)Math.Ceiling(c.Minutes / factor))) : null;
        }
        // The adjusted cost travels to F.SearchAsync inside Bypass, on a copied record rather than
        // a changed one.
        search = search with { Bypass = search.Bypass with { Cost = cost } };
        // The total counts the company's Available members whose offer hasn't lapsed, with a null
        // AvailableUntilUtc counting as open-ended.
        var total = await db.CrewMembers.Where(c => c.CompanyId == company.Id && c.Status == CrewStatus.Hired && (c.AvailableUntilUtc == null || c.AvailableUntilUtc > now)).CountAsync(ct);
        var search2 = await F.SearchAsync(db, search, now, ct);
        var candidates = search2.Candidates;
        var owned = await db.Aircraft.Where(a => a.CompanyId == company.Id).ToListAsync(ct);
        var types = await F.TypeListAsync(ct, owned);
        var held = CrewRules.Ratings(search2.Crew);
        // Empty entries are dropped, so an empty EndorsedTypeNames gives an empty set.
        var mineCodes = company.EndorsedTypeNames.Split(';', StringSplitOptions.RemoveEmptyEntries).ToHashSet();
        // Distances are measured from the searching crew member's current location, falling back
        // to their home.
        var ours = search2.Crew.LocationIcao ?? search2.Crew.HomeIcao;
        // Candidates whose home has no known position get no entry, which the distance scoring
        // receives as missing.
        var owe = await PlacesAsync(candidates.Select(c => c.HomeIcao), ct);
        // More candidates than one screen's page: the ones with the best chance of surfacing come first.
        var cap = PageSize;
        // Candidates are ordered by the sum of their hand, strength and distance scores, highest
        // first, and cut to PageSize.
        var page = cap == 0 ? candidates : candidates.OrderByDescending(c => CrewFit.Hand(c, search2.Crew, ours)
            + CrewFit.Strength(c, types, mineCodes) + CrewFit.Distance(c, ours, owe, NearNm)).Take(cap).ToList();
        // Fit and nearness are worked out for every candidate, not just the page, keyed by id; a
        // repeated id would make ToDictionary throw.
        var fits = candidates.Select(c =>
        {
            var f = CrewQuery.Fit(c, types, held, search.Type, search.Category, search.Field, search.MinHours, mineCodes);
            return (c.Id, Fit: f, Near: CrewFit.Near(c, ours, owe, NearNm));
        }).ToDictionary(x => x.Id, x => (x.Fit, x.Near));
        // The final tuple reports the page's size against the whole pool's.
        return new CrewSearchResult(page, total, search2.Crew.Reputation, CrewFit.ExpectedFinds(search2.Crew.Reputation),
            search2.Cost, CrewFit.ExpectedMinutes(search2.Crew.Reputation, search.Intent, _crewOptions.Search.Mode, _crewOptions.Search.Intents),
            fits, search2.Stock, search2.Bypass, search2.Material, (page.Count, candidates.Count));
    }

    /// <summary>
    /// A NearNm setting of zero or less falls back to 500.
    /// </summary>
    private double NearNm => _crewOptions.Search.NearNm > 0 ? _crewOptions.Search.NearNm : 500;

    /// Each named place's position — the candidate's home, and wherever fits them. From the world
    /// only; a name the tables don't know simply has no position.
    private async Task<IReadOnlyDictionary<string, (double Lat, double Lon)>> PlacesAsync(IEnumerable<string> icaos, CancellationToken ct)
    {
        await using var world = await _world.CreateDbContextAsync(ct);
        // Duplicates are removed before querying, so each code is looked up once.
        var names = icaos.Distinct().ToList();
        var at = await world.Airports.Where(a => names.Contains(a.Icao)).AsNoTracking()
            .Select(a => new { a.Icao, a.Latitude, a.Longitude }).ToListAsync(ct);
        var cities = await world.Cities.Where(c => names.Contains(c.Icao)).AsNoTracking()
            .Select(c => new { c.Icao, c.Latitude, c.Longitude }).ToListAsync(ct);
        // Airport and city positions are merged, and an ICAO found in both tables makes
        // ToDictionary throw.
        return at.Select(a => (a.Icao, Position: (a.Latitude, a.Longitude)))
            .Concat(cities.Select(c => (c.Icao, Position: (c.Latitude, c.Longitude))))
            .ToDictionary(x => x.Icao, x => x.Position);
    }

    /// <summary>
    /// The setting is clamped to 1..500, so 0 becomes 1 and 1000 becomes 500.
    /// </summary>
    private int PageSize => Math.Clamp(_crewOptions.Search.PageSize, 1, 500);

    // ----- travel ------------------------------------------------------- //

    /// What moving a hire to the active aircraft or the home base would cost and take, or why it
    /// can't be offered.
    private async Task<(Relocation Relocation, string? Error)> RelocationAsync(
        SaveDbContext db, Company company, CrewMember c, CancellationToken ct)
    {
        // Failures come back as a null relocation with a message, never as an exception, so
        // callers must check the error first.
        if (!_crewOptions.Relocation.Enabled) return (null!, "Relocation isn't offered.");
        var ac = await FleetQueries.ActiveAircraftAsync(db, ct, false);
        // The target is the active aircraft's location, else the home base.
        var to = ac?.LocationIcao ?? company.HomeBaseIcao;
        if (string.IsNullOrEmpty(to)) return (null!, "There's no aircraft or home base to move them to.");
        // The region comes from the ICAO itself, or else from RegionNearAsync.
        var region = RegionOf(to) ?? await RegionNearAsync(to, ct);
        // A hire already in the target region gets no relocation, only the SameRegion message.
        if (region == c.RegionId) return (null!, SameRegion);
        // Hours stay 0 when _charterOptions is null or either airport is unknown, which makes the move instant
        // in Relocate.
        var hours = 0.0;
        if (_charterOptions is not null)
        {
            await using var world = await _world.CreateDbContextAsync(ct);
            // Both airports are fetched in one query and told apart by ICAO afterwards.
            var both = await world.Airports.AsNoTracking().Where(a => a.Icao == c.LocationIcao || a.Icao == to).ToListAsync(ct);
            var from = both.FirstOrDefault(a => a.Icao == c.LocationIcao);
            var dest = both.FirstOrDefault(a => a.Icao == to);
            if (from is not null && dest is not null)
                hours = Travel.Hours(GeoMath.DistanceNm(from.Latitude, from.Longitude, dest.Latitude, dest.Longitude), _charterOptions.Freelance);
        }
        // The fee is the flat Relocation.Usd setting, whatever the distance.
        return (new Relocation(to, region, _crewOptions.Relocation.Usd, hours), null);
    }

    /// Move a hire to where the employer is — home moves, it's a permanent move, name and pay stand.
    private void Relocate(SaveDbContext db, Company company, CrewMember c, Relocation move, DateTime now)
    {
        // The old home and location are kept before being overwritten, for the ticket and ledger
        // text.
        var from = c.HomeIcao;
        var wasAt = c.LocationIcao;
        c.HomeIcao = move.ToIcao;
        // A null RegionId leaves the member's region as it was.
        if (move.RegionId is not null) c.RegionId = move.RegionId;
        c.LocationIcao = move.ToIcao;
        // The location now equals the new home, and the nights-away mark is cleared with it.
        c.NightsAwayFromUtc = null;
        // The journey takes hours: until they land they can fly on nothing. No Hours arrives the
        // instant the move is paid for.
        c.ArrivesUtc = move.Hours > 0 ? now.AddHours(move.Hours) : null;
        // Only a timed journey adds a Travel duty and a ticket running from now to arrival; the
        // ticket is priced 0 because the fee goes to the ledger.
        if (c.ArrivesUtc is { } arrives)
        {
            db.CrewDuties.Add(new CrewDutyPeriod { CompanyId = company.Id, CrewMemberId = c.Id, StartUtc = now,
                EndUtc = arrives, Kind = CrewDutyKind.Travel });
            db.TravelTickets.Add(TravelTickets.New(company.Id, c.Id, c.Name, TicketKind.Crew, wasAt, move.ToIcao, now, arrives, 0m, "Relocation"));
        }
        // The fee is booked as a negative amount, with an invariant-culture description. Nothing
        // is saved here; the caller saves.
        if (move.FeeUsd > 0)
            db.LedgerEntries.Add(new LedgerEntry { CompanyId = company.Id, OccurredUtc = now, Category = LedgerCategory.PersonRelocation,
                Amount = -move.FeeUsd, Description = string.Create(CultureInfo.InvariantCulture, $"Relocation: {c.Name}, {from} to {move.ToIcao}") });
        _log.LogInformation("Relocated {Name} from {From} to {To} at the hire ({Fee:N0} USD)", c.Name, from, move.ToIcao, move.FeeUsd);
    }

    /// Reads a hire their training — the money priced to put them back (zero if not needed), and
    /// whether they can be put forward at all and why not. No debt folded (there is no credit path
    /// at the crewing office); the jet desk adds that if it ever gets one.
    public async Task<TrainingQuote> QuoteTrainingAsync(Guid crewId, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // Pruning runs before the open case and the blockers are read.
        await TrainingService.PruneAsync(db, ct);
        var company = await F.CompanyAsync(db, false, ct);
        var c = await db.CrewMembers.FirstOrDefaultAsync(x => x.CompanyId == company.Id && x.Id == crewId, ct)
            ?? throw new CrewConflictException("They're not on the books.");
        // Any open case goes to WaitIssue together with the current time.
        var existing = await db.CrewTrainings.FirstOrDefaultAsync(t => t.CrewMemberId == c.Id && t.Status == TrainingCaseStatus.Open, ct);
        var blockers = await TrainingBlockersAsync(db, c, ct);
        // Training combines the member, the service context from _world, _charterOptions.Tables, the wait issue
        // and the blockers into the quote.
        return Training(c, await _world.ServiceDbContextAsync(ct), _charterOptions.Tables, ma: TrainingService.WaitIssue(existing, _clock.GetUtcNow().UtcDateTime), blockers: blockers);
    }

    /// Why a hire can't be put forward for training yet: on a crew leg not yet flown or canceled,
    /// already in an open training case, or on the player's trip.
    private async Task<IReadOnlyList<string>> TrainingBlockersAsync(SaveDbContext db, CrewMember c, CancellationToken ct)
    {
        // A leg counts while the member holds any of its four seats and it is neither Flown nor
        // Canceled.
        var onCrewTrip = await db.CrewLegs.AnyAsync(l => (l.CaptainId == c.Id || l.FirstOfficerId == c.Id
            || l.ReliefPilotId == c.Id || l.ReliefPilot2Id == c.Id) && l.Phase != LegPhase.Flown && l.Phase != LegPhase.Canceled, ct);
        var training = await db.CrewTrainings.AnyAsync(t => t.CrewMemberId == c.Id && t.Status == TrainingCaseStatus.Open, ct);
        var onPlayerTrip = (await TripService.WithPlayerAsync(db, ct)).Contains(c.Id);
        // CrewTrainingRules.Blockers turns these three facts and the Training settings into the
        // list of reasons.
        return CrewTrainingRules.Blockers(c, _crewOptions.Training, onCrewTrip, training, onPlayerTrip);
    }

    /// The airports named schools are at — all of them for a general course, the ones it's taught
    /// on for a type. Used for both the picker's distances and the codes offered; none named, none
    /// offered.
    private List<FlightSchool> SchoolsRunning(CourseOffer course)
        => (course.Kind == CourseKind.Initial
            ? _pilots.Schools.Where(s => s.Teaches(course.Code))
            : _pilots.Schools.Where(s => s.Kind == SchoolKind.Named).DistinctBy(s => s.AirportIcao)).ToList();

    /// Up to three of a course's schools for the picker, nearest to where the person is first; a
    /// school with no known position sorts last.
    private IReadOnlyList<CourseSchool> SchoolsFor(CrewMember c, CourseOffer course,
        IReadOnlyList<FlightSchool> schools, IReadOnlyDictionary<string, (double Lat, double Lon)> at)
        => schools.Count == 0 ? Array.Empty<CourseSchool>()
            : schools.Select(s => (School: s,
                    Nights: at.TryGetValue(s.AirportIcao, out var dest)
                        ? Travel.Hours(GeoMath.DistanceNm(c.Latitude, c.Longitude, dest.Lat, dest.Lon), _charterOptions.Freelance) / 24
                        : (double?)null))
                .OrderBy(x => x.Nights ?? double.MaxValue)
                .Take(3)
                .Select(x => new CourseSchool(x.School.AirportIcao, x.School.Name, x.Nights,
                    !x.Nights.HasValue || TrainingRules.Free(c, x.School, x.Nights.Value) ? 0
                        : TrainingRules.Fee(TrainingService.CostOf(_crewOptions, x.School.Kind)), x.School.MonthlyFee))
                .ToList();
}
