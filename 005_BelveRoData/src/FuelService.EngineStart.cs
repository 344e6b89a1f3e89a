/*
 * Runs at engine start for the active aircraft. It works out how many gallons to charge from the
 * reading, the fill on record and any pending order. It then prices them from the airport quote
 * and books a fuel ledger entry for the operating company, plus a margin entry when another
 * company owns the selling FBO. Finally it records the fuel and de-icing and stores the reconciled
 * fuel on board. Every change goes through one context and is saved only at the end, so a throw
 * before then books nothing.
 */
using System.Globalization;
using BelveRo.Core.Domain;
using BelveRo.Core.Facilities;
using BelveRo.Core.Fuel;
using BelveRo.Core.Trips;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace BelveRo.Data;

/// <summary>
/// Buys fuel for a flight, at the prices the airports post. The tanks' gauges are the record: the fill is
/// checked against what they read at the start (the first start books what was already in the tanks).
/// When another company owns the FBO that sold the fuel, its margin over cost is that owner's revenue
/// (<see cref="FboEconomics"/>).
/// </summary>
public sealed partial class FuelService : IFuelService
{
    /// <inheritdoc />
    public async Task<FuelPurchase?> CommitStartAsync(FuelStartPlan plan, double measuredGal, CancellationToken ct = default)
    {
        // NaN or infinity in any of these would pass through the Math.Min and Math.Max calls below
        // into the ledger amounts, so all four are rejected up front.
        if (!double.IsFinite(measuredGal) || !double.IsFinite(plan.ChargeGal) || !double.IsFinite(plan.BaselineGal) || !double.IsFinite(plan.TargetGal))
            throw new ArgumentOutOfRangeException(nameof(measuredGal), "The tanks' reading isn't a number.");
        // The scope from _game.EnterAsync stays held until the method returns, so every read and
        // write below runs inside it.
        using var _ = await _game.EnterAsync(ct);

        await using var db = await _saveFactory.CreateDbContextAsync(ct);

        var jet = await FleetQueries.ActiveAircraftAsync(db, ct, true) ?? throw new InvalidOperationException("No aircraft to fuel.");
        FuelPurchase? bought = null;

        // What the gauges read, capped at the type's tank capacity plus its tolerance band
        // (Fuel.MatchToleranceGal): a reading past the cap is a misread the ledger mustn't book as a purchase.
        // A type with no known tank size is uncapped.
        var tankGal = FuelGrades.TankGallons(jet.Type, Fuel);
        // Negative readings count as zero; with no known tank size the reading passes uncapped.
        var cappedGal = Math.Max(0, measuredGal);
        if (tankGal is { } capGal) cappedGal = Math.Min(cappedGal, capGal + Fuel.MatchToleranceGal(capGal));

        // A pending order is real only when the airport it names is where the jet is now.
        var baseline = jet.FuelOnBoardGal;
        // An order only fires when it names an FBO and the jet sits at the order's airport;
        // otherwise it buys nothing here and is still cleared at the end.
        var orderFiring = jet.FuelOrderFboId is not null && jet.FuelOrderAirportIcao == jet.LocationIcao;
        // With no fill on record, the whole reading is bought; otherwise the order's gallons, within the
        // tanks' room and the plan's charge.
        var fuelGal = baseline is null
            ? cappedGal
            : Math.Min(
                Math.Min(orderFiring ? Math.Max(0, jet.FuelOrderGal) : 0, tankGal is { } capAt ? Math.Max(0, capAt - baseline.Value) : 100000d),
                Math.Max(0, plan.ChargeGal));
        // Example: 200 gal on record, a 300 gal order, a 400 gal tank and a 150 gal charge give
        // min(min(300, 200), 150) = 150 gal. With no tank size, 100000 keeps the room from
        // limiting.
        fuelGal = Math.Round(fuelGal, 1);
        // Below half a gallon no quote is fetched, so nothing is charged, even on a first start.
        var quote = fuelGal >= 0.5 ? await QuoteAsync(jet.LocationIcao, ct) : null;
        var grade = FuelGrades.For(jet.Type, Fuel);
        // The order's price must come from the FBO it named; if that FBO is missing from the
        // quote, price stays null and the order is not charged.
        var price = orderFiring && quote?.Prices is { } firmPrices
            ? firmPrices.FirstOrDefault(p => p.Fbo.Id == jet.FuelOrderFboId)
            : null;

        // Both branches only log; the unfilled order is removed by ClearOrder before saving.
        if (jet.FuelOrderFboId is not null && price is null)
        {
            if (orderFiring && fuelGal < 0.5)
                _logger.LogInformation("Fuel order {FboId} at {Icao} dropped: the tanks had no room for it",
                    jet.FuelOrderFboId, jet.LocationIcao);
            else
                // Raced: the FBO sold, the airport went dark, or the jet moved before anyone filled up.
                _logger.LogWarning("Fuel order {FboId} at {Icao} couldn't be charged (jet at {Location}); dropped",
                    jet.FuelOrderFboId, jet.FuelOrderAirportIcao, jet.LocationIcao);
        }

        // With no fill on record, the first open pump prices the reading.
        price ??= baseline is null && quote?.Prices is { } open
            ? open.FirstOrDefault(p => quote.CompanyPrice(p, grade) > 0)
            : null;

        // A purchase is booked when a price was found, or on a first start even without one, which
        // then falls back to Fuel.PricePerUsGallon.
        if (quote is not null && (price is not null || baseline is null))
        {
            var location = jet.LocationIcao;
            var gallons = fuelGal;
            var usPrice = price is not null ? quote.CompanyPrice(price, grade) : Fuel.PricePerUsGallon;
            var dealer = price?.Fbo.Name ?? "the airport's supplier";
            // The charge is rounded to whole dollars: 150.0 gal × $5.25 = 787.50, which rounds
            // away from zero to 788.
            var total = Math.Round((decimal)gallons * usPrice, 0, MidpointRounding.AwayFromZero);

            // The leg at this airport, when one is airborne or next up — so the top-up lands on the flight.
            var flight = await db.Trips.AsNoTracking().Include(t => t.Legs)
                .Where(t => t.Status == TripStatus.Accepted && !t.IsFreelance && t.CaptainId == null)
                .OrderBy(t => t.CreatedUtc).FirstOrDefaultAsync(ct);
            var leg = flight is null ? null : TripRules.NextLeg(flight);
            // The trip is linked only when its next leg is flying and departs from this airport;
            // otherwise the entry carries no trip.
            Guid? tripId = leg is not null && leg.Status == LegStatus.Dispatched && leg.FromIcao == location ? flight!.Id : null;
            var culture = CultureInfo.InvariantCulture;
            db.LedgerEntries.Add(new LedgerEntry
            {
                CompanyId = jet.CompanyId,
                OccurredUtc = _time.GetUtcNow().UtcDateTime,
                Category = LedgerCategory.Fuel,
                Amount = -total,
                AircraftId = jet.Id,
                Description = $"Fuel at {location}, {dealer}: {gallons.ToString("N1", culture)} gal {FuelGrades.Name(grade)} × ${usPrice.ToString("0.00", culture)}"
                    + (price is not null && quote.IsOwned(price.Fbo.Id) ? " (your FBO, at cost)" : "")
                    + (baseline is null ? ", in the tanks at the first start: none was on record" : ""),
                TripId = tripId,
            });

            // Another company's FBO sold this fuel: its margin over cost is that owner's revenue.
            var owner = price is not null && quote.Owners is { } owners && owners.ContainsKey(price.Fbo.Id)
                ? await db.OwnedFbos.IgnoreQueryFilters(["Company"]).AsNoTracking()
                    .Where(o => o.FboId == price.Fbo.Id && o.SoldUtc == null)
                    .OrderBy(o => o.AcquiredUtc).FirstOrDefaultAsync(ct)
                : null;
            // A purchase at the buyer's own FBO books no margin entry; its description notes it
            // was at cost.
            if (owner is not null && owner.CompanyId != jet.CompanyId)
            {
                // The owner is credited only when the margin over quote.CostBasis is positive.
                var sold = FboEconomics.SaleMargin((decimal)gallons, usPrice, quote.CostBasis);
                if (sold > 0)
                {
                    var buyer = await db.Companies.AsNoTracking().Where(c => c.Id == jet.CompanyId).Select(c => c.Name)
                        .FirstOrDefaultAsync(ct) ?? "a company";
                    db.LedgerEntries.Add(new LedgerEntry
                    {
                        CompanyId = owner.CompanyId,
                        OccurredUtc = _time.GetUtcNow().UtcDateTime,
                        Category = LedgerCategory.FboIncome,
                        Amount = sold,
                        Description = $"{owner.Name} at {location}: fuel for {buyer}, {gallons.ToString("N1", culture)} gal × ${(usPrice - quote.CostBasis).ToString("0.00", culture)} margin",
                    });
                }
            }

            // The same context and trip are passed on, so the fuel record is saved together with
            // the ledger entries.
            await RecordFuelAsync(db, jet, quote, price, grade, gallons, usPrice, _time.GetUtcNow().UtcDateTime, tripId, ct);
            bought = new FuelPurchase(location, dealer, gallons, usPrice, total, tripId);
            _logger.LogInformation(
                "Bought {Gallons:N1} gal {Grade} at {Icao} from {Fbo} ({FboId}) at {Price:0.00} USD/gal = {Total:N0} USD{Trip}{First}",
                gallons, FuelGrades.Name(grade), location, dealer, price?.Fbo.Id, usPrice, total,
                tripId is null ? "" : $", trip {tripId}", baseline is null ? ": the tanks' fuel, none on record" : "");
        }

        // The reading is reconciled against the record here, not the charged gallons.
        var servedFuel = Math.Round(cappedGal, 1);

        // What the tanks hold now: the record's fill plus what this start bought. A reading above that,
        // beyond tolerance, is capped to it; a reading under the record keeps the record until a flight
        // burns it off.
        if (baseline is { } before)
        {
            // Example: 200 gal on record plus 150 bought gives 350 on board. A 420 gal reading
            // beyond tolerance is cut to 350, and a 180 gal reading stays at 200.
            var onBoard = before + (bought?.Gallons ?? 0);
            if (servedFuel > onBoard + Fuel.MatchToleranceGal(onBoard))
            {
                _logger.LogWarning(
                    "The tanks measured {Measured:N1} gal; the company owns {Owned:N1} gal: kept that",
                    servedFuel, onBoard);
                servedFuel = Math.Round(onBoard, 1);
            }
            else if (servedFuel < before)
            {
                _logger.LogInformation(
                    "The tanks measured {Measured:N1} gal; the record's {OnRecord:N1} gal stand until a flight burns them",
                    servedFuel, before);
                servedFuel = Math.Round(before, 1);
            }
        }

        // De-ice, booked on the flight when this start bought fuel for one.
        await ChargeDeIcingAsync(jet, _time.GetUtcNow().UtcDateTime, db, bought?.TripId, ct);
        // On a first start the capped reading itself becomes the record.
        jet.FuelOnBoardGal = servedFuel;
        // The order is cleared whether it was filled, dropped or never fired.
        ClearOrder(jet);
        await db.SaveChangesAsync(ct);
        // Null when nothing was charged.
        return bought;
    }
}
