/*
 * Hires, pays, promotes and moves the company's pilots against the save database, each public
 * action holding the game lock and opening its own save context. A bought operator's crew comes
 * from the same candidate generator as ordinary hires, is raised to its seat's ratings and hours,
 * and is priced through PayFor and charged through Pay in the caller's context, which this code
 * never saves. Aircraft types are read once per catalogue version and shared by hiring, promotion
 * and role lookups. Nights-away ledger lines are written and read through one formatter, so the
 * repair can match a line exactly before it narrows or removes a repeated charge.
 */
using System.Collections.Concurrent;
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Operators;
using BelveRo.Core.Pilot;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>The flight crew: hiring, pay, travel to a base, promotion, the payroll, the
/// flights and the jobs that wait on pilots, and the companies that hire their crew out by
/// the day.</summary>
public sealed partial class CrewService : ICrewService
{
    // Each quality drawn from the record id has its own stream (CrewRules.AttributeFromId).
    private const int HandlingStream = 11;

    /// <summary>The aircraft types, cached with the version of the jets list they were read against.</summary>
    private sealed record TypesAt(int Version, IReadOnlyList<AircraftType> Types);

    /// <summary>
    /// Starts null, so the first TypesAsync call always reads the database; a later change in the
    /// model catalogue's version makes the next call read again.
    /// </summary>
    private TypesAt _types;

    /// <summary>
    /// Written into every nights-away line and searched for by the repair, which also splits the
    /// pilot's name from the rest of the line at this marker.
    /// </summary>
    private const string NightsAwayAt = " away at ";
    private const string NightsLodging = "lodging and meals";
    /// <summary>
    /// A line naming more nights than this is treated as unreadable and left untouched by the
    /// repair.
    /// </summary>
    private const int MostNightsALine = 400;

    private readonly IDbContextFactory<SaveDbContext> _saves;
    private readonly IDbContextFactory<WorldDbContext> _world;
    private readonly CrewOptions _crewOptions;
    private readonly EconomyOptions _economy;
    private readonly CharterDataFiles _dataFiles;
    private readonly PilotService _pilots;
    private readonly TimeProvider _clock;
    private readonly ILogger<CrewService> _log;
    private readonly CharterBoardService _charterBoard;
    private readonly Core.Charters.CharterOptions _charterOptions;
    private readonly NameRegistry _nameRegistry;
    private readonly ModelCatalog _models;
    private readonly Core.Operators.SubcharterOptions _subcharterOptions;
    private readonly OperatorRelationStore _relations;
    private readonly Core.Operators.AcquisitionOptions _acquisitionOptions;
    private readonly Newswire _newswire;
    private readonly CompanyNewsLog _companyNews;
    private readonly GameLock _game;
    /// <summary>The trips, asked how many relief pilots a leg needs.</summary>
    private readonly TripService? _trips;
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IReadOnlyList<Region> _regions;
    private (DateTime Day, IReadOnlyDictionary<string, Dictionary<string, int>> Weights)? _regionWeights;

    /// <summary>A candidate taken while you were about to hire him.</summary>
    internal const string TakenByAnother = "That pilot was just hired by another company.";

    private TypeIndex _typeIndex;
    private (IReadOnlyList<string> First, IReadOnlyList<string> Last)? _names;
    private readonly ConcurrentDictionary<string, (double Lat, double Lon)?> _places = new();

