/*
 * Brings one crew leg to its due time using the destination weather at that moment. When the
 * weather is below minimums and the leg has an alternate that differs from the destination, it
 * records a divert, adds the time to reach the alternate, waives weather for an occupied trip,
 * notes the reason and tells the company. In every case the leg's next moment becomes its landing
 * time.
 */
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Weather;

namespace BelveRo.Data;

/// <summary>
/// The crew fly each leg of the day as they reach it, with a weather divert when the destination is below
/// their minimums.
/// </summary>
public sealed partial class CrewFlightService : ICrewFlightService
{
    /// <summary>How a paced pass's two takes treat a trip: taking wings now, queuing the pair, or finishing
    /// the take a queue started.</summary>
    private enum CrewTakeKind { Now, Queue, QueuedTake }

    /// <summary>
    /// One leg of a crew's day being brought forward: a divert to the alternate when the destination is below
    /// the crew's minimums, otherwise arrival at the planned destination.
    /// </summary>
    private async Task FlyBackCorrectionsLegAsync(
        CrewLeg leg, TripLeg tripLeg, Trip trip, DateTime due, DateTime now, CancellationToken ct)
    {
        var metar = await MetarAtAsync(leg.ToIcao, due, now, ct);
        // A divert needs both conditions, so a leg with no alternate, or with the destination as
        // its alternate, lands at the destination even in bad weather.
        if (CrewLegRules.BelowMinimums(metar, Ai)
            && leg.AlternateIcao is { } alternate && alternate != leg.ToIcao)
        {
            leg.DivertedUtc = due;
            leg.ArrivalIcao = alternate;
            // The landing is extended here, before the note and message, so the company is told
            // the later landing time and NextMomentUtc picks it up.
            leg.LandingUtc = leg.LandingUtc!.Value + CrewLegRules.ToAlternate(leg, economy.BlockTime);
            // The waiver is applied only when the leg carries passengers and a weather service is
            // present, and it is judged on this one report.
            if (tripLeg.IsOccupied && waivers is not null)
            {
                WeatherWaivers.Apply(trip, WeatherDeclaration.Diversion,
                    WeatherWaivers.Judge(WeatherDeclaration.Diversion, leg.ToIcao, [metar], due), due, waivers);
            }

            var words = CrewLegRules.WeatherWords(metar);
            CrewLegRules.Note(leg, due, $"Diverting to {alternate}: {leg.ToIcao} is below the crew's minimums ({words}).");
            Tell(leg.CompanyId, string.Create(Inv,
                $"Your crew is diverting to {alternate}, landing {leg.LandingUtc:HH:mm}Z: {leg.ToIcao} is below their minimums."), due);
        }
        else
        {
            leg.ArrivalIcao = leg.ToIcao;
        }

        // Both branches schedule the leg's next step at its landing time, which is the extended
        // one after a divert.
        leg.NextMomentUtc = leg.LandingUtc;
        await Task.CompletedTask;
    }
}
