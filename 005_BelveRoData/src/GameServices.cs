/*
 * Builds the game's whole service container in one pass. AddLannetroGame hands each settings
 * section to Bind. Bind attaches the section's own rule, a per-section checker and start-up
 * validation, then exposes the bound object as a plain singleton. After the options come a few
 * sub-objects of those options, the data-file path records, a time provider, the database context
 * factories (or whatever a supplied hook registers instead), and the gameplay singletons. The Seam
 * list maps each gameplay interface onto its concrete singleton, and IsRateKey lets the rules
 * check class names in the settings against the rate keys of every AircraftClass value. Every rule
 * runs when the host starts, so a faulty section stops startup with its message instead of failing
 * at first use.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Options;
using BelveRo.Core.Airports;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Clients;
using BelveRo.Core.Contracts;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Facilities;
using BelveRo.Core.Finance;
using BelveRo.Core.Fleet;
using BelveRo.Core.Fuel;
using BelveRo.Core.Happenings;
using BelveRo.Core.Inflight;
using BelveRo.Core.JetCards;
using BelveRo.Core.Maintenance;
using BelveRo.Core.Management;
using BelveRo.Core.Maps;
using BelveRo.Core.Market;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Events;
using BelveRo.Core.Names;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
using BelveRo.Core.Pilot;
using BelveRo.Core.Ramp;
using BelveRo.Core.Rankings;
using BelveRo.Core.Sharing;
using BelveRo.Core.Reputation;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Core.Vatsim;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>
/// Registers the charter game's services: bound options, the two databases (via
/// an injectable hook so unit tests can substitute in-memory providers) and the
/// gameplay services themselves.
/// </summary>
public static partial class GameServices
{
    /// <summary>
    /// Registers the game's options, data files, databases and services. Pass
    /// <paramref name="databases"/> to register other database providers in place
    /// of the SQLite ones.
    /// </summary>
    public static IServiceCollection AddLannetroGame(
        this IServiceCollection s, IConfiguration configuration, GamePaths paths,
        Action<IServiceCollection>? databases = null)
    {
        // Registers the caller's GamePaths instance so services can take it. The same instance
        // builds every data-file path further down.
        s.AddSingleton(paths);
        // The rule needs a non-empty rate table and cancellation-fee table, a positive fuel
        // density and block-time distance factor, and four Pricing values of zero or more. The
        // property pattern on Pricing is also false when Pricing is null, so a missing Pricing
        // object fails too. For example, an AircraftFactorElasticity of 0 passes and -0.1 fails.
        Bind<EconomyOptions>(s, configuration, "Economy", o =>
            o.CharterRatesPerHour.Count > 0 && o.Penalties.CancellationFees.Count > 0
            && o.Fuel.DensityLbPerUsGallon > 0m
            && o.BlockTime.DistanceFactor > 0
            && o.Pricing is { AircraftFactorElasticity: >= 0, MinBilledHoursPerLeg: >= 0,
                PassengerPremiumAtTwiceCabinPercent: >= 0, PassengerPremiumMaxPercent: >= 0 },
            "economy.json Economy section needs CharterRatesPerHour, Penalties.CancellationFees, Fuel.DensityLbPerUsGallon and BlockTime, and no negative Pricing values");
        // The one property pattern checks every figure at once. The two g limits straddle 1 g:
        // ComfortHighG must exceed 1 and ComfortLowG must sit in [0, 1). So a low of 0.5 with a
        // high of 1.3 passes, while a low of exactly 1.0 fails.
        Bind<TrackingOptions>(s, configuration, "Tracking",
            o => o is { SampleIntervalMs: > 0, FastSampleIntervalMs: > 0,
                ComfortSteepBankDeg: > 0, ComfortCabinClimbFpm: > 0, ComfortCabinDescentFpm: > 0,
                ComfortHighG: > 1, ComfortLowG: >= 0 and < 1,
                ComfortPitchUpDeg: > 0, ComfortPitchDownDeg: > 0 },
            "economy.json Tracking section is missing sample intervals or the comfort limits");
        // The rule for this section is the CharterOptionsAreValid method, and the long message is
        // what gets reported when it returns false. CharterOptions also gets the extra validator
        // registered a few lines below.
        Bind<CharterOptions>(s, configuration, "Charters", CharterOptionsAreValid,
            "economy.json Charters section needs BoardSize, PaxWeights, RangeDistanceFactor and Freelance.TravelKtas, with class and trip-type weights, class floors and background client pools under known names, and Market.Demand's window, target and bounds where payouts follow supply and demand");
        // Only the generated FBOs' minimum runway length is checked, and it must be above zero.
        // Every other value in the section is accepted as bound.
        Bind<AirportTierOptions>(s, configuration, "AirportTiers", o => o.GeneratedFboMinRunwayFt > 0);
        // The Initial and TypeRatingByClass tables must both be non-empty. The Anywhere figures
        // only count when Anywhere.Enabled is true, because "!Enabled ||" short-circuits. A
        // disabled Anywhere block with a WorkHoursPerYear of 0 still passes.
        Bind<RatingOptions>(s, configuration, "Ratings",
            o => o.Initial.Count > 0 && o.TypeRatingByClass.Count > 0
                 && (!o.Anywhere.Enabled || o.Anywhere is { WorkHoursPerYear: > 0, RideHours: >= 0 }));
        // Terms must form a real range with a positive start. MinTermYears 5 with MaxTermYears 5
        // passes, and 10 with 5 fails. At least one missed payment must lead to a default.
        Bind<FinanceOptions>(s, configuration, "Finance",
            o => o.MaxTermYears >= o.MinTermYears && o.MinTermYears > 0 && o.DefaultAfterMissedPayments > 0);
        // ListingsPerType, FerryHours and FerryBeyondRangeHours must each hold exactly two values.
        // Every key in HoursPerYearByClass must equal ClassProfiles.RateKey of some AircraftClass
        // value, and its hours must be positive. An empty HoursPerYearByClass passes, because All
        // is true on no entries.
        Bind<FleetOptions>(s, configuration, "Fleet",
            o => o.MedianAgeYears > 0 && o.YearlyValueLossPercent is > 0 and < 100
                 && o.ListingsPerType.Length == 2 && o.LeaseTermYears.Length > 0
                 && o.ListingRegionWeights.Count > 0 && o.RentalAircraftCondition > 0
                 && o.TypicalHoursPerYear > 0 && o.FerryHours.Length == 2 && o.FerryRangeNm > 0
                 && o.FerryBeyondRangeHours.Length == 2
                 && o.HoursPerYearByClass.All(kv => kv.Value > 0
                     && Enum.GetValues<AircraftClass>().Select(ClassProfiles.RateKey).Contains(kv.Key)));
        // A minor check's interval in hours and the maximum days must both be positive.
        Bind<MaintenanceOptions>(s, configuration, "Maintenance",
            o => o.Minor.IntervalHours > 0 && o.MaxDays > 0);
        // TotalHours must hold exactly two values. The candidate count and both quick-hire figures
        // must be positive.
        Bind<CrewOptions>(s, configuration, "Crew",
            o => o.CandidatesPerRegion > 0 && o.TotalHours.Length == 2
                 && o.QuickHireMinHours > 0 && o.QuickHireHours > 0);
        // Adds a second IValidateOptions<CharterOptions>, built with the service provider at the
        // time it is resolved. The options factory runs every validator registered for a type, so
        // this one runs together with the Charters rule and its SectionChecks on the same bound
        // object.
        s.AddSingleton<IValidateOptions<CharterOptions>>(sp => new CrossSectionChecks(sp));
        // Both the visits-per-day table and the monthly-cost table must hold at least one entry.
        Bind<FacilityOptions>(s, configuration, "Facilities",
            o => o.VisitsPerDay.Count > 0 && o.MonthlyCost.Count > 0);
        // The comfort model needs a positive per-g figure and a bad threshold strictly above the
        // good one. GoodAtOrBelow 0.2 with BadAtOrAbove 0.5 passes, and equal values fail. Start
        // must be positive and OutcomeDelta must not be empty.
        Bind<ReputationOptions>(s, configuration, "Reputation",
            o => o.OutcomeDelta.Count > 0 && o.Start > 0 && o.Comfort.PerVerticalG > 0
                 && o.Comfort.BadAtOrAbove > o.Comfort.GoodAtOrBelow,
            "economy.json Reputation section needs Start, OutcomeDelta and the Comfort ride model");
        // Only requires both report URLs to be non-empty strings. Their form is not checked.
        Bind<WeatherOptions>(s, configuration, "Weather",
            o => o.MetarUrl.Length > 0 && o.TafUrl.Length > 0);
        // The look-ahead must cover at least one day.
        Bind<EventOptions>(s, configuration, "Events", o => o.LookAheadDays > 0);
        // While Enabled is false the rest of the section is ignored. When it is true, all five
        // weather and time limits must be positive.
        Bind<DisruptionOptions>(s, configuration, "Disruptions",
            o => !o.Enabled || o is { MinCeilingFt: > 0, MinVisibilitySm: > 0, MaxExpectedHours: > 0,
                NoTafHours: > 0, MaxReportAgeHours: > 0 },
            "economy.json Disruptions section needs MinCeilingFt, MinVisibilitySm, MaxExpectedHours, NoTafHours and MaxReportAgeHours while it's enabled");
        // Vatsim has no rule of its own. Bind still adds the SectionChecks validator and start-up
        // validation, and registers VatsimOptions as a singleton.
        Bind<VatsimOptions>(s, configuration, "Vatsim");
        // News items must be kept for at least one day.
        Bind<NewsOptions>(s, configuration, "News", o => o.KeepDays > 0,
            "economy.json News section needs KeepDays above 0");
        // Each class name the section uses must pass IsRateKey. That covers the three Wi-Fi tiers,
        // working flights and the galley's starting class, plus every key of the four per-class
        // price and percentage tables. An unknown name in any of them fails the whole section.
        // Wi-Fi sampling, its coverage boxes, the cleaning interval, and the car and customs bands
        // must also be set.
        Bind<CabinOptions>(s, configuration, "Cabin",
            o => o.Wifi.SampleEveryNm > 0 && o.Wifi.CoverageBoxes.Count > 0 && o.Clean.DueAfterFlights > 0
                 && o.Services.Car.ByParty.Count > 0 && o.Services.Customs.ByMtow.Count > 0
                 && new[] { o.Wifi.Messaging.FromClass, o.Wifi.AirToGround.FromClass, o.Wifi.Satellite.FromClass,
                     o.WorkingFlights.FromClass, o.Galley.IncludedFromClass }.All(IsRateKey)
                 && o.Wifi.AskPercentByClass.Keys
                     .Concat(o.Galley.InstalledUsdByClass.Keys)
                     .Concat(o.SeatLayout.ChangeUsdByClass.Keys)
                     .Concat(o.Clean.TurnCleanUsdByClass.Keys)
                     .All(IsRateKey),
            "economy.json Cabin section needs Wi-Fi's sampling and boxes, Clean.DueAfterFlights and the car and customs bands, with its classes under known names");
        // SelfServeShare is a fraction, not a percent: 0.3 passes and 30 fails. Every attendant
        // class must be a rate key. None of this is checked while Enabled is false.
        Bind<InflightOptions>(s, configuration, "Inflight",
            o => !o.Enabled || (o is { DrinksMinutes: > 0, LightMealMinutes: > 0, HotMealMinutes: > 0,
                    FullMealMinutes: > 0, SelfServeShare: >= 0 and <= 1, MaxCredit: >= 0, SignChangesPerFlight: > 0 }
                 && o.AttendantClasses.All(IsRateKey)),
            "economy.json Inflight section needs each service's minutes, a self-serve share from 0 to 1, a sign-change limit and its attendant classes under known names while it's enabled");
        // The caps, times and distances may be zero but not negative. The answer window, refresh,
        // the two speed thresholds and FreshSeconds must be positive, and HeldRefreshSeconds must
        // be at least 5. For example, 4 fails and 5 passes.
        Bind<RampTrafficOptions>(s, configuration, "RampTraffic",
            o => o is { MaxAircraft: >= 0, MaxPerSession: >= 0, MarshallerReserve: >= 0, ConeReserve: >= 0,
                SpacingSeconds: >= 0, AnswerSeconds: > 0, SettleSeconds: >= 0, RefreshMinutes: > 0,
                CrashGuardSeconds: >= 0, StoppedBelowKt: > 0, NewStandMeters: >= 0, ArrivedBelowKt: > 0,
                HeldRefreshSeconds: >= 5, AirborneAfterSeconds: >= 0, SameFieldMeters: >= 0, TaxiClearanceM: >= 0,
                FreshSeconds: > 0, PlayerMarginM: >= 0, PlayerMinRadiusM: >= 0 },
            "economy.json RampTraffic section needs AnswerSeconds, RefreshMinutes, StoppedBelowKt, ArrivedBelowKt and FreshSeconds above 0, HeldRefreshSeconds at least 5, and no negative caps, times or distances");
        // Growth must need a higher utilization than struggling. Grow 80 with Struggle 40 passes,
        // and equal values fail. Cash months may be zero.
        Bind<OperatorOptions>(s, configuration, "Operators",
            o => !o.Enabled || (o is { WindowDays: > 0, StartingCashMonths: >= 0, GrowCashMonths: >= 0 }
                 && o.GrowUtilizationPercent > o.StruggleUtilizationPercent),
            "economy.json Operators section needs WindowDays, StartingCashMonths and GrowCashMonths, with GrowUtilizationPercent above StruggleUtilizationPercent, while it's enabled");
        // The nested pattern OverpassUrl.Length is false when OverpassUrl is null, so an enabled
        // section with no URL fails rather than throwing.
        Bind<AirportLayoutOptions>(s, configuration, "AirportLayouts",
            o => !o.Enabled || o is { OverpassUrl.Length: > 0, KeepDays: > 0, MaxSpanM: > 0, TimeoutSeconds: > 0 },
            "economy.json AirportLayouts section needs OverpassUrl, KeepDays, MaxSpanM and TimeoutSeconds while it's enabled");
        // Each of the four limits must be at least 1 while rankings are enabled.
        Bind<RankingOptions>(s, configuration, "Rankings",
            o => !o.Enabled || o is { Top: > 0, CacheMinutes: > 0, MinTrips: > 0, MinLandings: > 0 },
            "economy.json Rankings section needs Top, CacheMinutes, MinTrips and MinLandings while it's enabled");
        // A shared track needs a link base and room for at least two points. A single point gives
        // no line.
        Bind<SharingOptions>(s, configuration, "Sharing",
            o => !o.Enabled || o is { LinkBase.Length: > 0, MaxTrackPoints: >= 2 },
            "economy.json Sharing section needs LinkBase and MaxTrackPoints while it's enabled");
        // The rule is ContractOptionsAreValid, and the message lists the terms, fees, hours and
        // shuttle settings reported when it returns false.
        Bind<ContractOptions>(s, configuration, "Contracts", ContractOptionsAreValid,
            "economy.json Contracts section needs its terms (4 to 13 weeks and a season's), the discount, penalties and notice, the hours of an offer and a tender, the misses that end one, the renewal's rise, and the shuttles' hours and region sizes under known names");
        // Each minutes setting must be a list of exactly two values [min, max] with min above 0
        // and max at least min. [10, 30] passes, [30, 10] fails, and [10] or [10, 20, 30] fail on
        // length. ArriveSooner's to-share must exceed its from-share. Chances and the leave charge
        // stay within 0 to 100.
        Bind<HappeningOptions>(s, configuration, "Happenings",
            o => !o.Enabled || (o is { MaxPerTrip: >= 0, AnswerMinutes: > 0, InFlightAnswerMinutes: > 0,
                    PreDepartureChancePercent: >= 0 and <= 100, InFlightChancePercent: >= 0 and <= 100 }
                 && o.ClientLate.Minutes is [> 0, var clientMax] && clientMax >= o.ClientLate.Minutes[0]
                 && o.CateringLate.Minutes is [> 0, var cateringMax] && cateringMax >= o.CateringLate.Minutes[0]
                 && o.ClientLate.LeaveChargePercent is >= 0 and <= 100
                 && o.ArriveSooner.ToSharePercent > o.ArriveSooner.FromSharePercent),
            "economy.json Happenings section needs its chances (0 to 100), the minutes to answer, the late client's and the catering's minutes, a charge from 0 to 100% and the cruise window's shares while it's enabled");
        // Three levels of gating apply. Notes and referrals are checked whenever ClientLife is
        // enabled. FinalCalls and every value of its ChanceByStrength table are checked only when
        // both ClientLife and FinalCalls are enabled.
        Bind<ClientLifeOptions>(s, configuration, "ClientLife",
            o => !o.Enabled || (o.Notes is { ThanksChancePercent: >= 0 and <= 100, ComplaintChancePercent: >= 0 and <= 100 }
                 && o.Referrals is { ChancePercent: >= 0 and <= 100, CooldownDays: >= 0, WaitDays: > 0 }
                 && (!o.FinalCalls.Enabled || (o.FinalCalls is { MinLoyalty: >= 0 and <= 100, PayoutPercent: > 0,
                         FirstHours: > 0, MaxPerFinal: >= 0, SeriesDays: >= 0 }
                     && o.FinalCalls.ChanceByStrength.Values.All(p => p is >= 0 and <= 100)))),
            "economy.json ClientLife section needs its notes' and referrals' chances (0 to 100), the referrals' cooldown and a wait above 0, and the finals' calls' loyalty, chances (0 to 100), payout, hours and caps while it's enabled");
        // Each factor pair must form a range, with MaxFactor at least MinFactor. The lead-time
        // minimum must be positive, while the punctuality minimum may be zero.
        // Punctuality.Reference lies in [0, 1), so 0.9 passes and 1.0 fails.
        Bind<ClientHabitsOptions>(s, configuration, "ClientHabits",
            o => !o.Enabled || (o.LeadTime is { ReferenceDays: > 0, MinFactor: > 0 }
                 && o.LeadTime.MaxFactor >= o.LeadTime.MinFactor
                 && o.Punctuality is { Reference: >= 0 and < 1, MinFactor: >= 0 }
                 && o.Punctuality.MaxFactor >= o.Punctuality.MinFactor),
            "economy.json ClientHabits section needs a reference lead above 0 and punctuality from 0 to below 1, with their factors' ranges, while it's enabled");
        // Every term, count, hours and review figure of an enabled section must be above zero.
        Bind<AgreementOptions>(s, configuration, "Agreements",
            o => !o.Enabled || o is { TermMonths: > 0, MinTravellers: > 0, HoursPerTraveller: > 0,
                DirectOfferHours: > 0, TenderHours: > 0, MaxBidPercent: > 0, ReviewEveryDays: > 0,
                MinCallsToJudge: > 0, EndAfterReviewsUnder: > 0, FirstCallHours: > 0, RecordDays: > 0 },
            "economy.json Agreements section needs its term, travellers, hours, the offer's and tender's hours, the bid's cap, the reviews and the first call's hours while it's enabled");
        // Cities and Days are ordered pairs [min, max] with a positive min, for example [2, 5].
        // CitiesPerDay, MeetingHours and PostDaysAhead need exactly two positive values, but not
        // in order. DayLocalHours needs exactly two values of any size. TierWeights needs at least
        // three entries.
        Bind<RoadshowOptions>(s, configuration, "Roadshows",
            o => !o.Enabled || (o.Cities is [> 0, var maxCities] && maxCities >= o.Cities[0]
                 && o.Days is [> 0, var maxDays] && maxDays >= o.Days[0]
                 && o.CitiesPerDay is [> 0, > 0]
                 && o.MeetingHours is [> 0, > 0]
                 && o.DayLocalHours is [_, _]
                 && o.PostDaysAhead is [> 0, > 0]
                 && o.TierWeights.Length >= 3),
            "economy.json Roadshows section needs its cities, days, cities a day, meeting hours, day's hours, posting days and tier weights while it's enabled");
        // The travellers, board and office distance lists are each an ordered pair with a positive
        // first value. MaxTravellers [5, 50] passes and [50, 5] fails. KeepTrips and
        // LapseAfterHours start at 1, the at-risk courting factor must be at least 1, and all
        // yearly and chance percentages stay within 0 to 100.
        Bind<AccountsOptions>(s, configuration, "Accounts",
            o => !o.Enabled || (o is { OpensAtTravellers: > 0, IntroduceChancePercent: >= 0 and <= 100,
                    OfficePercentPerYear: >= 0 and <= 100, TakeoverPercentPerYear: >= 0 and <= 100,
                    PreferredFrom: > 0, MaxCatchUpMonths: > 0, ShuttleFrom: > 0, ShuttleFirmsPerRun: >= 0,
                    AtRiskDays: > 0, KeepTrips: >= 1, LostLoyalty: >= 0, LapseAfterHours: >= 1,
                    AtRiskCourtingFactor: >= 1, AccountPlayPercent: >= 0 and <= 100 }
                 && o.MaxTravellers is [> 0, var maxTravellers] && maxTravellers >= o.MaxTravellers[0]
                 && o.BoardTravellers is [> 0, var maxBoard] && maxBoard >= o.BoardTravellers[0]
                 && o.OfficeNm is [> 0, var maxOffice] && maxOffice >= o.OfficeNm[0]),
            "economy.json Accounts section needs its opening travellers, chances (0 to 100), the preferred and shuttle marks, the at-risk window's days and trips, a courting factor of 1 or more, the travellers' range, the board's range and the office distance range while it's enabled");
        // Each sub-block is matched by its own property pattern, so a null sub-block fails. A
        // split needs at least two travellers to form a division, a firm folds after at least one
        // struggling month, and at least one sector must exist. Every percentage stays within 0 to
        // 100 and every count or limit starts at 1.
        Bind<FirmLifeOptions>(s, configuration, "FirmLife",
            o => !o.Enabled || (o.Ceiling is { SharePercent: > 0 and <= 100, FloorTravellers: >= 1,
                    MinMarketTravellers: >= 1, MaxGroupTravellers: >= 1, MaxSubsidiaries: >= 1, MaxDebtShare: >= 0 }
                 && o.Health is { SteadyToGrowingPercent: >= 0 and <= 100, SteadyToStrugglingPercent: >= 0 and <= 100,
                    GrowingToSteadyPercent: >= 0 and <= 100, StrugglingToSteadyPercent: >= 0 and <= 100, ClimateMonths: > 0 }
                 && o.Fold is { AfterStrugglingMonths: >= 1, MonthPercent: >= 0 and <= 100,
                    FoundPercent: >= 0 and <= 100, KeepClosedDays: >= 0 }
                 && o.Takeover is { PercentPerYear: >= 0 and <= 100, DebtRepaidPercentPerYear: >= 0 and <= 100,
                    PreferredHoldDays: >= 0 }
                 && o.Split is { SellPercent: >= 0 and <= 100, DivisionFromTravellers: >= 2 }
                 && o.Refill is { IndependentsPerTraveller: >= 0, GapPercentPerMonth: >= 0 and <= 100 }
                 && o.Step.MaxCatchUpMonths >= 1
                 && o.Sectors.Count > 0),
            "economy.json FirmLife section needs its ceiling (a share from 0 to 100 and limits of 1 or more), its chances (0 to 100), a fold after a month or more, a division from 2 travellers, a catch-up of a month or more and its sectors while it's enabled");
        // SeasonSwing is open at both ends: 0.25 passes, while 0 and 1 fail. The other three
        // counts must be at least 1.
        Bind<AirportDrawOptions>(s, configuration, "AirportDraws",
            o => !o.Enabled || (o.TopPerKind >= 1 && o.EventDays >= 1 && o.KeepMinutes >= 1
                 && o.SeasonSwing is > 0 and < 1),
            "economy.json AirportDraws section needs the names a kind (1 or more), the events' days, the minutes a card is kept and a season swing between 0 and 1 while it's enabled");
        // The event days, the minutes a page is kept and the regions kept must each be at least 1.
        Bind<CityProfileOptions>(s, configuration, "CityProfiles",
            o => !o.Enabled || (o.EventDays >= 1 && o.KeepMinutes >= 1 && o.MaxRegionsKept >= 1),
            "economy.json CityProfiles section needs the events' days, the minutes a page is kept and the regions kept (each 1 or more) while it's enabled");
        Bind<TfrOptions>(s, configuration, "TfrClosures",
            o => !o.Enabled || (o.ListUrl.StartsWith("https://", StringComparison.Ordinal)
                 && o.DetailUrl.Contains("{0}", StringComparison.Ordinal)
                 && o.RefreshMinutes >= 5 && o.TimeoutSeconds >= 5 && o.MaxDetailsPerRefresh >= 1
                 && o.CoreRadiusNm > 0 && o.SecurityMaxDays > 0 && o.NoEndHours > 0 && o.MaxEffectHours > 0
                 && o.NewsWeight is >= 0 and <= 100),
            "economy.json TfrClosures section needs its list (https) and detail ({0}) addresses, a refresh of 5 minutes or more, a timeout, the details a refresh, the core's radius, the security TFRs' days, the no-end hours and a news weight (0 to 100) while it's enabled");
        // Station limits and merger figures are checked through two nested patterns. The fleet
        // share may reach 100 but not 0, and the regional fleet cap for mergers likewise lies in
        // (0, 100].
        Bind<OperatorLifeOptions>(s, configuration, "OperatorLife",
            o => !o.Enabled || (o.MaxCatchUpMonths >= 1
                 && o.Stations is { MaxBases: >= 1, MinFleet: >= 1, MinUnservedPerDay: > 0,
                    FleetSharePercent: > 0 and <= 100, WeakBelowPerDay: >= 0, WeakMonths: >= 1,
                    MinSampleDays: >= 1, MaxOpensPerRegionMonth: >= 0 }
                 && o.Mergers is { MonthPercent: >= 0 and <= 100, TargetStrugglingDays: >= 1,
                    TargetDaysInRed: >= 1, MaxRegionFleetPercent: > 0 and <= 100 }),
            "economy.json OperatorLife section needs its catch-up (1 or more), its bases' limits (a share from 0 to 100, counts of 1 or more) and its mergers' chance and cap (0 to 100) while it's enabled");
        // The three share lines must rise or stay level: Min ≤ Partnership ≤ Base, with Min in (0,
        // 100]. Shares of 10, 20 and 30 pass, and 20, 10, 30 fails. Undercut.Percent and
        // Poach.RaisePercent are two-value [min, max] lists with min of zero or more and max at
        // least min.
        Bind<OperatorReactionOptions>(s, configuration, "OperatorReactions",
            o => !o.Enabled || (o.WindowDays >= 1 && o.MinRegionHours >= 0
                 && o.MinSharePercent is > 0 and <= 100
                 && o.PartnershipSharePercent >= o.MinSharePercent
                 && o.BaseSharePercent >= o.PartnershipSharePercent
                 && o.Undercut is { Days: >= 1, Routes: >= 1, RouteDays: >= 1, TakeFactor: >= 1,
                    Percent: [>= 0, var maxUndercut] }
                 && maxUndercut >= o.Undercut.Percent[0]
                 && o.Base is { Aircraft: >= 1, Days: >= 1, TakeFactor: >= 1 }
                 && o.Partnership is { Days: >= 1, OfferDays: >= 1 }
                 && o.Poach is { NoticeDays: >= 1, OfferDays: >= 1, BonusMonths: >= 0, MinHiredDays: >= 0,
                    RaisePercent: [>= 0, var maxRaise] }
                 && maxRaise >= o.Poach.RaisePercent[0]),
            "economy.json OperatorReactions section needs its window, its share lines in order (0 to 100), and each move's days, ranges and factors (1 or more) while it's enabled");
        // The band arrays and the word table must all have the same length. DefaultBands is
        // exactly [low, top] with low of 1 or more and top no higher than the band count. With
        // four bands, [1, 4] passes and [1, 5] fails. Each archetype's pair must also keep its
        // first value at or below its top. MeanSensitivity lies strictly between 0 and 1.
        Bind<ClientMoneyOptions>(s, configuration, "ClientMoney",
            o => !o.Enabled || (o.SensitivityByBand.Length > 0
                 && o.BudgetFactorByBand.Length == o.SensitivityByBand.Length
                 && o.BandWords.Count == o.SensitivityByBand.Length
                 && o.MeanSensitivity is > 0 and < 1
                 && o.DefaultBands is [>= 1, var topDefault] && topDefault <= o.SensitivityByBand.Length
                 && o.BandsByArchetype.Values.All(b =>
                     b is [>= 1, var top] && top <= o.SensitivityByBand.Length && b[0] <= top)),
            "economy.json ClientMoney section needs a sensitivity, a budget factor and a word for each band, a mean sensitivity between 0 and 1, and bands in range while it's enabled");
        // The grace and points per month may be zero. The floor is a 0 to 100 value.
        Bind<LoyaltyFadeOptions>(s, configuration, "LoyaltyFade",
            o => !o.Enabled || o is { GraceDays: >= 0, PointsPerMonth: >= 0, Floor: >= 0 and <= 100 },
            "economy.json LoyaltyFade section needs a grace, points a month and a floor from 0 to 100 while it's enabled");
        // Every name in Off must match one of the listed layer names exactly. The constant
        // patterns are case-sensitive, so "traffic" fails. An empty Off list passes.
        Bind<MapLayerOptions>(s, configuration, "MapLayers",
            o => o.Off.All(name => name is "Traffic" or "Players" or "Vatsim" or "Regions" or "Busy"
                 or "Closures" or "Events" or "Fleet" or "Clients" or "Bookings" or "Trips"),
            "economy.json MapLayers section's Off names only the app's layers (Traffic, Players, Vatsim, Regions, Busy, Closures, Events, Fleet, Clients, Bookings, Trips)");
        // At least one fee band is required, and every band needs a notice of zero or more hours
        // and a fee within 0 to 100. The two rates are percentages. WaiveHours may be zero.
        Bind<ClientCancelOptions>(s, configuration, "ClientCancels",
            o => !o.Enabled || (o.FeeBands.Count > 0
                 && o.FeeBands.All(b => b is { MinHoursNotice: >= 0, FeePercent: >= 0 and <= 100 })
                 && o.PlansChangedPercent is >= 0 and <= 100
                 && o.RebookPercent is >= 0 and <= 100
                 && o.WaiveHours >= 0),
            "economy.json ClientCancels section needs its fee bands (0 to 100) and its rates (0 to 100) while it's enabled");
        // Each subsection (Leans, Interests, LifeEvents, Projects) is checked only when both
        // ClientLives and that subsection are enabled. PriceLeanFactor must be exactly [low, high]
        // with low above 0 and low ≤ high, for example [0.8, 1.2]. The five Interests arrays must
        // each hold exactly three values. Every lean factor in the nested per-trait tables must be
        // positive.
        Bind<ClientLivesOptions>(s, configuration, "ClientLives",
            o => !o.Enabled || (o.Intent.PlanningDays > 0
                 && o.Agenda is { HorizonDays: > 0, TopUpBeforeDays: >= 0, MaxSharePercent: >= 0 and <= 100,
                    FirstHours: >= 0, KeepDays: > 0 }
                 && (!o.Preferences.Leans.Enabled || (o.Preferences.Leans.PriceLeanFactor is [> 0 and var low, var high]
                     && low <= high
                     && o.Preferences.Leans.MaxSharePercent is > 0 and <= 100
                     && o.Preferences.Leans.ByTrait.Values.SelectMany(v => v.Values).All(x => x > 0)))
                 && (!o.Interests.Enabled || (o.Interests.StrengthShares.Length == 3 && o.Interests.RadiusNm.Length == 3
                     && o.Interests.GamePercent.Length == 3 && o.Interests.EventPercent.Length == 3
                     && o.Interests.TiersUp.Length == 3))
                 && (!o.LifeEvents.Enabled || (o.LifeEvents is { MaxCatchUpMonths: > 0, MemoryYears: >= 0,
                         MissedTimingDays: >= 0, MissedTimingFactor: >= 1, MoveInRegionPercent: >= 0 and <= 100,
                         UniversityYears: > 0 }
                     && o.LifeEvents.PerYearPercent.Values.All(p => p is >= 0 and <= 100)))
                 && (!o.Projects.Enabled || (o.Projects is { TellFromLoyalty: >= 0 and <= 100, BudgetHeadroomPercent: >= 0,
                         LapseFlownElsewherePercent: > 0 and <= 100, MaxCatchUpMonths: > 0,
                         OtherPerYearPercent: >= 0 and <= 100, UniversityTourPerYearPercent: >= 0 and <= 100 }
                     && o.Projects.PerYearByArchetype.Values.All(p => p is >= 0 and <= 100)
                     && o.Projects.Kinds.Values.All(k => k.Weight >= 0)))),
            "economy.json ClientLives section needs its planning days, the agenda's horizon, share (0 to 100), first hours and keep days, three of each interest strength figure, the life events' months, years, days, factor (1 or more) and rates (0 to 100), and the projects' loyalty, shares and rates (0 to 100), catch-up months and kinds' weights (0 or more) while it's enabled");
        // The gate here is LateOn, not Enabled. While it is false, the late-notice block is not
        // checked at all.
        Bind<ClientContactsOptions>(s, configuration, "ClientContacts",
            o => !o.LateOn || (o.LateNotice is { ForecastHours: > 0, TurnMinutes: >= 0, GraceMinutes: >= 0,
                    MaxSharePercent: >= 0 and <= 100 }
                 && o.LateNotice.LeadBands.Count > 0),
            "economy.json ClientContacts section needs the late notice's forecast hours above 0, its turn and grace of 0 or more, its cap from 0 to 100 and its lead bands while it's enabled");
        // Every trait needs a non-empty key and name and a non-negative share. An empty Traits
        // list passes.
        Bind<ClientTraitOptions>(s, configuration, "ClientTraits",
            o => !o.Enabled || (o is { ThirdTraitPercent: >= 0 and <= 100, MaxTipPercent: >= 0 }
                 && o.Traits.All(t => t.Key.Length > 0 && t.Name.Length > 0 && t.Share >= 0)),
            "economy.json ClientTraits section needs a third trait's chance (0 to 100), a tip cap of 0 or more, and each trait a key, a name and a share of 0 or more while it's enabled");
        // Zip pairs each edge with the next one, and each pair must rise strictly. [10, 20, 30]
        // gives the pairs (10, 20) and (20, 30) and passes, while [10, 10] fails. An empty edge
        // list is allowed explicitly.
        Bind<WorldFiguresOptions>(s, configuration, "WorldFigures",
            o => !o.Enabled || (o.KeepDays >= 1
                 && (o.PriceBandEdges.Length == 0
                     || o.PriceBandEdges.Zip(o.PriceBandEdges.Skip(1)).All(p => p.First < p.Second))),
            "economy.json WorldFigures section needs KeepDays of 1 or more and its price band edges rising while it's enabled");
        // LateMinutes must hold exactly two values, and so must each style's comfort entry. At
        // least one short-notice band is required.
        Bind<SubcharterOptions>(s, configuration, "Subcharter",
            o => !o.Enabled || (o is { MinLeadHours: >= 0, SearchNm: > 0, MaxOffers: > 0,
                    MinQuotePercentOfPrice: >= 0, FailNoticeHours: >= 0 }
                 && o.ShortNotice.Count > 0 && o.LateMinutes.Length == 2
                 && o.ComfortByStyle.Values.All(v => v.Length == 2)),
            "economy.json Subcharter section needs its lead, search, offers and floor, the short-notice bands, LateMinutes [min, max] and each style's comfort [mean, spread] while it's enabled");
        // PassOn is bound and checked only by SectionChecks and start-up validation, with no rule
        // of its own.
        Bind<PassOnOptions>(s, configuration, "PassOn");
        // A name limit below 12 characters fails. The two pilot percentages stay within 0 to 100.
        Bind<NameOptions>(s, configuration, "Names",
            o => !o.Enabled || (o is { MaxLength: >= 12, Attempts: > 0, FormerShownDays: >= 0 }
                 && o.Pilots.ForeignPercent is >= 0 and <= 100
                 && o.Pilots.FemalePercent is >= 0 and <= 100),
            "economy.json Names section needs MaxLength of 12 or more, Attempts above 0 and its percentages from 0 to 100 while it's enabled");
        // Each of the four timing and odds lists must have exactly two values, and BandEdges
        // exactly three. The counter floor lies strictly between 0 and 100 percent of the ask.
        // Both by-health tables must be non-empty.
        Bind<AcquisitionOptions>(s, configuration, "Acquisitions",
            o => !o.Enabled || (o is { MinCompanyDays: >= 0, MinDeliveredTrips: >= 0, MaxOpenDeals: > 0,
                    DaysBetweenPurchases: >= 0, MaxPerRegion: > 0, AskHours: > 0, CounterAcceptHours: > 0,
                    LateJoinHoldDays: > 0, DepositPercent: >= 0 and <= 100, MinCounterPercentOfAsk: > 0 and < 100,
                    GoodwillYears: >= 0, WellRunMarginPercent: >= 0, MaxWorkPercentOfFleet: >= 0 }
                 && o.AnswerHours.Length == 2 && o.CounterAnswerHours.Length == 2
                 && o.ClosingDays.Length == 2 && o.CounterOddsPercent.Length == 2
                 && o.WillingPercentRange.Length == 2 && o.BandEdges.Length == 3
                 && o.WillingPercentByHealth.Count > 0 && o.PricePercentByHealth.Count > 0),
            "economy.json Acquisitions section needs its gates, caps and times, AnswerHours, CounterAnswerHours, ClosingDays and CounterOddsPercent [low, high], a deposit from 0 to 100%, a counter's floor under 100% and the willingness and prices by health while it's enabled");
        // JetCards here and Management on the next line are bound without a rule, like Vatsim and
        // PassOn.
        Bind<JetCardOptions>(s, configuration, "JetCards");
        Bind<ManagementOptions>(s, configuration, "Management");
        // DecideHours needs exactly two values and BandEdges exactly three. The price floor is in
        // (0, 100] percent of market, so 0 fails and 100 passes.
        Bind<UndercutOptions>(s, configuration, "Undercut",
            o => !o.Enabled || (o is { MinHoursOut: >= 0, MinPricePercentOfMarket: > 0 and <= 100,
                    MaxPlaysPerWeek: > 0, MaxOpen: > 0 }
                 && o.DecideHours.Length == 2 && o.FeeBands.Count > 0 && o.BandEdges.Length == 3),
            "economy.json Undercut section needs MinHoursOut, a price floor from 0 to 100% of market, plays a week and open, DecideHours [low, high], fee bands and three band edges while it's enabled");
        // Every adult band needs positive seats and mass. BagKg is matched with a nested pattern,
        // so a null BagKg or any non-positive bag mass fails. TightPercent lies in [0, 100), so 99
        // passes and 100 fails.
        Bind<LuggageOptions>(s, configuration, "Luggage",
            o => !o.Enabled || (o.AdultKg.Count > 0
                 && o.AdultKg.All(b => b is { UpToSeats: > 0, Kg: > 0 })
                 && o is { ChildKg: > 0, CrewKg: > 0, SpreadBags: >= 0, TightPercent: >= 0 and < 100,
                    EstimateAlternateNm: >= 0, CourierPerKgUsd: >= 0m,
                    BagKg: { Domestic: > 0, Regional: > 0, Intercontinental: > 0 } }),
            "economy.json Luggage section needs the adults' masses by seats, a child's and a crew member's mass, the three bag masses, a spread of 0 or more, a tight share from 0 to below 100, and no negative alternate or courier price while it's enabled");
        // The rule is TimeTalkOptionsAreValid, and the message spells out the figures reported
        // when it returns false.
        Bind<TimeTalkOptions>(s, configuration, "TimeTalks", TimeTalkOptionsAreValid,
            "economy.json TimeTalks section needs turn and snap minutes, and while it's enabled a punctuality reference from 0 to below 1 with its factors' range, credits from 0 to 100%, factors for patience and rebooking above 0 and at most 1, a stay factor of 1 or more, the favour's loyalty from 0 to 100 and two losses, trip types under known names, notice bands with factors of 1 or more, the give's two word marks, the client moves' share (0 to 100), hours and fee bands, and the positioning plans' hours and minutes of 0 or more (starting at most 120 minutes early)");
        // Zero days is allowed for the event window. Negative values fail.
        Bind<ClientsMapOptions>(s, configuration, "ClientsMap",
            o => !o.Enabled || o.EventWithinDays >= 0,
            "economy.json ClientsMap section needs EventWithinDays of 0 or more while it's enabled");
        // All counts start at 1, and the firm-landing rate must be positive.
        Bind<ClientMemoryOptions>(s, configuration, "ClientMemory",
            o => !o.Enabled || o is { MinTrips: >= 1, LookBackTrips: >= 1, MinRepeats: >= 1,
                FirmLandingFpm: > 0, BouncesRemembered: >= 1 },
            "economy.json ClientMemory section needs MinTrips, LookBackTrips, MinRepeats and BouncesRemembered of 1 or more and FirmLandingFpm above 0 while it's enabled");
        // Yes-percent bounds must lie in [0, 100] and be ordered. Min 20 with Max 80 passes, and
        // 80 with 20 fails. The same wait and loyalty rule is applied to the Offer, Introduction
        // and Vouch actions through one array.
        Bind<CardPlaysOptions>(s, configuration, "CardPlays",
            o => !o.Enabled || (o is { MinYesPercent: >= 0, MaxYesPercent: <= 100, TemperamentPoints: >= 0,
                    Offer.WindowDays: > 0, Vouch.LoyaltyPoints: >= 0 }
                 && o.MinYesPercent <= o.MaxYesPercent
                 && new CardPlayOptions[] { o.Offer, o.Introduction, o.Vouch }
                     .All(a => a.WaitDays > 0 && a.MinLoyalty is >= 0 and <= 100)),
            "economy.json CardPlays section needs its chances' bounds (0 to 100), each action's least loyalty (0 to 100) and a wait above 0, and the offers' window while it's enabled");
        // BandEdges needs exactly three positive, strictly rising values, for example [5, 10, 20].
        // Class group keys must be distinct, which is checked by comparing the distinct count with
        // the full count. Each group's classes must be rate keys. Every share key of an event must
        // name an existing group key, and every share must be zero or more.
        Bind<ForecastOptions>(s, configuration, "Forecast",
            o => !o.Enabled || (o is { Days: > 0, MaxRegions: > 0, CacheMinutes: >= 0, HistoryDays: > 0,
                    MaxReasons: >= 0, ReasonFromPercent: >= 0, PriorJobs: >= 0 }
                 && o.BandEdges.Count == 3 && o.BandEdges[0] > 0
                 && o.BandEdges[0] < o.BandEdges[1] && o.BandEdges[1] < o.BandEdges[2]
                 && o.ClassGroups.Count > 0
                 && o.ClassGroups.All(g => g.Key.Length > 0 && g.Name.Length > 0 && g.Classes.All(IsRateKey))
                 && o.ClassGroups.Select(g => g.Key).Distinct().Count() == o.ClassGroups.Count
                 && o.EventClassShares.Values.All(shares =>
                     shares.Keys.All(k => o.ClassGroups.Any(g => g.Key == k))
                     && shares.Values.All(v => v >= 0))),
            "economy.json Forecast section needs its days, regions a call and history days above 0, three rising band edges, and class groups each with a key, a name and classes under known names, the events' shares by those keys, while it's enabled");
        // The note limit lies in (0, 1000] and the text limit in (0, 256]. Each SimFigureFields
        // entry must parse as a ModelFigure name, ignoring case.
        Bind<ModelOptions>(s, configuration, "Models",
            o => !o.Enabled || (o is { MaxOpenPerCompany: > 0, MaxPerWeek: > 0, NoteMaxChars: > 0 and <= 1000,
                    MaxTextChars: > 0 and <= 256, SpamRejectsToBlock: > 0, SpamWindowDays: > 0, BlockDays: >= 0,
                    CorroborateCompanies: >= 1, FigureAgreePercent: >= 0, SeenInFlightsDays: > 0,
                    MaxWeightLb: > 0, MaxFuelGal: > 0, MaxSpeedKt: > 0 }
                 && o.SimFigureFields.All(f => Enum.TryParse<ModelFigure>(f, true, out _))),
            "economy.json Models section needs its limits above 0 (a note at most 1000 characters and the sim's strings at most 256, the columns' sizes), corroboration by 1 company or more, and its sim figure fields named as ModelFigure while it's enabled");
        // The time window must be positive. The counts and the distance may be zero but not
        // negative.
        Bind<AroundYouOptions>(s, configuration, "AroundYou",
            o => !o.Enabled || o is { WithinMinutes: > 0, MovesEach: >= 0, AlternatesWithinNm: >= 0, AlternatesShown: >= 0 },
            "economy.json AroundYou section needs WithinMinutes above 0 and no negative counts or distance while it's enabled");
        // The flight sessions' tracking limits; a missing section keeps the class's own figures.
        Bind<FlightSessionOptions>(s, configuration, "FlightSessions");

        // This line and the next two expose parts of bound options as their own singletons. They
        // resolve through the options singleton, so the section's validation runs before the part
        // is handed out.
        s.AddSingleton(sp => sp.GetRequiredService<EconomyOptions>().Fuel);
        s.AddSingleton(sp => sp.GetRequiredService<CharterOptions>().Clients.Styles);
        s.AddSingleton(sp => sp.GetRequiredService<WeatherOptions>().Waivers);

        // The file paths are worked out now, while services are being registered. regions.csv
        // appears in all three records, and airport-tiers.csv and fbo-name-parts.json appear in
        // both the fuel and pilot records.
        s.AddSingleton(new CharterDataFiles(
            paths.DataFile("charter-destinations.csv"), paths.DataFile("client-names.json"),
            paths.DataFile("regions.csv"), paths.DataFile("client-archetypes.json"),
            paths.DataFile("teams.csv"), paths.DataFile("airline-hubs.csv"),
            paths.DataFile("institutions.csv"), paths.DataFile("trip-motives.json"),
            paths.DataFile("name-cultures.json"), paths.DataFile("culture-zones.json"),
            paths.DataFile("school-calendars.csv"), paths.DataFile("recurring-events.csv")));
        s.AddSingleton(new FuelDataFiles(
            paths.DataFile("fbos.csv"), paths.DataFile("regions.csv"),
            paths.DataFile("airport-tiers.csv"), paths.DataFile("fbo-name-parts.json")));
        s.AddSingleton(new PilotDataFiles(
            paths.DataFile("aircraft-ratings.csv"), paths.DataFile("training-centers.csv"),
            paths.DataFile("regions.csv"), paths.DataFile("airport-tiers.csv"),
            paths.DataFile("fbo-name-parts.json")));

        // TryAdd keeps any TimeProvider registered before this method was called, such as a fixed
        // clock in tests. Only when none exists is the system clock used.
        s.TryAddSingleton(TimeProvider.System);
        // GameLock is a single shared instance for every service that takes it.
        s.AddSingleton<GameLock>();
        // Creates the data directory and any missing parent folders at registration time, before
        // any service is resolved. It does nothing if the directory already exists.
        Directory.CreateDirectory(paths.DataDirectory);

        // A supplied hook replaces both database registrations completely, so none of the SQLite
        // setup below is added. The hook must register the save and world context factories
        // itself.
        if (databases != null) databases(s);
        else
        {
            // The save database uses its own SaveContextFactory class. The world database uses the
            // standard EF Core factory, with a SQLite connection string fixed from
            // paths.WorldDatabasePath at registration.
            s.AddSingleton<IDbContextFactory<SaveDbContext>, SaveContextFactory>();
            s.AddDbContextFactory<WorldDbContext>(o => o.UseSqlite("Data Source=" + paths.WorldDatabasePath));
        }

        // Each concrete type is registered as a singleton under its own type. The container builds
        // one instance on first request and hands that same object to every consumer. The Seam
        // loop below relies on these registrations existing.
        foreach (var service in new[] { typeof(NewGameService), typeof(AirportStore),
            typeof(FlightLogStore), typeof(CharterBoardService), typeof(TripService),
            typeof(TripDossierService), typeof(EmptyLegService), typeof(TenderService),
            typeof(CompanyService), typeof(LedgerService),
            typeof(AircraftPricingService), typeof(FuelBenchmarkStore),
            typeof(FuelService), typeof(PilotService), typeof(TravelService),
            typeof(FinanceService), typeof(FleetService), typeof(StarterService),
            typeof(MaintenanceService), typeof(CrewService), typeof(FacilityService),
            typeof(ReputationService),
            typeof(ReportService), typeof(ActivityService), typeof(CatchUpService),
            typeof(CompanyDue), typeof(HolidayStore), typeof(EventStore),
            typeof(EventService), typeof(ClientService), typeof(WeatherJobService),
            typeof(DisruptionService), typeof(EventCrowdService), typeof(EventSlotService),
            typeof(HomeBaseService),
            typeof(FlightRecorder), typeof(FlightSessionService), typeof(FlightStreamStore),
            typeof(Tuning),
            typeof(DeveloperService),
            typeof(MarketMonitorService),
            typeof(CabinService), typeof(RegionPullService),
            typeof(AirportService), typeof(NewsService), typeof(RankingService), typeof(FlightShareService),
            typeof(ContractService),
            typeof(AgreementService),
            typeof(RoadshowService),
            typeof(CrewFlightService),
            typeof(OperatorBooksService),
            typeof(FboArrivals),
            typeof(OperatorService),
            typeof(OldJobsClearance),
            typeof(BoardReset),
            typeof(CardPlayService),
            typeof(ClientCourtingService),
            typeof(UndercutService),
            typeof(AcquisitionService),
            typeof(MarketTotals), typeof(ClientCancelService), typeof(NameRegistry),
            typeof(ModelCatalog), typeof(ModelService), typeof(NameRename),
            typeof(SubcharterService),
            typeof(PlannerService),
            typeof(TimeTalksService),
            typeof(OperatorRelationStore),
            typeof(FirmLifeService),
            typeof(OperatorLifeService),
            typeof(OperatorReactionService),
            typeof(AirportDrawService),
            typeof(CityProfileService),
            typeof(WorldSecretStore),
            typeof(JetCardService),
            typeof(PassOnService),
            typeof(ManagementService),
            typeof(CompanyNewsLog), typeof(AirportDemandStore), typeof(ClientStoryService) })
            s.AddSingleton(service);
        // The gameplay seam: each interface resolves to the singleton of the
        // class registered above, so the two names are one instance.
        foreach (var (contract, impl) in Seam)
            s.AddSingleton(contract, sp => sp.GetRequiredService(impl));
        // Registered apart from Seam, but in the same way: IWorldSecret resolves to the one
        // WorldSecretStore instance.
        s.AddSingleton<IWorldSecret>(sp => sp.GetRequiredService<WorldSecretStore>());

        // AroundReads is registered as a single shared instance.
        s.AddSingleton<AroundReads>();
        // The news desk every service posts through, and the live weather feeds the weather jobs
        // and disruptions read.
        s.AddSingleton<Newswire>();
        // The news room writes the storylines the catch-up's newswire step runs; the market event
        // log keeps each pass's board changes by region for the services that take it.
        s.AddSingleton<NewsRoom>();
        s.AddSingleton<MarketEventLog>();
        s.AddSingleton<WeatherFeeds>();
        s.AddSingleton<IMetarSource>(sp => sp.GetRequiredService<WeatherFeeds>());
        s.AddSingleton<IMetarHistory>(sp => sp.GetRequiredService<WeatherFeeds>());
        s.AddSingleton<ITafSource>(sp => sp.GetRequiredService<WeatherFeeds>());
        s.AddSingleton<IStormSource>(sp => sp.GetRequiredService<WeatherFeeds>());

        // The in-game clock, also run as a hosted service.
        s.AddSingleton<WorldClock>();
        // The factory form hands the host the same WorldClock singleton that other services
        // receive. The background loop the host starts and stops is therefore the clock they read.
        s.AddHostedService(sp => sp.GetRequiredService<WorldClock>());
        // Returns the collection so further registrations can be chained.
        return s;
    }

    /// <summary>
    /// Binds a section of the settings to <typeparamref name="T"/>, checks it at
    /// startup and registers the bound value itself as a singleton.
    /// </summary>
    private static void Bind<T>(IServiceCollection s, IConfiguration configuration, string name,
        Func<T, bool>? valid = null, string? problem = null) where T : class
    {
        // Binds the named section, such as "Economy", onto T. A missing section binds nothing and
        // leaves T's default values, which the rules then judge.
        var options = s.AddOptions<T>().Bind(configuration.GetSection(name));
        // Without a rule only SectionChecks applies. With a rule but no message, a failure reports
        // "economy.json <name> section is incomplete".
        if (valid != null)
            options.Validate(valid, problem ?? "economy.json " + name + " section is incomplete");
        // Every section gets a SectionChecks validator carrying its name, whether or not it has a
        // rule.
        s.AddSingleton<IValidateOptions<T>>(new SectionChecks<T>(name));
        // Runs all of T's validators when the host starts, so a bad section stops startup with its
        // message instead of failing when a service first reads it.
        options.ValidateOnStart();
        // Registers T itself so services can take the plain settings object. IOptions<T>.Value is
        // created once, and all of T's validators run at that moment.
        s.AddSingleton(sp => sp.GetRequiredService<IOptions<T>>().Value);
    }

    /// <summary>
    /// The seam by hand: one line per (contract, class).
    /// </summary>
    public static IReadOnlyList<(Type Contract, Type Implementation)> Seam { get; } =
    [
        (typeof(IActivityService), typeof(ActivityService)),
        (typeof(IAircraftPricingService), typeof(AircraftPricingService)),
        (typeof(IAirportStore), typeof(AirportStore)),
        (typeof(IAirportService), typeof(AirportService)),
        (typeof(IRankingService), typeof(RankingService)),
        (typeof(ICabinService), typeof(CabinService)),
        (typeof(ICardPlayService), typeof(CardPlayService)),
        (typeof(ICatchUpService), typeof(CatchUpService)),
        (typeof(ICharterBoardService), typeof(CharterBoardService)),
        (typeof(IClientService), typeof(ClientService)),
        (typeof(IContractService), typeof(ContractService)),
        (typeof(IAgreementService), typeof(AgreementService)),
        (typeof(IJetCardService), typeof(JetCardService)),
        (typeof(IManagementService), typeof(ManagementService)),
        (typeof(ICompanyService), typeof(CompanyService)),
        (typeof(ICrewService), typeof(CrewService)),
        (typeof(ICrewFlightService), typeof(CrewFlightService)),
        (typeof(IDeveloperService), typeof(DeveloperService)),
        (typeof(IEmptyLegService), typeof(EmptyLegService)),
        (typeof(IEventService), typeof(EventService)),
        (typeof(IFacilityService), typeof(FacilityService)),
        (typeof(IFinanceService), typeof(FinanceService)),
        (typeof(IFleetService), typeof(FleetService)),
        (typeof(IFlightLogStore), typeof(FlightLogStore)),
        (typeof(IFlightRecorder), typeof(FlightRecorder)),
        (typeof(IFlightShareService), typeof(FlightShareService)),
        (typeof(IFuelService), typeof(FuelService)),
        (typeof(IHomeBaseService), typeof(HomeBaseService)),
        (typeof(ILedgerService), typeof(LedgerService)),
        (typeof(IMaintenanceService), typeof(MaintenanceService)),
        (typeof(IMarketMonitorService), typeof(MarketMonitorService)),
        (typeof(IModelService), typeof(ModelService)),
        (typeof(INewsService), typeof(NewsService)),
        (typeof(IOperatorService), typeof(OperatorService)),
        (typeof(IRivalOfferService), typeof(ClientCourtingService)),
        (typeof(IUndercutService), typeof(UndercutService)),
        (typeof(IOperatorReactionService), typeof(OperatorReactionService)),
        (typeof(ISubcharterService), typeof(SubcharterService)),
        (typeof(IPassOnService), typeof(PassOnService)),
        (typeof(IAcquisitionService), typeof(AcquisitionService)),
        (typeof(IPilotService), typeof(PilotService)),
        (typeof(IPlannerService), typeof(PlannerService)),
        (typeof(IReportService), typeof(ReportService)),
        (typeof(IReputationService), typeof(ReputationService)),
        (typeof(IStarterService), typeof(StarterService)),
        (typeof(ITenderService), typeof(TenderService)),
        (typeof(ITimeTalksService), typeof(TimeTalksService)),
        (typeof(ITravelService), typeof(TravelService)),
        (typeof(ITripDossierService), typeof(TripDossierService)),
        (typeof(ITripService), typeof(TripService)),
    ];

    /// <summary>
    /// The Charters rule: a board, passenger weights, a range factor and the freelancers' travel
    /// speed; class, trip-type and background-pool keys under names the game knows; and, where
    /// payouts follow supply and demand, a window, a target share and a floor under the cap.
    /// </summary>
    private static bool CharterOptionsAreValid(CharterOptions o) =>
        o is { BoardSize: > 0, RangeDistanceFactor: > 0, Freelance.TravelKtas: > 0 } && o.PaxWeights.Count > 0
        && o.TripTypeWeights.Count > 0 && o.TripTypeWeights.Keys.All(k => Enum.TryParse<TripType>(k, out _))
        && o.MinClassWeights.Keys.Concat(o.Freelance.FleetClassWeights.Keys)
            .Concat(o.Market.ClassFloorPercent.Keys).Concat(o.Market.ClassFloorMinJobs.Keys).All(IsRateKey)
        && o.Clients.BackgroundCapBySize.Keys.All(k => Enum.TryParse<RegionSize>(k, out _))
        && (!o.Market.Demand.Enabled
            || (o.Market.Demand is { ServiceWindowDays: > 0, TargetServedPercent: > 0 and <= 100, MinPayoutPercent: > 0 }
                && o.Market.Demand.MaxPayoutPercent >= o.Market.Demand.MinPayoutPercent));

    /// <summary>
    /// The Contracts rule: terms of 4 to 13 weeks and a season's, a discount under 100%, penalties
    /// and notice of zero or more, an offer's and a tender's hours, the misses that end a contract,
    /// a renewal rise, the shuttles' hours and their region sizes under known names. The ranges
    /// themselves (low before high) are SectionChecks' part.
    /// </summary>
    private static bool ContractOptionsAreValid(ContractOptions o) =>
        o.TermWeeks.Length > 0 && o.TermWeeks.All(w => w is >= 4 and <= 13) && o.Season.Weeks.Length > 0
        && o is { DiscountPercent: >= 0 and < 100, MissedPenaltyPercent: >= 0, NoticedCancelPenaltyPercent: >= 0,
            NoticeHours: >= 0, DirectOfferHours: > 0, TenderHours: > 0, EndAfterMissed: > 0 }
        && o.RenewalRaisePercent.Length > 0
        && o.Shuttle.OutLocalHours.Length > 0 && o.Shuttle.BackLocalHours.Length > 0
        && o.Shuttle.OpenBySize.Keys.All(k => Enum.TryParse<RegionSize>(k, out _));

    /// <summary>
    /// The TimeTalks rule: turn and snap minutes always; while talks are on, the punctuality
    /// reference and its factors, credits, the patience, rebooking and stay factors, the favour's
    /// loyalty and its two losses, trip types, notice bands, the give's word marks, the client
    /// moves and the positioning plans.
    /// </summary>
    private static bool TimeTalkOptionsAreValid(TimeTalkOptions o) =>
        o is { TurnMinutes: > 0, SnapMinutes: > 0 }
        && (!o.Enabled
            || (o is { PunctualityReference: >= 0 and < 1, PunctualityMinFactor: >= 0,
                    MinCreditPercent: >= 0 and <= 100, FullGiveCreditPercent: >= 0 and <= 100, MaxCreditPercent: >= 0 and <= 100,
                    PatienceFactor: > 0 and <= 1, RebookGiveFactor: > 0 and <= 1, ShortenStayFactor: >= 1,
                    FavourFromLoyalty: >= 0 and <= 100 }
                && o.PunctualityMaxFactor >= o.PunctualityMinFactor
                && o.FavourLoyalty is [_, _]
                && o.GiveHoursByTripType.Keys.All(k => Enum.TryParse<TripType>(k, out _))
                && o.RebookNoticeFactors.All(n => n.Factor >= 1)
                && o.GiveWordHours is [_, _]
                && (!o.ClientMoves.Enabled
                    || (o.ClientMoves is { Percent: >= 0 and <= 100, AnswerHours: > 0 }
                        && o.ClientMoves.NoticeHours.Length > 0 && o.ClientMoves.ShiftHours.Length > 0
                        && o.ClientMoves.ChangeFeeBands.Count > 0))
                && o.Positioning is { DropAfterHours: >= 0, NoticeMinutes: >= 0, StartEarlyMinutes: >= 0 and <= 120 }));

    /// <summary>
    /// A rate-card key: the rate key of one of the aircraft classes, computed
    /// from the enum so settings that name classes check against every class.
    /// </summary>
    private static bool IsRateKey(string key) =>
        Enum.GetValues<AircraftClass>().Any(c => ClassProfiles.RateKey(c) == key);
}