    /// <summary>
    /// Only the first eight arguments are required. Optional collaborators left null switch their
    /// feature off: without a name registry names come from the lists, without a relation store no
    /// standing is recorded, and without a lock the service makes its own.
    /// </summary>
    public CrewService(IDbContextFactory<SaveDbContext> saves, IDbContextFactory<WorldDbContext> world,
        CrewOptions crewOptions, EconomyOptions economy, CharterDataFiles dataFiles, PilotService pilots,
        TimeProvider clock, ILogger<CrewService> log, CharterBoardService? charterBoard = null,
        Core.Charters.CharterOptions? charterOptions = null, NameRegistry? nameRegistry = null,
        ModelCatalog? models = null, Core.Operators.SubcharterOptions? subcharterOptions = null,
        OperatorRelationStore? relations = null, Core.Operators.AcquisitionOptions? acquisitionOptions = null,
        Newswire? newswire = null, CompanyNewsLog? companyNews = null, GameLock? game = null,
        TripService? trips = null)
    {
        _saves = saves;
        _world = world;
        _crewOptions = crewOptions;
        _economy = economy;
        _dataFiles = dataFiles;
        _pilots = pilots;
        _clock = clock;
        _log = log;
        _charterBoard = charterBoard!;
        _charterOptions = charterOptions!;
        _nameRegistry = nameRegistry!;
        _models = models!;
        _subcharterOptions = subcharterOptions!;
        _relations = relations!;
        _acquisitionOptions = acquisitionOptions!;
        _newswire = newswire!;
        _companyNews = companyNews!;
        _game = game ?? new GameLock();
        _trips = trips;
    }

    private DateTime Now => _clock.GetUtcNow().UtcDateTime;

    private const string SameRegion = "They live in that region already: no move is needed.";
    private const int SchoolsPerCourse = 3;

    /// <summary>The crew that come with a bought operator: one new pilot for each of its
    /// seats, on the payroll from now and paid the first month.</summary>
    internal async Task<List<CrewMember>> AcquiredCrewAsync(
        SaveDbContext db, Company company, string regionId, string homeIcao, Guid operatorId,
        IReadOnlyList<AcquiredSeat> seats, DateTime now, CancellationToken ct)
    {
        var made = new List<CrewMember>();
        // With no seats nothing is generated, and the name lists and aircraft types are never
        // loaded.
        if (seats.Count == 0) return made;
        var (first, last) = Names();
        await EnsureNamesAsync(ct);
        // A region missing from the loaded list is replaced by a one-airport country region around
        // the base, so candidate generation always has a region to draw from.
        var region = Regions().FirstOrDefault(r => r.Id == regionId) ?? new Region(
            regionId, homeIcao, RegionSize.Small, new HashSet<string> { homeIcao }, "N%##@@",
            false, "", null);
        var types = await TypesAsync(db, ct);
        var random = new Random();
        foreach (var seat in seats)
        {
            var crew = NewCandidate(region, homeIcao, first, last, types, random, now);

            // Every pilot of this payroll is multi-engine rated, holds the type rating of
            // the seat's aircraft, and has at least the hours a quick hire needs.
            var ratings = CrewRules.Ratings(crew.Ratings).ToHashSet();
            ratings.Add("ME");
            // The type rating is added only when the pilot catalogue knows the seat's type and
            // names a rating group for it; otherwise the pilot holds the drawn ratings plus ME.
            if (_pilots.InfoFor(seat.Type.JetCardName)?.TypeRating is { } group) ratings.Add(group);
            crew.Ratings = string.Join(';', ratings);
            // Hours are raised, never lowered: with a QuickHireMinHours of 1500, a candidate drawn
            // with 900 hours ends with 1500, while one drawn with 3000 keeps 3000.
            crew.TotalHours = Math.Max(crew.TotalHours, _crewOptions.QuickHireMinHours);
            // A zero handling is filled in before pay is set, since PayFor is given the handling
            // value.
            if (crew.Handling == 0) crew.Handling = Handling(crew);

            (crew.MonthlySalary, crew.DayRate) = PayFor(
                ratings, crew.TotalHours, crew.Service, crew.Discipline, crew.Handling,
                seat.Role, types);
            crew.CompanyId = company.Id;
            crew.Status = CrewStatus.Hired;
            crew.Contract = CrewContract.Monthly;
            crew.HiredUtc = now;
            crew.AvailableUntilUtc = null;
            crew.Role = seat.Role;
            // It is based at the company's base and sits where its seat's aircraft is.
            crew.HomeIcao = homeIcao;
            crew.LocationIcao = seat.AtIcao;
            crew.CameWithOperatorId = operatorId;
            // The first month is charged now, so the next salary falls one month after the
            // purchase.
            crew.NextPayUtc = now.AddMonths(1);
            Pay(db, company, crew, now, $"Salary: {crew.Name}, first month");
            // Only added to the caller's context: the pilots and their first-month charges are
            // stored only when the caller saves.
            db.Crew.Add(crew);
            made.Add(crew);
        }
        return made;
    }

