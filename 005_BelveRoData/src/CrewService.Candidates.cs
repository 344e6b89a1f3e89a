/*
 * Draws market candidates with rolled CVs and pay priced from the best aircraft their ratings
 * allow. It also quotes crew lifts, relocates hires, and checks training eligibility.
 * NewCandidate chains the rating draws, the hours, the attribute rolls, PayFor and Named, and
 * PayFor relies on ByName, which caches a name index in _typeIndex keyed on the list instance.
 * Names caches the parsed name lists in _names. QuoteLiftAsync and BookLiftAsync
 * (CrewService.BookLift) both price through the QuoteLiftAsync of CrewService.QuoteLift, so a quote and a
 * booking are built the same way.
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
        // The candidate starts as a Candidate, located at home, and the offer lapses after
        // CandidateDays (an inclusive range) or after 14 days.
        return new CrewMember
        {
            Name = name, NameKey = key, Id = id,
            RegionId = region.Id, HomeIcao = home, LocationIcao = home,
            Ratings = string.Join(';', ratings), TotalHours = hours,
            Service = service, Discipline = discipline, Handling = handling,
            Status = CrewStatus.Candidate, MonthlySalary = monthly, DayRate = dayRate,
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

    // -- pulling flight and cabin crew out of the way -------------------- //

    /// Lifting a set of people to one airport: what it will cost to move them and to house them, and
    /// whether the home stands for any of them. The shareholder's rung — company, no member of the
    /// company, so no home-base gate in front of the end you asked for. A pre-trip recheck reuses it.
    public async Task<LiftQuote> QuoteLiftAsync(IReadOnlyList<Guid> crewIds, bool player, string toIcao,
        CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        // The people list the quote also returns is dropped here; only the quote is handed back.
        var (q, _) = await QuoteLiftAsync(db, crewIds, toIcao, player, ct);
        return q;
    }

    /// What a charter of this kind, class, and distance is worth to make up a cabin for — the office
    /// crewing to build an aircraft for the fleet, the charter desk quoting it, and person-travel
    /// paying for a seat. Placements booked at the same price as what they cost to up. A total,
    /// deliberately without the long-range premium; the people who quote deal with what it is.
    internal static decimal LiftMarket(AircraftClass cls, double nm, ClassProfile profile, DateTime departsUtc,
        EconomyOptions economy, string? country, int seats)
        => CharterPricing.WithoutLongRange(CharterPricing.Quote(cls, nm, profile, departsUtc, economy, country, seats)).Total;

    /// <summary>
    /// A NearNm setting of zero or less falls back to 500.
    /// </summary>
    private double NearNm => _crewOptions.Search.NearNm > 0 ? _crewOptions.Search.NearNm : 500;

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
            db.TravelTickets.Add(TravelTickets.New(company.Id, c.Id, c.Name, TicketKind.Airline, wasAt, move.ToIcao, now, arrives, 0m, "Relocation"));
        }
        // The fee is booked as a negative amount, with an invariant-culture description. Nothing
        // is saved here; the caller saves.
        if (move.FeeUsd > 0)
            db.LedgerEntries.Add(new LedgerEntry { CompanyId = company.Id, OccurredUtc = now, Category = LedgerCategory.CrewTravel,
                Amount = -move.FeeUsd, Description = string.Create(CultureInfo.InvariantCulture, $"Relocation: {c.Name}, {from} to {move.ToIcao}") });
        _log.LogInformation("Relocated {Name} from {From} to {To} at the hire ({Fee:N0} USD)", c.Name, from, move.ToIcao, move.FeeUsd);
    }

    /// Why a hire can't be put forward for training yet: on a crew leg not yet flown or canceled,
    /// already in an open training case, or on the player's trip.
    private async Task<IReadOnlyList<string>> TrainingBlockersAsync(SaveDbContext db, CrewMember c, CancellationToken ct)
    {
        // A leg counts while the member holds any of its four seats and it is neither Flown nor
        // Canceled.
        var onCrewTrip = await db.CrewLegs.AnyAsync(l => (l.CaptainId == c.Id || l.FirstOfficerId == c.Id
            || l.ReliefPilotId == c.Id || l.ReliefPilot2Id == c.Id) && l.Phase != CrewLegPhase.Done && l.Phase != CrewLegPhase.Cancelled, ct);
        var training = await db.CrewTrainings.AnyAsync(t => t.CrewMemberId == c.Id && t.Status == CrewTrainingStatus.Booked, ct);
        var onPlayerTrip = (await TripService.WithPlayerAsync(db, ct)).Contains(c.Id);
        // CrewTrainingRules.Blockers turns these three facts and the Training settings into the
        // list of reasons.
        return CrewTrainingRules.Blockers(c, _crewOptions.Training, onCrewTrip, training, onPlayerTrip);
    }

    /// The airports named schools are at — all of them for a general course, the ones it's taught
    /// on for a type. Used for both the picker's distances and the codes offered; none named, none
    /// offered.
    private List<FlightSchool> SchoolsRunning(CourseOffer course)
        => (course.Kind == CourseKind.Rating
            ? _pilots.Schools.Where(s => s.Teaches(course.Code))
            : _pilots.Schools.Where(s => s.Kind == SchoolKind.TrainingCenter).DistinctBy(s => s.AirportIcao)).ToList();
}
