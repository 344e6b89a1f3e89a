/*
 * Builds the news and market bookkeeping for rival operators. Move and Leave rebase an operator
 * onto an FBO and queue posts for the operator, the old owner and the new owner in `_lines`.
 * StandingsAsync ranks active operators by their faded window revenue. Moved tallies per-type
 * counts in `_moves`, which DriftAsync folds into each type's pressure and asking shift on a
 * context the caller must save. FoldPrice and AtPrice turn an aircraft's computed value into a
 * rounded asking price and back into percentage points.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Facilities;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
using BelveRo.Core.Pilot;
using BelveRo.Core.Fuel;

namespace BelveRo.Data;

/// <summary>The small air league: rival operators that fly, fire their jets, and buy from dealers.</summary>
public sealed partial class OperatorBooksService
{
    /// <summary>
    /// Posts queued by Move, Leave and TellOwner; nothing shown here sends or clears them.
    /// </summary>
    private readonly List<NewsPost> _lines = [];
    /// <summary>
    /// Net count per type name, added to by Moved and read by DriftAsync as that day's addition to
    /// each type's pressure.
    /// </summary>
    private readonly Dictionary<string, int> _moves = new();
    /// <summary>
    /// Only FoldPrice draws from this, to pick an asking percent.
    /// </summary>
    private readonly Random _random = new();
    /// <summary>
    /// Filled once by Regions and reused after that.
    /// </summary>
    private IReadOnlyList<Region>? _regions;
    private IReadOnlyDictionary<string, RegionSize>? _sizes;
    private FleetService? fleet;
    private Newswire? newswire;
    private FacilityService? orders;
    private IDbContextFactory<SaveDbContext> saves;
    private IDbContextFactory<WorldDbContext> worldFactory;
    private OperatorOptions options;
    private EconomyOptions economy;
    private FleetOptions fleetOptions;
    private CharterOptions charters;
    private CharterDataFiles files;
    private TimeProvider time;
    private ILogger<OperatorBooksService> logger;
    private FacilityOptions? facilityOptions;
    private NameRegistry? nameRegistry;
    private AcquisitionOptions? acquisitions;
    private PilotService? pilot;
    /// <summary>
    /// Null unless basing is enabled and a facility service was supplied; DailyPayment receives
    /// whatever this yields.
    /// </summary>
    private BasingOptions? Basing => facilityOptions?.Basing is { Enabled: true } basing && orders is not null ? basing : null;

    public OperatorBooksService(IDbContextFactory<SaveDbContext> saveFactory, IDbContextFactory<WorldDbContext> worldFactory,
        OperatorOptions options, EconomyOptions economy, FleetOptions fleetOptions, CharterOptions charters, CharterDataFiles files,
        FleetService fleet, TimeProvider time, ILogger<OperatorBooksService> logger, Newswire? newswire = null,
        FacilityService? facilities = null, FacilityOptions? facilityOptions = null, NameRegistry? nameRegistry = null,
        AcquisitionOptions? acquisitions = null, PilotService? pilot = null)
    {
        saves = saveFactory;
        this.worldFactory = worldFactory;
        this.options = options;
        this.economy = economy;
        this.fleetOptions = fleetOptions;
        this.charters = charters;
        this.files = files;
        this.fleet = fleet;
        this.time = time;
        this.logger = logger;
        this.newswire = newswire;
        orders = facilities;
        this.facilityOptions = facilityOptions;
        this.nameRegistry = nameRegistry;
        this.acquisitions = acquisitions;
        this.pilot = pilot;
    }

    /// <summary>
    /// Also resets BaseCheckedUtc to the move time; BaseScore becomes null when the FBO has no
    /// scores.
    /// </summary>
    private static void BaseAt(Operator op, BasingFbo fbo, DateTime now) =>
        (op.BaseFboId, op.BasedUtc, op.BaseScore, op.BaseCheckedUtc) = (fbo.FboId, now, fbo.Scores?.Overall, now);

    private void Move(Operator op, BasingFbo? from, BasingFbo to, (IReadOnlyList<BasingFbo>, decimal, AirportTier) here, BasingNeed need, DateTime now)
    {
        BaseAt(op, to, now);
        // The key combines operator, destination FBO and the day, so repeat moves on one day share
        // a key.
        _lines.Add(Line(op, "operator.based", $"{Described(op)} moves its {Aircraft(op)} to {to.Name} at {op.HomeIcao}{(from is null ? "" : " from " + from.Name)}",
            $"operator.based:{op.Id:N}:{to.FboId}:{now:yyyyMMdd}", 30));
        // The losing owner is told only when the old FBO exists and has an owning company.
        if (from?.OwnerCompanyId is { } left)
            _lines.Add(NewsPost.Company(left, "fbo.tenant.left", $"{op.Name} has moved its {Aircraft(op)} from your {from.Name} to {to.Name} at {op.HomeIcao}",
                $"fbo.tenant.left:{op.Id:N}:{from.FboId}:{now:yyyyMMdd}") with { Tone = "Warn" });
        TellOwner(op, to, here, need, now);
    }

    /// <summary>Rebases an operator whose service slipped at its old FBO: its own Warn line, and the
    /// losing owner's.</summary>
    private void Leave(Operator op, BasingFbo from, BasingFbo to, (IReadOnlyList<BasingFbo>, decimal, AirportTier) here, BasingNeed need, DateTime now)
    {
        // The old score is read before BaseAt overwrites it, so the owner's post can show the fall
        // from it to the FBO's current score.
        var was = op.BaseScore;
        BaseAt(op, to, now);
        _lines.Add(Line(op, "operator.left",
            $"{Described(op)} leaves {from.Name} at {op.HomeIcao} for {to.Name} as its service slips", $"operator.left:{op.Id:N}:{from.FboId}:{now:yyyyMMdd}",
            35, tone: "Warn"));
        if (from.OwnerCompanyId is { } left)
            _lines.Add(NewsPost.Company(left, "fbo.tenant.left",
                $"{op.Name} has left your {from.Name} at {op.HomeIcao} for {to.Name}: your scores fell to {from.Scores?.Overall:0.0} from {was:0.0}",
                $"fbo.tenant.left:{op.Id:N}:{from.FboId}:{now:yyyyMMdd}") with { Tone = "Warn" });
        TellOwner(op, to, here, need, now);
    }

    /// <summary>Tells the owning company of its new tenant and about what it pays a month.</summary>
    private void TellOwner(Operator op, BasingFbo fbo, (IReadOnlyList<BasingFbo>, decimal, AirportTier) here, BasingNeed need, DateTime now)
    {
        if (fbo.OwnerCompanyId is not { } owner) return;
        // Daily payment is scaled to an average month and rounded to whole units away from zero,
        // e.g. 100 a day × 365 / 12 = 3041.67, shown as 3042.
        var monthly = Math.Round(FboBasing.DailyPayment(need, fbo, here.Item2, here.Item3, facilityOptions, Basing) * 365m / 12m, 0, MidpointRounding.AwayFromZero);
        _lines.Add(NewsPost.Company(owner, "fbo.tenant",
            $"{op.Name} now bases its {Aircraft(op)} at your {fbo.Name} at {op.HomeIcao}: about {Usd.Text(monthly)} a month in contract fuel and hangar rent",
            $"fbo.tenant:{op.Id:N}:{fbo.FboId}:{now:yyyyMMdd}") with { Tone = "Good" });
    }

    /// <summary>
    /// Any count other than one, zero included, is spelled with its number.
    /// </summary>
    private static string Aircraft(Operator op) => op.Fleet.Count == 1 ? "aircraft" : NewsText.Number(op.Fleet.Count) + " aircraft";

    /// <summary>
    /// Average fuel burn per block hour across the fleet; types missing from TypeCosts count as 0,
    /// so one 200-gallon type plus one unknown type averages to 100.
    /// </summary>
    private static double Burn(Operator op, EconomyOptions economy) =>
        op.Fleet.Count == 0 ? 0
            : op.Fleet.Average(a => economy.TypeCosts.GetValueOrDefault(a.TypeName)?.FuelBurnGalPerBlockHour ?? 0);

    private static NewsPost Line(Operator op, string kind, string headline, string key, int weight, string tone = "Info", string? icao = null) =>
        NewsPost.Airport(icao ?? op.HomeIcao, op.RegionId, kind, headline, key) with { Weight = weight, Tone = tone, OperatorId = op.Id };

    private string Described(Operator op)
    {
        // A default style means none; otherwise the style words are set off by commas so the name
        // reads naturally inside a headline.
        if (options.Rivals.Enabled && Rivals.StyleOf(op.Id, options.Rivals) is var style && style != default)
            return op.Name + ", " + Rivals.Words(style) + ",";
        return op.Name;
    }

    /// <summary>
    /// An empty location falls back to the operator's home airport.
    /// </summary>
    private static string At(Operator op, OperatorAircraft craft) =>
        craft.LocationIcao.Length > 0 ? craft.LocationIcao : op.HomeIcao;

    /// <summary>The standings tables: contested books of the replay, by region when the shelf asks.</summary>
    public async Task<IReadOnlyList<OperatorStanding>> StandingsAsync(string? regionId = null, CancellationToken ct = default)
    {
        var now = time.GetUtcNow().UtcDateTime;
        await using var db = await saves.CreateDbContextAsync(ct);
        // Folded operators and those whose books have not started are left out.
        IQueryable<Operator> query = db.Operators.AsNoTracking().Include(o => o.Fleet)
            .Where(o => o.FoldedUtc == null && o.BooksFromUtc != null);
        if (regionId is not null) query = query.Where(o => o.RegionId == regionId);
        var all = await query.ToListAsync(ct);
        // A missing WindowUtc fades over zero days; rows sort by faded revenue, with name breaking
        // ties.
        return all
            .Select(o => (o, days: o.WindowUtc is { } d ? (now - d).TotalDays : 0))
            .Select(x => new OperatorStanding(x.o.Id, x.o.Name, x.o.RegionId,
                OperatorBooks.Fade(x.o.WindowRevenue, x.days, options), OperatorBooks.Fade(x.o.WindowBlockHours, x.days, options),
                OperatorBooks.Fade(x.o.WindowJobs, x.days, options), x.o.Fleet.Count,
                x.o.Health, Rivals.StyleOf(x.o.Id, options.Rivals)))
            .OrderByDescending(s => s.Revenue).ThenBy(s => s.Name)
            .ToList();
    }

    /// <summary>
    /// `by` may be negative, so a type's net count can cancel out.
    /// </summary>
    private void Moved(string typeName, int by) => _moves[typeName] = _moves.GetValueOrDefault(typeName) + by;

    /// <summary>Drifts the books of the types that moved today toward rest: pressure fades, and the
    /// asking drifts back toward where it started. Books that have settled are dropped.</summary>
    private async Task<int> DriftAsync(SaveDbContext db, DateTime now, CancellationToken ct)
    {
        var markets = await db.TypeMarkets.ToDictionaryAsync(m => m.TypeName, ct);
        // Types moved today with no market row get one dated a day back, so their first drift
        // covers one day.
        foreach (var name in _moves.Keys.Where(n => !markets.ContainsKey(n)).ToList())
            db.TypeMarkets.Add(markets[name] = new TypeMarket { TypeName = name, DriftedUtc = now.AddDays(-1) });
        var changed = 0;
        foreach (var market in markets.Values)
        {
            // Clamped at zero so a clock earlier than DriftedUtc cannot reverse the fade.
            var gap = Math.Max(0, (now - market.DriftedUtc).TotalDays);
            var before = market.AskingShiftPoints;
            // Old pressure fades over the gap, then today's net moves are added; rounding to three
            // places keeps small residues from lingering.
            market.Pressure = Math.Round(OperatorBooks.Fade(market.Pressure, gap, options) + _moves.GetValueOrDefault(market.TypeName), 3);
            // The shift steps toward the target implied by the new pressure, over the same gap.
            market.AskingShiftPoints = PriceDrift.Step(market.AskingShiftPoints, PriceDrift.Target(market.Pressure, options.Drift), gap, options.Drift);
            market.DriftedUtc = now;
            // Settled markets are deleted and never counted, even if their shift moved this pass.
            if (PriceDrift.Settled(market.Pressure, market.AskingShiftPoints)) { db.TypeMarkets.Remove(market); continue; }
            if (market.AskingShiftPoints != before) changed++;
        }
        return changed;
    }

    public Func<string, DateTime, double>? DemandIndex { get; set; }

    /// <summary>
    /// Value times an asking percent, drawn between the two configured bounds when exactly two are
    /// given and 80 otherwise, then passed to RoundTo with a 10,000 step: value 2,000,000 at 85%
    /// gives 1,700,000 before rounding.
    /// </summary>
    private decimal FoldPrice(OperatorAircraft craft, AircraftType type, DateTime now) =>
        AircraftMarket.RoundTo(
            FleetService.ValueOf(type, craft.YearBuilt, craft.AirframeHours, fleetOptions.RentalAircraftCondition,
                                 economy, fleetOptions, now, null)
          * (decimal)(options.FoldAskingPercent is [var from, var to]
                ? from + _random.NextDouble() * (to - from) : 80) / 100m,
            10_000m);

    private double[] AtPrice(OperatorAircraft craft, AircraftType type, decimal price, DateTime now)
    {
        var value = FleetService.ValueOf(type, craft.YearBuilt, craft.AirframeHours,
                                         fleetOptions.RentalAircraftCondition, economy, fleetOptions, now, null);
        // The price as points of value, so 1,600,000 against 2,000,000 gives 80; a non-positive
        // value falls back to 80. Both entries carry the same figure.
        var points = value > 0 ? (double)(price / value * 100m) : 80;
        return [points, points];
    }

    private bool Flyable(AircraftType type)
    {
        // With no pilot service, or no rating info for the jet card, the type counts as flyable.
        var rating = pilot?.InfoFor(type.JetCardName);
        return rating is null || SimModels.IsFlyable(rating.Sim);
    }

    private async Task<List<string>> HomesAsync(Region region, CancellationToken ct)
    {
        // Only region airports that also exist in the world database are returned.
        var icaos = region.Airports.ToList();
        await using var world = await worldFactory.CreateDbContextAsync(ct);
        return await world.Airports.AsNoTracking().Where(a => icaos.Contains(a.Icao)).Select(a => a.Icao).ToListAsync(ct);
    }

    private IReadOnlyList<Region> Regions()
    {
        if (_regions is not null) return _regions;
        var p = files.RegionsCsv;
        // A missing or absent path caches an empty list, so the file is not checked again.
        if (p is null || !File.Exists(p)) return _regions = Array.Empty<Region>();
        using var reader = new StreamReader(p);
        return _regions = AirportTierRules.ParseRegions(reader);
    }
}