    /// <summary>
    /// With no model catalogue the version is always 0, so the list read first is kept for as long
    /// as the service lives.
    /// </summary>
    private async Task<IReadOnlyList<AircraftType>> TypesAsync(SaveDbContext db, CancellationToken ct)
    {
        var version = _models?.Version ?? 0;
        if (_types is { Version: var v } && v == version) return _types.Types;
        var types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
        _types = new TypesAt(version, types);
        return types;
    }

    /// <summary>The handling a record carries, with one filled in for the records of a save
    /// made before this attribute existed: as the population draws it, stream HandlingStream.</summary>
    internal static int Handling(CrewMember c) =>
        c.Handling is >= 1 and <= 5 ? c.Handling : CrewRules.AttributeFromId(c.Id, HandlingStream);

    /// <summary>Among the types this crew is rated on, the one that costs the most per pilot
    /// a year to fly.</summary>
    private AircraftType MostDemanding(IReadOnlySet<string> held, IReadOnlyList<AircraftType> types)
    {
        // Catalogue types with no matching save record are skipped, and when no rated type matches
        // at all the result is null.
        var byName = ByName(types);
        return _pilots.Infos
            .Where(i => RatingRules.CanFly(held, i) && byName.ContainsKey(i.TypeName))
            .Select(i => byName[i.TypeName])
            .OrderByDescending(t => CrewRules.PerPilotYearly(t, _economy.CostsFor(t.JetCardName)))
            .FirstOrDefault();
    }

    /// <summary>A crew member's role: the one it holds, or, for a member kept from a save
    /// made before the role existed, the seat it is rated for.</summary>
    internal CrewRole RoleOf(CrewMember c, IReadOnlyList<AircraftType> types) =>
        c.Role ?? CrewRules.RoleBefore(MostDemanding(CrewRules.Ratings(c.Ratings), types));

    /// <summary>
    /// Prices a candidate for both seats from the same ratings, hours, service, discipline and
    /// handling, so the two offers differ only in the role passed to PayFor.
    /// </summary>
    private CrewView Candidate(CrewMember c, IReadOnlyList<AircraftType> types)
    {
        var ratings = CrewRules.Ratings(c.Ratings);
        // Handling(c) is used rather than the field, so an old record with zero handling is priced
        // with the drawn value without the record being changed.
        var handling = Handling(c);
        var first = PayFor(ratings, c.TotalHours, c.Service, c.Discipline, handling,
            CrewRole.Captain, types);
        var second = PayFor(ratings, c.TotalHours, c.Service, c.Discipline, handling,
            CrewRole.FirstOfficer, types);
        return View(c) with
        {
            AsCaptain = new CrewPay(first.Monthly, first.DayRate),
            AsFirstOfficer = new CrewPay(second.Monthly, second.DayRate),
        };
    }

