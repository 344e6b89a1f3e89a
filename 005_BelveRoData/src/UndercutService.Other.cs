/*
 * Another version's undercut pricing, moved here from UndercutService.cs: its QuoteAsync,
 * RegularAsync, OfferAsync and OfferAgainAsync price and contest against rules this version's Core
 * does not have (UndercutOptions.StartingDiscountPercent, ResolveAfterDays and the Regular* windows;
 * Undercut.Eligible, ThirdBid, PreemptedIn, ResolvesPrice) and against helper classes declared
 * nowhere (NextYouCompany, RegularEconomics, ClientPricing, CompanyRival, ClientLoyalty, Contested,
 * BaseGap, CompetedOnWill). This version's are QuoteAsync (.Quote), RegularAsync (.Regular), OfferAsync (.Offer)
 * and OfferAgainAsync (.OfferAgain), over Core's Undercut rules.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Market;
using BelveRo.Core.Operators;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class UndercutService : IUndercutService
{
    /// <summary>
    /// Quotes floor, fee, fuel cost and odds for one trip without saving. The trip must belong to
    /// the company and pass the same eligibility test OfferAsync uses, and an aircraft from the
    /// company's own fleet must be chosen.
    /// </summary>
    public async Task<UndercutQuote> QuoteAsync(Guid tripId, Guid? aircraftId = null, decimal? price = null,
        CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        // Scoping by company id gives another company's trip the same not-found answer as a
        // missing id.
        var trip = await db.Trips.AsNoTracking().FirstOrDefaultAsync(t => t.Id == tripId && t.CompanyId == company.Id, ct);
        if (trip is null)
            return new UndercutQuote(false, "There is no such client to charter.");
        var (ok, reason) = Undercut.Eligible(trip, company, Now, _options);
        if (!ok)
            return new UndercutQuote(false, reason!);

        var client = await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == trip.ClientId, ct);
        var types = await AircraftTypes.LoadAsync(db, ct);
        var fleet = await db.Aircraft.AsNoTracking().Where(a => a.CompanyId == company.Id).ToListAsync(ct);
        // An id that is not in the company's fleet gives null here. That is reported the same way
        // as choosing no aircraft, and so is a type missing from the loaded table.
        var chosen = aircraftId is null ? null : fleet.FirstOrDefault(a => a.Id == aircraftId);
        var type = chosen is null ? null : types.GetValueOrDefault(chosen.TypeName);
        if (type is null)
            return new UndercutQuote(false, "Choose an aircraft to fly the client.");

        var hours = Undercut.HoursOut(trip, Now);
        // Fuel cost of flying the trip distance at the clearance fuel price, passed through
        // Ceiling. The fee below is figured from this cost, not from the trip price.
        var full = Undercut.Ceiling(AircraftEconomics.FuelCost(type, trip.DistanceNm, 0, _clearance.PerGallon));
        // A whole number of dollars, the way every figure the player reads is drawn — the
        // offered price echoes back as the number it was quoted, and a fractional-cent seed
        // would have the offer land "0.01 under the floor" though the number was typed in.
        var fee = Undercut.Fee(full, hours, _options);
        // Stays null when the client row is missing, so the quote then carries no floor.
        decimal? floor = null;
        if (client is not null)
        {
            // The board is priced for today's date, with the trip's passenger count cast to int.
            var board = _board.Board(client, (int)trip.Pax, Today: Now.Date);
            floor = Undercut.Floor(board.MarketPrice, _options);
        }
        // The operator's decision is modelled the way the player's is: the operator's own
        // wage cost per seat at the operator's own fare, and a decline of the equipment.
        var operatorClass = await OperatorClassAsync(db, trip, ct);
        // Only the presence of operator books decides this, since OperatorClassAsync always
        // returns a class. Without books opBid stays null, and the odds below compare the full
        // fuel cost against itself.
        decimal? opBid = null;
        if (_operatorBooks is not null && operatorClass is { } opBidClass)
        {
            var opStructure = await CompaniesService.OperatorCostStructureAsync(db, trip.TakenByOperatorName!, _operatorBooks, ct);
            opBid = ChartingCatalog.OperatorIdlePrice(opStructure, opBidClass, trip.DistanceNm, trip.DepartsUtc);
        }
        // A trip that carries an account id is treated as a regular's trip; this flag goes into
        // both the odds and the returned quote.
        var regular = trip.AccountId is not null;
        // The client's own say in it is read the way the engine read it at the wire: a fear of
        // changing the flight drags the odds, a soft spot lifts them, and "sought out" stands
        // for the account's character — the regular registers that as a steady, stable outfit.
        var lean = client is not null && _traits is not null ? ClientMoney.Traits(client, _money) : null;
        // A null price makes this lifted comparison false, so no typed price means no sweetening.
        // A typed 400 against a fee of 400.40, which rounds to 400, counts as sweetened.
        var sweeten = price <= Dollars(fee);
        // True when this company had a play for the same client rejected within the Pushy window.
        var pushy = await PushyAsync(db, company.Id, trip.ClientId, Now, ct);
        // Odds are zero whenever the client row is missing. Otherwise the operator's idle bid (or
        // the full fuel cost) is weighed against the fuel cost, together with trait, reputation,
        // relationship, style and allegiance inputs.
        var offerOdds = client is not null
            ? Undercut.Odds(_options, sweeten,
                (double)(opBid ?? full), (double)full,
                lean?.UpTrait ?? 0,
                lean is not null && _money is not null ? ClientMoney.TenderPriceFactor(lean.Value.Weight, _money) : 1d,
                company.Reputation(client.Group), stable: regular, lookedHardFor: client.IsLooking(Now),
                preemptedIn: Undercut.PreemptedIn(trip, company, _options), stanceNervous: lean?.UpTrait == "nervous",
                regularAskingTop: NextYouCompany.AskingTop(trip, type, client, _options), pushy: pushy,
                thirdBid: Undercut.ThirdBid(trip, this.Now, _options),
                veryRegular: NextYouCompany.VeryRegular(client, company.Id, this.Now, _options),
                aircraftPreference: NextYouCompany.PreferenceOnOffer(client, type, this.Now),
                regularMargin: NextYouCompany.MarginAsked(company),
                allegiance: Allegiance(client, Now))
            : 0;
        // Caps are read only for a known client and stay null otherwise.
        var caps = client is not null
            ? await Caps(db, company.Id, trip.ClientId, trip.Id, Now, ct)
            : null;
        // A successful quote always says the client keeps its price, and passes through the
        // client's regular-knowledge flag and the caps, both null without a client.
        return new UndercutQuote(true, null, floor, fee, full, offerOdds, regular,
            "The client keeps its price.", RegularKnowledge: client?.IsRegularKnowledge(),
            Caps: caps);
    }

    /// <summary>
    /// Builds the regular-client sheet: incumbent weight, yields, floor, gap, hold days and
    /// Silence's asking price for one client. It only reads, and an unknown client id returns a
    /// fixed default sheet named their client instead of failing.
    /// </summary>
    public async Task<UndercutRegularInfo> RegularAsync(Guid clientId, CancellationToken ct = default)
    {
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.AsNoTracking().SingleAsync(ct);
        var client = await db.Clients.AsNoTracking().FirstOrDefaultAsync(c => c.Id == clientId, ct);
        if (client is null)
            return new UndercutRegularInfo(clientId, "their client", 0, 1, 0, 0.5, 1, false, 0, false, 0, 0, 0);
        var now = Now;
        // The relation may be null; the discount then falls back to the starting percentage from
        // the options.
        var relation = await NextYouCompany.OnAccountAsync(db, company.Id, client, ct);
        // The percentage is divided by 100 and capped at one, so any figure at or above 100
        // percent counts as the whole.
        var discount = Math.Min(1,
            (relation?.DiscountPercent ?? _options.StartingDiscountPercent) / 100);
        // When the relation yields no operator, the first operator row the query returns is used
        // instead; the query has no ordering, so which row that is is not pinned.
        var incumbent = await db.Operators.AsNoTracking().FirstOrDefaultAsync(o => o.Id == relation!.OperatorId, ct)
                        ?? await db.Operators.AsNoTracking().FirstOrDefaultAsync(_ => true, ct);
        // What an incumbent loses nothing by with a local: its own-base edge shrinks with the
        // nearness of its aircraft, so the money is weighed against that.
        var offered = await NextYouCompany.OfferedAircraftAsync(db, company, ct);
        // Types are loaded only when an aircraft is offered, and offeredType stays null if that
        // aircraft's type name is not in the table.
        var types = offered is not null ? await AircraftTypes.LoadAsync(db, ct) : null;
        var offeredType = offered is not null && types!.TryGetValue(offered.TypeName, out var ot) ? ot : null;
        // The floor the menu offers at — the local margin against the standing chain price
        // and a rest-the-aircraft price — so a key emptied below it keeps the client flying
        // rather than walking (Juneau's Alaska Air Cargo kept competing at a hundred against
        // a competent local's two hundred and forty — four dollars a nautical mile with
        // nothing under it for the hull).
        var gapped = await BaseGap.At(db, company.Id, offeredType, ct);
        // Zero unless both a gap record and an offered type exist. Otherwise it is the idle cost
        // at wage for the gap's class, over its median distance, for the time since its aircraft
        // arrived.
        var idle = gapped is null || offeredType is null ? 0
            : BelveRo.Core.Market.FuelingPlanner.IdleCostAtWage(
                BelveRo.Core.Aviation.ChartingCatalog.OperatorCostStructure(
                    BelveRo.Core.Aviation.ClassOps.ForClass(gapped.Class)),
                BelveRo.Core.Market.ClientWage.ServiceClass(group: null, offeredType.Class),
                gapped.MedianNm, now - gapped.ArrivedUtc);
        var margin = NextYouCompany.MarginAsked(company);
        // Chain price at zero. The incumbent's per-seat figure is included only when books hold an
        // entry under the incumbent's name; otherwise that input is zero.
        var chain = RegularEconomics.PriceAt(0, _money, discount,
            opOperatorsPerSeat: _operatorBooks is not null && incumbent is not null
                && _operatorBooks.Operators.TryGetValue(incumbent.Name, out var books)
                    ? NextYouCompany.PerSeatAt(books, client.Group, offeredType, now) : 0);
        // The margin is applied to the chain price when it is positive, else to the idle cost. A
        // floor of zero reaches the sheet as null.
        var floor = RegularEconomics.Margin(chain > 0 ? chain : (decimal)idle, margin);
        // The level gap the defeated regular will be shown — the same is-there-a-gap read the
        // contested dialog's own-aircraft shortcut uses, taken without a trip under the seller:
        // a player who already flies the regular's aircraft has no gap, and both the seller's
        // money and the growth shedder's discount admit it. Left out, the charts asked richly
        // for a stronger class the player already operates, and the retention work the facts
        // item credited to them was unreachable.
        var wanted = offeredType is not null
            ? await BelveRo.Core.Market.FuelingPlanner.WantedDemandAsync(db, client, offeredType, now, ct)
            : null;
        // A gap exists only when an offered type exists and AndyAsync finds a record for it and
        // the wanted projection.
        var gap = offeredType is not null
            && await BaseGap.AndyAsync(db, company.Id, offeredType, wanted, ct) is not null;
        // Silence asks at the board, and asking needs a pursuer: a press or an undercut makes one
        // the way the chart-society work marks a client WantedPursuedUntilUtc — the press against
        // a child left without even that, so Silence sat inert (the shared marks note).
        var pursued = (client.WantedPursuedUntilUtc is { } w && w > now)
                   || (client.UndercutPursuedUntilUtc is { } u && u > now);
        // Strings the wanted projection does not test — a quoted cadence, an offered fractional —
        // carry covered onward, so the floor the regular is dealt matches the yield rate and the
        // offer max-accept: a piston working a weekly quote gave up while a local covered its aircraft.
        var belowOffered = wanted is not null
            && offeredType is not null && client.Group is not "charter-provider"
            && NextYouCompany.BelowOffered(client, offeredType, now, gap, wanted);
        // Potential holds when the nearest-excluding lookup returns a tuple whose fourth item is
        // the word potential, under the same group and null guards as the line above.
        var potential = wanted is not null
            && offeredType is not null && client.Group is not "charter-provider"
            && CharterBoardService.NearestExcluding(offeredType, client.OriginIcao,
                    client.DestinationIcao, _clearance.NearestRanges(), _clearance.NearestRunways())
                is (_, _, _, "potential");
        // Silence's asking price; null means none is offered, and it also decides whether the hold
        // streak is shown at the end.
        var silencePrice = silenceAsking(relation, gap, belowOffered, potential, client.PriceRung);
        var floorPersists = NextYouCompany.FloorPersists(client, offeredType, now);
        var premiumApplies = NextYouCompany.PremiumApplies(client, now);
        var preferenceApplies = offeredType is not null && NextYouCompany.PreferenceApplies(client, offeredType, now);
        // The member read the same way the standing-floor migration reads it: a captured
        // marginal client that opted out migrated away, so the sheet shows it as dormant — but
        // only once that migration has actually run (record absent, marginal, no opt-in). Until
        // it has, a lapsed marginal client is still migrate-eligible and may well be paid, so
        // the holds-reason must stay quiet rather than deny a charter the server would pay.
        var member = NextYouCompany.TakesStandingFloor(client, company.Id, now);
        // Counts as migrated only when there is no relation, the client takes the standing floor,
        // holds the key, and the wage from its slip fraction since turning marginal is above zero.
        var migrated = relation is null && member && NextYouCompany.HoldsTheKey(client) && RegularEconomics.Wage(
                RegularEconomics.SlipFraction(client.MarginalSinceUtc, null, now, _options.StandingFloorCaughtUp),
                client.Importance, client.Stability, _options.StandingFloorMaxSlip) > 0;
        // The hold field gives the days left: an upsell three days ago under a ten-day hold gives
        // 7, and an expired or absent upsell gives 0. The hold streak is shown only alongside a
        // Silence price.
        return new UndercutRegularInfo(clientId, client.Name,
            (double)RegularEconomics.IncumbentWeight(discount, _money),
            RegularEconomics.IncumbentFlown(client.Group, _options.RegularStableGroups),
            RegularEconomics.Grown(client.LastGrewUtc, now, _options.RegularGrowthCredit, _options.RegularGrowthHoldDays),
            CompetingYield(client, company.Id, now, gap, silencePrice),
            RegularEconomics.NextYouPoints(client.Importance, client.Stability, _options),
            NextYouCompany.Fifteen(client, floorPersists, now, offeredType, discount, _operatorBooks,
                _options, premiumApplies, preferenceApplies, member, migrated),
            client.LastUpsellUtc is { } hitched
                && (hitched + TimeSpan.FromDays(_options.RegularUpsellYieldHoldDays) - now).TotalDays is > 0 and var keepFor
                    ? keepFor : 0,
            floor > 0 ? (double)floor : null, gap,
            // Silence's asking — the dollar a Silence press hands this client, None when no save
            // is offered honestly. The press is the general-counsel verb the blank price panel
            // wanted next to Press it to buy, with the client's own hold-out bonus.
            silencePrice,
            silencePrice is not null && client.PriceHoldStreak > 0 ? client.PriceHoldStreak : 0);
    }

    /// <summary>
    /// Places a first offer on a trip. Under the game lock it rechecks the trip, refuses a second
    /// open offer, checks the aircraft, prices the offer, runs the rival contest where one applies,
    /// then adds an Offered play and saves once. Refusals return a message before the save.
    /// </summary>
    public async Task<UndercutResult> OfferAsync(Guid tripId, Guid aircraftId, decimal price, CancellationToken ct = default)
    {
        // The lock is entered before the context is opened and held until return, so the duplicate
        // check and the final save fall inside one turn.
        using var turn = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        // The tracked row from FindForUpdateAsync is the one the eligibility flag and contest
        // edits below are saved through.
        var trip = await _trips.FindForUpdateAsync(db, tripId, ct);
        if (trip is null || trip.CompanyId != company.Id)
            return new UndercutResult(false, "There is no such client to charter.");
        var (ok, reason) = Undercut.Eligible(trip, company, Now, _options);
        if (!ok)
            return new UndercutResult(false, reason!);
        // Any play on this trip in Offered, Resigning or Pending blocks a new offer from the same
        // company.
        if (await db.UndercutPlays.AnyAsync(p => p.CompanyId == company.Id && p.TripId == tripId
            && (p.Status == UndercutStatus.Open || p.Status == UndercutStatus.Resigning || p.Status == UndercutStatus.Open), ct))
            return new UndercutResult(false, "An offer for this client is already out.");

        var aircraft = await _clearance.OwnedToFlyAsync(db, company.Id, aircraftId, ct);
        if (aircraft is null)
            return new UndercutResult(false, "You do not own that aircraft.");
        var types = await AircraftTypes.LoadAsync(db, ct);
        if (!types.TryGetValue(aircraft.TypeName, out var type))
            return new UndercutResult(false, "That aircraft's type is unknown.");
        var trip2 = _trips.EconomyTrip(trip);
        // Flight eligibility is tested against TripService's economy view of the trip, not the
        // stored row itself.
        if (!Eligibility.CanFly(aircraft, type, trip2, _clearance.NearestRanges(), _clearance.NearestRunways()))
            return new UndercutResult(false, "That aircraft cannot fly this trip.");
        // A non-null value is itself the refusal message and is returned as it stands.
        var aircraftBlackout = CharterBoardService.AircraftBlackout(company, aircraft.Registration, Now);
        if (aircraftBlackout is not null)
            return new UndercutResult(false, aircraftBlackout);

        // The client's own say in it, as the engine reads it at the wire — even over a third
        // bid, because the client still annoys so easily, and the odds the screen showed are
        // the ones the decision now uses. A soft spot lifts them; "sought out" is the account's
        // character.
        var client = await db.Clients.FirstAsync(c => c.Id == trip.ClientId, ct);
        var lean = _traits is not null ? ClientMoney.Traits(client, _money) : null;
        // The affordability gate's desperation needs a deadline; a later charter can cancel
        // an earlier undercut's HonourUntilUtc to nothing, and the gate reads that as yield.
        var tripResolvedDeadline = trip.HonourUntilUtc ?? Now.AddDays(_options.ResolveAfterDays);
        // Whether the price resolves before travel also sets the new play's decision time at the
        // end of the method.
        var resolvesPrice = Undercut.ResolvesPrice(Now, client.MetUntilUtc, tripResolvedDeadline, trip.DepartsUtc, _options);
        // The address under review: the regular, or for a one-off the same whom rule
        // the converting branch applies — a one-off whose home is no longer in the air
        // keeps its own main, since a contract only hands over a host who is alive.
        var once = NextYouCompany.ConversionTarget(client, types, Now);
        var wator = once?.OperatorId;
        var wage = await NextYouCompany.PerSeatAsync(db, wator, once?.Aircraft.TypeName, client.Group, Now, _operatorBooks);
        var stanceFactor = lean is not null && _money is not null
            ? ClientMoney.TenderPriceFactor(lean.Value.Weight, _money) : 1d;
        // "tender the aircraft, not the seller": a body the client already keeps money
        // out of steps its price down the tender ladder before the floor is drawn, and the clock
        // is its version of the draft. A brisk body's Fast treatment compresses that clock the way
        // it shortens a plan's. None when the client runs no fit money — Contested passes back
        // what the trip carries.
        // A body the liability above already carries damage for the body does share into its
        // own decision — tonight's body is not the carrier, but the fleet as read there is, and
        // a tape-repaired recurrence is the same body all over again.
        var recurrence = once is not null
            ? RegularEconomics.IncidentsBefore(client, once.Aircraft.TypeName, _options, Now, _styles)
                + await RegularEconomics.SharedWithTypeAsync(db, client, once.Aircraft.Id,
                    window: _options.RegularIncidentWindow, today: Now, crashes: 2,
                    minor: _options.RegularIncidentCredit, styles: _styles, ct: ct)
            : 0;
        // Today's value the decision was offered, nothing banked — at zero extra streaks this is
        // RegularEconomics.Offered's figure, so the streak-free offer path reads as before.
        var decidedPrice = once is not null && wage > 0
            ? ClientPricing.DecidedPrice(type, trip.DistanceNm, wage, trip.DepartsUtc,
                stanceFactor, Now, trip.NextLegDistanceNm,
                resolvesPrice: resolvesPrice, stipulatedUnmanned: trip.Unmanned is not null,
                qualification: client.Qualification, sortie: trip.Sortie, alert: trip.Alert,
                wonUpUntilUtc: client.WonUpUntilUtc, secondPrice: trip.SecondPrice,
                incidentsBefore: recurrence)
            : trip.Price;
        // A charter on the regular also repeats or moves the dollars the member has banked (held
        // yield, and a published since-gap price that a switch-to-the-rival ratchets down to the
        // daily slip); the fold below carries that repriced row on the one save this decision
        // issues. None of it over a one-off account's own trip.
        var banked = client.AccountId is not null
            ? RegularEconomics.BankPrices(client, decidedPrice, wage, NextYouCompany.FlootRateFor(_operatorBooks, _options),
                trip.DepartsUtc, Now, Musical(client, _styles, Now, _operatorBooks, _options))
            : null;
        // The relation is read only for a banked regular, so a one-off is priced at the starting
        // discount.
        var relation = banked is null ? null : await NextYouCompany.OnAccountAsync(db, company.Id, client, ct);
        var discount = Math.Min(1, (relation?.DiscountPercent ?? _options.StartingDiscountPercent) / 100);
        var margin = NextYouCompany.MarginAsked(company);
        var regular = banked is not null;
        var resting = banked is not null;
        // Zero without a target; the regular floor from wage, discount and margin for a banked
        // regular; otherwise the plain wage.
        var floor = once is null ? 0m : regular
            ? RegularEconomics.Floor(wage, discount, _money, margin) : wage;
        // The ladder bids beyond the advertise rung clear the client's cap, the offer
        // windows close to walk-ins, plus the wider spread band and the member-round retention push.
        var clientCap = _styles is not null && client.ClientStyle == ClientTender.Musical
            && RegularEconomics.IsMember(client, company.Id, Now) ? _styles.Musical.ClientPriceCap[client.PriceRung] : (decimal?)null;
        // A member has an account and a group that parses as an integer; agrade also requires that
        // the client never turned marginal.
        var member2 = client.AccountId is not null && int.TryParse(client.Group, out _);
        var agrade = member2 && client.MarginalSinceUtc is null;
        var style = _styles is not null
            ? ClientStyles.Treatment(client, _styles, _operatorBooks, Now) : ClientStyleTreatment.Standard;
        // A retention push floor only for an agrade member whose relation is marked pushed, and
        // only when style options exist; null in every other case.
        var retentionPush = agrade && relation?.PricePushed is true
            ? (_styles is not null ? RegularEconomics.RetentionPushFloor(relation!.PricePushUpPercent, _styles.Musical.RetentionPushCapPercent) : (double?)null)
            : null;
        var upsellApplies = await NextYouCompany.UpsellAppliesAsync(db, company.Id, client, type, Now, ct);
        // The days left of the upsell hitch hold become an absolute time: an upsell two days ago
        // under a five-day hold gives now plus three days, and past the hold the value is null.
        var upsellWitheldUntil = client.LastUpsellUtc is { } lastHitch
            && (lastHitch + TimeSpan.FromDays(_options.RegularUpsellHitchHoldDays) - Now).TotalDays is > 0 and var witheld
                ? Now + TimeSpan.FromDays(witheld) : (DateTime?)null;
        // Stability carried past the wire: the regular is one member flying many shapes, and the
        // Finance shapes OFF reads whether this body is this client's own (EconomyOwnedPrice), so
        // the ADVERTISED-variant fare agrees with the OFFERED one.
        decidedPrice = NextYouCompany.FloorStillHolds(client, decidedPrice, resolvesPrice, Now, wage, stanceFactor,
            discount: discount, money: _money, stable: regular, upsellApplies: upsellApplies,
            upsellWitheldUntil: upsellWitheldUntil);
        // The member fit scored at the negotiated price the table is shown at — a
        // recurrent member settles under Tight, and scoring it at the ordinary entry
        // figure asked a hull-bender for the height window Medium pays a premium to carry.
        var fit = regular && trip.DistanceNm > 0
            ? (decimal?)Math.Round(type.WorkingCost(trip.DistanceNm) * stanceFactor, 0, MidpointRounding.AwayFromZero)
            : null;
        // Without a target or a positive wage, the trip price is offered unchanged and no price
        // check runs. Otherwise, for a regular with no typed price, the price is dictated when any
        // leaning, stance, pattern, preference, style or hold-streak condition holds, and a typed
        // positive price dictates over the bid. The reason passed is the banked text when present,
        // else the priced reason for an untyped regular, else the owned-aircraft reason.
        var offered = once is null || wage <= 0 ? trip.Price : await ClientPricing.PriceCheckAsync(
            db, once.Aircraft.TypeName, price, trip, client, decidedPrice,
            fitTripCost: fit, resolvesPrice: resolvesPrice,
            dictate: regular && price <= 0 && (lean is not null || stanceFactor < 1d
                || NextYouCompany.PatternReads(trip) && NextYouCompany.Veteran(client)
                || NextYouCompany.PreferenceApplies(client, type, Now) || style != ClientStyleTreatment.Standard
                || client.RejectsLessThanNet && client.PriceHoldStreak >= ClientPricing.VeteranHolds),
            // A negotiated charter bids its own price for a priced shape — the banked offer she
            // issues at the price she set, the regular's yield and a client rule above a typed
            // price over nothing — while an unpriced or flag-stated trip still
            // dictates the sticker (CompetedOnWill). Withdrawn from the public board, the regular,
            // the trend and a mature own-home alike, since each reads the price the board carries.
            dictateOverBid: regular && price > 0, wage: wage,
            // The priced decision's named steps are the way it was decided, so the regular
            // and mature-own-home ladder moves carry their own reasons unless a banked
            // streak already has (the banked text is the more specific read).
            reason: banked ?? (regular && price <= 0
                ? RegularEconomics.PricedReason(tripCost: decidedPrice,
                    pattern: NextYouCompany.PatternReads(trip) && NextYouCompany.Veteran(client),
                    locksIn: NextYouCompany.PreferenceApplies(client, type, Now),
                    rivalPrice: relation?.RivalPrice, style: style, clientStyle: client.ClientStyle)
                : NextYouCompany.OwnedAircraftReason(trip, wator, client, once!.Aircraft.TypeName, Now)),
            ownedAircraftPrice: regular,
            trend: NextYouCompany.MemberTrendApplies(regular, trip.Sold, client),
            styles: _styles, operators: _operatorBooks, statedDay: Now.Date,
            // A member regular's manner-only concession walks the ladder off its own offer (floor,
            // then four rungs) and holds the advertise rung at its cap — though per-call, never a
            // banked streak, so the shelving friend's step up is gone next round.
            bidAboveHold: retentionPush, rungCeiling: clientCap, memberOffer: member2 && _styles is not null,
            // A walk-in's admits wait until the dictated sticker would exceed its accepted maximum
            // — legs_over_max or dwell_over_max — rather than paying on first cross.
            shelfWaitsOnMax: once is null, watorOwnsTrips: once is { HomeIsOurs: false },
            // Scoring a KIND of load reads the trip's own cargo, never the advertised dimension
            // its values come from — which would test nearly every charter for the dimension the
            // regular already tests; Ag and Petro are commodities and do not score an equipment
            // shape.
            trip.Vip || trip.Hazardous || trip.Cold || trip.OilSpill is not null || trip.DeIcing || trip.Unmanned is not null);
        // The client made of it what the open board makes of the same offer: someone will take
        // this, at their own odds, before the close. Demand the regular carries the next-you is
        // wanted anyway. A main who has handed this client to a grown next-you has handed it to
        // the whole company, the next-you included.
        client.RegularStanding = NextYouCompany.FlyingRegularStanding(banked, relation, client.AccountId!);
        // A conversion target whose home is not ours gives a flat 100. Otherwise decided is true
        // when the offer is at or below the decided price or there is no positive wage. The
        // operator side is the wage, or the type's cost per nm when the wage is zero, and a
        // regular swaps the tender factor for the incumbent weight.
        var odds = once is { HomeIsOurs: false } ? 100
            : Undercut.Odds(_options, decided: offered <= decidedPrice || wage <= 0,
                opOperators: (double)(wage > 0 ? wage : type.CostPerNm),
                ours: (double)type.WorkingCost(trip.DistanceNm),
                stance: lean?.UpTrait ?? 0,
                wage: regular ? (double)RegularEconomics.IncumbentWeight(discount, _money)
                    : lean is not null && _money is not null ? ClientMoney.TenderPriceFactor(lean.Value.Weight, _money) : 1d,
                reputation: company.Reputation(client.Group), stable: regular,
                lookedHardFor: client.IsLooking(Now),
                preemptedIn: Undercut.PreemptedIn(trip, company, _options),
                stanceNervous: lean?.UpTrait == "nervous",
                regularAskingTop: NextYouCompany.AskingTop(trip, type, client, _options),
                pushy: await PushyAsync(db, company.Id, trip.ClientId, Now, ct),
                thirdBid: Undercut.ThirdBid(trip, Now, _options),
                veryRegular: NextYouCompany.VeryRegular(client, company.Id, Now, _options),
                aircraftPreference: NextYouCompany.PreferenceOnOffer(client, type, Now),
                regularMargin: margin,
                allegiance: Allegiance(client, Now),
                autoClose: _styles is not null && ClientStyles.Treatment(client, _styles, _operatorBooks, Now) == ClientStyleTreatment.Steady,
                // The odds still remaining on a won account the decision passed on, read the way
                // UndercutAccount reads them at the draw — a campaign player fell to a check they
                // could see, the invisible odds being why.
                campaignOnAccount: regular && client.StolenFromPlayer == true
                    && client.Importance + Undercut.RemainingHold(Now, client.MetUntilUtc, trip.DepartsUtc,
                        NextYouCompany.FlootRateFor(_operatorBooks, _options), _options) >= 30 + _options.CompanyImportanceFloor,
            musicalFloor: banked is not null && style.IsMusical ? decidedPrice : null);
        // A musical regular shows no odds, so any odds stored reads as nothing to show reliably
        // (the zeros_like_waiting check keys on the stored odds being 0).
        if (banked is not null && style.IsMusical)
            odds = 0;
        // She already treats the main as fleetless when an uninvolved contestant bids here first;
        // the undercut admits the incumbent holds the registry today, too — a walk-in contest's
        // won-up archetype then falls away with the rest. The next-you
        // counts as a candidate the same way, once it is on the account — horizontal: running
        // the grown main's own load grown-up and cheaper sits before the main's aircraft, because
        // tonight's carrier is not this client's trusted one.
        var candidates = _options.CompanyRival.Enabled
            ? CompanyRival.Candidates(fairMind: company.Reputation(client.Group),
                ownAircraftWins: trip.OperatorAircraftId is not null, incumbentHoldsRegistry: RegularEconomics.IsMember(client, company.Id, Now),
                incumbentFlown: false, status: NextYouCompany.RegularKind(banked),
                nextYou: NextYouCompany.HandoffRule.EnteredRace(client, type, Now, wator!, options: _options).entered,
                package: regular && client.ClientStyle == ClientTender.Patron && type is not null
                    && NextYouCompany.PackageCandidate(client, type, NextYouCompany.Fifteen(client, NextYouCompany.FloorPersists(client, type, Now), Now, type, discount, _operatorBooks, _options, NextYouCompany.PremiumApplies(client, Now), NextYouCompany.PreferenceApplies(client, type, Now), NextYouCompany.TakesStandingFloor(client, company.Id, Now))) is not null
                    ? NextYouCompany.PackageCompanyYields(client, NextYouCompany.ClientRunsOurWing(trip, client, types, _styles)) : (bool?)null)
            : CompanyRival.NoIncumbent;
        // Whether a next-you is shedding this client, read against the trip's rule and the
        // client's last shed time; the Gone and Yielded values are tested below.
        var borne = await CompanyRival.NextYouSheddingAsync(db, client, before: trip.Rule, on: client.LastShedUtc,
            options: _options);
        // With no incumbent, no contest runs and the offer is recorded as it stands. It is refused
        // instead when the trip has no taking operator, is still flagged eligible, or the shedder
        // is gone.
        if (candidates == CompanyRival.NoIncumbent)
        {
            // The state there is: a trip under quotation stood in the trend and is now the
            // book's — well past the two-hour window, but no player undercut arrived to take
            // it : and nothing can be promised a client the book never touches.
            if (trip.TakenByOperatorName is null || trip.UndercutEligible || borne == CompanyRival.Gone)
                return new UndercutResult(false, "That trip is no longer going under quotation.");
            // Clearing the flag drops the trip from the strict candidate listing once the save
            // below runs.
            trip.UndercutEligible = false;
            // The regular's held staleness stops where her commitment is recorded:
            // PromisedRightsUntilUtc below, fed by this offer's accept and Done — not a standalone bump.
        }
        else
        {
            // The whole accounting — commitments, AND the decision record naming winners and
            // losers — runs through the one the contest path also runs, so the player's undercut
            // lands in the same charter whose history the player is then shown, including the
            // operators this state already distrusts, named each at their own price and rule.
            var owator = once?.OperatorId;
            // The contest receives the offered price, wage, candidate set and this company's
            // reputation for the client's group. Rivals of the converting operator are loaded only
            // when books and a target operator both exist; otherwise the list is empty.
            var contest = await Contested.RunAsync(db, trip, client, types, wage, offered, candidates,
                _options, _operatorBooks, _clearance, _styles, _standings, company.Reputation(client.Group), Now,
                undercutter: company.Reputation(client.Group),
                undercutterClass: type.Class,
                midOperation: recurrence > 0,
                undercutterFairMind: Undercut.Eligible(trip, company),
                undercutterBlackout: CharterBoardService.AircraftBlackout(company, aircraft.Registration, Now) is null,
                ownAircraftWins: trip.OperatorAircraftId is not null,
                watorRivals: _operatorBooks is not null && owator is not null
                    ? await CompanyRival.RivalsAsync(db, owator.Value, trip.DepartsUtc, _operatorBooks, regularFloor: floor,
                        ongoingAgainst: RegularEconomics.IsMember(client, company.Id, Now),
                        ownedClass: type.Class, fromHandoff: banked is CompetedOnWill.Handoff, fromReprice: banked is CompetedOnWill.Reprice,
                        thirdBid: trip.UndercutEligible && Undercut.ThirdBid(trip, Now, _options), opStructure: _operatorBooks.Get(new string?[] { trip.TakenByOperatorName })) : []);
            // A shedding next-you bridges mid-outage: its own ownMargin shade, one cent back
            // per offering, down to the cost floor — the full fare while the shed lasts, with
            // the rider that the yield sheet stops working the working man once the main holds
            // a listed offering again.
            if (borne == CompanyRival.Yielded && contest.Outcome == UndercutOutcome.Won)
                contest = contest with { NextYouFare = ClientPricing.PricedAt(offered, trip.Sold ? 0 : 0.10), SheddingYield = true, Odds = odds };
            // A main-kept result always ends as a refusal, and no play is added on this branch.
            if (contest.Outcome == UndercutOutcome.MainKept)
            {
                // The third bid seat refuses a competing bid outright:
                // staying asking walks the client rather than opening the open-board standoff.
                // The main holding will is a proven next-you uncovered, not a fresh public
                // offer — the un-banked bid is withdrawn so the reason reads where the move sits.
                if (client.Plans?.CompetingBidsDeclined == true)
                {
                    // RefuseBidAsync already refunded and went along with what the client would
                    // rather answer than be told about (Lannetro): the odds and the note both
                    // belong to the client, who will wear the move — RefuseBidAsync has raised
                    // its public mark and stamped FeltAgainstUntilUtc, so the main's rung and a
                    // visible odds Check read the same client. A shape-bound client stays on
                    // foot, the new aircraft the player bought had the wrong seats, and this run —
                    // which reads money alone — has not answered for the dimension, so the note
                    // stands without its aftermath lines.
                    bool movedOn = contest.NextYou is null && client.Commitment != ClientCommitment.AircraftBound;
                    // The returned play info has an empty id and Pending status, so it describes
                    // the refusal rather than a stored row; the outcome tag depends on whether the
                    // client moved on.
                    return new UndercutResult(false,
                        "The operator holding this client's will does not see any need to chase. RefusedToMove"
                            + (movedOn ? " The client has moved on."
                                : " The client is staying put, and may well hold a grudge."),
                        new UndercutPlayInfo(Guid.Empty, UndercutKind.Booking, Summary(trip, null), trip.TakenByOperatorName!,
                            null, null, null, 0, UndercutStatus.Open, Now,
                            NextYouOutcome: movedOn ? "RefusedToMove" : "RefusedToMoveClientStaying",
                            TripId: tripId, AircraftId: aircraftId),
                        []);
                }
                trip.UndercutEligible = false;
                // The undercutter itself can be the wage line's reason — Silence prices her asking
                // by the ask, over her own overhead (CompanyRival.ReachUnder) still on the air; a
                // concession ladder, a pursuing main, or the handoff's rival price is elsewhere.
                var byOwnWage = wage > 0 && new[] { (CompanyRival.ReachUnder(trip.TakenByOperatorName, _operatorBooks, wage, scale: trip.Sold ? 1 : 0.9m) + wage) / 2m }.Any(a => offered == a);
                // Reasons are tried in order: the operator's own costs, named owners matching the
                // offer at the floor, a patron rival sitting on the last rung of the concession
                // ladder, and finally the plain too-expensive message in whole currency units.
                var reason = byOwnWage ? $"{trip.TakenByOperatorName} does not see a live opening at that price against its own costs."
                    : ClientPricing.MatchedOwners(offered, floor) is { Count: > 0} owners
                        && ClientPricing.OwnerLine(owners) is { } line
                            ? (owners.Count == 1 ? $"{line.First} will take the client at that price, and the client knows it."
                                : $"{line} will each take the client at that price, and the client knows it.")
                    : relation?.RivalPrice is { } rival && style == ClientTender.Patron && (trip.Sold ? client.Loyalty == ClientLoyalty.Sold : client.Loyalty == ClientLoyalty.Listening)
                        && offered == RegularEconomics.ConcessionLadder(rival, _operatorBooks.Get(client.LastOperatorName), floor).Last()
                        ? $"{client.LastOperatorName} has made it quietly known at that price for some time — {client.Name} knows the price."
                    : $"{offered:C0} is more than {client.Name} will pay for this trip today.";
                // A travelling client that stays asking walks or waits where it stands
                // — the player and the main share this branch, and the player can
                // lose a client to a third bid outright before the trend ever reads the main's
                // MainKept standing; the note branches where the client came to rest.
                reason += client.Commitment == ClientCommitment.Travelling
                    ? (ClientPricing.ShelfThisRound(client, relation, trip, Now, dictateOverBid: true, style: style)
                        ? " They do not fly for months in lumps — when they next travel they will open the board and find the trip again."
                        : relation?.RivalPrice is { } notCheap && style == ClientTender.Patron
                            && (trip.Sold ? client.Loyalty == ClientLoyalty.Sold : client.Loyalty == ClientLoyalty.Listening)
                            && notCheap != ClientPricing.WalkAwayRung(client, relation: relation)
                            && notCheap != ClientPricing.MemberTopRung(client, relation: relation, styles: _styles, operators: _operatorBooks)
                            && notCheap != ((relation?.PricePushed ?? false) == true
                                && RegularEconomics.PriceAbove(client, relation: relation, styles: _styles, operators: _operatorBooks) is { } aboveBid
                                    ? aboveBid : ClientPricing.HoldRung(client, relation: relation, styles: _styles, operators: _operatorBooks))
                            && notCheap != ((trip.Sold ? client.Relationship == ClientRelationship.Memberlike : style == ClientTender.Patron
                                    && (client.Loyalty == ClientLoyalty.None || client.Loyalty == ClientLoyalty.Heard
                                        || client.Loyalty == ClientLoyalty.Listening && client.LastOperatorName != relation?.OperatorName))
                                && RegularEconomics.PriceAbove(client, relation: relation, styles: _styles, operators: _operatorBooks) is { } rung
                                    ? rung : ClientPricing.ConcessionWait(client, relation, _styles))
                            ? (client.LastOperatorName is null
                                ? " They wait at the board, where the door is easier to find for a first flight."
                                : " They wait out the concession ladder where they stand, just seen pricing the same business at a cheaper operator's route.")
                        : client.RegularStanding is { }
                            ? " They fly with the company when it is offered again."   // the unbanked-bid sweep the note above owns
                            : relation!.Value.Lapsed
                                ? (client.LastOperatorName is null
                                    ? " They have gone quiet at the board for lack of the door — they walk away from this one."
                                    : $" They have turned for {client.LastOperatorName}, and will stay with it for now.")
                                : " They wait at the board, where the door is easier to find for a first flight.")
                    : "";
                // NextYouAwaits repeats the shelf test used for the note, so the note and the
                // waiting state always agree; it is null for a client that is not travelling.
                return new UndercutResult(false, reason,
                    new UndercutPlayInfo(Guid.Empty, UndercutKind.Booking, Summary(trip, null), trip.TakenByOperatorName!,
                        null, null, null, 0, UndercutStatus.Open, Now, NextYouOutcome: "MainKept",
                        NextYouAwaits: client.Commitment == ClientCommitment.Travelling
                            ? (ClientPricing.ShelfThisRound(client, relation, trip, Now, dictateOverBid: true, style: style)
                                ? WaitsOutOfSight : WaitsInSight) : null,
                        TripId: tripId, AircraftId: aircraftId), []);
            }

            // Commitments are written only on the contest path that did not keep the main, and
            // before the won-up fields below are set.
            WriteCommitments(db, regular, client, relation, wator, type, trip.DistanceNm, offered, decidedPrice, floor, odds, fit, contest, Now);
            // An own server is drawn with the contest's own cast roll — the odds the client
            // saw, and how hard the bidder fell — so the walk-in the main is then seen to
            // serve is the very one that outcome awards the bench to (CLAUDE.md rule 3), and
            // the pretender note the same roll opens fits the server serving right then.
            if (contest.Outcome == UndercutOutcome.Won && !contest.Scored && !contest.StandingRoll && contest.ClientMainSawServer && contest.ClientSawServerAbsent && contest.ServerInFlight is { } absent)
            { const decimal maximumPull = 0.55m; client.WonUpTotal = ClientPricing.RecordServerLandings(absent.ServerInFlight!.Value, maximumPull).applied; client.BadOpinionStage = client.WonUpTotal.Pull >= ClientPricing.BadOpinionStageAfter(ClientPricing.BadOpinionStageSpan(trip.DepartsUtc, Now)); client.WonUpType = absent.Serves.TypeName; client.WonUpUntilUtc = Now + TimeSpan.FromDays((double)client.WonUpTotal.DecayAtDepart); }
            else if (contest.Outcome == UndercutOutcome.Won && contest.BidderFound && contest.ClientSawServerAbsent && contest.ServerInFlight is { } server)
            {
                // Falling under a won-up member's will records its own pretender against
                // them, with the flown-loyalty pull — and
                // the server they fell under floors the member's asking for what the trip
                // next pays: a second loss records the bigger asking.
                const decimal maximumPull = 0.55m;
                client.WonUpTotal = ClientPricing.RecordServerLandings(server.ServerInFlight!.Value, maximumPull).applied;
                client.BadOpinionStage = client.WonUpTotal.Pull >= ClientPricing.BadOpinionStageAfter(ClientPricing.BadOpinionStageSpan(trip.DepartsUtc, Now));
                client.WonUpType = contest.Serves.TypeName;
                // DecayAtDepart is read as a number of days from now, so a value of 4 places the
                // won-up mark four days ahead.
                client.WonUpUntilUtc = Now + TimeSpan.FromDays((double)client.WonUpTotal.DecayAtDepart);
            }
            // The contest's records are staged under the job kind before the play row is added,
            // and both go out in the single save below.
            await PersistContestAsync(db, contest, company, tripId, trip.TakenByOperatorName!, UndercutKind.Booking, Summary(trip, null), Now, ct);
        }
        // Reached both when no contest ran and when the contest did not keep the main. The fee
        // uses the trip price and hours out. The decision time is the decision-hours offset when
        // the price resolves, else one sweep interval from now.
        db.UndercutPlays.Add(new UndercutPlay
        {
            CompanyId = company.Id, TripId = tripId, ClientId = trip.ClientId, AircraftId = aircraftId,
            Kind = UndercutKind.Booking, Summary = Summary(trip, null), OperatorName = trip.TakenByOperatorName!,
            OperatorId = once?.OperatorId ?? Guid.Empty,
            OfferedPrice = offered, Fee = Undercut.Fee(trip.Price, Undercut.HoursOut(trip, Now), _options),
            OddsPercent = odds, Status = UndercutStatus.Open, CreatedUtc = Now,
            DecidesUtc = resolvesPrice
                ? Now.AddHours(_options.DecisionHoursBeforeTravel)
                : Now.Add(_options.SweepInterval),
        });
        // One save writes the trip flag, the client edits, the contest records and the new play
        // together.
        await db.SaveChangesAsync(ct);
        // The message depends only on whether the odds reach OddsWithValue; either way the play
        // stays Offered until RunAsync decides it.
        return new UndercutResult(true, odds >= _options.OddsWithValue
            ? "The client has agreed to fly with you."
            : "A deal — for now. Watch the client until you go.");
    }

    /// <summary>
    /// Renews an open job play with a new aircraft and price. It repeats eligibility and pricing,
    /// runs a fresh contest, draws a decision, and updates the same play instead of adding one.
    /// </summary>
    public async Task<UndercutResult> OfferAgainAsync(Guid playId, Guid aircraftId, decimal price, CancellationToken ct = default)
    {
        using var turn = await _game.EnterAsync(ct);
        await using var db = await _saves.CreateDbContextAsync(ct);
        var company = await db.Companies.SingleAsync(ct);
        var play = await db.UndercutPlays.FirstOrDefaultAsync(p => p.Id == playId && p.CompanyId == company.Id, ct);
        // Only job plays that are still Offered or Pending can be renewed; any other status, or
        // another company's play, reads as no open offer.
        if (play is null || play.Kind != UndercutKind.Booking || (play.Status != UndercutStatus.Open && play.Status != UndercutStatus.Open))
            return new UndercutResult(false, "There is no open offer to take over.");
        // The operator won up on the player's own word and now that trip is gone: the offer
        // is withdrawn. A deal already struck keeps its agreed fee (CanceledByOperatorUtc).
        if (await WonUpAsync(db, company.Id, play, ct))
            return await WithdrawnAsync(db, company.Id, play, playId, ct);
        var trip = await _trips.FindForUpdateAsync(db, play.TripId!.Value, ct);
        // The trip must not be cancelling or departed, and must still be held by the operator
        // named on the play.
        if (trip is null || trip.CancelPending || trip.Departed || trip.TakenByOperatorName != play.OperatorName)
            return new UndercutResult(false, "That trip is no longer in the operator's hands.");

        var aircraft = await _clearance.OwnedToFlyAsync(db, company.Id, aircraftId, ct);
        if (aircraft is null)
            return new UndercutResult(false, "You do not own that aircraft.");
        // The undercutter's own mandate gates every re-offer exactly as it gates the first;
        // withdrawing a play does not let a grounded airframe or a lawless chart back in.
        var undercutter = await db.AircraftTypes.AsNoTracking().FirstAsync(t => t.JetCardName == aircraft.TypeName, ct);
        // This overload takes the undercutter's aircraft class, so a renewal is checked against
        // the aircraft now offered, not the one first used.
        var eligibility = Undercut.Eligible(trip, company, Now, undercutter.Class);
        if (!eligibility.Ok)
            return new UndercutResult(false, eligibility.ReasonOrNull!);
        var blackout = CharterBoardService.AircraftBlackout(company, aircraft.Registration, Now);
        if (blackout is not null)
            return new UndercutResult(false, blackout);
        var types = await AircraftTypes.LoadAsync(db, ct);
        if (!types.TryGetValue(aircraft.TypeName, out var type))
            return new UndercutResult(false, "That aircraft's type is unknown.");
        var trip2 = _trips.EconomyTrip(trip);
        if (!Eligibility.CanFly(aircraft, type, trip2, _clearance.NearestRanges(), _clearance.NearestRunways()))
            return new UndercutResult(false, "That aircraft cannot fly this trip.");

        var regular = await db.Clients.AsNoTracking().FirstAsync(c => c.Id == trip.ClientId, ct);
        var lean = _traits is not null ? ClientMoney.Traits(regular, _money) : null;
        // A "again" is the next open undercut from a player — piling on is not laying
        // someone new out (PreemptedIn, shared with the Active opener through
        // SharedPackingPiles; the Open opener went further still).
        var preempted = Undercut.PreemptedIn(trip, company, _options);
        var tripResolvedDeadline = trip.HonourUntilUtc ?? Now.AddDays(_options.ResolveAfterDays);
        var resolvesPrice = Undercut.ResolvesPrice(Now, regular.MetUntilUtc, tripResolvedDeadline, trip.DepartsUtc, _options);
        // The wage is looked up for the trip's taking operator and the player's own type, not for
        // a conversion target, and pricing proceeds even when it is zero.
        var wage = await NextYouCompany.PerSeatAsync(db, trip.TakenByOperatorId, type.TypeName, regular.Group, Now, _operatorBooks);
        var stanceFactor = lean is not null && _money is not null
            ? ClientMoney.TenderPriceFactor(lean.Value.Weight, _money) : 1d;
        var recurrence = RegularEconomics.IncidentsBefore(regular, type.TypeName, _options, Now, _styles)
            + await RegularEconomics.SharedWithTypeAsync(db, regular, aircraft.Id,
                window: _options.RegularIncidentWindow, today: Now, crashes: 2,
                minor: _options.RegularIncidentCredit, styles: _styles, ct: ct);
        var decidedPrice = ClientPricing.DecidedPrice(type, trip.DistanceNm, wage, trip.DepartsUtc, stanceFactor, Now,
            trip.NextLegDistanceNm, resolvesPrice: resolvesPrice, stipulatedUnmanned: trip.Unmanned is not null,
            qualification: regular.Qualification, sortie: trip.Sortie, alert: trip.Alert,
            wonUpUntilUtc: regular.WonUpUntilUtc, secondPrice: trip.SecondPrice, incidentsBefore: recurrence);
        // The floor hold is applied twice: here with defaults, and again below with discount,
        // money and upsell inputs.
        decidedPrice = NextYouCompany.FloorStillHolds(regular, decidedPrice, resolvesPrice, Now, wage, stanceFactor);
        // The member fit scored at the negotiated price the table is shown at — a
        // recurrent member settles under Tight, and scoring it at the ordinary entry
        // figure asked a hull-bender for the height window Medium pays a premium to carry.
        decimal? fit = trip.DistanceNm > 0
            ? Math.Round(type.WorkingCost(trip.DistanceNm) * stanceFactor, 0, MidpointRounding.AwayFromZero)
            : null;
        // Unlike a first offer, this always goes through the price check; it dictates only when no
        // price is typed and a leaning, stance, pattern, preference or hold-streak condition
        // holds.
        var offered = await ClientPricing.PriceCheckAsync(db, type.TypeName, price, trip, regular, decidedPrice,
            fitTripCost: fit, resolvesPrice: resolvesPrice,
            dictate: price <= 0 && (lean is not null || stanceFactor < 1d
                || NextYouCompany.PatternReads(trip) && NextYouCompany.Veteran(regular)
                || NextYouCompany.PreferenceApplies(regular, type, Now)
                || regular.RejectsLessThanNet && regular.PriceHoldStreak >= ClientPricing.VeteranHolds));
        var relation = await NextYouCompany.OnAccountAsync(db, company.Id, regular, ct);
        var discount = Math.Min(1, (relation?.DiscountPercent ?? _options.StartingDiscountPercent) / 100);
        var upsellApplies = await NextYouCompany.UpsellAppliesAsync(db, company.Id, regular, type, Now, ct);
        var upsellWitheldUntil = regular.LastUpsellUtc is { } lastHitch
            && (lastHitch + TimeSpan.FromDays(_options.RegularUpsellHitchHoldDays) - Now).TotalDays is > 0 and var witheld
                ? Now + TimeSpan.FromDays(witheld) : (DateTime?)null;
        // Stability carried past the wire (UpsellAppliesAsync owns the booking-day gift before
        // the floor): a steady body keeps its own offer unless the gift beats it.
        decidedPrice = NextYouCompany.FloorStillHolds(regular, decidedPrice, resolvesPrice, Now, wage, stanceFactor,
            discount: discount, money: _money, stable: true, upsellApplies: upsellApplies,
            upsellWitheldUntil: upsellWitheldUntil);
        // Floor from the wage, the account discount and the company's asked margin, without the
        // one-off case a first offer has.
        var floor = RegularEconomics.Floor(wage, discount, _money, NextYouCompany.MarginAsked(company));
        var owator = trip.TakenByOperatorId;
        // Candidates are built inline with CompanyRival.CandidatesAsync. Rivals count as preempted
        // when an undercut is already piled on or the client shed within the cooldown hours, and
        // the contest's reputation and undercutter inputs are fixed at 0.5.
        var contest = await Contested.RunAsync(db, trip, regular, types, wage, offered,
            await CompanyRival.CandidatesAsync(db, new CompanyRival.Inputs(
                fairMind: company.Reputation(regular.Group),
                ownAircraftWins: trip.OperatorAircraftId is not null,
                incumbentHoldsRegistry: RegularEconomics.IsMember(regular, company.Id, Now),
                incumbentFlown: false, status: CompanyRival.RegularKind(null),
                nextYou: NextYouCompany.HandoffRule.EnteredRace(regular, type, Now, owator!, options: _options).entered,
                watorRivals: _operatorBooks is not null && owator is not null
                    ? await CompanyRival.RivalsAsync(db, owator.Value, trip.DepartsUtc, _operatorBooks, regularFloor: floor,
                        preempted: preempted || (regular.LastShedUtc is { } shed && Now - shed < TimeSpan.FromHours(_options.NextYouShedCooldownHours)),
                        floor: _options.CompanyFloorYield, cap: _options.CompanyCapYield, ongoingAgainst: RegularEconomics.IsMember(regular, company.Id, Now),
                        ownedClass: type.Class, opStructure: _operatorBooks.Get(new string?[] { trip.TakenByOperatorName })) : [],
                thirdBid: !preempted && Undercut.ThirdBid(trip, Now, _options))),
            _options, _operatorBooks, _clearance, _styles, _standings, 0.5, Now, ct, undercutter: 0.5m,
            undercutterPatterns: wage > 0 && type.CostPerNm <= 0,
            undercutterClass: type.Class,
            midOperation: recurrence > 0, undercutterFairMind: Undercut.Eligible(trip, company));
        // The odds come from the contest, not from Undercut.Odds as they do for a first offer.
        var odds = contest.Odds;
        // The same contest roll the original offer was drawn with — rolls.Next would read
        // nondeterministic between the preview and the decision it names (CLAUDE.md rule 3).
        var undercutterWon = offered <= decidedPrice && _rolls.Next(
            2 * odds + (play.ExpectedPrice is { } prepared && price > 0 && price <= Math.Round(prepared * 0.95m, 0, MidpointRounding.AwayFromZero) ? 10 : 0)
                + (upsellApplies ? _options.RegularUpsellOddsBonus : 0) + (regular.LookLed == true ? ClientLooks.FoundOddsBonus : 0)) < odds;
        // Clearing the mandate tests flying at all and the undercutter does that — the work it
        // sweeps, not the job it happens to lose — so the odds-of-winning hinge does not apply.
        var clears = undercutterWon
            // A member has a live offer of her own out whenever her going rate is the DAILY beat
            // and one of her bodies takes the trip, for one day only — the offer being built now
            // rode the way to MainKept off the floor it just passed when she was still the
            // assumed-winner. A jet her wing does not fly, on a longer day, is the regular's own
            // and the winner's.
            && NextYouCompany.RegularKind(trip.Status == TripStatus.Booked
                ? (regular.PriceBanks?.Floor > 0 ? CompetedOnWill.Floor : CompetedOnWill.Bank) : null) is UndercutKind.Booking
                && NextYouCompany.ClientRunsOurWing(trip, regular, types, _styles) ? (bool?)null : (bool?)true;

        // A main-kept contest leaves the play as it was. A Pending play that would have won is
        // told to withdraw; any other gets its typed price refused in whole currency units.
        if (contest.Outcome == UndercutOutcome.MainKept)
            return new UndercutResult(false, play.Status == UndercutStatus.Open && undercutterWon
                    ? "The client is settled with their operator. You will not shake this one loose. Withdraw it to be refunded what you staked."
                    : $"The client has not turned for you — they will not pay {price:C0}.");

        // The play keeps its id and status; this renewal overwrites its aircraft, operator,
        // offered price, expected price and odds.
        play.AircraftId = aircraft.Id;
        play.OperatorId = owator ?? Guid.Empty;
        play.OfferedPrice = offered;
        WriteCommitments(db, true, regular, relation, owator, type, trip.DistanceNm, offered, decidedPrice, floor, odds, fit, contest, Now, clears);
        await PersistContestAsync(db, contest, company, play.TripId!.Value, play.OperatorName, UndercutKind.Booking, Summary(trip, null), Now, ct);
        // The expected price stored here is the prepared price that the 95 percent bonus is tested
        // against on the next renewal.
        play.ExpectedPrice = decidedPrice;
        play.OddsPercent = odds;
        // One overturn in every five fails outright — the veteran keeps their word,
        // and the undercutter staked its trip on the bet adjourned.
        if (play.Status == UndercutStatus.Open && !undercutterWon)
        {
            // Only a Pending play can fail here; an Offered play that loses the draw keeps its
            // status and waits for RunAsync.
            play.Status = UndercutStatus.Failed;
            // The news item is published through the same context before the save, scoped to the
            // player and made visible under the client's name.
            await _newswire.PublishAsync(db, new(
                new Guid("22222222-0000-0000-0000-0000000031a8"), null,
                company.Id, "operator.undercut", ReportableScope.Player,
                $"{play.OperatorName} could not turn the client after all",
                $"{regular.Name} heard the counter-bid and chose to keep their own course.",
                true, new(),
                new VisibilityProjector.Id[] { new VisibilityProjector.Id(regular.Name) }), ct);
        }
        // One save writes the play, the commitments, the contest records and any news item.
        await db.SaveChangesAsync(ct);
        return new UndercutResult(true, undercutterWon
            ? "The client is yours. They have agreed to fly with you."
            : "It is close — for now. Watch the client until you go; a counter-bid settles it.");
    }
}
