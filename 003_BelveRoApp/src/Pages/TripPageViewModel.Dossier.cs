/*
 * Fills the trip page's view model from one booked trip. LoadDossierAsync starts every independent
 * read before its first await, then awaits them one at a time and sets properties as each result
 * arrives. ShowLeg stores the leg's planned stops and the leg itself in _plannedStops and
 * _timesLeg; ShowActualTimes later matches the flight's tracked times against them. WatchTheFlight
 * subscribes to the flight view model, so times, tiles, manifest and globe redraw as the flight
 * changes. StepsChanged raises the computed visibility flags and re-picks the globe whenever the
 * shown step changes.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Domain;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class TripPageViewModel : PageViewModel
{
    private async Task LoadDossierAsync(Trip t)
    {
        try
        {
            // next is null when the trip has no leg left; every leg-specific read below then stays
            // null, and the method takes the early exit further down.
            var next = TripRules.NextLeg(t);
            TripRoute = Itinerary.Route(t, " → ");
            // Each leg's departure code followed by the trip's destination: legs leaving A, B and
            // C for destination D give [A, B, C, D].
            var stops = Itinerary.Of(t).Select(l => l.FromIcao).Append(t.DestinationIcao).ToList();
            // The conditional binds looser than ??, so with a next leg the loaded _ofp's details
            // win and the leg's stored JSON is parsed only when none is loaded.
            var plan = next == null ? null : _ofp?.Details ?? OfpDetails.FromJson(next.OfpDetailsJson);
            // Towns behind the four-letter codes, as the dispatch and the flight itself show them.
            var routeTask = AirportTowns.RouteAsync(_airportService, stops);
            // These reads start here, before any await, and are awaited one by one below where
            // each result is first needed.
            var dossierRead = _dossier.DossierAsync(t);
            var flownRead = _dossier.TripsFlownAsync(t.ClientId);
            var briefingRead = next == null ? null : _dossier.BriefingAsync(t, next, plan);
            var fromRead = next == null ? null : _dossier.NameAsync(next.FromIcao);
            var toRead = next == null ? null : _dossier.NameAsync(next.ToIcao);

            Observe(dossierRead, flownRead, briefingRead, fromRead, toRead);
            RouteTowns = await routeTask;
            RouteCodes = stops;
            TripTypeChip = t.IsFerry ? new Chip("Ferry", "Ferry", "IconMapMarkerPath") : Tones.JobType(t.Type);
            // A ferry gets a fixed line. Otherwise the client name comes first, then ", company"
            // when there is one and the pax count. Freelance adds "· freelance for" plus the
            // operator, and a non-empty PassedOnByName adds "· for" plus that name.
            TripSubtitle = t.IsFerry
                ? "Positioning flight, no passengers"
                : $"{t.ClientName}{(t.ClientCompany != null ? ", " + t.ClientCompany : "")} · {t.Pax} pax"
                    + (t.IsFreelance ? " · freelance for " + t.OperatorName : "")
                    + (t.PassedOnByName is { Length: > 0 } previous ? " · for " + previous : "");
            // The tiles are drawn from the trip alone, before the dossier and briefing awaits.
            ShowStats(t);

            var d = await dossierRead;
            DossierHeadline = d.Headline;
            var (motiveChip, motiveColour) = Look(d.Motive);
            // The chip text is the dossier tag when it is non-empty, else the motive's enum name
            // run through Formats.Words.
            DossierMotive = new Chip(d.Tag.Length > 0 ? d.Tag : Formats.Words(d.Motive.ToString()), motiveChip, motiveColour);
            var flown = await flownRead;

            // Who rides along: the client's own facts, then their ties, then who is aboard.
            ShowClient(t, [
                .. ClientText.Facts(t.Client, null, flown, true),
                .. (d.Ties ?? [])
                    .Select(x => new Fact(x.Role, x.Place)),
                .. (d.Aboard ?? []).Select(x => new Fact(x.Name, x.Effect)),
            ]);

            // Cleared before refilling, so a reload replaces the previous trip's lines instead of
            // appending to them.
            DossierWhy.Clear();
            foreach (var r in d.Why)
            {
                DossierWhy.Add(Line(r));
            }

            DossierBooking.Clear();
            foreach (var r in d.Booking)
            {
                DossierBooking.Add(Line(r));
            }

            // Reset so a trip without a briefing shows no stale ground note; HasBooking is
            // computed again once the briefing's ground note is known.
            GroundNote = "";
            HasBooking = DossierBooking.Count > 0;

            StartAt = "";
            // The three leg reads are null exactly when next is null. Clearing _plannedStops and
            // _timesLeg before ShowActualTimes makes the times column empty.
            if (next == null || briefingRead == null || fromRead == null || toRead == null)
            {
                ShowReadiness(null);
                _plannedStops = [];
                _timesLeg = null;
                ShowActualTimes();
                return;
            }
            var b = await briefingRead;

            // A start line only for a Planned or Dispatched leg that has not left, on a trip that
            // has not diverted; otherwise StartAt stays "".
            StartAt = next.Status is LegStatus.Pending or LegStatus.Dispatched && !LegProgress.HasLeft(next) && t.DivertedAtIcao == null
                ? StartLine(next.FromIcao, b.Tail, AircraftLabels.Name(b.AircraftName)) : "";
            FirstOfficer = b.FirstOfficer;
            DepartureFbo = b.DepartureFbo.Length > 0 ? b.DepartureFbo : "No FBO listed";
            ArrivalFbo = b.ArrivalFbo.Length > 0 ? b.ArrivalFbo : "No FBO listed";
            FuelOrderText = b.FuelOrder;
            OvernightText = b.Overnight;
            GroundNote = b.Ground;
            HasBooking = DossierBooking.Count > 0 || GroundNote.Length > 0;
            _manifestNames = b.Manifest;
            ShowManifest();
            // An empty manifest gives "" on an occupied leg and the positioning text on an empty
            // one. Otherwise it reads like "4 PAX · FROM → TO".
            ManifestTitle = b.Manifest.Count == 0
                ? next.IsOccupied ? "" : "Positioning leg: no passengers."
                : $"{b.Manifest.Count} PAX · {next.FromIcao} → {next.ToIcao}";
            // The leg's own flight number first, then the plan's callsign, then "".
            DispatchFlight = next.FlightNumber ?? plan?.Callsign ?? "";
            (DispatchFrom, DispatchTo) = (next.FromIcao, next.ToIcao);
            // The airport names are awaited last, after the manifest and dispatch codes are
            // already set.
            DispatchFromName = await fromRead;
            DispatchToName = await toRead;
            ShowLeg(next, b, plan);
            // Readiness and riders load one after the other, only after the leg itself is drawn.
            await LoadReadinessAsync();
            await LoadRidersAsync();
        }
        catch (Exception ex)
        {
            // Any failure is only logged. Properties set before the failing step keep their new
            // values, and the rest keep the previous trip's.
            _logger.LogWarning(ex, "Trip dossier failed");
        }
    }

    /// <summary> The leg's title, its stop times and its dispatch figures — aircraft, tail, cruise and alternate —
    ///     all read from this one leg. </summary>
    internal void ShowLeg(TripLeg next, CharterBriefing b, OfpDetails plan)
    {
        // For example "Leg 2: FROM → TO", using the leg's sequence number.
        BriefLeg = $"Leg {next.Sequence}: {next.FromIcao} → {next.ToIcao}";
        // The stop times are this leg's plan: the OFP's where it has one, else estimated.
        (_plannedStops, _timesLeg) = (LegTimes.Planned(b, plan), next);
        // Both fields are assigned before ShowActualTimes runs below, because it pairs flown times
        // with exactly this plan and leg.
        TimeStops.Clear();
        foreach (var stop in TimesOf(_plannedStops))
        {
            TimeStops.Add(stop);
        }

        ShowActualTimes();
        // For OFP times, the tooltip says dispatched plan only when no OFP is loaded here and the
        // leg is Dispatched; every other OFP case reads as fetched but not dispatched.
        TimesSource = b.TimesFromOfp
            ? new Chip("From the OFP", "Info", "IconAirplaneClock", _ofp == null && next.Status == LegStatus.Dispatched
                ? "Times from the dispatched SimBrief plan." : "Times from the SimBrief plan fetched for this leg, not dispatched yet.")
            : new Chip("Estimated", "Muted", "IconClockOutline", "Estimated times: the OFP sets them at dispatch.");

        var hours = HoursMinutes(b.BlockMinutes);
        // Without a planned block from the OFP the totals are marked as an estimate.
        DispatchFigures = $"{b.DistanceNm:N0} NM · {hours} block"
            + (next.OfpPlannedBlockMinutes is null ? " (estimate)" : "");
        DispatchTiles.Clear();
        DispatchTiles.Add(new Stat("Aircraft", b.AircraftType.Length > 0 ? b.AircraftType : "—",
            AircraftLabels.Name(b.AircraftName)));
        DispatchTiles.Add(new Stat("Tail", b.Tail.Length > 0 ? b.Tail : "—"));
        // The initial altitude in hundreds, padded to three digits: 37000 ft gives "FL370" and
        // 9000 ft gives "FL090".
        DispatchTiles.Add(new Stat("Cruise", plan?.InitialAltitudeFt is { } alt ? $"FL{alt / 100d:000}" : "—",
            CruiseNote(plan)));
        // When an OFP is loaded its alternate is used even if that is null, which shows "—" rather
        // than falling back to the leg's stored alternate.
        DispatchTiles.Add(new Stat("Alternate", (_ofp != null ? _ofp.AlternateIcao : next.OfpAlternateIcao) ?? "—"));
    }

    /// <summary> The leg's stages with their UTC times, and how long each lasts before the next one. </summary>
    internal static List<TimeStop> TimesOf(CharterBriefing b, OfpDetails plan) => TimesOf(LegTimes.Planned(b, plan));

    /// <summary> The rows of the time table: the clock time of each stage, its date where the day changes,
    ///     and the gap to the next stage. </summary>
    internal static List<TimeStop> TimesOf(IReadOnlyList<PlannedStop> stops) =>
        stops.Select((s, i) => new TimeStop(s.Label,
            s.Utc.ToString("HHmm", Us) + "Z",
            i == 0 || stops[i - 1].Utc.Date != s.Utc.Date ? s.Utc.ToString("ddd dd MMM", Us) : "",
            i + 1 < stops.Count ? Gap(stops[i + 1].Utc - s.Utc) : "", s.IsKey, i + 1 == stops.Count)).ToList();

    /// <summary> How long the aircraft sits between one stage and the next; nothing when it does not sit at all. </summary>
    private static string Gap(TimeSpan t) => t <= TimeSpan.Zero ? "" : t.TotalMinutes < 59.5 ? $"{t.TotalMinutes:0} min" : HoursMinutes(t.TotalMinutes);

    /// <summary> The cruise line under the level the aircraft settles at: the profile (how the operator means to
    ///     fly the leg) and the speed, and where the later levels come. "" when no OFP has papered the leg. </summary>
    internal static string CruiseNote(OfpDetails plan)
    {
        // No plan means no profile and no steps, so the note is empty.
        if (plan == null)
        {
            return "";
        }

        // Split on '/', with entries trimmed and empty ones dropped.
        var parts = (plan.StepClimbs ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Pairs are read from index 2 on, so the first pair is skipped: each later pair is (where,
        // level). "A/350/B/390" has 4 parts, giving one step, (B, 390). A trailing odd part is
        // ignored, and a level that is not a positive number drops its pair.
        var steps = Enumerable.Range(1, Math.Max(0, parts.Length / 2 - 1)).Select(i =>
                (Down: parts[2 * i], Up: int.TryParse(parts[2 * i + 1], out var ft) ? ft : -1))
            .Where(s => s.Up > 0).ToList();
        // One step names its place, e.g. "step to FL390 at B"; several give the count and the last
        // level, e.g. "3 steps to FL410".
        var climbing = steps.Count switch
        {
            0 => null,
            1 => $"step to FL{steps[0].Up:000} at {steps[0].Down}",
            _ => $"{steps.Count} steps to FL{steps[^1].Up:000}",
        };
        // Profile and step text joined with " · ", with blank parts left out; both missing gives
        // "".
        return string.Join(" · ", new[] { plan.CruiseProfile, climbing }.Where(s => !string.IsNullOrWhiteSpace(s)));
    }

    /// <summary> Where the aircraft is on the leg the operator has open and flying, if the plan flies one today. </summary>
    private LegInFlight InFlight(Trip t, TripLeg leg) => _flight.InFlight(leg,
        leg.IsOccupied ? Itinerary.Of(t).ElementAtOrDefault(Math.Max(0, (leg.Stop ?? 1) - 1))?.BlockHours : null);

    /// <summary> Fills the money, the leg count, ETA and status tiles from the trip, and suppresses the demand countdown when the aircraft is airborne on its next leg. </summary>
    private void ShowStats(Trip t)
    {
        var next = TripRules.NextLeg(t);
        // "flown" here counts occupied legs, whatever their status; positioning legs are left out
        // and reported separately.
        var flown = t.Legs.Where(l => l.IsOccupied).ToList();
        var done = flown.Count(l => l.Status == LegStatus.Flown);

        // The contract sum with its bonus; on a freelance ride, the pilot's share of the price.
        TripStats.Clear();
        // A ferry shows $0. A normal charter shows price plus bonus with any included extras. A
        // freelance ride shows the pilot's share of the price.
        TripStats.Add(t.IsFerry
            ? new Stat("Value", "$0", "positioning, no revenue")
            : !t.IsFreelance
                ? new Stat("Total value", Usd(t.PricePlusBonus),
                    (Included(t) is { Count: > 0 } extras ? "incl. " + string.Join(", ", extras) : "the charter price"))
                : new Stat("Your pay", Usd(FreelancePay(t)),
                    $"{t.PilotSharePercent:0}% of {Usd(t.Price)}"));
        // With 3 legs, 2 of them occupied and 1 completed, this gives "1/2", "+1 positioning" and
        // 50. With no occupied legs it shows "0/1" and no progress value.
        TripStats.Add(new Stat("Legs completed", $"{done}/{Math.Max(1, flown.Count)}",
            t.Legs.Count > flown.Count ? $"+{t.Legs.Count - flown.Count} positioning" : "",
            Percent: flown.Count == 0 ? null : 100.0 * done / flown.Count));

        var flight = next == null ? null : InFlight(t, next);
        // While airborne, the ETA and live status tiles replace the countdown and planning status,
        // and the early return skips both.
        if (flight != null)
        {
            TripStats.Add(new Stat("ETA", flight.EtaUtc is { } eta ? $"{eta:HH:mm}Z" : "—",
                next.ToIcao + " · " + (flight.Left is { } left
                    ? LegProgress.Span(left) + " left" : LegProgress.Span(flight.Flown) + " flown"),
                Percent: 100.0 * flight.Progress));
            TripStats.Add(new Stat("Status", flight.Label,
                $"leg {next.Sequence}: {next.FromIcao} → {next.ToIcao} · {LegProgress.Span(flight.Flown)} since block-out",
                IsGood: true));
            return;
        }

        if (next != null)
        {
            var readyAt = TripRules.ReadyFromUtc(t, next);
            // Without a ready time, due is zero, so the countdown branch below is never taken.
            var due = (readyAt ?? AppClock.UtcNow) - AppClock.UtcNow;
            // Both default to stop 1 when the leg carries no stop number.
            var (wantFrom, wantStop) = (next.Stop ?? 1, next.Stop ?? 1);
            var arrive = Itinerary.ArriveByUtc(t, wantFrom);
            // Stops are 1-based into the itinerary; a missing entry falls back to the leg's own
            // destination.
            var wantTo = Itinerary.Of(t).ElementAtOrDefault(wantStop - 1)?.ToIcao ?? next.ToIcao;
            // A countdown while the client's ready time is still ahead, flagged inside one hour. A
            // ferry with nothing to wait for says "Now". Otherwise it shows the arrive-by time,
            // flagged inside three hours.
            TripStats.Add(readyAt != null && due > TimeSpan.Zero
                ? new Stat("Next departure", Countdown(due), $"{next.FromIcao} → {next.ToIcao} · client ready {readyAt:HH:mm}Z", IsBad: due < TimeSpan.FromHours(1))
                : t.IsFerry
                    ? new Stat("Next departure", "Now", $"{next.FromIcao} → {next.ToIcao} · by {t.DepartureWindowEndUtc:ddd dd MMM}")
                    : new Stat("Arrive by", $"{arrive:HH:mm}Z", $"{wantTo} · {arrive:ddd dd MMM}", IsBad: arrive - AppClock.UtcNow < TimeSpan.FromHours(3)));
        }

        // No next leg reads "Done". A dispatched leg is live. A pending decision takes the
        // attention flag, and anything else is "Planning".
        TripStats.Add(new Stat("Status",
            next == null ? "Done" : next.Status == LegStatus.Dispatched ? "Dispatched" : AwaitingDecision ? "Decision" : "Planning",
            next == null ? "" : $"leg {next.Sequence}: {next.FromIcao} → {next.ToIcao}", IsGood: next?.Status == LegStatus.Dispatched, IsBad: AwaitingDecision));
    }

    /// <summary> One card per airport of the leg, with its observed weather and its forecast. </summary>
    internal void ShowWeatherCards(TripLeg leg, IReadOnlyList<string> airports,
        IReadOnlyDictionary<string, Metar> metars, IReadOnlyDictionary<string, Taf> tafs,
        IReadOnlyDictionary<string, string> nearest)
    {
        WeatherCards.Clear();
        foreach (var card in CardsOf(leg, airports, metars, tafs, nearest))
        {
            WeatherCards.Add(card);
        }
    }

    internal static List<WeatherCard> CardsOf(TripLeg leg, IReadOnlyList<string> airports,
        IReadOnlyDictionary<string, Metar> metars, IReadOnlyDictionary<string, Taf> tafs,
        IReadOnlyDictionary<string, string> nearest) => AirportWeatherCards.Of(leg, airports, metars, tafs, nearest);

    internal static WeatherCard CardOf(string icao, string role,
        IReadOnlyDictionary<string, Metar> metars, IReadOnlyDictionary<string, Taf> tafs,
        IReadOnlyDictionary<string, string> nearest) => AirportWeatherCards.Card(icao, role, metars, tafs, nearest);

    internal static IReadOnlyList<TafRow> TafRowsOf(Taf taf) => AirportWeatherCards.TafRows(taf);

    private static DossierLine Line(DossierReason r)
    {
        var (chip, colour) = Look(r.Kind);
        return new DossierLine(r.Label, r.Text, chip, colour);
    }

    private static (string Chip, string Colour) Look(DossierKind kind) => Tones.Motive(kind);

    /// <summary>
    /// Two days or more gives "2d 5h". From one hour it gives "1h 30m". Below that only minutes
    /// show, with seconds dropped, so 59 seconds reads "0m".
    /// </summary>
    private static string Countdown(TimeSpan left) =>
        left.TotalDays >= 2 ? $"{(int)left.TotalDays}d {left.Hours}h"
        : left.TotalHours >= 1 ? $"{(int)left.TotalHours}h {left.Minutes:00}m"
        : $"{left.Minutes}m";

    /// <summary>
    /// These flags are computed from HasTrip and Step, so they change only when StepsChanged raises
    /// them.
    /// </summary>
    public bool ShowTripStep => HasTrip && Step == "Trip";
    public bool ShowDispatchStep => HasTrip && Step == "Dispatch";

    public bool ShowFlightStep => HasTrip && Step == "Flight";

    /// <summary>
    /// The recent flights also show when no trip is loaded at all.
    /// </summary>
    public bool ShowRecentFlights => !HasTrip || Step == "Flight";

    private void StepsChanged()
    {
        OnPropertyChanged(nameof(ShowTripStep));
        OnPropertyChanged(nameof(ShowDispatchStep));
        OnPropertyChanged(nameof(ShowFlightStep));
        OnPropertyChanged(nameof(ShowRecentFlights));
        OnPropertyChanged(nameof(ShowTrackingBanner));
        SyncEarth(force: true);
    }

    /// <summary> The globe showing now: the flight's own while a leg is flown and mounted (so zooming to a stage
    ///     keeps following the tail across the hops), else the dispatch's leg map. </summary>
    private void SyncEarth(bool force = false)
    {
        // The trip and dispatch steps always show the leg map, whatever the flight is doing.
        if (HasTrip && Step != "Flight")
        {
            // Dispatch and charter detail: the leg map.
            Earth = _legEarth;
            return;
        }

        // The flight's scene, following the aircraft when there is one; the leg map when there is no scene.
        var scene = _flight.Scene;
        if (scene == null)
        {
            Earth = _legEarth;
            return;
        }

        // If no view comes back, the leg map stays. With an aircraft in the scene, the view
        // follows its latitude and longitude.
        var view = EarthLayers.View(scene, 0.76, 0.72, OpenGround);
        Earth = view == null ? _legEarth : scene.Aircraft == null ? view : view with { Follow = new GeoPoint(scene.Aircraft.Lat, scene.Aircraft.Lon) };
    }

    /// <summary> The times flown so far, set under the plan's stage by stage once the flight is tracked. </summary>
    internal void ShowActualTimes()
    {
        var flown = FlownFor(_timesLeg, _flight.Times);
        // Empty when nothing has been flown for this leg or no plan stops are stored.
        List<ActualStop> times = flown == null || _plannedStops.Count == 0
            ? [] : LegTimes.Actuals(_plannedStops, flown, AppClock.UtcNow);
        ActualStops.Clear();
        foreach (var stop in times)
        {
            ActualStops.Add(stop);
        }

        HasActualTimes = ActualStops.Count > 0;
        // The hint for a dispatched leg with no tracked times yet; "" for any other leg without
        // times.
        ActualTimesNote = !HasActualTimes
            ? _timesLeg?.Status == LegStatus.Dispatched ? "The times flown show under the plan once tracking starts." : ""
            : "Under the plan, the times flown so far. The stages still to come are expected the plan's time after the last one.";
    }

    /// <summary> Keeps the page in step with the flight while it changes. </summary>
    private void WatchTheFlight() => _flight.PropertyChanged += (_, e) =>
    {
        // New times fill the times column, a debrief reloads the trip, the phase and tracking redraw
        // the tiles, and a new scene redraws the globe while the page is shown.
        switch (e.PropertyName)
        {
            case nameof(FlightPageViewModel.Times):
                ShowActualTimes();
                return;
            // Only a non-null debrief reloads. The reload's task is discarded, so its completion
            // is not awaited here.
            case nameof(FlightPageViewModel.Debrief) when _flight.Debrief != null:
                _ = LoadAsync(false);
                return;
            // Phase and tracking changes redraw only when a trip is loaded.
            case nameof(FlightPageViewModel.PhaseText)
                or nameof(FlightPageViewModel.IsTracking)
                when HasTrip && _trip is { } t:
                ShowStats(t);
                ShowNextStep(t, TripRules.NextLeg(t));
                ShowManifest();
                return;
            case nameof(FlightPageViewModel.Scene):
                // Scene changes move the globe only while the page is shown.
                if (_shown)
                {
                    SyncEarth();
                }

                return;
        }
    };
}