    /// <summary>Makes a pilot on the payroll a captain, at a captain's pay from now on.</summary>
    public async Task<IReadOnlyList<string>> PromoteAsync(Guid id, CancellationToken ct = default)
    {
        // The lock is held until the method returns, covering the read, the checks and the save.
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        // A missing id and a pilot who isn't active get the same message.
        var crew = await db.Crew.SingleOrDefaultAsync(x => x.Id == id && x.Status == CrewStatus.Hired, ct);
        if (crew is null) return new[] { "That pilot isn't on the payroll." };
        if (crew.Contract == CrewContract.QuickHire)
            return new[] { $"{crew.Name} is an agency pilot for the day: a quick hire flies as a first officer only." };
        var types = await TypesAsync(db, ct);
        // RoleOf falls back to the rating-based role for records without one, so an old record
        // whose most demanding type calls for a captain is refused here as a captain already.
        if (RoleOf(crew, types) == CrewRole.Captain)
            return new[] { $"{crew.Name} is a captain already." };
        crew.Role = CrewRole.Captain;
        // The handling is filled in before pricing, and it is stored with the new role and pay.
        if (crew.Handling == 0) crew.Handling = Handling(crew);
        (crew.MonthlySalary, crew.DayRate) = PayFor(CrewRules.Ratings(crew.Ratings),
            crew.TotalHours, crew.Service, crew.Discipline, crew.Handling, CrewRole.Captain,
            types);
        await db.SaveChangesAsync(ct);
        _log.LogInformation("{Name} made a captain: {Monthly:N0} USD a month, {Day:N0} a day",
            crew.Name, crew.MonthlySalary, crew.DayRate);
        // An empty list means the promotion was made; any message gives the reason it was refused.
        return Array.Empty<string>();
    }

    /// <summary>Sends a pilot who is not at their base back there.</summary>
    public async Task<string> SendHomeAsync(Guid id, CancellationToken ct = default)
    {
        using var _ = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var crew = await db.Crew.AsNoTracking().SingleOrDefaultAsync(
            x => x.Id == id && x.Status == CrewStatus.Hired, ct);
        if (crew is null) return "That pilot isn't on the payroll.";
        // A pilot at base who still has an arrival later than Now is not treated as home and can
        // be sent; only a pilot at base with no pending arrival is refused.
        if (crew.LocationIcao == crew.HomeIcao && !(crew.ArrivesUtc > Now))
            return $"{crew.Name} is home at {crew.HomeIcao}.";
        var (quote, c) = await DirectAsync(id, crew.HomeIcao, db, ct);
        // A refused quote, or no record returned with it, yields the quote's problems joined into
        // one message.
        if (!quote.Ok || c is null) return string.Join(" ", quote.Problems);
        await SendByAirlineAsync(db, c, quote, home: true, ct);
        return null;
    }

    /// <summary>
    /// Looks up the longitudes of the distinct non-empty codes in one query; codes missing from the
    /// airport table are simply absent from the result, and with nothing wanted no world context is
    /// opened.
    /// </summary>
    private async Task<Dictionary<string, double>> HomeLongitudesAsync(
        IEnumerable<string> homes, CancellationToken ct)
    {
        var wanted = homes.Where(h => h.Length > 0).Distinct().ToList();
        if (wanted.Count == 0) return new();
        await using var world = await _world.CreateDbContextAsync(ct);
        return (await world.Airports.AsNoTracking().Where(a => wanted.Contains(a.Icao))
            .ToDictionaryAsync(a => a.Icao, a => a.Longitude, ct));
    }

    /// <summary>The text of a nights-away ledger line for this pilot and count, followed by
    /// the rest of the line.</summary>
    private static string NightsLine(string pilot, int nights, string rest) =>
        string.Create(CultureInfo.InvariantCulture,
            $"{pilot}: {nights} night{(nights == 1 ? "" : "s")}{rest}");

    /// <summary>Reads a ledger line's own text against the form the maintained line takes,
    /// so a line of another writing can't be mistaken for the count it names.</summary>
    private static bool TryReadNightsLine(string description,
        out string pilot, out int nights, out string rest)
    {
        // Cleared first, so every false return leaves the outputs empty and zero.
        pilot = ""; nights = 0; rest = "";
        var colon = description.IndexOf(':');
        var away = description.IndexOf(NightsAwayAt, StringComparison.Ordinal);
        // The marker must start at least two characters after the colon, leaving room for a
        // separator and a digit.
        if (colon < 0 || away < colon + 2) return false;
        var count = description.AsSpan(colon + 1, away - colon - 1).TrimStart();
        var digits = count.IndexOf(' ');
        // NumberStyles.None accepts only plain digits, with no sign or spaces, and the count must
        // lie between 1 and MostNightsALine.
        if (digits <= 0 || !int.TryParse(count[..digits], NumberStyles.None,
                CultureInfo.InvariantCulture, out nights) || nights is < 1 or > MostNightsALine)
            return false;
        pilot = description[..colon];
        rest = description[away..];
        // The line is rebuilt and compared whole: "Ann: 2 nights away at X" passes, while "Ann: 2
        // night away at X" or "Ann:  2 nights away at X" fails, so only text that NightsLine would
        // write is accepted.
        return NightsLine(pilot, nights, rest) == description;
    }

