/*
 * Decides, at a crewed leg's scheduled block-out moment, whether the aircraft really leaves or the
 * leg waits. BlockOutAsync re-reads the trip for a no-show, the client's window and readiness, and
 * the weather at both ends. An unmet condition settles the trip early, moves the leg's
 * NextMomentUtc, or holds it for weather until crew duty runs out. Only when all pass does it fuel
 * the aircraft, mark the leg and trip leg as departed, hand an occupied leg to the courier, and
 * log and notify.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Core.Fuel;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

public sealed partial class CrewFlightService
{
    /// <summary>Push the engines. Every precondition is re-checked against the world <b>now</b> — what
    /// it was worth when the crew started down the drive may not be what it is worth on the apron.</summary>
    private async Task BlockOutAsync(SaveDbContext db, Trip trip, TripLeg tripLeg, CrewLeg leg, Aircraft jet, DateTime due, DateTime now, CancellationToken ct)
    {
        if (TripRules.IsNoShow(trip, due, economy.Penalties))
        {
            // A no-show ends here, before weather or fuel, so nothing is bought for it.
            await SettleEarlyAsync(db, trip, TripRules.NoShow(trip, economy), due, ct);
            return;
        }

        // A depart time that is still in the future is still that, whichever we woke on it for.
        if (TripRules.WaitsForClient(trip, tripLeg) && tripLeg.WindowStartUtc is { } clientTime && clientTime > due)
        {
            // Example: due 14:00 with the client's window opening at 14:30 moves the next look to
            // 14:30 and changes nothing else.
            leg.NextMomentUtc = clientTime; return;
        }

        if (TripRules.ReadyFromUtc(trip, tripLeg) is { } ready && ready > due)
        {
            leg.NextMomentUtc = ready; return;
        }

        var metar = await MetarAtAsync(leg.FromIcao, due, now, ct);
        // More than 20 minutes late, the destination forecast is not consulted.
        var atArrival = due + (leg.PlannedBlockInUtc - leg.PlannedBlockOutUtc);
        // Example: due 10:00 and now 10:25 is 25 minutes late, so taf stays null.
        var taf = now - due <= TimeSpan.FromMinutes(20) ? await TafAsync(leg.ToIcao, ct) : null;
        // The origin METAR is judged first, so when both ends fail the message names only the
        // departure field.
        var held
            = CrewLegRules.BelowMinimums(metar, Ai) ? $"{leg.FromIcao} is below the crew's minimums ({CrewLegRules.WeatherWords(metar)})"
            : CrewLegRules.ForecastBelowMinimums(taf, atArrival, Ai)
                ? string.Create(Inv, $"{leg.ToIcao}'s forecast for {atArrival:HH:mm}Z is below the crew's minimums ({taf!.Raw})")
                : null;

        if (held is not null)
        {
            // The first time it holds: a client aboard who waived the weather at Dispatch is still going.
            if (leg.WeatherHeldSinceUtc is null)
            {
                // The hold start is stamped once, so the waiver, note and notice happen only on
                // the first held wake; later wakes just reschedule.
                leg.WeatherHeldSinceUtc = due;
                // A waiver applies only when the origin itself is below minimums, not when only
                // the destination forecast is.
                if (tripLeg.IsOccupied && waivers is not null && metar is not null && CrewLegRules.BelowMinimums(metar, Ai))
                {
                    WeatherWaivers.Apply(trip, WeatherDeclaration.Delay, WeatherWaivers.Judge(WeatherDeclaration.Delay, leg.FromIcao, new[] { metar }, due), due, waivers);
                }
                CrewLegRules.Note(leg, due, $"Held by the weather: {held}.");
                Tell(leg.CompanyId, $"{jet.Registration} is held at {leg.FromIcao} by the weather: {held}.", due);
            }

            var look = CrewLegRules.NextWeatherLook(due, Wx);
            // When duty would expire before the next weather look, the crew rests instead of
            // waiting.
            if (await DutyRunsOutAsync(db, leg, look, ct)) await RestAsync(db, trip, leg, jet, due, ct);
            else leg.NextMomentUtc = look;
            return;
        }

        // What is already aboard is not bought again; without a fuel desk the tanks are topped up to the plan
        // and never go back below what is there.
        var aboard = jet.FuelOnBoardGal ?? 0;
        // Without a fuel desk, 300 gallons aboard and a 250-gallon plan stays at 300; with one,
        // only the plan minus what is aboard is requested.
        if (fuel is null) jet.FuelOnBoardGal = Math.Max(aboard, leg.PlannedFuelGal);
        else await fuel.RefuelAsync(db, jet, leg.FromIcao, leg.PlannedFuelGal - aboard,
                                               due, trip.Id, ct);

        // Falls back to the plan when the aircraft's fuel figure is still null.
        leg.FuelBlockOutGal = jet.FuelOnBoardGal ?? leg.PlannedFuelGal;
        leg.GustyAtDeparture = CrewLegRules.Gusty(metar, Wx);
        leg.StormAtDeparture = metar?.Convective ?? false;
        leg.BlockOutUtc = due;
        leg.Phase = CrewLegPhase.Taxiing;
        // Cleared on departure so a later hold on this leg starts a fresh first-hold sequence.
        leg.WeatherHeldSinceUtc = null;
        jet.InFlightSinceUtc = due;

        // An occupied leg goes to the courier with the fuel weight it leaves the ramp with.
        var poundsPerGallon = (double)FuelGrades.DensityLbPerGal(FuelGrades.For(jet.Type, economy.Fuel), economy.Fuel);
        if (tripLeg.IsOccupied && jet.Type is { } aircraftType)
        {
            var banker = await trips.CourierAsync(db, trip, tripLeg, aircraftType, leg.PilotIds.Count(),
                                                        leg.FuelBlockOutGal.Value * poundsPerGallon, leg.CompanyId, due, ct);
            if (banker is not null) { CrewLegRules.Note(leg, due, banker); Tell(leg.CompanyId, $"{jet.Registration} at {leg.FromIcao}: {banker}", due); }
        }

        // Only a Planned leg is promoted; any other status is left as it is.
        if (tripLeg.Status == LegStatus.Pending) tripLeg.Status = LegStatus.Dispatched;

        // The flight plan is re-cut against the fuel they actually left with; it keeps the time it was first printed.
        tripLeg.OfpGeneratedUtc = tripLeg.OfpGeneratedUtc ?? due;
        tripLeg.OfpAlternateIcao = leg.AlternateIcao;
        // Example: 400 gallons at 6.7 lb per gallon gives 2680 lb of ramp fuel.
        tripLeg.OfpPlannedRampFuelLb = Math.Round(leg.FuelBlockOutGal.Value * poundsPerGallon);
        tripLeg.OfpPlannedBlockMinutes = Math.Round((leg.PlannedBlockInUtc - leg.PlannedBlockOutUtc).TotalMinutes);
        TripRules.RecordBlockOut(trip, tripLeg, due);

        // The next look at this leg comes after the taxi-out minutes.
        leg.NextMomentUtc = due.AddMinutes(Ai.TaxiOutMinutes);

        CrewLegRules.Note(leg, due, $"Left {leg.FromIcao} for {leg.ToIcao}.");
        // The landing time is due plus the planned block duration, not counted from now.
        Tell(leg.CompanyId, string.Create(Inv, $"{jet.Registration} left {leg.FromIcao} for {leg.ToIcao}, landing about {atArrival:HH:mm}Z."), due);
    }
}
