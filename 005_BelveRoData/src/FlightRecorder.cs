/*
 * Fills in a finished flight's log before saving it. It resolves the departure and arrival
 * airports from the block-out and block-in positions against the airports the flight was expected
 * to use. It tags the log with the flight's purpose and synthetic flag, and sets the aircraft type
 * from the sim or from the booking. Each lookup catches its own failures, logs a warning and falls
 * back, so the save still goes ahead.
 */
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Data;

/// <summary>Saves a validated session as the flight log everything downstream reads.</summary>
public sealed class FlightRecorder : IFlightRecorder
{
    private readonly IFlightLogStore logs;
    private readonly ITripService trips;
    private readonly IPilotService pilot;
    private readonly IAirportStore airports;
    /// <summary>
    /// Only its validation airport radius is read here; it bounds how far an expected airport may
    /// lie from a position.
    /// </summary>
    private readonly EconomyOptions economy;
    private readonly ILogger<FlightRecorder> logger;

    public FlightRecorder(IFlightLogStore logs, ITripService trips, IPilotService pilot,
        IAirportStore airports, EconomyOptions economy, ILogger<FlightRecorder> logger)
    {
        this.logs = logs;
        this.trips = trips;
        this.pilot = pilot;
        this.airports = airports;
        this.economy = economy;
        this.logger = logger;
    }

    /// <summary>Persist the result as a FlightLog.</summary>
    public async Task<FlightLog> SaveAsync(FlightResult result, TrackedFlight flight, CancellationToken ct = default)
    {
        // Both ends are resolved against these lists, so they are fetched first; any failure
        // yields two empty lists.
        var (departureExpected, arrivalExpected) = await ExpectedAirportsAsync(flight, ct);
        var log = result.Log;
        // Departure is never left null: a failed lookup becomes the four-question-mark
        // placeholder.
        log.DepartureIcao = await ResolveIcaoAsync(result.BlockOutPosition, departureExpected, ct) ?? "????";
        // Arrival stays null when the client reported no block-in position or the lookup failed.
        log.ArrivalIcao = result.BlockInPosition is { } inPosition
            ? await ResolveIcaoAsync(inPosition, arrivalExpected, ct)
            : null;
        log.Purpose = flight.Purpose;
        log.IsSynthetic = flight.Synthetic;
        // The type resolved from the ATC model and the sim title wins; failing that, the type the aircraft was booked by.
        string? simType = null;
        try { simType = await pilot.ResolveTypeAsync(result.AtcModel, log.SimAircraftTitle, ct); }
        catch (Exception ex) { logger.LogWarning(ex, "Aircraft type resolution failed"); }
        log.AircraftTypeName = simType ?? await BookedTypeAsync(flight, ct);
        return await logs.SaveAsync(log, ct);
    }

    /// <summary>The type a flight should clear the aircraft by, when the sim named none that resolves to one:
    /// the fleet aircraft's booked type, or the operator type of the trip the operator aircraft flies inside.
    /// </summary>
    private async Task<string?> BookedTypeAsync(TrackedFlight flight, CancellationToken ct)
    {
        try
        {
            // Only company and freelance flights can name a booked type; checkrides and any other
            // purpose give null.
            return flight.Purpose switch
            {
                FlightPurpose.Company => (await logs.AircraftAsync(flight.AircraftId, ct))?.Type?.JetCardName,
                // The leg a checkride flight crosses belongs to no trip, so there is nothing booked beyond the aircraft.
                FlightPurpose.Checkride => null,
                FlightPurpose.Freelance => (await trips.GetActiveTripAsync(ct)) is { OperatorAircraftId: { } id } trip && id == flight.AircraftId
                    ? trip.OperatorAircraftType
                    : null,
                _ => null,
            };
        }
        catch (Exception ex)
        {
            // A failed lookup only costs the fallback type, never the save.
            logger.LogWarning(ex, "The booked aircraft type is unavailable");
            return null;
        }
    }

    /// <summary>One end of the trip resolved by its coordinates against the catalog, the nearest field when
    /// none of its expected codes is within the validation radius.</summary>
    private async Task<string?> ResolveIcaoAsync((double, double)? position, IReadOnlyList<string> expected, CancellationToken ct)
    {
        // A missing position skips the catalog entirely and returns null.
        if (position is not var (lat, lon)) return null;
        try { return await airports.ResolveAsync(lat, lon, expected, economy.Validation.AirportRadiusNm, ct); }
        catch (Exception ex) { logger.LogWarning(ex, "Airport lookup failed"); return null; }
    }

    /// <summary>The airports a flight of this purpose should have departed from and arrived at: the booked
    /// checkride's airport for a checkride flight, otherwise the active trip's next leg, with the aircraft's
    /// location as a further departure for a transport flight.</summary>
    private async Task<(IReadOnlyList<string> Departure, IReadOnlyList<string> Arrival)> ExpectedAirportsAsync(
        TrackedFlight flight, CancellationToken ct)
    {
        try
        {
            if (flight.Purpose is FlightPurpose.Checkride)
            {
                // A checkride expects the same booked airport at both ends, or nothing when the
                // booking has no code.
                return await pilot.BookedCheckrideAsync(ct) is { AirportIcao: { Length: > 0 } icao }
                    ? ([icao], [icao])
                    : ([], []);
            }
            var trip = await trips.GetActiveTripAsync(ct);
            // Without an active trip there is no leg, so the leg-based entries below come out
            // null.
            var leg = trip is null ? null : TripRules.NextLeg(trip);
            var homeIcao = flight.Purpose is FlightPurpose.Company
                ? (await logs.AircraftAsync(flight.AircraftId, ct))?.LocationIcao
                : null;
            // Departure may be the leg's origin or, for a transport, where the aircraft sits;
            // arrival may be the leg's destination or its flight-plan alternate.
            return ([leg?.FromIcao, homeIcao!], [leg?.ToIcao, leg?.OfpAlternateIcao!]);
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Expected airports unavailable; using the nearest");
            return ([], []);
        }
    }
}