    /// <summary>The repair of nights away ledger lines charged more than once: a line that
    /// charges again nights already charged for the same pilot is taken away, or narrowed to
    /// the nights not charged before, and what is taken away is given back.</summary>
    private async Task GiveBackRepeatedNightsAsync(SaveDbContext db, Company company,
        CancellationToken ct)
    {
        // Narrowed in the database by company, Crew category, the RepeatedNightsFromUtc to
        // RepeatedNightsBeforeUtc window and the marker, then checked again in memory with ordinal
        // comparison, which also requires the lodging text.
        var lines = (await db.LedgerEntries
            .Where(e => e.CompanyId == company.Id && e.Category == LedgerCategory.CrewPay
                && e.OccurredUtc >= RepeatedNightsFromUtc && e.OccurredUtc < RepeatedNightsBeforeUtc
                && e.Description.Contains(NightsAwayAt))
            .ToListAsync(ct))
            .Where(e => e.Description.Contains(NightsAwayAt, StringComparison.Ordinal)
                && e.Description.Contains(NightsLodging, StringComparison.Ordinal)).ToList();
        // A single line has no other line to repeat, so fewer than two lines leave nothing to do.
        if (lines.Count < 2) return;

        // Each line reads as "PILOT: N night(s) away at ..., lodging and meals ...", only the
        // count changing; they are grouped by pilot.
        var read = new List<(LedgerEntry Line, string Pilot, int Nights, string Tail)>();
        foreach (var line in lines)
            if (TryReadNightsLine(line.Description, out var pilot, out var nights, out var rest))
                read.Add((line, pilot, nights, rest));
            else
                // A line not in the form written is left as it is, and named here.
                _log.LogWarning(
                    "Nights away: the repair of Nov 2026 can't read ledger line {Id} and " +
                    "leaves it as it is: \"{Description}\"", line.Id, line.Description);
        var removed = 0;
        var corrected = 0;
        decimal given = 0;
        foreach (var pilotLines in read.GroupBy(r => r.Pilot))
        {
            // Collects every night covered by this pilot's earlier lines, including lines that
            // were themselves narrowed or removed, so each night is kept on the first line that
            // charged it.
            var paid = new List<DateTime>();
            foreach (var (line, pilot, nights, rest) in
                pilotLines.OrderBy(r => r.Line.CreatedUtc).ThenBy(r => r.Line.Id))
            {
                // A line dated D for 3 nights covers D, D-1 and D-2, latest first; a night counts
                // as fresh only when every paid night is more than SameNight away from it.
                var covered = Enumerable.Range(0, nights).Select(i => line.OccurredUtc.AddDays(-i))
                    .ToList();
                // A night already paid for this pilot is not counted again.
                var fresh = covered.Select(n => paid.TrueForAll(p => (p - n).Duration() > SameNight))
                    .ToList();
                paid.AddRange(covered);
                var kept = fresh.Count(n => n);
                // A line whose nights are all fresh is left unchanged.
                if (kept == nights) continue;
                if (kept == 0)
                {
                    db.LedgerEntries.Remove(line);
                    removed++;
                    // given moves by the removed amount with its sign reversed, the same
                    // convention the narrowing branch uses.
                    given -= line.Amount;
                }
                else if (fresh.Take(kept).All(n => n))
                {
                    // Fresh nights must fill the front of the list, meaning the latest nights are
                    // new and the earliest ones repeated; the charge then scales by kept over
                    // nights, so an amount of -300 for 3 nights with 2 fresh becomes -200, moving
                    // given by +100.
                    var charged = line.Amount * kept / nights;
                    given += charged - line.Amount;
                    line.Amount = charged;
                    // The count in the text is rewritten to match the new amount, in the same
                    // form, so TryReadNightsLine can still read the line on a later run.
                    line.Description = NightsLine(pilot, kept, rest);
                    corrected++;
                }
                // Otherwise the line charges again a night that isn't its earliest: left as
                // it is, named here rather than guessed at.
                else _log.LogWarning(
                    "Nights away: ledger line {Id} charges again a night that isn't its " +
                    "earliest; the repair of Nov 2026 leaves it as it is: \"{Description}\"",
                    line.Id, line.Description);
            }
        }
        // The summary is logged only when something changed; unreadable lines and lines left as
        // they are were already logged one by one.
        if (removed + corrected > 0)
            _log.LogWarning("Nights away charged more than once (the fault of Nov 2026), " +
                "{Company}: {Removed} ledger lines removed and {Corrected} corrected, {Usd} " +
                "given back", company.Name, removed, corrected, Usd.Text(given));
    }

