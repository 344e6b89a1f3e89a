/*
 * Another version's halves of CrewService.Candidates.cs, moved out of that file as they stood: leavers read
 * from a payroll table, keeping training, lifts through a jet crew service, the candidate search
 * with its meter, places from a cities table, and a training quote over training cases. This
 * version does each under its own name (CrewService.Departures RunAsync, CrewService.Keep KeepAsync,
 * CrewService.QuoteLift and .BookLift for lifts, CrewService.25 SearchCandidatesAsync, CrewService.Positions
 * GetPositionsAsync, CrewService.QuoteTraining QuoteTrainingAsync); this file stays out of the build.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

public sealed partial class CrewService : ICrewService
{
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
        // At most leave rows are marked for removal, only on the passed context; nothing is saved here,
        // so the caller's save makes the removal stick.
        foreach (var p2 in people.Take(leave)) db.CrewMembers.Remove(p2);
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
        // Airport and city positions are merged; an ICAO found in both tables keeps the airport's,
        // and one in several city rows the first.
        return at.Select(a => (a.Icao, Position: (a.Latitude, a.Longitude)))
            .Concat(cities.Select(c => (c.Icao, Position: (c.Latitude, c.Longitude))))
            .DistinctBy(x => x.Icao).ToDictionary(x => x.Icao, x => x.Position);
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
