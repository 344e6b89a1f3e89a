/*
 * Decides whether a player can buy an aircraft, what aircraft are worth, and brings the saved
 * game's company and market state up to date. BuyBlockersAsync gets a quote, loads the single
 * company row, and passes both to Blockers, which checks the quote's cash and credit figures. The
 * ValueOf overloads pass type prices, age, hours and condition to AircraftMarket.Value; the
 * instance overloads supply the configured options and the current time. ListingPrice rounds a
 * value using RoundStep. CatchUpAsync takes the shared game lock and then this service's own
 * one-slot semaphore before it runs company and market catch-up and saves once.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Finance;
using BelveRo.Core.Fleet;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Management;
using BelveRo.Core.Operators;
using BelveRo.Core.Fuel;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

/// <summary>
/// Buying, selling, and keeping aircraft. Everything a player does to their fleet goes through here so
/// the rules happen in one place ("what's this aircraft worth right now").
/// </summary>
public sealed partial class FleetService : IFleetService
{
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly IDbContextFactory<WorldDbContext> _worldFactory;
    private readonly FleetOptions _options;
    private readonly FinanceOptions _finance;
    private readonly EconomyOptions _economy;
    private readonly CharterDataFiles _files;
    private readonly TimeProvider _time;
    private readonly ILogger<FleetService> _logger;
    private readonly MaintenanceOptions? _maintenance;
    private readonly ReputationOptions? _reputation;
    private readonly CompanyNewsLog? _news;
    private readonly CabinOptions? _cabin;
    private readonly Newswire? _newswire;
    private readonly OperatorOptions? _operatorBooks;
    private readonly CrewOptions? _crewOptions;
    private readonly OperatorRelationStore? _standings;
    private readonly ManagementOptions? _management;
    private readonly GameLock _game;
    /// <summary>
    /// Has one slot. CatchUpAsync takes it inside the game lock, so catch-ups through this instance
    /// run one at a time, and releases it in a finally block.
    /// </summary>
    private readonly SemaphoreSlim _gate;
    private IReadOnlyList<BelveRo.Core.Fuel.Region>? _regions;
    private const string FallbackRegistration = "N%##@@";
    private List<string>? _sellerNames;
    private const int MostDays = 120;

    public FleetService(IDbContextFactory<SaveDbContext> saveFactory, IDbContextFactory<WorldDbContext> worldFactory,
        FleetOptions options, FinanceOptions finance, EconomyOptions economy, CharterDataFiles files,
        TimeProvider time, ILogger<FleetService> logger, MaintenanceOptions? maintenance = null,
        ReputationOptions? reputation = null, GameLock? game = null, CompanyNewsLog? news = null,
        CabinOptions? cabin = null, Newswire? newswire = null, OperatorOptions? operatorBooks = null,
        CrewOptions? crewOptions = null, OperatorRelationStore? standings = null,
        ManagementOptions? management = null)
    {
        _saveFactory = saveFactory;
        _worldFactory = worldFactory;
        _options = options;
        _finance = finance;
        _economy = economy;
        _files = files;
        _time = time;
        _logger = logger;
        _maintenance = maintenance;
        _reputation = reputation;
        _news = news;
        _cabin = cabin;
        _newswire = newswire;
        _operatorBooks = operatorBooks;
        _crewOptions = crewOptions;
        _standings = standings;
        _management = management;
        // Without an injected GameLock, a private one is created, so the lock then orders only the
        // calls made through this instance.
        _game = game ?? new GameLock();
        _gate = new SemaphoreSlim(1, 1);
    }

    /// <summary>
    /// The aircraft loan rate: the base interest plus the company's reputation adjustment (none when
    /// no reputation options are configured), never below zero.
    /// </summary>
    internal decimal LoanRate(Company company) =>
        Math.Max(0, _options.LoanBaseInterestPercent
            + (_reputation == null
                ? 0
                : ReputationRules.AircraftLoanRateAdjust(company.AverageReputation, _reputation)));

    /// <summary>
    /// What's stopping a buy right now — the quote's own affordability verdict, the way to pay, the
    /// lease terms, and the bank's pause after a default — empty when the buy should go through.
    /// </summary>
    public async Task<IReadOnlyList<string>> BuyBlockersAsync(
        Guid? listingId, string newTypeName, string toIcao,
        PaymentMethod method, int leaseYears = 0, CancellationToken ct = default,
        bool collectYourself = false)
    {
        var (quote, reason) = await QuoteAsync(listingId, newTypeName, toIcao, ct, collectYourself, leaseYears);
        // When no quote can be made, its reason is the only blocker and the company row is never
        // loaded.
        if (quote == null) return [reason!];
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // SingleAsync throws when the save holds no company row or more than one.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        return Blockers(quote, method, leaseYears, quote.Cash, quote.CreditAvailable, company);
    }

    /// <summary>
    /// Affordability verdict against already-measured cash and credit, a caller-supplied company row,
    /// and (leaseYears, PaymentMethod).
    /// </summary>
    private List<string> Blockers(PurchaseQuote quote, PaymentMethod method,
        int leaseYears, decimal cash, decimal available, Company company)
    {
        // An undefined value, such as a cast integer, returns this single message and no other
        // check runs.
        if (!Enum.IsDefined(method)) return ["That isn't a way to pay."];

        // Every failing check adds a message rather than stopping early. A financed buy is blocked
        // while the last default plus DefaultBanMonths is still ahead of now: with 6 months, a
        // default five months ago blocks and one seven months ago does not.
        var blockers = new List<string>();
        // Sitting overdrawn means no up-front amount is payable — better the explicit overdrawn message
        // than the generic "need $X you have $-Y".
        if (cash < 0) blockers.Add("The company is overdrawn.");
        else if (cash < quote.UpFront(method))
            blockers.Add(
                $"You need {Usd.Text(quote.UpFront(method))} in cash up front; you have {Usd.Text(cash)}.");
        // A pause after the company defaults, for anything financed rather than paid outright.
        if (method != PaymentMethod.Cash &&
            company.LoanDefaultUtc is { } last &&
            last.AddMonths(_finance.DefaultBanMonths) > Now)
            blockers.Add("After a default the bank won't finance an aircraft yet.");
        // Lease-to-buy: an allowed term, and enough credit to cover the configured months of payments.
        if (method == PaymentMethod.LeaseToBuy)
        {
            // The term must match a configured year count exactly; the default leaseYears of 0
            // fails unless 0 is listed.
            if (!_options.LeaseTermYears.Contains(leaseYears))
                blockers.Add("Lease-to-buy terms are " +
                             string.Join(", ", _options.LeaseTermYears) + " years.");
            // With LeaseToBuyMonthly 20,000 and LeaseCreditMonths 6, at least 120,000 of credit
            // must be available. A LeaseCreditMonths of zero or below turns the check off.
            if (_options.LeaseCreditMonths > 0 &&
                quote.LeaseToBuyMonthly * _options.LeaseCreditMonths > available)
                blockers.Add(
                    $"Lease-to-buy needs {_options.LeaseCreditMonths} months of payments " +
                    $"({Usd.Text(quote.LeaseToBuyMonthly * _options.LeaseCreditMonths)}) within your credit " +
                    $"available ({Usd.Text(available)}).");
        }

        // A lease: the same term and credit checks, against the plain lease payment.
        if (method == PaymentMethod.Lease)
        {
            // Uses the same allowed terms as lease-to-buy.
            if (!_options.LeaseTermYears.Contains(leaseYears))
                blockers.Add("Lease terms are " +
                             string.Join(", ", _options.LeaseTermYears) + " years.");
            // Same credit rule, measured against LeaseMonthly rather than LeaseToBuyMonthly.
            if (_options.LeaseCreditMonths > 0 &&
                quote.LeaseMonthly * _options.LeaseCreditMonths > available)
                blockers.Add(
                    $"A lease needs {_options.LeaseCreditMonths} months of payments " +
                    $"({Usd.Text(quote.LeaseMonthly * _options.LeaseCreditMonths)}) within your credit " +
                    $"available ({Usd.Text(available)}).");
        }
        // An empty list means nothing stands in the way of the buy.
        return blockers;
    }

    /// <summary>
    /// Gives an acquired aircraft its last minor, major and engine inspection hours and dates.
    /// </summary>
    internal void SetMaintenanceHistory(Aircraft a, bool used, DateTime now)
    {
        // All three draws use one Random instance. When no maintenance options are configured,
        // each inspection kind uses default InspectionOptions.
        var random = new Random();
        (a.LastMinorHours, a.LastMinorUtc) =
            InspectionHistory(_maintenance?.Minor ?? new InspectionOptions(), a, used, now, random);
        (a.LastMajorHours, a.LastMajorUtc) =
            InspectionHistory(_maintenance?.Major ?? new InspectionOptions(), a, used, now, random);
        (a.LastEngineHours, a.LastEngineUtc) =
            InspectionHistory(_maintenance?.Engine ?? new InspectionOptions(), a, used, now, random);
    }

    /// <summary>
    /// When an inspection of one kind was last done: a new airframe had it at delivery (its hours now);
    /// a used one part-way through the interval, the same drawn share of both the hours and the months.
    /// </summary>
    private static (double Hours, DateTime? Utc) InspectionHistory(InspectionOptions o, Aircraft a, bool used, DateTime now, Random random)
    {
        if (!used) return (a.AirframeHours, now);
        var share = random.NextDouble();
        return (Math.Max(0, a.AirframeHours - share * o.IntervalHours), now.AddDays(-share * o.IntervalMonths * 30.44));
    }

    /// <summary>
    /// The current UTC time from the injected time provider.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <summary>
    /// Uses the injected economy and fleet options and the time provider's current time.
    /// </summary>
    public decimal ValueOf(AircraftType type, int yearBuilt, double hours, double condition, DateTime? joinedUtc = null) =>
        ValueOf(type, yearBuilt, hours, condition, _economy, _options, Now, joinedUtc);

    /// <summary>
    /// An aircraft whose Type is not loaded is valued at zero. Its creation time is passed as the
    /// join time.
    /// </summary>
    public decimal ValueOf(Aircraft a) => a.Type == null ? 0 : ValueOf(a.Type, a.YearBuilt, a.AirframeHours, a.ConditionPercent, JoinedUtc(a));

    public static decimal ValueOf(AircraftType type, int yearBuilt, double hours, double condition, EconomyOptions economy, FleetOptions options,
        DateTime nowUtc, DateTime? joinedUtc = null)
    {
        // Costs are looked up by JetCardName. When none match, the market value is 0 and the
        // median age comes from FleetOptions. A missing jet-card price becomes 0, and a price of
        // 4.5 becomes 4,500,000.
        var typeCosts = economy.CostsFor(type.JetCardName);
        return AircraftMarket.Value(new TypePrices(
                type.JetCardPriceMillionsUsd.GetValueOrDefault() * 1_000_000m,
                type.InProduction == "Yes", typeCosts?.MarketValueUsd ?? 0m,
                typeCosts is { MarketValueAgeYears: > 0 } ? typeCosts.MarketValueAgeYears : options.MedianAgeYears,
                options.YearlyValueLossPastMiddle(type)),
            AgeYears(yearBuilt, nowUtc, joinedUtc), hours, condition, options,
            options.HoursPerYear(type.Class));
    }

    /// <summary>
    /// An unset CreatedUtc counts as no join time, so age then comes from the build year alone.
    /// </summary>
    public static DateTime? JoinedUtc(Aircraft a) => a.CreatedUtc == default ? null : a.CreatedUtc;

    /// <summary>
    /// The step is RoundStep of one hundredth of the price, capped at 10,000. For 87,300 the
    /// hundredth is 873, which gives a step of 500. For 3,450,000 the hundredth is 34,500, which
    /// gives 20,000, capped to 10,000.
    /// </summary>
    internal static decimal ListingPrice(decimal usd) =>
        AircraftMarket.RoundTo(usd, Math.Min(10_000m, RoundStep(usd / 100m)));

    /// <summary>
    /// Returns the largest of 1, 2 or 5 times a power of ten that does not exceed the argument.
    /// </summary>
    internal static decimal RoundStep(decimal most)
    {
        // Anything below 1, including zero and negatives, gives 1.
        if (most < 1m) return 1m;
        // For 873 the step grows from 1 to 10 to 100 and stops, because 1,000 exceeds 873. Since
        // 873 is at least 500, the result is 500.
        var step = 1m;
        while (step * 10m <= most) step *= 10m;
        if (most >= 5m * step) return 5m * step;
        if (most >= 2m * step) return 2m * step;
        return step;
    }

    private static double AgeYears(int yearBuilt, DateTime nowUtc, DateTime? joinedUtc = null)
    {
        // An aircraft that joined in its build year is aged from the join time, so a new delivery
        // starts near zero and is never negative.
        if (joinedUtc is { } joined && yearBuilt > 0 && joined.Year == yearBuilt)
            return Math.Max(0d, (nowUtc - joined).TotalDays / 365.25);
        // Otherwise age runs from 1 July of the build year. An aircraft built ten calendar years
        // back and valued in early January comes out at about 9.5 years.
        if (yearBuilt > 0 && yearBuilt < nowUtc.Year)
            return Math.Max(0d,
                (nowUtc - new DateTime(yearBuilt, 7, 1, 0, 0, 0, DateTimeKind.Utc)).TotalDays / 365.25);
        // A build year that is zero, negative, the current year or later gives age zero.
        return 0d;
    }

    /// <summary>
    /// Collects the aircraft ids on legs of in-progress, non-freelance trips. The join runs in the
    /// database. An aircraft on several legs appears once in the set.
    /// </summary>
    internal static async Task<HashSet<Guid>> AircraftOnTripsAsync(SaveDbContext db, CancellationToken ct) =>
        (await db.TripLegs
            .Where(l => l.AircraftId != null)
            .Join(db.Trips.Where(t => t.Status == TripStatus.Booked && !t.IsFreelance),
                l => l.TripId, t => t.Id, (l, _) => l.AircraftId!.Value)
            .ToListAsync(ct))
        .ToHashSet();

    /// <summary>
    /// Runs both the company and the market catch-up.
    /// </summary>
    public Task CatchUpAsync(CancellationToken ct = default) => CatchUpAsync(true, true, ct);

    public async Task CatchUpAsync(bool company, bool market, CancellationToken ct = default)
    {
        // The game lock is taken before the gate and released after it. Callers that take both
        // must use the same order.
        using (await _game.EnterAsync(ct))
        {
            await _gate.WaitAsync(ct);
            try
            {
                // Company and market catch-up share one timestamp and one context.
                var now = Now;
                await using var db = await _saveFactory.CreateDbContextAsync(ct);
                // When company catch-up is asked for and there is no company, the method returns
                // without restocking or saving, even if market was also asked for. The finally
                // block still releases the gate.
                if (company && !await db.Companies.AnyAsync(ct)) return;
                if (company) await TickAsync(db, now, ct);
                if (market) await RestockListingsAsync(db, now, ct);
                // A single save commits both catch-ups together.
                await db.SaveChangesAsync(ct);
            }
            finally
            {
                _gate.Release();
            }
        }
    }
}
