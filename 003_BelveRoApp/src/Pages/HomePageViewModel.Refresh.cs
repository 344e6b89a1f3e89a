/*
 * Rebuilds the home screen's state from the current trip, bookings, crew trips and airport data. A
 * single card is chosen: the next leg of the active trip (replaced by an in-flight card while
 * airborne), or else the soonest booking. Along the way, short per-airport notes are gathered in
 * newsShown. Those notes, limited to five distinct airports, are then joined with METAR weather
 * and closure or minimums alerts to fill AirportsToday. The bound properties are set at the very
 * end, after all data has been gathered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class HomePageViewModel : PageViewModel
{
    private async Task RefreshAsync(DateTime now)
    {
        DeskFlight? card = null;
        var newsShown = new List<(string At, string Text)>();
        // Started before the trip lookup and left unawaited, so it runs alongside the rest of the
        // refresh; it is only awaited near the end. When crews is null, crewTrips stays null and
        // the crew section is skipped.
        var crewTrips = crews?.TripsAsync();
        Observe(crewTrips);

        // A trip already held in _activeTrip wins; the service is only asked when that field is
        // null. With no trip, or no leg left to fly, the booking branch runs instead.
        var trip = _activeTrip ?? await trips.GetActiveTripAsync();
        if (trip is not null && TripRules.NextLeg(trip) is { } next)
        {
            // Readiness, both airport names and the confirmation are all started here before any
            // is awaited, so the lookups overlap.
            var readiness = trips.ReadinessAsync(null);
            var fromName = NameOf(next.FromIcao);
            var toName = NameOf(next.ToIcao);
            var confirmation = ConfirmationSafelyAsync();
            Observe(readiness);
            var tripReadiness = await readiness;
            var (miles, blockHours) = Span(trip, next);
            // A non-positive block time is passed as null rather than zero.
            var airborne = flightPage is null
                ? null
                : flightPage.InFlight(next, blockHours > 0 ? blockHours : null);
            // The ready time falls back in order: the computed ready time, then the leg's window
            // start, then the trip's departure window start.
            var ready = TripRules.ReadyFromUtc(trip, next) ?? next.WindowStartUtc ?? trip.DepartureWindowStartUtc;

            // A trip's second leg counts once the first is flown, and says so:
            // "Leg 2 of 3" rather than a plain repositioning.
            var occupied = trip.Legs.Where(l => l.IsOccupied).OrderBy(l => l.Sequence).ToList();
            // Counts only occupied legs. For example, with occupied legs at sequence 1 and 3 and
            // next being sequence 3, the list is [1, 3] and the text is "Leg 2 of 2". An empty leg
            // reads "Positioning" on a ferry trip and "Repositioning" otherwise.
            var doingWhat = next.IsOccupied && occupied.Count > 0
                ? $"Leg {occupied.IndexOf(next) + 1} of {occupied.Count}"
                : trip.IsFerry ? "Positioning" : "Repositioning";

            var checks = Checks(trip, next, tripReadiness, ready);
            // The confirmation check is appended only when ConfirmCheck returns one.
            if (ConfirmCheck(await confirmation, false, now) is { } ok)
                checks.Add(ok);

            var issues = new List<string>();
            // Only readiness checks that block become issues. A null readiness adds nothing, and
            // duplicates are dropped when the card is built.
            issues.AddRange(tripReadiness?.Checks.Where(c => c.Blocks).Select(c => c.Text) ?? []);

            // Empty when readiness is missing, so the join below leaves the aircraft out of the
            // detail line.
            var aircraft = tripReadiness is null ? "" : $"{tripReadiness.Registration} {AircraftLabels.Name(tripReadiness.TypeName)}";

            // The chip's text is the trip type split into words; its style key is the raw type
            // name.
            var urgent = new Chip(
                Formats.Words(trip.Type.ToString()),
                trip.Type.ToString());

            var type = new Chip(doingWhat, "Muted");

            card = new DeskFlight(
                urgent, type,
                $"{ready:HH:mm}Z",
                Left(ready, now, out var leftCaption),
                leftCaption,
                next.FromIcao,
                await fromName,
                null,
                next.ToIcao,
                await toName,
                null,
                miles > 0 ? $"{miles:N0} NM · {Block(blockHours)} block" : "",
                string.Join(" · ", new[]
                {
                    trip.ClientName.Length > 0 && next.IsOccupied ? $"for {trip.ClientName}" : "",
                    next.IsOccupied ? $"{trip.Pax} pax" : "",
                    aircraft,
                }.Where(s => s.Length > 0)),
                trip.Price.ToString("C0", Formats.Usd),
                checks,
                [.. issues.Distinct()],
                next.Status == LegStatus.Dispatched
                    ? "Dispatched: start tracking on the stand when you're ready."
                    : "",
                next.Status == LegStatus.Dispatched ? "Fly it" : "Open dispatch",
                next.Status == LegStatus.Dispatched ? "Flight" : "Dispatch",
                CanHandOver: !trip.IsFreelance && next.Status == LegStatus.Pending && trip.CaptainId is null,
                TripId: trip.Id,
                IsBooking: false,
                AircraftType: tripReadiness?.TypeName ?? "",
                "Next flight",
                "Leave by",
                0d,
                "",
                "Stops the dispatch",
                null);
            // Keeps the planned-leg card with its trip, leg and distance before any in-flight card
            // replaces it. The booking branch clears it to null.
            _lead = (card, trip, next, miles, blockHours);

            // What is HAPPENING outranks what is about to happen: an airborne
            // leg beats the next one every time.
            if (airborne is not null)
                card = InFlightCard(card, next, airborne, miles,
                    flightPage is not null && (flightPage.IsTracking || flightPage.AwaitingCompletion));

            // Who is on the jet, and who has not turned up.
            var stage = Boarding.Of(next, airborne);
            // The manifest uses the boarding stage, which depends on whether the leg is airborne.
            var manifest = Boarding.Line(trip, next, stage, now);
            var notAboard = new List<Chip>();
            // The missing first officer is flagged only on the ground, and only when that
            // readiness check blocks.
            if (airborne is null &&
                tripReadiness?.Checks.FirstOrDefault(c => c.Label == "First officer" && c.Blocks) is not null)
                notAboard.Add(new Chip("First officer not aboard", "Bad"));
            // The missing relief pilot is flagged only once the leg is dispatched.
            if (airborne is null && next.Status == LegStatus.Dispatched &&
                tripReadiness?.Checks.FirstOrDefault(c => c.Label == "Relief pilot" && c.Blocks) is not null)
                notAboard.Add(new Chip("Relief pilot not aboard", "Bad"));
            card = card with { Manifest = manifest, NotAboard = notAboard };

            // The departure airport's note changes once airborne, from the planned leave time to
            // the actual block-out time.
            newsShown.Add((next.FromIcao, airborne is not null
                ? $"left {next.BlockOutUtc:HH:mm}Z"
                : $"you leave {ready:HH:mm}Z"));
            // Uses the live ETA when there is one. Otherwise it is ready plus block time: ready
            // 14:00Z with 1.5 block hours gives "you land 15:30Z".
            newsShown.Add((next.ToIcao, airborne?.EtaUtc is { } eta
                ? $"ETA {eta:HH:mm}Z"
                : blockHours > 0 ? $"you land {ready.AddHours(blockHours):HH:mm}Z" : "you land there"));
        }
        else
        {
            // Nothing left to fly: the card shows the soonest booking.
            _lead = null;
            // Takes the booking departing soonest; an empty list leaves card null.
            var scheduled = (await trips.BookingsAsync())
                .OrderBy(b => b.DepartsUtc)
                .FirstOrDefault();
            if (scheduled is not null)
            {
                trip = scheduled.Trip;
                // The arrival shown is the ToIcao of the last itinerary entry, falling back to
                // the trip destination when the itinerary is empty.
                var lastStop = Itinerary.Of(trip).LastOrDefault()?.ToIcao ?? trip.DestinationIcao;
                var from = NameOf(trip.OriginIcao);
                var to = NameOf(lastStop);
                var checks = new List<DeskCheck>
                {
                    new("Plan", "At the start, from SimBrief", "Muted", "·", ""),
                };
                // The detail text joins Reposition and NotNow, skipping null or empty parts; any
                // NotNow marks the aircraft "Not ready yet".
                if (scheduled.AircraftRegistration is { } reg)
                    checks.Add(new DeskCheck("Aircraft",
                        scheduled.NotNow is null ? $"{reg}, booked" : "Not ready yet",
                        scheduled.NotNow is null ? "Good" : "Warn",
                        scheduled.NotNow is null ? "✓" : "!",
                        string.Join(" · ", new[] { scheduled.Reposition, scheduled.NotNow }
                            .Where(x => x is not null and not "")!)));
                else
                    checks.Add(new DeskCheck("Aircraft", "None picked yet", "Warn", "!", ""));
                // CrewLate takes precedence. Otherwise, no hired crew means the player flies it.
                checks.Add(new DeskCheck("Crew",
                    scheduled.CrewLate ? "Crew late" : scheduled.Crew is null ? "You fly it" : "A hired crew",
                    scheduled.CrewLate ? "Warn" : "Good", scheduled.CrewLate ? "!" : "✓",
                    scheduled.Crew ?? ""));
                checks.Add(new DeskCheck("Clash", scheduled.Clash is null ? "None" : "Clashes",
                    scheduled.Clash is null ? "Good" : "Warn", scheduled.Clash is null ? "✓" : "!",
                    scheduled.Clash ?? ""));
                checks.Add(new DeskCheck("Client", $"Ready from {scheduled.DepartsUtc:HH:mm}Z", "Good", "✓", ""));
                if (ConfirmCheck(scheduled.Confirmation, true, now) is { } done)
                    checks.Add(done);
                var urgent = new Chip(Formats.Words(trip.Type.ToString()), trip.Type.ToString());
                var type = new Chip("Booked", "Muted");
                card = new DeskFlight(
                    urgent, type,
                    $"{scheduled.DepartsUtc:HH:mm}Z",
                    Left(scheduled.DepartsUtc, now, out var caption),
                    caption,
                    trip.OriginIcao,
                    await from,
                    null,
                    lastStop,
                    await to,
                    null,
                    trip.DistanceNm > 0 ? $"{trip.DistanceNm:N0} NM · {Block(trip.EstimatedBlockHours)} block" : "",
                    string.Join(" · ", new[]
                    {
                        trip.ClientName.Length > 0 ? $"for {trip.ClientName}" : "",
                        $"{trip.Pax} pax",
                        scheduled.AircraftRegistration is { } r
                            ? $"{r} {AircraftLabels.Name(scheduled.AircraftType ?? "")}"
                            : "",
                    }.Where(s => s.Length > 0)),
                    trip.Price.ToString("C0", Formats.Usd),
                    checks,
                    scheduled.NotNow is { } nn ? [nn] : [],
                    $"Missed at {scheduled.MissedUtc:ddd dd MMM HH:mm}Z costs {scheduled.MissCost}.",
                    "Open Booked",
                    null,
                    CanHandOver: scheduled.SendCrewId is null && trip.CaptainId is null,
                    TripId: trip.Id,
                    IsBooking: true,
                    AircraftType: scheduled.AircraftType ?? "",
                    "Next flight",
                    "Leave by",
                    0d,
                    "",
                    "Before it can start",
                    null);
                // Only the origin gets a note here; the arrival is left to weather and alerts
                // alone.
                newsShown.Add((trip.OriginIcao, $"you leave {scheduled.DepartsUtc:HH:mm}Z"));
            }
        }

        // Where each crew trip still under way lands next.
        if (crewTrips is not null)
        {
            foreach (var crewTrip in await crewTrips)
            {
                // The first leg that is neither completed nor cancelled is where the crew trip
                // lands next. A trip with no such leg adds nothing.
                var leg = crewTrip.Legs.FirstOrDefault(l => l.Phase is not (CrewLegPhase.Done or CrewLegPhase.Cancelled));
                if (leg is not null)
                    newsShown.Add((leg.ToIcao, leg.LandingUtc is { } landing
                        ? $"{crewTrip.Registration} {landing:HH:mm}Z"
                        : crewTrip.Registration));
            }
        }

        // What Home said about each airport, together with the professional
        // reason the page shows, so the chip and its caption are the one
        // decision. Five airports at the most.
        if (card is not null && dossier is not null && newsShown.Count > 0)
        {
            // Airports are kept in order of first mention, deduplicated ignoring case, and capped
            // at five. For example, notes for KTEB, KPBI, KTEB and three crew airports yield KTEB,
            // KPBI and the first two crew airports.
            var airports = newsShown.Select(a => a.At)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(5)
                .ToList();
            // Alerts are optional. A failure while awaiting them is caught below and logged, and
            // the page still shows weather.
            var alerts = airportService?.AlertsAsync();
            Observe(alerts);
            var weather = await dossier.WeatherAsync(airports);

            // Null when the airport has no METAR, so the card shows no category chip for it.
            Chip? Category(string icao) =>
                weather.Metars.TryGetValue(icao, out var found) ? CategoryChip(found.Category) : null;

            var professional = new Dictionary<string, AirportAlert>(StringComparer.OrdinalIgnoreCase);
            if (alerts is not null)
                try
                {
                    // Only "closed" and "minimums" alerts for listed airports count. A later alert
                    // for the same airport overwrites an earlier one.
                    foreach (var alert in await alerts)
                        if (alert.Kind is "closed" or "minimums" && airports.Contains(alert.Icao, StringComparer.OrdinalIgnoreCase))
                            professional[alert.Icao] = alert;
                }
                catch (Exception ex)
                {
                    logger.LogWarning(ex, "Home's airport alerts failed");
                }

            card = card with
            {
                FromCategory = Category(card.FromIcao),
                ToCategory = Category(card.ToIcao),
            };
            // The list is rebuilt from scratch on every refresh.
            AirportsToday.Clear();
            foreach (var icao in airports)
            {
                // All distinct notes for the airport, comma-joined in the order they were added.
                var said = string.Join(", ", newsShown.Where(a => string.Equals(a.At, icao, StringComparison.OrdinalIgnoreCase))
                    .Select(a => a.Text).Distinct());
                // An alert's text replaces the notes entirely.
                if (professional.TryGetValue(icao, out var pro))
                    said = pro.Text;
                // The alert chip is shown only when a METAR also exists. An alerted airport
                // without a METAR falls to "No report" but still carries the alert text.
                if (weather.Metars.TryGetValue(icao, out var metar) && professional.TryGetValue(icao, out var warning))
                {
                    AirportsToday.Add(new AirportToday(
                        icao,
                        warning.Kind == "closed"
                            ? new Chip("Closed", "Bad")
                            : new Chip("Below minimums", "Warn"),
                        metar.Weather.Length > 0 ? metar.Weather : "",
                        metar.VisibilitySm is { } say ? $"{say:0.##} SM" : "",
                        said));
                }
                else if (weather.Metars.TryGetValue(icao, out metar))
                {
                    var band = CategoryChip(metar.Category) ?? new Chip("No report", "Muted");
                    AirportsToday.Add(new AirportToday(
                        icao,
                        band,
                        metar.WindKt is { } kt
                            ? $"{(metar.WindDirection is { } d ? $"{d:000}°" : "VRB")}/{kt:00} kt{(metar.GustKt is { } g ? $" G{g}" : "")}"
                            : "",
                        metar.VisibilitySm is { } sm ? $"{sm:0.##} SM" : "",
                        said));
                }
                else AirportsToday.Add(new AirportToday(icao, new Chip("No report", "Muted"), "", "", said));
            }
            // Shows the newest observation time. With no METARs, DefaultIfEmpty yields a default
            // DateTime whose year fails the > 2000 test, so the note is empty.
            AirportsNote = weather.Metars.Values.Select(m => m.ObservedUtc).DefaultIfEmpty().Max() is { Year: > 2000 } obs
                ? $"METAR {obs:HH:mm}Z"
                : "";
        }
        else
        {
            // With no card or no weather plan, the airport list is emptied; AirportsNote is not
            // changed on this path.
            AirportsToday.Clear();
        }

        // The results are published only after everything above has been awaited.
        NextFlight = card;
        HasNextFlight = card is not null;
        await EarthAsync(card);
        // Raised by hand for properties derived from the collections and card, which do not raise
        // their own notifications.
        OnPropertyChanged(nameof(AttentionEmpty));
        OnPropertyChanged(nameof(HasAirportsToday));
    }
}
