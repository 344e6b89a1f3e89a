/*
 * Offers a new career company a choice of starter aircraft on a weekly lease-to-buy and writes the
 * chosen one to the save. StarterAsync and TakeLeaseAsync both pass the same eligibility check,
 * WhyNotAsync, and then build the same offer list, OffersAsync, from the current save. Each offer
 * prices the aircraft and its lease, adds a training loan for any pilot ratings the company still
 * lacks, and gives block rate, variable cost and first-officer pay. TakeLeaseAsync recomputes
 * everything under the game lock and commits the aircraft, both loans, the ratings and the ledger
 * entries in one save. The first officer is hired only after that lock is released.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Finance;
using BelveRo.Core.Pilot;
using BelveRo.Core.Reputation;

namespace BelveRo.Data;

/// <summary>Offers the starter lease and writes it out as an aircraft, its loans and its pilot ratings,
/// all in one save.</summary>
public sealed class StarterService : IStarterService
{
    private readonly IDbContextFactory<SaveDbContext> _saveFactory;
    private readonly FleetService _fleet;
    private readonly PilotService _pilot;
    private readonly FleetOptions _options;
    private readonly FinanceOptions _finance;
    private readonly EconomyOptions _economy;
    private readonly RatingOptions _ratings;
    private readonly TimeProvider _time;
    private readonly ILogger<StarterService> _logger;
    /// <summary>
    /// When null, neither lease nor training rate gets a reputation adjustment.
    /// </summary>
    private readonly ReputationOptions? _reputation;
    /// <summary>
    /// When null, every type's pricing factor falls back to 1.0.
    /// </summary>
    private readonly AircraftPricingService? _pricing;
    /// <summary>
    /// When null, no first officer is hired with the lease.
    /// </summary>
    private readonly CrewService? _crew;
    /// <summary>
    /// When null, every offer's first-officer pay is zero, so the hire step is skipped too.
    /// </summary>
    private readonly CrewOptions? _crewOptions;
    private readonly CompanyNewsLog? _companyNews;
    private readonly GameLock _game;

    public StarterService(IDbContextFactory<SaveDbContext> saveFactory, FleetService fleet,
        PilotService pilot, FleetOptions options, FinanceOptions finance,
        EconomyOptions economy, RatingOptions ratings, TimeProvider time,
        ILogger<StarterService> logger, ReputationOptions? reputation = null,
        AircraftPricingService? pricing = null, GameLock? game = null,
        CrewService? crew = null, CrewOptions? crewOptions = null,
        CompanyNewsLog? companyNews = null)
    {
        _saveFactory = saveFactory;
        _fleet = fleet;
        _pilot = pilot;
        _options = options;
        _finance = finance;
        _economy = economy;
        _ratings = ratings;
        _time = time;
        _logger = logger;
        _reputation = reputation;
        _pricing = pricing;
        _crew = crew;
        _crewOptions = crewOptions;
        _companyNews = companyNews;
        // Without an injected lock this instance makes its own, which no other service holds.
        _game = game ?? new GameLock();
    }

    /// <summary>
    /// Every timestamp here comes from the injected TimeProvider as a UTC DateTime.
    /// </summary>
    private DateTime Now => _time.GetUtcNow().UtcDateTime;

    /// <inheritdoc />
    public async Task<StarterState> StarterAsync(CancellationToken ct = default)
    {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // The company is read without tracking because this path only reads. SingleAsync throws
        // unless the save holds exactly one company.
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        string? why = await WhyNotAsync(db, company, ct);
        if (why is not null)
        {
            return new StarterState(false, why, Array.Empty<StarterOffer>());
        }

        var offers = await OffersAsync(db, company, ct);
        return new StarterState(true, null, offers);
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<string>> TakeStarterLeaseAsync(string typeName,
        CancellationToken ct = default)
    {
        // TakeLeaseAsync has already released the game lock when it returns, so the hire below
        // runs outside it.
        var (problems, aircraftId, monthlyPay, companyId, model) = await TakeLeaseAsync(typeName, ct);
        // A pay of zero means the type needs no first officer or there are no crew options. In
        // that case the lease stands and there is nothing to hire.
        if (problems.Count > 0 || monthlyPay <= 0 || aircraftId is null)
        {
            return problems;
        }

        // Hire the second pilot along with the aircraft, when there's a crew service to hire from.
        if (_crew is not null)
        {
            // A failed hire does not undo the committed lease. It only produces a warning and, if
            // a news log exists, a company news item.
            var (ok, why) = await _crew.HireStarterFirstOfficerAsync(aircraftId.Value, ct, monthlyPay);
            if (!ok)
            {
                _logger.LogWarning("Starter lease: no first officer hired: {Why}", why);
                _companyNews?.Add(companyId,
                    $"Your {model} needs two pilots and no first officer could be hired with it ({why}). Hire one on the Crew page before your first flight.",
                    Now);
            }
        }

        return problems;
    }

    /// <summary>Writes the chosen lease and returns its problems, the new aircraft id ('null' on a problem)
    /// and its monthly first-officer pay so the caller can hire the second pilot once the save lock is
    /// released.</summary>
    private async Task<(IReadOnlyList<string> Problems, Guid? AircraftId, decimal FoMonthly, Guid CompanyId, string Model)> TakeLeaseAsync(
        string typeName, CancellationToken ct)
    {
        // The lock covers the eligibility check, the offer rebuild and the save. Two concurrent
        // calls therefore can't both see an empty company and both lease.
        using (await _game.EnterAsync(ct))
        {
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        // The company is tracked here, unlike in StarterAsync, because its FinanceCheckedUtc and
        // ActiveAircraftId change before the save.
        var company = await db.Companies.SingleAsync(ct);
        string? why = await WhyNotAsync(db, company, ct);
        if (why is not null)
        {
            // The type hasn't been loaded yet, so the requested name stands in for the model.
            return ([why], null, 0, company.Id, typeName);
        }

        // Offers are rebuilt inside the lock, so price and ratings reflect the save as it is now,
        // not what the caller was shown earlier.
        var offers = await OffersAsync(db, company, ct);
        var offer = offers.FirstOrDefault(o => o.TypeName == typeName);
        if (offer is null)
        {
            return ([typeName + " isn't one of the starter aircraft."], null, 0, company.Id, typeName);
        }

        // The offer came from this same type list, so a matching type exists. SingleAsync still
        // throws if two types share the name.
        var type = await db.AircraftTypes.SingleAsync(t => t.JetCardName == typeName, ct);
        // Read once, so the aircraft, loans, ratings and ledger entries all carry the same
        // instant.
        DateTime now = Now;
        // Cycles come from airframe hours divided by the class's hours per cycle. For example,
        // 6000 hours on an airliner (1.5) gives 4000 cycles, and on a turboprop (1.0) gives 6000.
        var aircraft = new Aircraft
        {
            CompanyId = company.Id,
            AircraftTypeId = type.Id,
            Registration = await _fleet.NewRegistrationAsync(db, company.HomeBaseIcao, ct),
            LocationIcao = company.HomeBaseIcao,
            YearBuilt = offer.YearBuilt,
            AirframeHours = offer.AirframeHours,
            Cycles = (int)Math.Round(offer.AirframeHours / CycleHours(type.Class)),
            ConditionPercent = offer.ConditionPercent,
            Tenure = AircraftTenure.Leased,
            WearCheckedUtc = now
        };
        _fleet.SetMaintenanceHistory(aircraft, used: true, now: now);
        db.Aircraft.Add(aircraft);

        string what = $"{type.DisplayName} {aircraft.Registration}";
        // TermMonths holds weekly periods here: 52 per year with PeriodDays 7. A 5-year term gives
        // 260 payments, the first due a week after the start.
        db.Loans.Add(new Loan
        {
            CompanyId = company.Id,
            Kind = LoanKind.Lease,
            Status = LoanStatus.Active,
            AircraftId = aircraft.Id,
            Principal = offer.Price,
            AnnualRatePercent = offer.RatePercent,
            TermMonths = offer.TermYears * 52,
            MonthlyPayment = offer.Payment,
            FinalPayment = offer.FinalPayment,
            PeriodDays = 7,
            ConditionAtStart = aircraft.ConditionPercent,
            StartedUtc = now,
            NextDueUtc = now.AddDays(7)
        });
        // Ratings, the training loan and its ledger entries exist only when the offer lists at
        // least one missing rating.
        string? ratingList = null;
        if (offer.Ratings.Count > 0)
        {
            db.PilotRatings.AddRange(offer.Ratings.Select(r => new PilotRating
            {
                CompanyId = company.Id,
                Code = r.Code,
                EarnedUtc = now,
                Source = "Starter"
            }));
            ratingList = string.Join(" and ", offer.Ratings.Select(r => r.Name));
            db.Loans.Add(new Loan
            {
                CompanyId = company.Id,
                Kind = LoanKind.Training,
                Status = LoanStatus.Active,
                Principal = offer.TrainingPrincipal,
                Balance = offer.TrainingPrincipal,
                AnnualRatePercent = offer.TrainingRatePercent,
                TermMonths = offer.TrainingYears * 52,
                MonthlyPayment = offer.TrainingPayment,
                PeriodDays = 7,
                StartedUtc = now,
                NextDueUtc = now.AddDays(7)
            });
            // The two entries cancel out: a 12000 loan shows as +12000 proceeds and -12000
            // courses, so cash is unchanged.
            Entry(LedgerCategory.LoanProceeds, offer.TrainingPrincipal,
                $"Training loan for the {ratingList}: {offer.TrainingYears} years at {offer.TrainingRatePercent:0.##}%, weekly");
            Entry(LedgerCategory.Training, -offer.TrainingPrincipal,
                $"Courses with the starter aircraft: {ratingList}");
        }

        // Set only if still null, so an existing finance check time is kept.
        company.FinanceCheckedUtc ??= now;
        company.ActiveAircraftId = aircraft.Id;
        // One SaveChangesAsync commits the aircraft, loans, ratings and ledger entries together,
        // or none of them.
        await db.SaveChangesAsync(ct);
        _logger.LogInformation("Starter lease: {What} at {Base}, {Price:N0} USD over {Years} y at {Payment:N0}/week; ratings {Ratings}",
            what, company.HomeBaseIcao, offer.Price, offer.TermYears, offer.WeeklyTotal,
            string.Join(", ", offer.Ratings.Select(r => r.Code)));
        // Turns the offer's weekly first-officer pay back into monthly pay: 1200 weekly becomes
        // 1200 × 52 / 12 = 5200.
        return ([], aircraft.Id, Math.Round(offer.FirstOfficerWeekly * 52m / 12m, 0), company.Id, type.DisplayName);

        // Captures db, company and now from the enclosing method, so each entry is added to this
        // same unsaved batch.
        void Entry(LedgerCategory c, decimal amount, string text)
        {
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = company.Id,
                OccurredUtc = now,
                Category = c,
                Amount = amount,
                Description = text
            });
        }
        }
    }

    /// <summary>Why the lease is not available right now, or 'null' that it is.</summary>
    private static async Task<string?> WhyNotAsync(SaveDbContext db, Company company, CancellationToken ct)
    {
        // Sandbox companies are refused first, before any query.
        if (company.IsSandbox)
        {
            return "A sandbox company flies any aircraft already.";
        }

        var loans = await db.Loans.AsNoTracking().ToListAsync(ct);
        // The exception below allows a repeat lease. It needs exactly one weekly lease loan, with
        // PaidOff (forgiven) status, and no loan of any kind that isn't weekly.
        var weekly = loans.Where(l => l.IsWeekly && l.Kind == LoanKind.Lease).ToList();
        bool firstMonth = weekly is { Count: 1 } && weekly[0]?.Status == LoanStatus.PaidOff
            && loans.All(l => l.IsWeekly);
        // The exception also needs the company to have exactly one aircraft that the global query
        // filters hide. For example, one forgiven lease plus one filtered-out aircraft lets the
        // company lease again.
        if (firstMonth
            && await db.Aircraft.IgnoreQueryFilters().CountAsync(a => a.CompanyId == company.Id, ct) == 1
            && !await db.Aircraft.AnyAsync(a => a.CompanyId == company.Id, ct))
        {
            return null;
        }

        // Otherwise any aircraft, including filtered ones, blocks the lease.
        if (await db.Aircraft.IgnoreQueryFilters().AnyAsync(a => a.CompanyId == company.Id, ct))
        {
            return "The starter lease is for a new career: this company has had an aircraft.";
        }

        // This query has no company filter, so any loan in the save blocks the lease.
        if (await db.Loans.AnyAsync(ct))
        {
            return "The starter lease is for a new career: this company has borrowed already.";
        }

        return null;
    }

    /// <summary>The offers: every aircraft type the starter lease covers, with the ratings it would need and
    /// the total that would have to be paid each week.</summary>
    private async Task<IReadOnlyList<StarterOffer>> OffersAsync(SaveDbContext db, Company company,
        CancellationToken ct)
    {
        var opts = _options.Starter;
        var types = await db.AircraftTypes.AsNoTracking().ToListAsync(ct);
        // ToDictionary throws on duplicate keys, so type JetCardNames and rating codes must be
        // unique.
        var byName = types.ToDictionary(t => t.JetCardName);
        var held = await _pilot.HeldAsync(ct);
        var fees = RatingRules.Offers(held, _pilot.Infos, byName, _ratings).ToDictionary(r => r.Code);
        DateTime now = Now;
        // Both rates are clamped at zero. For example, a 6% base, a 2% premium and a -1%
        // reputation adjustment give 7%.
        decimal leaseRate = Math.Max(0m, _options.LoanBaseInterestPercent + _options.LeaseToBuyRatePremiumPercent
            + (_reputation is null ? 0m : ReputationRules.AircraftLoanRateAdjust(company.AverageReputation, _reputation)));
        decimal trainingRate = Math.Max(0m, LoanMath.RatePercent(opts.TrainingTermYears, _finance)
            + (_reputation is null ? 0m : ReputationRules.LoanRateAdjust(company.AverageReputation, _reputation)));
        var unit = _pricing is null ? null : await _pricing.FactorsAsync(ct);
        var profiles = ClassProfiles.Build(types);
        var offers = new List<StarterOffer>();
        foreach (var type in types)
        {
            var info = _pilot.InfoFor(type.JetCardName);
            var cost = _economy.CostsFor(type.JetCardName);
            // The cost check passes true only when a cost entry exists with positive fuel burn and
            // positive non-fuel cost per block hour.
            if (!StarterLease.Offered(type, info, opts,
                    cost is { FuelBurnGalPerBlockHour: > 0, NonFuelVariableCostPerBlockHour: > 0 }))
            {
                continue;
            }

            // Types whose class has no charter rate are left out rather than priced at zero.
            if (!_economy.CharterRatesPerHour.TryGetValue(ClassProfiles.RateKey(type.Class), out var rate))
            {
                continue;
            }

            int built = StarterLease.YearBuilt(type, now.Year, opts);
            // Hours grow with age. A type built 8 years ago at 400 hours a year gets 3200.0, and a
            // build year ahead of now gives 0.
            double hours = Math.Round(Math.Max(0, now.Year - built) * _options.HoursPerYear(type.Class), 1);
            decimal value = AircraftMarket.RoundTo(_fleet.ValueOf(type, built, hours, opts.ConditionPercent), 1000m);
            // Types whose rounded value is zero or less are dropped.
            if (value <= 0)
            {
                continue;
            }

            int months = opts.TermYears * 52;
            // The balloon is a percentage of the value, rounded away from zero. For example,
            // 850000 at 30% gives 255000. The rest is paid over TermYears × 52 weekly payments.
            decimal finalPay = Math.Round(value * _options.LeaseToBuyFinalPercent / 100m, 0, MidpointRounding.AwayFromZero);
            decimal payment = LoanMath.MonthlyPaymentWithFinal(value, finalPay, leaseRate, months, 52);
            // A needed rating with no fee entry still appears, under its described name and with a
            // zero fee.
            var ratings = StarterLease.RatingsNeeded(info, held)
                .Select(code => fees.TryGetValue(code, out var f)
                    ? new StarterRating(code, f.Name, f.FeeUsd)
                    : new StarterRating(code, RatingCodes.Describe(code), 0m))
                .ToList();
            decimal trainingTotal = ratings.Sum(r => r.FeeUsd);
            // With no fees there is no training loan, so its payment, rate and years are all zero.
            decimal trainingPayment = trainingTotal > 0
                ? LoanMath.Payment(trainingTotal, trainingRate, opts.TrainingTermYears * 52, 52)
                : 0m;
            // For example, 300 non-fuel plus 50 gallons at 6 per gallon gives 600 per hour.
            decimal variable = Math.Round(cost!.NonFuelVariableCostPerBlockHour
                + (decimal)cost.FuelBurnGalPerBlockHour * _economy.Fuel.PricePerUsGallon, 0);
            double factor = unit is not null && unit.TryGetValue(type.JetCardName, out var lf) ? lf : 1.0;
            // FlownPerBilledHour is inverted. For example, a rate of 2000 at scale 1, factor 1.1
            // and 1/1.25 gives 2000 × 1.1 × 0.8 = 1760.
            double fpbh = profiles.TryGetValue(type.Class, out var prof)
                ? 1.0 / AircraftPricing.FlownPerBilledHour(type, prof, _economy) : 1.0;
            decimal blockRate = Math.Round(rate * _economy.Scale * (decimal)factor * (decimal)fpbh, 0);
            // Despite its name this is weekly pay: monthly × 12 / 52, so 5200 monthly gives 1200.
            // It is zero when crew options are missing or the type needs no first officer.
            decimal foMonthly = _crewOptions is not null && CrewRules.NeedsFirstOfficer(type)
                ? Math.Round(CrewRules.Pay(CrewRules.PerPilotYearly(type, cost), _crewOptions.QuickHireMinHours, _crewOptions).Monthly
                    * 12m / 52m, 0)
                : 0m;
            offers.Add(new StarterOffer(
                TypeName: type.JetCardName,
                Class: type.Class,
                Sim: info.Sim,
                MaxPax: type.MaxPax ?? type.JetCardPax,
                RangeNm: type.RangeNm ?? type.JetCardRangeNm,
                YearBuilt: built,
                AirframeHours: hours,
                ConditionPercent: opts.ConditionPercent,
                Price: value,
                RatePercent: leaseRate,
                TermYears: opts.TermYears,
                Payment: payment,
                FinalPayment: finalPay,
                Ratings: ratings,
                TrainingPrincipal: trainingTotal,
                TrainingRatePercent: trainingTotal > 0 ? trainingRate : 0m,
                TrainingYears: trainingTotal > 0 ? opts.TrainingTermYears : 0,
                TrainingPayment: trainingPayment,
                RatePerHour: blockRate,
                CostPerHour: variable,
                Icao: type.Icao,
                ModelName: info.ModelName,
                FirstOfficerWeekly: foMonthly,
                StretchFromHoursPerWeek: opts.StretchFromHoursPerWeek));
        }

        // Sorted by class, then cheapest total weekly outlay first within each class.
        return [.. offers.OrderBy(x => x.Class).ThenBy(x => x.WeeklyTotal)];
    }

    /// <summary>
    /// Average block hours per cycle by class, used only to derive a starting cycle count from
    /// airframe hours.
    /// </summary>
    private static double CycleHours(AircraftClass c) => c switch
    {
        AircraftClass.Turboprop => 1.0,
        AircraftClass.Regional => 1.5,
        _ => 1.2
    };
}