    /// <summary>The regions crew live in, read once from the regions file; none without it.</summary>
    public IReadOnlyList<Region> Regions()
    {
        if (_regions is not null) return _regions;
        var path = _dataFiles.RegionsCsv;
        if (path is null || !File.Exists(path)) return _regions = Array.Empty<Region>();
        using var reader = new StreamReader(path);
        return _regions = AirportTierRules.ParseRegions(reader);
    }

    public Task<IReadOnlyList<Region>> RegionsAsync(CancellationToken ct = default) => Task.FromResult(Regions());

    /// <summary>The region whose airports include this one; null when no region lists it.</summary>
    private string? RegionOf(string icao) =>
        Regions().FirstOrDefault(r => r.Airports.Contains(icao.Trim().ToUpperInvariant()))?.Id;

    /// <summary>The region an airport belongs to, or the nearest one; empty when none is known.</summary>
    public async Task<string> RegionNearAsync(string icao, CancellationToken ct = default) =>
        Regions().FirstOrDefault(r => r.Airports.Contains(icao.Trim().ToUpperInvariant()))?.Id
        ?? (await _charterBoard.RegionNearAsync(icao, ct))?.Region.Id ?? "";

    /// <summary>The pilots for hire who live in a region, the most experienced first.</summary>
    public async Task<IReadOnlyList<CrewView>> CandidatesAsync(string regionId, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var types = await TypesAsync(db, ct);
        var now = Now;
        var candidates = await db.Crew.AsNoTracking()
            .Where(c => c.CompanyId == null && c.Status == CrewStatus.Candidate && c.RegionId == regionId
                        && (c.AvailableUntilUtc == null || c.AvailableUntilUtc > now))
            .OrderByDescending(c => c.TotalHours).ToListAsync(ct);
        return candidates.Select(c => Candidate(c, types)).ToList();
    }

    /// <summary>The company's own crew, as the roster shows them.</summary>
    public async Task<IReadOnlyList<CrewView>> HiredAsync(CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var hired = await db.Crew
            .Where(c => c.CompanyId == company.Id && c.Status == CrewStatus.Hired)
            .OrderBy(c => c.Name).ToListAsync(ct);
        return await ListAsync(hired, db, ct);
    }

    /// <summary>
    /// What a day pilot for the trip in hand would cost, as the hand-over card offers it; empty
    /// when there is no trip in hand or a day pilot can't be had for it.
    /// </summary>
    public async Task<string> QuickHireOfferAsync(CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var (trip, leg) = await TripInHandAsync(db, ct);
        if (trip is null || leg is null || LegProgress.HasLeft(leg)) return "";
        if (await AircraftOfAsync(db, trip, ct) is not { Type: { } type } aircraft) return "";
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        return await DayPilotQuoteAsync(db, trip, company.Id, aircraft.Id, Now, type, CrewRole.FirstOfficer, ct) ?? "";
    }
}
