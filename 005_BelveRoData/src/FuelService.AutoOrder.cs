/*
 * Turns an OFP's ramp fuel into a refuel order for the active aircraft at its current airport, or
 * into a message saying why none was placed. While holding the handle from _game, it reads the
 * aircraft once from a short-lived context and copies out only the values it needs. It then gets
 * the gallons short from FuelStart.OrderForPlan, using the grade's density and the tank size. A
 * shortfall under one gallon clears any order; otherwise QuoteAsync supplies the airport's FBO
 * prices and SetOrderAsync places the order. AirportPointAsync reads an airport's coordinates from
 * the world database.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>The fuel page's behind-scenes work: the refuel order an OFP calls for and where an
/// airport lies.</summary>
public sealed partial class FuelService : IFuelService
{
    /// <summary>Orders the fuel the OFP's ramp fuel calls for at the active aircraft's airport.
    /// If it can't be done (another aircraft, no ramp fuel, no fuel on record) the reason is
    /// returned instead.</summary>
    public async Task<string> AutoOrderFuelFromLegPlansAsync(Guid aircraftId, double? rampFuelLb, CancellationToken ct)
    {
        // The handle is held until the method returns, so the checks, the quote and the order all
        // happen inside it.
        using (await _game.EnterAsync(ct))
        {
            AircraftType type;
            double onBoard;
            string icao;
            string registration;
            string? orderFboId;
            string? parkedFboId;
            // The context is disposed before quoting and ordering, so only these plain values are
            // used after it closes.
            await using (var context = await _saveFactory.CreateDbContextAsync(ct))
            {
                var aircraft = await FleetQueries.ActiveAircraftAsync(context, ct, false);
                if (aircraft?.Type is null || aircraft.Id != aircraftId)
                    return "No fuel ordered: the leg's aircraft isn't your active one (Fleet page).";
                // Null, zero, negative and NaN all fail this pattern.
                if (rampFuelLb is not > 0)
                    return "No fuel ordered: the OFP has no ramp fuel. Order it on the Fuel page.";
                if (aircraft.FuelOnBoardGal is not { } gallons)
                    return "No fuel ordered: there's none on record yet. What's in the tanks when you start tracking is bought then, at the airport's price. Order more on the Fuel page.";
                type = aircraft.Type;
                onBoard = gallons;
                icao = aircraft.LocationIcao;
                registration = aircraft.Registration;
                // An order or parking spot recorded for another airport counts as none, so it
                // can't steer the FBO choice here.
                orderFboId = aircraft.FuelOrderAirportIcao == aircraft.LocationIcao ? aircraft.FuelOrderFboId : null;
                parkedFboId = aircraft.ParkedAtIcao == aircraft.LocationIcao ? aircraft.ParkedFboId : null;
            }

            var grade = FuelGrades.For(type, Fuel);
            var need = FuelStart.OrderForPlan(rampFuelLb.Value,
                (double)FuelGrades.DensityLbPerGal(grade, Fuel),
                onBoard, FuelGrades.TankGallons(type, Fuel));
            // Invariant culture makes N0 render 1234.5 as "1,235" whatever the user's culture is.
            var en = System.Globalization.CultureInfo.InvariantCulture;
            // Less than one gallon short counts as nothing to buy.
            if (need < 1)
            {
                await ClearOrderAsync(ct);
                // The cancel note appears only when an order existed at this airport.
                return string.Create(en, $"No fuel ordered: the {onBoard:N0} gal on board cover the plan's {rampFuelLb:N0} lb ramp fuel.") + (orderFboId is null ? "" : " The order placed earlier is cancelled.");
            }

            var quote = await QuoteAsync(icao, ct);
            if (quote.Prices.Count == 0)
                return string.Create(en, $"No fuel ordered: no FBO sells fuel at {icao}. The plan needs {need:N0} gal more than {registration} has on board.");
            // The parked FBO's price first; otherwise the one already ordered; otherwise the lowest price.
            var choice = quote.Prices.FirstOrDefault(p => p.Fbo.Id == parkedFboId)
                         ?? quote.Prices.FirstOrDefault(p => p.Fbo.Id == orderFboId)
                         ?? quote.Prices.MinBy(p => quote.CompanyPrice(p, grade))!;
            await SetOrderAsync(choice.Fbo.Id, need, ct);
            return string.Create(en, $"{need:N0} gal {FuelGrades.Name(grade)} ordered from {choice.Fbo.DisplayNameOverride ?? choice.Fbo.Name} at {icao} for the plan's {rampFuelLb:N0} lb ramp fuel. Change it on the Fuel page.");
        }
    }

    /// <summary>Where the airport <paramref name="icao"/> lies, or null if it isn't known.</summary>
    internal async Task<AirportPoint?> AirportPointAsync(string icao, CancellationToken ct)
    {
        // Each lookup opens its own context, reads without tracking, and yields null for an
        // unknown ICAO.
        await using var world = await _worldFactory.CreateDbContextAsync(ct);
        return await world.Airports
            .AsNoTracking()
            .Where(a => a.Icao == icao)
            .Select(a => new AirportPoint(a.Icao, a.Latitude, a.Longitude))
            .FirstOrDefaultAsync(ct);
    }
}
