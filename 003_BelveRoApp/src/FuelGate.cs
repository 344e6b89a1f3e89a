/*
 * Gets the cockpit fuel to the company's figure before tracking starts and records the start.
 * PrepareAsync loads the saved jet and refuses unless the sim has a sample on the ground, and it
 * checks any pending order against the airport the aircraft is at. It then reads the tanks, asks
 * FuelStart.Plan for a target and writes the tanks up to twice, waiting SettleTime before each
 * re-read. CommitStartAsync runs only once the measured total matches within the economy's
 * tolerance, so a refused start charges nothing, and the returned message describes the purchase
 * or the fuel taken.
 */
using System.Threading;
using System.Threading.Tasks;

using Microsoft.Extensions.Logging;

using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Data;
using BelveRo.Sim.Tracking;

namespace BelveRo.App;

/// <summary>The outcome of starting the ground-fuel check before a flight.</summary>
/// <param name="CanStart">True when the cockpit fuel matches the company's fuel number (within tolerance) and tracking can start; false stops it.</param>
/// <param name="Message">What happened, for the confirmation the main window shows.</param>
public sealed record FuelGateResult(bool CanStart, string Message);

/// <summary>
/// Decides a flight's starting fuel. A flight starts only with the company's fuel number in the cockpit: the tanks are set in MSFS
/// if they don't match, a pending order is bought, and tracking refuses to start if the fuel can't be set. The check runs on the
/// ground, before tracking.
/// </summary>
public sealed class FuelGate(IFuelService fuel, SimConnectManager sim, IAirportStore airports, EconomyOptions economy,
    ILogger<FuelGate> logger)
{
    /// <summary>
    /// The pause between writing the tanks and reading them back, so the sim has applied the change
    /// before it is measured again.
    /// </summary>
    static readonly TimeSpan SettleTime = TimeSpan.FromSeconds(1.5);

    /// <summary>The attempts at getting the cockpit to the company's fuel number, before tracking is refused.</summary>
    const int Attempts = 2;

    public async Task<FuelGateResult> PrepareAsync(CancellationToken ct = default)
    {
        var jet = await fuel.JetFuelAsync(ct);
        if (jet is null)
            return new(false, "No aircraft in this save.");

        if (!sim.SimRunning || sim.LatestSample is not { } sample)
            return new(false, "Load a flight in MSFS 2024 first.");

        if (!sample.OnGround)
            return new(false, "Start tracking on the ground: fuel is checked and loaded before departure.");

        // A fuel order is checked against where the aircraft actually is.
        var order = jet.HasOrder ? jet.OrderGal : 0;
        if (jet.HasOrder)
        {
            // ResolveAsync is given only the order's ICAO and the validation radius, and its
            // answer must equal that ICAO, ignoring case, for the start to go on.
            var ident = await airports.ResolveAsync(sample.Latitude, sample.Longitude,
                [jet.OrderAirportIcao], economy.Validation.AirportRadiusNm, ct);

            if (!string.Equals(ident, jet.OrderAirportIcao, StringComparison.OrdinalIgnoreCase))
            {
                return new(false,
                    $"Your fuel order is at {jet.OrderAirportIcao}, but the aircraft in the sim is "
                    + $"{(ident is null ? "not at an airport" : $"at {ident}")}. Move it there or "
                    + "cancel the order on the Fuel page.");
            }
        }

        var tanks = await sim.ReadFuelTanksAsync(ct);
        var capacity = tanks.CapacityGal.Sum();
        // A total capacity of zero means the tank read gave nothing usable, so no target could be
        // loaded.
        if (capacity <= 0)
            return new(false, "Couldn't read this aircraft's fuel tanks from MSFS, so the fuel can't be checked. Tracking not started.");

        var plan = BelveRo.Core.Fuel.FuelStart.Plan(jet.OnBoardGal, order, tanks.TotalGal, capacity);
        var measured = tanks.TotalGal;
        // The loop runs no times when the sim already matches; otherwise the tanks are written at
        // most Attempts times, each write followed by a fresh read, so tanks and measured always
        // hold the latest reading.
        for (var attempt = 0; attempt < Attempts && !BelveRo.Core.Fuel.FuelStart.Matches(measured, plan.TargetGal, economy.Fuel); attempt++)
        {
            logger.LogInformation("Fuel in the sim {Sim:N1} gal, expected {Target:N1} gal (on board {Baseline:N1} + order {Order:N1}); setting the tanks",
                measured, plan.TargetGal, plan.BaselineGal, plan.ChargeGal);

            sim.SetFuelTanks(FuelLoading.ToTarget(tanks.QuantityGal, tanks.CapacityGal, plan.TargetGal));

            await Task.Delay(SettleTime, ct);
            tanks = await sim.ReadFuelTanksAsync(ct);
            measured = tanks.TotalGal;
        }

        // Nothing has been committed yet, so refusing here leaves the company's fuel and money
        // untouched.
        if (!BelveRo.Core.Fuel.FuelStart.Matches(measured, plan.TargetGal, economy.Fuel))
        {
            logger.LogWarning("Fuel didn't match: sim {Sim:N1} gal, expected {Target:N1} gal (margin {Margin:N1}); tracking not started", measured, plan.TargetGal,
                economy.Fuel.MatchToleranceGal(plan.TargetGal));

            return new(false,
                $"The sim has {measured:N0} gal on board but the company's fuel is {plan.TargetGal:N0} gal, "
                + "and MSFS didn't take the correction. Tracking not started; nothing was charged.");
        }

        // Takes the plan together with the measured total; a null result means nothing was bought.
        var charge = await fuel.CommitStartAsync(plan, measured, ct);

        var note = charge is not null
            ? $"Fuel: bought {charge.Gallons:N0} gal {FuelGrades.Name(jet.Grade)} from {charge.FboName} at ${charge.PricePerUsGallon:0.00}/gal, ${charge.Total:N0}{(charge.TripId is null ? "" : " (charged to the trip)")}; {measured:N0} gal on board."
            : plan.AdoptedSimFuel
                ? $"Fuel: {measured:N0} gal on board, taken as the company's starting fuel."
                : $"Fuel: {measured:N0} gal on board.";

        // An order that produced no charge is explained from the plan: under half a gallon left to
        // buy is reported as tanks already full.
        if (jet.HasOrder && charge is null)
            note += plan.ChargeGal < 0.5
                ? " The tanks were already full, so your order wasn't bought."
                : " Your order couldn't be bought, so nothing was charged.";

        return new(true, note);
    }
}
