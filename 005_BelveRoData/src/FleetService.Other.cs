/*
 * Another version's fleet desk parts, moved out of FleetService.Ferry.cs: a days-to-market list over
 * listing appearance dates, a managed-ferry rule over synthetic fleet-day ids, ferry riders as
 * staff members with manifests, and rental offers from a held-type catalogue; and, moved out of
 * FleetService.HandBack.cs, renting from a player over company credits, a copy's return through an
 * ExecuteUpdate and NPC rent-out days over a stocking AircraftService. This version's FleetService
 * answers these in its own halves (RentFromPlayerAsync in FleetService.Gaps.cs, NpcRentalPassAsync).
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fleet;
using BelveRo.Core.Fuel;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

public sealed partial class FleetService
{
    /// <summary>Every airport with listings due to appear within the coming days, each with its
    /// soonest listing.</summary>
    public async Task<IReadOnlyList<FleetDays>> DaysAsync(int days = 30, CancellationToken ct = default)
    {
        // Only listings not yet seen, with no deal fee owed, and appearing after now but no later
        // than now plus days are counted. Each airport is reduced to its earliest appearance time.
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = Now;
        var list = await db.AircraftListings
            .Where(m => m.DealFeeOwedUsd == 0 && m.FirstSeenUtc == null
                && m.AppearsUtc > now && m.AppearsUtc <= now.AddDays(days))
            .GroupBy(m => m.AirportIcao)
            .Select(g => new { Icao = g.Key, Available = g.Min(m => m.AppearsUtc) })
            .ToListAsync(ct);
        // All airports are fetched in one query rather than one query per group.
        var airports = await AirportsAsync(list.Select(l => l.Icao), ct);
        var out_ = new List<FleetDays>();
        foreach (var l in list)
        {
            // A listing airport missing from the world data is skipped rather than reported.
            if (!airports.TryGetValue(l.Icao, out var ap)) continue;
            // The prospective listings for the airport are generated from the regions, seller
            // names, the current instant and the day window, then matched against the stored
            // soonest time.
            var d = FleetDayService.ProspectiveListings(ap, Regions(), SellerNames(), now, days, _options);
            // Takes the generated listing that appears at the stored soonest time, choosing the
            // lowest Id on a tie. If none matches, it falls back to the first generated listing,
            // which throws when the generated list is empty.
            var listing = d.Listings.Where(x => x.AppearsUtc == l.Available).MinBy(x => x.Id)
                ?? d.Listings[0];
            // The second count covers listings of the same type appearing at the same moment. The
            // condition figure is 5 minus the transaction grade, so grade 3 becomes 2.
            out_.Add(new FleetDays(
                l.Icao, ap.Name, ap.Municipality, ap.Latitude, ap.Longitude, ap.Tier.ToString(),
                d.Listings.Count,
                d.Listings.Count(x => x.AppearsUtc == listing.AppearsUtc && x.TypeName == listing.TypeName),
                d.Available,
                new AircraftListing(
                    listing.Id, "new", listing.AppearsUtc, null, listing.Expires,
                    listing.TypeName, listing.RegistrationMask, listing.YearBuilt,
                    Math.Round(listing.AirframeHours),
                    5 - AircraftMarket.Condition.TransactionGrade(listing.AirframeHours, true),
                    Math.Round(listing.KnownPrice), ApiModels.WithCash(0, 0, 0, listing.DealFeeUsd),
                    listing.SellerName, listing.City, listing.State, listing.MonthsRemaining,
                    Market: true)));
        }
        // Sorting by ICAO keeps the order stable whatever order the grouping query returned.
        return out_.OrderBy(d => d.Icao).ToList();
    }

    /// <summary>The managed-ferry rule, shared by the quote and book entry points: a crew is hired only
    /// for an aircraft the company owns or already leases.</summary>
    private static async Task<string?> ManagedFerryProblemAsync(SaveDbContext db, Guid aircraftId, string toIcao, CancellationToken ct)
    {
        // Loaded with its type so the rule below can tell whether the id names a real fleet
        // aircraft.
        var aircraft = await db.Aircraft
            .Include(a => a.Type)
            .SingleOrDefaultAsync(a => a.Id == aircraftId, ct);
        // The rule applies when the aircraft exists with a type, or when the id ends with
        // ManagedFerryTag.
        if (aircraft?.Type is not null || aircraftId.ToString().EndsWith(FleetDayService.ManagedFerryTag))
        {
            // True exactly when the id ends with ManagedFerryTag. Combined with the next test, that
            // refuses any such id, as well as any id absent from CompanyAircraftIds.
            var synthetic = aircraftId.ToString().EndsWith(FleetDayService.ManagedFerryTag);
            if (await CompanyAircraftIds(db, ct) is var managed && (!managed.Contains(aircraftId) || synthetic))
                return "A charter fleet hires its own crew only for aircraft it owns or already leases: convert the leaseback to ownership first (it flies out on its own once owned).";
        }
        // Null means no objection. An unknown id without the tag also lands here, and the quote
        // step then reports it as not in the fleet.
        return null;
    }

    /// <summary>Everything a hired ferry brings along to the new airport: passengers and staff aboard are
    /// checked and moved, and the ferry is stamped against the company. A refusal returns the reasons;
    /// otherwise the boarding applier is returned for the caller to fire once its own writes stick.</summary>
    private async Task<(Action applyBoarded, IReadOnlyList<string> refusals)> FerryRidersAsync(SaveDbContext db, Company company, Aircraft a, FerryQuote quote, IReadOnlyList<Guid>? riders, bool playerRides, DateTime now, CancellationToken ct)
    {
        // The passengers currently aboard are checked against capacity before anything moves.
        var manifest = await LoadManifestAsync(db, a, ct);
        // Capacity is the aircraft's quantity times its type's seats, treating a missing type as
        // one seat. A quantity of 2 with 8 seats gives 16.
        var seats = a.Quantity * (a.Type?.Seats ?? 1);
        // Every refusal returns a no-op applier, so the caller can treat both outcomes the same
        // way.
        if (manifest.Passengers > seats) return (() => { }, [$"{a.Registration} is carrying {manifest.Passengers} passengers: {(seats == 1 ? "that aircraft seats one" : $"{seats} seats up")}."]);
        // The departure gate is evaluated for the destination at the arrival instant.
        var depart = DepartureGate.AllowsAt(db, a, quote.ToIcao, quote.ArrivesUtc);
        // Any transfer reason refuses the ferry. A null riders list and the player-rides flag
        // change which checks LedgerQueries applies.
        if ((await LedgerQueries.TransferReasonsAsync(db, riders, a.LocationIcao, quote.ToIcao, riders is null, playerRides,
                $"No crew on hand at {WorldDbContext.Airport(quote.ToIcao)}: your aircraft can't take that off.",
                depart, quote.ArrivesUtc, ct))
            is var reasons and [.. ] && reasons.Count > 0)
            return (() => { }, reasons);
        // Without named riders, the unassigned staff at the origin go along.
        var staffRides = riders
            ?? await db.StaffMembers.Where(s => s.CompanyId == company.Id && s.LocationIcao == a.LocationIcao && s.AssignedAircraftId == null)
                .Select(s => s.Id).ToListAsync(ct);
        // The staff move is computed here. Departure is allowed only when no riders were named.
        var moves = await LedgerQueries.MoveStaffAsync(db, staffRides, a.LocationIcao, quote.ToIcao, depart, quote.ArrivesUtc, allowDeparture: riders is null, ct: ct);
        // The closure is built but not run. It captures db, company and moves, so it must run
        // before the context is saved and disposed.
        var applyBoardedLocal = () =>
        {
            // When the player rides, a single stamp records the leg for the player. Otherwise
            // boarding staff get the block hours and managers are stamped with zero hours.
            if (playerRides)
                // The player is aboard for this leg: record it for the player now.
                Assignments.StampNilAircraftAsync(db, company, a.Id, quote.Registration, quote.ArrivesUtc, quote.BlockHours, true);
            else
            {
                Assignments.StampAsync(db, company, moves.ToBoard, a.Id, quote.Registration, now, quote.ArrivesUtc, quote.BlockHours);
                Assignments.StampAsync(db, company, moves.Managers, a.Id, quote.Registration, now, quote.ArrivesUtc, 0);
            }
        };
        // The tracked aircraft stays the company's while it is ferried. The change is written only
        // if the caller reaches SaveChangesAsync.
        a.CompanyId = company.Id;
        // Records the ferry with its company, route, block hours, fee, start and arrival.
        QuotedFerries.Stamp(db, a.Id, company.Id, quote.FromIcao, quote.ToIcao, quote.BlockHours, quote.FeeUsd, now, quote.ArrivesUtc);
        // An empty refusal list tells BookFerryAsync to proceed.
        return (applyBoardedLocal, []);
    }

    /// <summary>The rentable offers: the catalogue types held for lease, forward offers for types about
    /// to enter service, fleet leases from the companies holding deposits, and the player-held aircraft.</summary>
    public async Task<IReadOnlyList<RentalOffer>> RentalOffersAsync(CancellationToken ct = default)
    {
        // All offers are built from this one context and a single now, so the parts agree on time.
        await using var db = await _saveFactory.CreateDbContextAsync(ct);
        var now = Now;
        // Exactly one company row is expected; its founding date drives the age-based rates.
        var founded = await db.Companies.Select(c => c.FoundedUtc).SingleAsync(ct);
        // Market listings on offer this month.
        var market = await EconomicClock.MonthlyMarketAsync<MarketAircraft>(db.MarketAircraft
            .Where(m => m.SoldUtc == null && m.Withdrawn == null && m.AppearsUtc <= now), now, ct);
        // Only the keys of the deposit balances are used below, as the ids of offering companies.
        var (deposits, _) = await LedgerQueries.DepositBalancesAsync(db, ct);
        // Company-operated aircraft with a type and a company feed both the type offers and the
        // two player-aircraft lists.
        var playerHeld = await db.Aircraft.AsNoTracking().Include(a => a.Type).Include(a => a.Company)
            .Where(a => a.OperatorIsCompany && a.Type != null && a.CompanyId != null)
            .ToListAsync(ct);
        // The offers are joined in a fixed order. First come the held types, sorted by category
        // and then by cheapest lease. Then come forward offers for types entering service within
        // the lead time. Then come up to four fleet-lease offers from the deposit holders with the
        // highest ids. Last come the player aircraft that are not retired tails, followed by those
        // that are. A held type is kept only if the catalogue knows it and it has MaxHours or a
        // lease with a positive hourly rate.
        return (await db.HoldingDetails.AsNoTracking().Select(h => h.TypeName).ToListAsync(ct))
            .Select(n => Catalogue.FindType(n))
            .Where(t => t.HasValue && (t.GetValueOrDefault().MaxHours.HasValue || t.GetValueOrDefault().Leases.Any(l => l.HourlyUsd > 0)))
            .OrderBy(t => t!.Value.Category).ThenBy(t => t!.Value.Leases.Min(l => l.HourlyUsd))
            .Select(t =>
            {
                var type = t.GetValueOrDefault();
                // This runs a separate synchronous query on the shared context for each type.
                var holding = db.HoldingDetails.AsNoTracking().FirstOrDefault(h => h.TypeName == type.Name);
                var playerAircraft = playerHeld.FirstOrDefault(a => a.Type!.Name == type.Name);
                // A non-null market offer replaces the computed type offer outright.
                var offer = MarketOffer(type, holding, market, playerAircraft, now, founded);
                if (offer is not null) return offer;
                // With an origin rate function, the company age in days is capped at
                // AircraftLeaseMaxFleetAgeDays. A company 100 days old passes 100 if the cap is
                // higher. Without that function the fleet lease rate is used.
                var rate = type.RateForOrigin?.Invoke(Math.Min((now - founded).Days, Catalogue.AircraftLeaseMaxFleetAgeDays))
                    ?? type.FleetLeaseFor(now, founded);
                var monthly = TypeMonthly(db, type);
                // The deposit follows one of two formulas. When the rate is the fleet lease rate,
                // it is the spread hourly at the fractional percent, divided by 10. Otherwise the
                // first 500 of the type's hourly rate is taken at the general percent and the rest
                // at the fractional percent, each divided by 10. An adjustment is then subtracted
                // when the rate equals FirstBlockHourly grossed up for insurance.
                var deposit = rate == type.FleetLeaseFor(now, founded)
                    ? FleetEconomy.SpreadHourly(type, monthly, now, founded)! * GreatLakesAviation.FractionalPercent / 100 / 10
                    : ((decimal)(type.Hourly - 500) * GreatLakesAviation.FractionalPercent / 100 / 10
                        + (decimal)500 * GreatLakesAviation.GeneralPercent / 100 / 10)
                        - (rate == GreatLakesAviation.FirstBlockHourly / (1 - (decimal)GreatLakesAviation.CommercialInsurancePercent / 100)
                            ? (rate > type.Hourly ? rate - type.Hourly * (decimal)(1 - GreatLakesAviation.CommercialInsurancePercent / 100.0) : 0)
                               * GreatLakesAviation.FractionalPercent / 100 : 0);
                // The age-priced deposit applies only when the rate exceeds the cheapest base
                // lease grossed up for the insurance percent, and the type reports airframe hours
                // below the fleet maximum.
                if (rate > Catalogue.SeptemberSecondAircraftLeaseBase.Min(l => l.HourlyUsd) / (1 - (decimal)GreatLakesAviation.CommercialInsurancePercent / 100)
                    && type.AirframeAmHours(now) is { } frame
                    && frame < Catalogue.SeptemberSecondAircraftFleetMaxAmHours)
                {
                    // The seller's own age joins the pricing: an older seller prices under a new one.
                    var sellerAge = type.RateForOrigin is null ? 0
                        : Math.Min((now - (type.SellerFounded ?? Catalogue.GreatLakesAviationFounded)).Days, Catalogue.AircraftLeaseMaxFleetAgeDays);
                    // The monthly cost for px passengers adds crew and fuel costs for non-jet-card
                    // types, plus a per-passenger amount for each passenger above the base count.
                    // A px three above the base adds three per-passenger amounts. It also adds the
                    // shared build, payroll and install cost spread over throughput.
                    decimal AircraftMonthly(int px) => monthly
                        + (type.IsJetCard ? 0 : Catalogue.FracFuelCrewBaseMonthlyUsd + Math.Max(px - Catalogue.FracFuelCrewBasePax, 0) * Catalogue.FracFuelCrewPerPaxMonthlyUsd)
                        + (GreatLakesAviation.AircraftLeaseHomeBuildCostUsd
                            + GreatLakesAviation.AircraftLeaseAnnualSiblingPayrollUsd * GreatLakesAviation.AircraftLeaseSiblingShareMonths / 12m
                            + Catalogue.AircraftLeaseInstallCostUsd) * GreatLakesAviation.AircraftLeaseSistersPayShare
                         / (GreatLakesAviation.AircraftLeaseThroughputPaxPerMonth * FleetEconomy.HiresPerYear * 12);
                    // sellerAge / 365 is integer division here, so 500 days counts as one full
                    // year. Gross only feeds the deposit; the offer's hourly rate stays at rate.
                    var gross = type.RateForOrigin is null
                        ? ((decimal)GreatLakesAviation.AircraftLeaseVariableIntervalHours * EconomyOptions.AircraftLeaseFleetAgedTemporaryMultiple * 200
                            + AircraftMonthly(type.Seats) * GreatLakesAviation.AircraftLeaseProratedProfitPercent / 100
                            + GreatLakesAviation.AircraftLeaseInstallCostUsd
                            + (decimal)(sellerAge / 365) * GreatLakesAviation.AircraftLeaseProfitFromYear1PerYearUsd) / GreatLakesAviation.AircraftLeaseVariableIntervalHours
                        : FleetEconomy.AircraftLeaseSellerHourly((decimal)sellerAge, sellerAge / 365.0, AircraftMonthly(type.Seats), type.Seats);
                    // When a rate reference is set, gross is recomputed with depreciation. The
                    // callback charges the fractional percent only on a positive spread above the
                    // type's insurance share.
                    if (type.RateReferenceIso is not null)
                    {
                        gross = FleetEconomy.AircraftLeaseSellerHourly(sellerAge, sellerAge / 365.0, AircraftMonthly(type.Seats), type.Seats,
                            type.DepreciationEveryMonths ?? 0,
                            net => net - type.Hourly * (decimal)(GreatLakesAviation.CommercialInsurancePercent / 100.0) is { } spread && spread > 0
                                ? spread * GreatLakesAviation.FractionalPercent / 100 : 0);
                        // The deposit is replaced only when the recomputed gross clears the same
                        // threshold as the outer test.
                        if (gross > Catalogue.SeptemberSecondAircraftLeaseBase.Min(l => l.HourlyUsd) / (1 - (decimal)GreatLakesAviation.CommercialInsurancePercent / 100))
                        {
                            // aged is the part of gross above the type's hourly rate, or zero. The
                            // fractional percent applies to it and the general percent to the
                            // positive remainder net of insurance, and both are divided by 10.
                            decimal aged = gross > type.Hourly ? gross - type.Hourly : 0;
                            deposit = aged * GreatLakesAviation.FractionalPercent / 100 / 10
                                + (((gross - aged) - type.Hourly * (decimal)(GreatLakesAviation.CommercialInsurancePercent / 100.0)) is { } spread && spread > 0
                                    ? spread * GreatLakesAviation.GeneralPercent / 100 : 0) / 10;
                        }
                    }
                }
                // Type offers always carry a 30-day minimum and no registration. The seller is the
                // house seller when the rate equals the fleet lease rate, and otherwise the type's
                // own seller. The markup is rounded to the nearest 100.
                return new RentalOffer(
                    OfferType: "type", TypeName: type.Name, Registration: null,
                    ManufacturerCode: type.ManufacturerCode, ModelFull: type.ModelFull,
                    Category: type.Category, Seats: type.Seats,
                    HourlyUsd: rate, MinimumDays: 30,
                    DaysSince: null, EffectiveAmHours: null, EngineAmHours: null, FrameAmHours: null, ConditionMilestones: null,
                    MarketPriceUsd: null,
                    MarketMonthlyUsd: 0,
                    IsFractional: false, DepositUsd: deposit, SellerName: rate == type.FleetLeaseFor(now, founded) ? "Great Lakes Aviation" : type.SellerName,
                    Markup: AircraftMarket.RoundTo(TypeMonthly(db, type) * EconomyOptions.TermPriceMarkupPercent / 100 * (decimal)GreatLakesAviation.FractionalPercent / 100 * 3 * GreatLakesAviation.FractionalSurchargePerMille / 1000 / 100, 100),
                    EffectiveFrom: offer?.EffectiveFrom);
            })
            // Types entering service within the lead time appear as forward offers ahead of the year itself.
            .Concat(Catalogue.TypesIntroducedEnteringWithinNextMonths(
                    now.AddYears(1), GreatLakesAviation.TypeIntroductionLeadMonths).Select(t => new RentalOffer(
                OfferType: "forward", TypeName: t.Type.Name, Registration: null,
                ManufacturerCode: t.Type.ManufacturerCode, ModelFull: t.Type.ModelFull,
                Category: "UPCOMING", Seats: t.Type.Seats,
                HourlyUsd: t.Hourly, MinimumDays: GreatLakesAviation.CommercialLeaseDays,
                DaysSince: null, EffectiveAmHours: null, EngineAmHours: null, FrameAmHours: null, ConditionMilestones: null,
                MarketPriceUsd: null, MarketMonthlyUsd: 0, IsFractional: false,
                DepositUsd: AircraftMarket.RoundTo(t.Hourly * GreatLakesAviation.DepositHours, 1000),
                SellerName: Catalogue.FleetLeaseSare(t.Type.ManufacturerCode, -1)!.Name,
                Markup: 0, EffectiveFrom: t.Effective)))
            .Concat(await Task.WhenAll((deposits.Keys.OrderByDescending(k => k).Take(4) ?? [])
                .Select(async origin => new RentalOffer(
                    OfferType: "fleetlease", TypeName: null, Registration: null,
                    ManufacturerCode: null, ModelFull: null, Category: null, Seats: null,
                    HourlyUsd: 0, MinimumDays: GreatLakesAviation.CommercialLeaseDays,
                    DaysSince: null, EffectiveAmHours: null, EngineAmHours: null, FrameAmHours: null, ConditionMilestones: null,
                    MarketPriceUsd: null, MarketMonthlyUsd: 0, IsFractional: false, DepositUsd: 0,
                    SellerName: Companies.NameOf(origin, await Norms(ct)) ?? "a fellow charter operator",
                    Markup: 0, OriginCompanyId: origin))))
            .Concat(playerHeld.Where(a => !GreatLakesAviation.IsRetiredTail(a)).Select(a =>
            {
                // Adds the whole days since the hours were refreshed, divided by 365.0, to the
                // recorded hours. For example, 1,200 hours refreshed 730 days ago gives 1,202.
                var owned = a.AirframeAmHours!.Value + (now - a.AmRefreshedUtc!.Value).Days / 365.0;
                // Grades 1 to 5 map to names; any other grade reads as "new".
                static string Grade(double hours, bool attested = false) => AircraftMarket.Condition.TransactionGrade(hours, attested) switch
                {
                    1 => "poor",
                    2 => "fair",
                    3 => "good",
                    4 => "excellent",
                    5 => "excellent+",
                    _ => "new",
                };
                // The milestone draw is seeded from the id's first four bytes packed into a long,
                // the refresh time, and a string of model, engine, airframe and cycles.
                var milestones = EngineFrameEngine.RandomMilestoneGrades(EngineFrameEngine.Draw(EngineFrameEngine.Seed(
                    (long)a.Id.ToByteArray()[0] | (long)a.Id.ToByteArray()[1] << 8 | (long)a.Id.ToByteArray()[2] << 16 | (long)a.Id.ToByteArray()[3] << 24,
                    a.AmRefreshedUtc!.Value, $"{a.ModelFull}|{a.Type!.EngineModel}|{a.Type.AirframeModel}|{a.Cycles}")));
                // Engine hours are the current hours minus the frame hours at refresh, and
                // effective hours subtract any adjustment. Whether the grade counts as attested
                // depends on whether ModelFull is null.
                return new RentalOffer(
                    OfferType: "playeraircraft", TypeName: a.Type!.Name, Registration: a.Registration,
                    ManufacturerCode: a.ManufacturerCode, ModelFull: a.ModelFull,
                    Category: a.Type.Category, Seats: a.Type.Seats,
                    HourlyUsd: FleetEconomy.LeaseHourlyFor(a.Type, now, founded, owned), MinimumDays: 30,
                    DaysSince: (now - a.AmRefreshedUtc!.Value).Days,
                    EngineAmHours: owned - a.AmFrameAtRefresh!.Value, FrameAmHours: owned,
                    EffectiveAmHours: owned - (a.AmAdjustmentHours ?? 0), Cycles: a.Cycles, ConditionMilestones: milestones.ToArray(),
                    MarketPriceUsd: null, MarketMonthlyUsd: 0,
                    IsFractional: false, DepositUsd: 0, SellerName: "Great Lakes Aviation",
                    Inspection: Grade(owned, a.Type.ModelFull == null
                        ? GreatLakesAviation.IsNewType(a.Type.Name, now)
                        : GreatLakesAviation.ServedAircraftNew(now, a.PlazaIntroductionUtc)),
                    Markup: 0);
            }))
            .Concat(playerHeld.Where(GreatLakesAviation.IsRetiredTail).Select(a =>
            {
                // Uses the same grade names as the non-retired list.
                static string Grade(double hours, bool attested = false) => AircraftMarket.Condition.TransactionGrade(hours, attested) switch
                {
                    1 => "poor",
                    2 => "fair",
                    3 => "good",
                    4 => "excellent",
                    5 => "excellent+",
                    _ => "new",
                };
                // Retired tails take their figures from the forced inspection; Value throws if
                // there is none.
                var inspection = a.ForcedInspection!.Value;
                // Seeded as for the other list, except that the inspection time replaces the
                // refresh time.
                var milestones = EngineFrameEngine.RandomMilestoneGrades(EngineFrameEngine.Draw(EngineFrameEngine.Seed(
                    (long)a.Id.ToByteArray()[0] | (long)a.Id.ToByteArray()[1] << 8 | (long)a.Id.ToByteArray()[2] << 16 | (long)a.Id.ToByteArray()[3] << 24,
                    inspection.AtUtc, $"{a.ModelFull}|{a.Type!.EngineModel}|{a.Type.AirframeModel}|{a.Cycles}")));
                // All hours come from the inspection, so DaysSince is 0 and the grade is taken
                // unattested. The plaza flag is set when ModelFull is present but no introduction
                // time is recorded.
                return new RentalOffer(
                    OfferType: "playeraircraft", TypeName: a.Type!.Name, Registration: a.Registration,
                    ManufacturerCode: a.ManufacturerCode, ModelFull: a.ModelFull,
                    Category: a.Type.Category, Seats: a.Type.Seats,
                    HourlyUsd: FleetEconomy.LeaseHourlyFor(a.Type, now, founded, inspection.EngineHours), MinimumDays: 30,
                    DaysSince: 0,
                    EngineAmHours: inspection.EngineHours, FrameAmHours: inspection.FrameHours,
                    EffectiveAmHours: inspection.EngineHours, Cycles: a.Cycles, ConditionMilestones: milestones.ToArray(),
                    MarketPriceUsd: null, MarketMonthlyUsd: 0,
                    IsFractional: false, DepositUsd: 0, SellerName: "Great Lakes Aviation",
                    Inspection: Grade(inspection.EngineHours),
                    InspectionPlazaIdentified: a.ModelFull != null && a.PlazaIntroductionUtc == null,
                    Markup: 0);
            }))
            .ToList();
    }

    private async Task RentFromPlayerAsync(SaveDbContext db, Company company, RentalOffer offer,
        Aircraft aircraft, AircraftRental rental, DateTime now, CancellationToken ct)
    {
        // The turn's take when monthly, else the credit cut, falling back to a day's rent.
        var charge = AircraftMarketService.TurnCharge(offer)
            ?? AircraftMarketService.CreditCut(offer)
            ?? Math.Round(offer.RentPerDayUsd, 2, MidpointRounding.AwayFromZero);
        // The charge comes off the calling company and is rounded to cents, away from zero.
        company.Credits = Math.Round(company.Credits - charge, 2, MidpointRounding.AwayFromZero);
        {
            // The aircraft's own company receives the charge and is marked able to rent other
            // players' aircraft; if that company row is missing, nothing is credited.
            if (await db.Companies.FirstOrDefaultAsync(c => c.Id == aircraft.CompanyId, ct) is { } renter)
            {
                renter.Credits = Math.Round(renter.Credits + charge, 2, MidpointRounding.AwayFromZero);
                renter.CanRentOtherPlayersAircraft = true;
                _news?.Add(renter.Id,
                    $"You flew {Core.Domain.Reg.Format(aircraft.Registration, renter.CallSignPrefix)} on your own wing", now);
            }
            _news?.Add(aircraft.CompanyId,
                $"{company.Name} rented {aircraft.Registration} for {(offer.Monthly ? "a turn" : "a day")}: {Core.Economy.Usd.Text(charge)}", now);
        }
        // A monthly turn counts half a planning cycle of days for the damage.
        var turns = offer.Monthly ? PlanningService.CycleDays / 2d : 1d;
        rental.Paid += charge;
        rental.DamagePoints = RentOutRules.DamagePoints(offer.RentPerDayUsd * turns, aircraft.ConditionPercent,
            _options.ConditionPerHour);
        // The plane is valued at its condition raised by the damage points, capped at 100, before
        // the damage charge is priced.
        rental.DamageCost = RentOutRules.DamageCharge(
            ValueOf(aircraft.Type!, aircraft.YearBuilt, aircraft.AirframeHours,
                Math.Min(100, aircraft.ConditionPercent + rental.DamagePoints), offer.PoolUntilUtc),
            rental.DamagePoints, _options);
        aircraft.ConditionPercent = Math.Min(100, aircraft.ConditionPercent + rental.DamagePoints);
        // This runs last, after every value above has read the rent-out fields it needs.
        ClearRentedOut(aircraft);
    }

    // Puts the owner's plane where the renter left it, with the copy's numbers.
    private static async Task<string?> BackToOwnerAsync(SaveDbContext db, AircraftRental r, Aircraft copy, CancellationToken ct)
    {
        var owner = r.OwnerAircraftId!.Value;
        // If the copy sits at the home field, nothing is written and no message is returned.
        if (r.HomeIcao == copy.LocationIcao)
            return null;
        // The home field counts only if it exists as an airport row.
        bool home = await db.Airports.AsNoTracking().AnyAsync(a => a.Icao == r.HomeIcao, ct);
        var back = home ? PlanningService.Arrival(copy.AirframeHours, r.RentedUntilHours).At : r.RentedUntilUtc;
        // When home is not an airport, the caller gets a message back and the owned plane is left
        // untouched.
        if (!home)
            return $"Delivered to {copy.LocationIcao} market, back from its rental "
                 + $"(home field {r.HomeIcao} is not a business airport)";
        // ExecuteUpdateAsync writes straight to the database and skips the change tracker, so an
        // Aircraft already loaded in this context keeps its old values.
        await db.Aircraft
            .Where(a => a.Id == owner)
            .ExecuteUpdateAsync(s => s
                .SetProperty(a => a.LocationIcao, copy.LocationIcao)
                .SetProperty(a => a.FlightsSinceClean, copy.FlightsSinceClean)
                .SetProperty(a => a.ConditionPercent, copy.ConditionPercent)
                .SetProperty(a => a.FuelOnBoardGal,
                    a => copy.FuelOnBoardGal ?? a.FuelOnBoardGal)
                .SetProperty(a => a.AirframeHours,
                    a => Math.Max(a.AirframeHours, copy.AirframeHours))
                .SetProperty(a => a.Cycles,
                    a => Math.Max(a.Cycles, copy.Cycles))
                .SetProperty(a => a.DeliveryDueUtc, back)
                .SetProperty(a => a.WearCheckedUtc, back),
            ct);
        return null;
    }

    // Each plane is saved on its own, so a failure costs one plane, not all of them.
    private async Task RentOutDaysAsync(SaveDbContext db, List<Aircraft> fleet,
        Dictionary<string, Core.Domain.Airport> airports, DateTime now, CancellationToken ct)
    {
        // Cancellation is checked between planes, so a plane whose save has started finishes
        // first.
        foreach (var d in fleet)
        {
            ct.ThrowIfCancellationRequested();
            try
            {
                // A rental already recorded for this owner plane and start time means the day was
                // settled elsewhere.
                var taken = await db.AircraftRentals.IgnoreQueryFilters().AnyAsync(
                    r => r.OwnerAircraftId == d.Id && r.StartedUtc == d.RentedOutSinceUtc, ct);
                if (taken)
                    continue;                // lost the race to another turn-processing request
                var company = await db.Companies.FirstAsync(c => c.Id == d.CompanyId, ct);
                // Building this rental calls StockNewAsync, which creates the renter's copy at the
                // plane's location.
                var rental = new AircraftRental
                {
                    CompanyId = d.CompanyId,
                    AircraftId = await new AircraftService(db).StockNewAsync(
                        d.RentedOutTo!, d.LocationIcao, d.TypeId!.Value, d.CabinPlan, landleaseSource: false, ct),
                    OwnerAircraftId = d.Id,
                    RentedOutTo = d.RentedOutTo!,
                    OwnerRegistration = d.Registration,
                    TypeName = d.Type is { } ty
                        ? Core.Domain.Reg.TypeBrand(ty.ModelName) + "-021" : d.Registration,
                    DaysElapsed = d.RentedOutHours / BelveRo.Core.Planning.Schedule.FlightHoursPerDay,
                    StartedUtc = d.RentedOutSinceUtc!.Value,
                    RentedUntilUtc = d.RentedUntilUtc ?? PlanningService.Arrival(
                        d.RentedOutSinceUtc!.Value, d.RentedOutUntilUtc),
                };
                // Only when NpcLeasing.Offers accepts the renter at this location is the rental
                // paid and added.
                if (NpcLeasing.Offers(d.RentedOutTo!, d.LocationIcao, d.RentedOutSinceUtc!.Value,
                    d.IsAmphibian, airports))
                {
                    // The payment is priced from the plane's daily rent, amphibian flag, condition
                    // and rent-out start.
                    rental.Paid = NpcRental(d.RentPerDayUsd, d.IsAmphibian, d.ConditionPercent,
                        d.RentedOutSinceUtc!.Value, _options.ConditionPerHour);
                    NpcDayEnded(company, d, now);     // the use off it, and the log
                }
                else
                {
                    _logger.LogInformation("{Registration} to {Renter}: {At} is not a facility of either of theirs",
                        d.Registration, d.RentedOutTo, d.LocationIcao);
                    // The day's use still comes off the plane, but no rental is added and this
                    // branch saves nothing itself.
                    NpcDayEnded(company, d, now);     // the use off it, and the log; no rental, no cash
                    continue;
                }
                // The rental and the changes to the plane are committed together, once per plane.
                db.AircraftRentals.Add(rental);
                await db.SaveChangesAsync(ct);
            }
            catch (DbUpdateException)
            {
                // Usually a registration clash: another request stocked this plane's copy first.
                // The copy's existence is the claim, so nothing is counted twice.
                db.ChangeTracker.Clear();
                // Clearing the change tracker drops this plane's unsaved changes, so the next
                // plane starts from a clean context.
                _logger.LogWarning("Rent-out of {Registration} to {Renter} lost to a concurrent stock; skipped",
                    d.Registration, d.RentedOutTo);
            }
        }
    }
}
