/*
 * Books, drops, moves and charges the per-leg cabin extras (catering, cars and customs) held as
 * LegService rows, and records the cabin scores and cleaning for each landing. Set edits one leg's
 * rows in an in-memory Booking and returns messages instead of throwing. RerouteAsync and
 * WeatherCarAsync move or add rows when a flight changes airport. Each of these three finishes
 * with RepriceAsync on the same Booking. LandedAsync charges the rows for the landed stop, then
 * counts flights since the last clean and may book one, while ServedAsync scores inflight service
 * separately.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Cabin;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Inflight;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

public sealed partial class CabinService : ICabinService
{
    /// <summary>
    /// Returns messages explaining why a request could not be applied, or an empty array when it
    /// was applied. leg.Stop must have a value and is 1-based, so stop 1 reads Plans[0]. Catering
    /// is held at the departure airport, while cars and customs are held at the arrival airport.
    /// </summary>
    private IReadOnlyList<string> Set(SaveDbContext db, Booking b, TripLeg leg, CabinRequest request, bool booked)
    {
        ItineraryLeg plan = b.Plans[leg.Stop.Value - 1];
        Place place = b.Places.GetValueOrDefault(plan.FromIcao);
        Place place2 = b.Places.GetValueOrDefault(plan.ToIcao);
        switch (request)
        {
            case CabinRequest.LightCatering:
            case CabinRequest.HotMeal:
            case CabinRequest.FullCatering:
            {
                CateringLevel level = LevelOf(request);
                if (booked)
                {
                    // Reuses the leg's existing catering row if there is one, otherwise adds one
                    // at the departure airport.
                    LegService legService4 = SoldFor(LegServiceKind.Catering) ?? AddFor(LegServiceKind.Catering, plan.FromIcao);
                    CateringLevel? catering = legService4.Catering;
                    // A level already booked that is higher than the requested one is kept, so
                    // asking for plain catering never downgrades a leg booked higher.
                    if (catering.HasValue && catering.GetValueOrDefault() > level)
                    {
                        CateringLevel? catering2 = legService4.Catering;
                        legService4.Catering = (catering2.HasValue ? new CateringLevel?(catering2.GetValueOrDefault()) : null);
                    }
                    else
                    {
                        legService4.Catering = level;
                    }
                }
                else
                {
                    LegService legService5 = SoldFor(LegServiceKind.Catering);
                    if (legService5 != null)
                    {
                        Remove(db, legService5);
                    }
                }
                break;
            }
            case CabinRequest.Champagne:
                if (booked)
                {
                    // Champagne needs a catering row, so one is created at Light level when
                    // none exists.
                    LegService legService6 = SoldFor(LegServiceKind.Catering) ?? AddFor(LegServiceKind.Catering, plan.FromIcao);
                    CateringLevel? catering3 = legService6.Catering;
                    if (!catering3.HasValue)
                    {
                        legService6.Catering = CateringLevel.Light;
                    }
                    legService6.Champagne = true;
                }
                else
                {
                    LegService legService7 = SoldFor(LegServiceKind.Catering);
                    if (legService7 != null)
                    {
                        legService7.Champagne = false;
                        // Clearing the champagne flag drops the whole catering row only when the
                        // trip asks for no catering at all; otherwise the food stays booked.
                        if (!CabinRequests.Of(b.Trip).Any(IsCatering))
                        {
                            Remove(db, legService7);
                        }
                    }
                }
                break;
            case CabinRequest.GroundTransport:
            case CabinRequest.CarToClinic:
                if (booked)
                {
                    AirportTier? airportTier2;
                    // A car can be booked only where the arrival airport has a known tier and
                    // CabinRules offers cars at that tier. An unknown airport counts as having no
                    // cars.
                    if (!((airportTier2 = place2?.Tier).HasValue && CabinRules.CarOffered(airportTier2.GetValueOrDefault(), options)))
                    {
                        return new string[1] { plan.ToIcao + " has no cars." };
                    }
                    if (SoldFor(LegServiceKind.Car) == null)
                    {
                        AddFor(LegServiceKind.Car, plan.ToIcao);
                    }
                }
                else
                {
                    LegService legService3 = SoldFor(LegServiceKind.Car);
                    if (legService3 != null)
                    {
                        // A car placed on this leg by a weather diversion cannot be dropped here,
                        // because it carries the client to the airport they were going to.
                        if (b.WeatherCarLegs?.Contains(leg.Id) == true)
                        {
                            return new string[1] { $"The car stays: it takes {b.Trip.ClientName} between {plan.ToIcao} and the airport they were going to." };
                        }
                        Remove(db, legService3);
                    }
                }
                break;
            case CabinRequest.CustomsAtFbo:
                if (booked)
                {
                    // Customs is refused unless the two countries count as a border crossing and
                    // some FBO at the arrival airport offers customs.
                    if (!CabinRules.CrossesBorder(place?.Country, place2?.Country, options))
                    {
                        return new string[1] { "This leg doesn't cross a border." };
                    }
                    if (!place2.Customs(options).Any())
                    {
                        return new string[1] { "No FBO at " + plan.ToIcao + " offers customs." };
                    }
                    if (SoldFor(LegServiceKind.Customs) == null)
                    {
                        AddFor(LegServiceKind.Customs, plan.ToIcao);
                    }
                }
                else
                {
                    LegService legService = SoldFor(LegServiceKind.Customs);
                    if (legService != null)
                    {
                        Remove(db, legService);
                    }
                }
                break;
        }
        return Array.Empty<string>();

        // The leg's row of a kind; a new one at an airport; a row dropped from the book.
        LegService? SoldFor(LegServiceKind kind) => b.Rows.FirstOrDefault(r => r.LegId == leg.Id && r.Kind == kind);
        LegService AddFor(LegServiceKind kind, string icao)
        {
            var row = new LegService { CompanyId = b.Trip.CompanyId!.Value, TripId = b.Trip.Id, LegId = leg.Id, Kind = kind, AirportIcao = icao };
            db.LegServices.Add(row);
            b.Rows.Add(row);
            return row;
        }
        void Remove(SaveDbContext db, LegService row)
        {
            db.LegServices.Remove(row);
            b.Rows.Remove(row);
        }
    }

    /// <summary>
    /// Picks the arrival FBO, in this order: keep the chosen one if it qualifies, then any
    /// qualifying FBO the operator owns, then the contract FBO with the cheapest Jet A, then the
    /// cheapest posted Jet A price. When customs is needed, only FBOs that offer customs qualify.
    /// </summary>
    private async Task<string> ArrivalFboAsync(string chosen, Place to, bool needsCustoms, IReadOnlyList<OwnedFbo> owned, CancellationToken ct)
    {
        if (to == null || to.Fbos.Count == 0)
        {
            return chosen;
        }
        List<Fbo> able = (needsCustoms ? to.Customs(options).ToList() : to.Fbos.ToList());
        if (able.Any((Fbo f) => f.Id == chosen))
        {
            return chosen;
        }
        Fbo fbo = able.FirstOrDefault((Fbo f) => owned.Any((OwnedFbo o) => o.FboId == f.Id));
        if (fbo != null)
        {
            return fbo.Id;
        }
        // With no qualifying FBO, the chosen one is returned unchanged, even though it may not
        // offer customs.
        if (able.Count == 0)
        {
            return chosen;
        }
        FuelQuote quote = await fuel.QuoteAsync(to.Icao, ct);
        // Example: the qualifying FBOs are A and B, chosen is C, none is owned, and only B is on
        // contract, so B is returned.
        Fbo obj = able.Where((Fbo f) => quote.IsContract(f.Id)).OrderBy((Fbo f) => quote.Contract[f.Id].JetA).FirstOrDefault();
        if (obj != null)
        {
            return obj.Id;
        }
        // FBOs with no posted price sort last because they count as decimal.MaxValue. First cannot
        // fail here, because able is known to be non-empty.
        return able.OrderBy((Fbo f) => quote.Prices.FirstOrDefault((FboPrice p) => p.Fbo.Id == f.Id)?.JetA ?? decimal.MaxValue).First().Id;
    }

    /// <summary>
    /// Moves a leg's uncharged car and customs rows when the leg lands somewhere else. Catering is
    /// left alone because it is tied to the departure. Returns notes for the client.
    /// </summary>
    internal async Task<IReadOnlyList<string>> RerouteAsync(SaveDbContext db, Trip trip, TripLeg leg, TripLeg? onward, string bookedTo, CancellationToken ct)
    {
        if (!options.Enabled)
        {
            return Array.Empty<string>();
        }
        List<LegService> rows = await db.LegServices.Where((LegService s) => s.TripId == trip.Id && s.LegId == leg.Id && s.ChargedUtc == null && s.Kind != LegServiceKind.Catering).ToListAsync(ct);
        if (rows.Count == 0)
        {
            return Array.Empty<string>();
        }
        List<string> notes = new List<string>();
        if (onward != null)
        {
            // When an onward leg exists, the rows go to it unchanged and keep their airport.
            foreach (LegService item in rows)
            {
                item.LegId = onward.Id;
            }
        }
        else
        {
            Place destination = (await PlacesAsync(db, new string[1] { trip.DestinationIcao }, ct)).GetValueOrDefault(trip.DestinationIcao);
            foreach (LegService item2 in rows)
            {
                // Without an onward leg, rows are retargeted to the trip destination. Customs is
                // deleted if nobody there clears it, and nothing is charged for it.
                if (item2.Kind == LegServiceKind.Customs && (destination == null || !destination.Customs(options).Any()))
                {
                    db.LegServices.Remove(item2);
                    notes.Add($"No FBO at {trip.DestinationIcao} clears customs: the customs booked at {bookedTo} is off, and nobody pays for it.");
                }
                else
                {
                    item2.AirportIcao = trip.DestinationIcao;
                }
            }
            if (rows.Any((LegService r) => r.Kind == LegServiceKind.Car))
            {
                notes.Add($"The car booked at {bookedTo} now meets them at {trip.DestinationIcao}.");
            }
        }
        Booking b = await LoadAsync(trip, db, ct);
        // Rows that were just marked Deleted are taken out of the booking so that RepriceAsync
        // does not price them.
        b.Rows.RemoveAll((LegService r) => db.Entry(r).State == EntityState.Deleted);
        await RebuildAsync(b, db, ct);
        return notes;
    }

    /// <summary>
    /// Returns the client's price for a car at icao, marked up from CarUsd for the trip's passenger
    /// count. Returns null when options is disabled, the airport or its tier is unknown, or CarUsd
    /// gives no cost.
    /// </summary>
    internal async Task<decimal?> WeatherCarQuoteAsync(SaveDbContext db, Trip trip, string icao, CancellationToken ct)
    {
        if (!options.Enabled)
        {
            return null;
        }
        Place value = (await PlacesAsync(db, new string[1] { icao }, ct)).GetValueOrDefault(icao);
        if (value?.Tier is AirportTier airportTier && CabinRules.CarUsd(trip.Pax, airportTier, options) is decimal cost)
        {
            return CabinRules.ClientPays(cost, options);
        }
        return null;
    }

    /// <summary>
    /// Handles a weather diversion to alternateIcao. departure means the leg now leaves from the
    /// alternate, so uncharged catering moves there. Otherwise the passengers land at the alternate
    /// and travel on to closedIcao.
    /// </summary>
    internal async Task<IReadOnlyList<string>> WeatherCarAsync(SaveDbContext db, Trip trip, TripLeg leg, bool departure, string alternateIcao, string closedIcao, CancellationToken ct)
    {
        if (!options.Enabled)
        {
            return Array.Empty<string>();
        }
        List<string> notes = new List<string>();
        Booking b = await LoadAsync(trip, db, ct);
        if (departure)
        {
            foreach (LegService legService in b.Rows.Where((LegService s) => s.LegId == leg.Id && s.ChargedUtc == null && s.Kind == LegServiceKind.Catering))
            {
                legService.AirportIcao = alternateIcao;
            }
        }
        // An uncharged car already on the leg is kept and only described in a note, so no second
        // car is booked.
        if (b.Rows.Any((LegService s) => s.LegId == leg.Id && s.ChargedUtc == null && s.Kind == LegServiceKind.Car))
        {
            notes.Add("The car booked for them takes them " + (departure ? "from " + closedIcao + " to " + alternateIcao : "on from " + alternateIcao + " to " + closedIcao) + ".");
        }
        else
        {
            Place place = b.Places.GetValueOrDefault(alternateIcao);
            if (!(place?.Tier is AirportTier airportTier && CabinRules.CarOffered(airportTier, options)))
            {
                notes.Add(alternateIcao + " has no cars to book: they make their own way " + (departure ? "there" : "on") + ".");
            }
            else
            {
                // CompanyId must be set, or .Value throws. The car is added both to the context
                // and to b.Rows so that the reprice below includes it.
                LegService car = new LegService
                {
                    CompanyId = trip.CompanyId!.Value,
                    TripId = trip.Id,
                    LegId = leg.Id,
                    Kind = LegServiceKind.Car,
                    AirportIcao = alternateIcao
                };
                db.LegServices.Add(car);
                b.Rows.Add(car);
                notes.Add($"A car takes them {(departure ? "from " + closedIcao + " to " + alternateIcao : "on from " + alternateIcao + " to " + closedIcao)}, at cost plus {options.Services.ClientMarkupPercent:0.#}%, paid by {trip.ClientName} when the leg lands.");
            }
        }
        await RebuildAsync(b, db, ct);
        return notes;
    }

    /// <summary>
    /// Runs only for arrived flights. The landing time is the block-in time, or Now when there is
    /// none.
    /// </summary>
    internal async Task LandedAsync(SaveDbContext db, Trip trip, TripLeg leg, Aircraft jet, FlightLog log, CancellationToken ct)
    {
        if (!options.Enabled || log.Outcome != FlightOutcome.Valid)
        {
            return;
        }
        DateTime at = log.BlockInUtc ?? Now;
        if (trip != null && !trip.IsFerry && trip.Pax > 0 && leg != null && leg.IsOccupied)
        {
            // The log records the count and penalty from before this flight, and then the counter
            // goes up. Example: at 3 flights the log stores 3 and the penalty for 3, and the jet
            // moves to 4.
            log.FlightsSinceClean = jet.FlightsSinceClean;
            log.UncleanCabinPenalty = CabinRules.UncleanPenalty(jet.FlightsSinceClean, options);
            jet.FlightsSinceClean++;
            if (CabinRequests.IsScored(trip))
            {
                TailCabin tailCabin = await TailAsync(db, jet, ct);
                // The tail's cabin is saved on the leg as JSON before charging, which keeps the
                // state that the charges and credit were based on.
                leg.TailCabinJson = CabinRequests.ToJson(tailCabin);
                await ChargeAsync(db, trip, leg, tailCabin, log, at, ct);
                var (num, text) = CabinRules.Unasked(await CabinFitted.FittedToAsync(db, jet, ct), jet.ExecutiveLayout, CabinRequests.Of(trip), options);
                log.UnaskedCabinCredit = num;
                // The list of unasked extras is stored only when they earned a positive credit.
                log.UnaskedCabinExtras = ((num > 0.0) ? text : null);
            }
        }
        // The cleaning check also runs for ferry and empty legs, using the counter as it now
        // stands. A clean is booked only if the jet opts in, a clean is due, the arrival airport
        // is known and a cost can be listed there.
        if (!jet.CleanWhenDue || !CabinRules.CleanDue(jet.FlightsSinceClean, options) || log.ArrivalIcao == null || await ListCleanCostAsync(db, jet, log.ArrivalIcao, ct) is not decimal cost)
        {
            return;
        }
        (string, decimal)? obj = await FreeCleanAsync(db, jet, log.ArrivalIcao, cost, at, ct);
        // When FreeCleanAsync finds something, the clean is recorded at zero cost along with that
        // result; otherwise the listed cost applies.
        Clean(db, jet, log.ArrivalIcao, obj.HasValue ? 0m : cost, at, trip?.Id, log.Id, obj);
    }

    /// <summary>
    /// Scores inflight service only for arrived, occupied passenger legs of non-ferry trips, and
    /// only when the log's inflight facts were touched. The scores are written onto the log.
    /// </summary>
    internal async Task ServedAsync(SaveDbContext db, Trip trip, TripLeg leg, Aircraft jet, FlightLog log, CancellationToken ct)
    {
        InflightOptions inflightOptions = inflight;
        if (inflightOptions == null || !inflightOptions.Enabled || log.Outcome != FlightOutcome.Valid)
        {
            return;
        }
        if (trip == null || trip.IsFerry || trip.Pax <= 0 || !leg.IsOccupied)
        {
            return;
        }
        InflightFacts iaf = InflightFacts.Of(log);
        if (iaf.Untouched)
        {
            return;
        }
        CabinLeg cabinLeg = await InflightLegAsync(db, trip, leg, jet, ct);
        InflightScore inflightScore = InflightRules.Score(iaf, cabinLeg.Scoring, inflight, false);
        log.InflightCredit = inflightScore.Credit;
        log.InflightCreditWords = inflightScore.CreditWords;
        log.InflightPenalty = inflightScore.Penalty;
        log.InflightPenaltyWords = inflightScore.PenaltyWords;
        // Logs only when there is a credit or a penalty; the text "nothing" stands in for missing
        // wording.
        if (inflightScore.Credit > 0.0 || inflightScore.Penalty > 0.0)
        {
            logger.LogInformation("Cabin service on {Route}: {Credit:0.00} better ({CreditWords}), {Penalty:0.00} worse ({PenaltyWords})", Itinerary.Route(trip, " → "), inflightScore.Credit, inflightScore.CreditWords ?? "nothing", inflightScore.Penalty, inflightScore.PenaltyWords ?? "nothing");
        }
    }

    /// <summary>
    /// Charges every uncharged row on legs that share this leg's stop number, so rows moved between
    /// legs of one stop are still found.
    /// </summary>
    private async Task ChargeAsync(SaveDbContext db, Trip trip, TripLeg leg, TailCabin tail, FlightLog log, DateTime when, CancellationToken ct)
    {
        List<Guid> stopLegs = trip.Legs.Where((TripLeg l) => l.Stop == leg.Stop).Select((TripLeg l) => l.Id).ToList();
        foreach (LegService item in await db.LegServices.Where((LegService s) => s.TripId == trip.Id && s.ChargedUtc == null && stopLegs.Contains(s.LegId)).ToListAsync(ct))
        {
            // A departure car sits at the leg's origin rather than its destination. Catering and
            // departure cars are always charged, while other rows are charged only if they are at
            // the airport actually landed at. The rest stay uncharged for a later landing.
            bool departureCar = item.Kind == LegServiceKind.Car && item.AirportIcao == leg.FromIcao && item.AirportIcao != leg.ToIcao;
            if (item.Kind != LegServiceKind.Catering && log.ArrivalIcao != item.AirportIcao && !departureCar)
            {
                continue;
            }
            item.ChargedUtc = when;
            string kind = item.Kind switch
            {
                LegServiceKind.Catering => $"{item.Catering} catering{(item.Champagne ? " and champagne" : "")} from {item.AirportIcao}",
                LegServiceKind.Car => "Car at " + item.AirportIcao,
                _ => "Customs at " + item.AirportIcao,
            };
            // Each row writes two ledger lines: what the client owes, and the supplier cost as a
            // negative paid amount, which is labelled on the house when OnTheHouse is set.
            Line(db, trip, log, LedgerCategory.TripServiceIncome, item.ClientPays, kind + ", paid by " + trip.ClientName, when);
            Line(db, trip, log, LedgerCategory.TripServiceCost, -item.Cost, item.OnTheHouse ? kind + ", on the house" : kind, when);
        }
        // Wi-Fi is considered only when the trip asked for it and the leg has a stop number that
        // matches an itinerary leg.
        ItineraryLeg itineraryLeg = ((!CabinRequests.Of(trip).Contains(CabinRequest.Wifi) || !leg.Stop.HasValue) ? null : Itinerary.Of(trip).ElementAtOrDefault(leg.Stop.Value - 1));
        if (itineraryLeg == null)
        {
            return;
        }
        LegFacts legFacts = Facts(itineraryLeg, tail, await PlacesAsync(db, new string[2] { itineraryLeg.FromIcao, itineraryLeg.ToIcao }, ct), Array.Empty<LegService>(), false);
        CabinItem? wifi = tail.Wifi;
        // Billed only when the tail has Wi-Fi and OnLeg does not return CabinWifi for this leg.
        // The charge uses the log's active hours, and nothing is billed when there are no hours or
        // the charge is zero.
        if (wifi.HasValue && CabinRequests.OnLeg(CabinRequest.Wifi, legFacts, options) != RequestResult.Missed)
        {
            if (FlightChecks.ActiveHours(log) is double num)
            {
                decimal num2 = CabinRules.WifiCharge(wifi, num, options);
                if (num2 > 0m)
                {
                    Line(db, trip, log, LedgerCategory.TripServiceIncome, num2, $"Wi-Fi for {trip.ClientName}, {num:0.0} h", when);
                }
            }
        }
    }
}
