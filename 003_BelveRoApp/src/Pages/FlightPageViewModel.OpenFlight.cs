/*
 * Keeps the flight page in step with the company's shared open flight, and plans checkride traffic
 * patterns. RestoreOpenFlightAsync reads the company's current flight only on a two-PC shared
 * setup while this PC isn't flying its own. It ends any tracked remote flight whose id no longer
 * matches, then takes the open session or refreshes the connection. PlanCheckrideAsync gathers the
 * airport, its weather wind and the resolved aircraft record, hands them to PatternRide.Plan, and
 * wraps the plan in a PatternTracker.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Domain;
using BelveRo.Core.Inflight;
using BelveRo.Core.Pilot;
using BelveRo.Core.Tracking;
using BelveRo.Core.Weather;
using BelveRo.Contracts;
using BelveRo.Data;
using BelveRo.Online;
using BelveRo.Sim;
using SampleJson = BelveRo.Core.Tracking.SampleJson;

namespace BelveRo.App.Pages;

public sealed partial class FlightPageViewModel : ObservableObject
{
    // On a two-PC setup that shares its flights, this PC picks up the company's
    // open flight unless it is flying its own.
    private async Task RestoreOpenFlightAsync(CancellationToken ct = default)
    {
        if (_twoPcs && _shared.Shared && !OwnFlightNow)
        {
            FlightSessionResponse? open;
            try
            {
                open = await _shared.Api.CurrentFlightAsync(ct);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // A failed read leaves the session as it is, and only a remote session gets its
                // connection refreshed; cancellation is not caught here.
                _logger.LogDebug(ex, "The company's open flight couldn't be read");
                if (IsRemote) UpdateConnection();
                return;
            }
            // Checked again after the await, because this PC may have started its own flight while
            // the call was pending.
            if (!OwnFlightNow)
            {
                // Also true when nothing is open, since null never equals the tracked id, so the
                // tracked flight is ended in that case too.
                if (RemoteId is { } tracking && open?.Id != tracking)
                    // The remote flight being tracked is not the open one any more:
                    // it has ended.
                    await RemoteEndedAsync(tracking);
                if (open is not null) TakeRemoteSession(open);
                else if (IsRemote) UpdateConnection();
            }
        }
    }

    // Plans the checkride's traffic pattern at the ride's airport and returns a
    // tracker for it, or null when the ride has a card, names no airport, or the
    // pattern can't be planned.
    internal async Task<PatternTracker?> PlanCheckrideAsync(Checkride ride, SimSample? now)
    {
        if (ride.Card is not null || string.IsNullOrEmpty(ride.AirportIcao)) return null;
        var icao = ride.AirportIcao;
        try
        {
            var airport = await _airports.FindAsync(icao);
            if (airport is null) return null;
            // The airport's weather gives the wind for the pattern.
            var (metars, _, _) = await _dossier.WeatherAsync([icao]);
            // With no report for the airport, wind direction and speed go to Plan as null.
            var metar = metars.GetValueOrDefault(icao);
            // The aircraft flown, when a sample is at hand, shapes the pattern's
            // size and limits.
            var fleetInfo = now is not null
                ? await _pilot.ResolveTypeAsync(now.AtcModel, now.AircraftTitle) : null;
            var fleet = fleetInfo is not null ? await _pilot.InfosAsync() : null;
            // fleet is set whenever fleetInfo is, so the null-forgiving access holds; a type
            // missing from fleet gives a null record.
            var record = fleetInfo is null ? null : fleet!.GetValueOrDefault(fleetInfo);
            var plan = PatternRide.Plan(icao, airport.ElevationFt,
                PatternRide.Ends(airport.Runways, _charters.HardSurfaceCodes),
                metar?.WindDirection, metar?.WindKt,
                PatternRide.Turbine(record, ride.Rating), _ratings.Checkride,
                PatternRide.SizeClass(AircraftLabels.ClassOf(fleetInfo), record, ride.Rating),
                PatternRide.Jet(record, ride.Rating));
            if (plan is null) return null;
            // With no size, the scale is logged as 1 and the final as 0.
            _logger.LogInformation("Checkride pattern at {Icao}: runway {Runway}, pattern {Pattern} ft, wind {Wind}, size x{Scale:0.00}, final {Final:0.0} nm",
                icao, plan.Runway.Ident, plan.PatternAltitudeFt,
                plan.WindFromTrue is { } wind ? $"{wind:000}/{plan.WindKt}" : "calm",
                plan.Size?.Scale ?? 1,
                plan.Size?.FinalNm ?? 0);
            return new PatternTracker(plan, _ratings.Checkride);
        }
        catch (Exception ex)
        {
            // Any failure in the lookups or planning becomes null instead of an exception.
            _logger.LogWarning(ex, "The checkride's pattern couldn't be planned: the flight is tracked and graded without the live card");
            return null;
        }
    }
}
