/*
 * Builds the desk's home page: the lead flight card with its readiness checks and trip-sheet
 * check, a globe view of the lead leg, and hours bars, then keeps that card current while the page
 * is shown. LoadDeskAsync reads the next flight, the fleet and the last 30 days side by side.
 * FollowTheFlight starts a minute timer and a phase listener that feed Followed and
 * FollowPhaseAsync. The _shown flag, set there and cleared on navigating away, gates both.
 * OnHidden and OnShown only pause and resume the timer. The static builders take plain inputs and
 * return records, so cards and checks can be computed apart from the page.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>The desk. Every number here is a projection a service read from the sim, the day, or the tables - none is typed in.</summary>
public sealed partial class HomePageViewModel : PageViewModel
{
    /// <summary>What's in the air this month, per type, against what it might fly.</summary>
    public ObservableCollection<HoursBar> HoursByAircraft { get; } = [];

    /// <summary>The lead card's own button: the flight's front door - the booked tab for a booking, the trip's sheet while it's being decided, its flight once the wheels turn.</summary>
    [RelayCommand]
    private void OpenNextFlight()
    {
        // With no lead flight the board opens with no argument, and a booking opens its "Booked"
        // tab. Anything else opens the trip page at the card's LeadView, which InFlightCard sets
        // to "Flight" once the leg is flying.
        var flight = NextFlight;
        if (flight is null) { navigator.To<CharterBoardPageViewModel>(); return; }
        if (flight.IsBooking) { navigator.To<CharterBoardPageViewModel>("Booked"); return; }

        navigator.To<TripPageViewModel>(flight.LeadView);
    }
    /// <summary>The lead card's hand-off: the trip's crew, on the fleet's trips page.</summary>
    [RelayCommand]
    private void HandOverNextFlight()
    {
        var flight = NextFlight;
        // The pattern needs a card that is there and has CanHandOver set; InFlightCard clears it,
        // so no hand-off is offered while flying. The argument is "Crew:" followed by the trip id.
        if (flight is { CanHandOver: true }) navigator.To<FleetTripsPageViewModel>($"Crew:{flight.TripId}");
    }
    /// <summary>The lead trip's page, whole: its itinerary, its dispatch, its page's Trip tab.</summary>
    [RelayCommand]
    private void OpenTripDossier() => navigator.To<TripPageViewModel>("Trip");

    /// <summary>The lead flight, the fleet and the last 30 days, read side by side.</summary>
    private async Task LoadDeskAsync(IReadOnlyList<LedgerEntry> month, TripTotals settled, DateTime now)
    {
        // The three reads run at once, each under its own label in Fault. The 30-day bars come
        // from the month's entries and the settled trips.
        await Task.WhenAll(
            Fault(() => RefreshAsync(now), "next flight"),
            Fault(() => FleetNowAsync(now), "fleet"),
            Fault(() => LastThirtyDaysAsync(month, settled, now), "last 30 days"));
        // Raised once, after all three reads have ended, so bindings re-read HasFleetNow only
        // after the fleet read has finished.
        OnPropertyChanged(nameof(HasFleetNow));
    }

    /// <summary>Runs one of the desk's reads; a failure is logged and leaves that part as it was.</summary>
    private async Task Fault(Func<Task> read, string what)
    {
        try { await read(); }
        catch (Exception ex) { logger.LogWarning(ex, "The home page's {What} couldn't be read", what); }
    }

    public override void OnNavigatedFrom()
    {
        // Clearing _shown mutes the tick and phase handlers and keeps OnShown from restarting the
        // timer until FollowTheFlight runs again.
        _shown = false;
        _leadMinute.Stop();
    }

    /// <summary>
    /// Hiding only pauses the timer; _shown stays set, so OnShown resumes it.
    /// </summary>
    public override void OnHidden() => _leadMinute.Stop();

    public override void OnShown(TimeSpan hidden)
    {
        // The hidden span is not used; the timer restarts only if the page wasn't navigated away
        // from.
        if (_shown) _leadMinute.Start();
    }

    /// <summary>Keeps the lead card in step with the flight: every minute while shown, and whenever the flight's phase moves.</summary>
    private void FollowTheFlight()
    {
        _shown = true;
        _leadMinute.Start();
        // The handlers are attached at most once, so later visits restart the timer without
        // stacking subscriptions. With no flightPage nothing is attached and _watchingFlight stays false,
        // so a later call can try again.
        if (_watchingFlight || flightPage is not { } flight) return;

        _watchingFlight = true;
        _leadMinute.Tick += (_, _) =>
        {
            // A tick does nothing unless the page is shown and presence is Active.
            if (!_shown || AppPresence.Level != PresenceLevel.Normal) return;
            if (_lead is not { } lead || NextFlight is not { } shown) return;

            // Item5 is passed on only when positive; zero or less goes through as null. Item3 is
            // the lead TripLeg.
            var flying = flight.InFlight(lead.Item3, lead.Item5 > 0 ? lead.Item5 : default(double?));
            var followed = Followed(shown, lead, flying, flight.IsTracking || flight.AwaitingCompletion, AppClock.UtcNow);
            // A null from Followed means the leg isn't flying, and the card stays as it stands.
            if (followed is not null) NextFlight = followed;
        };
        flight.PropertyChanged += (_, e) =>
        {
            // Only these four properties start a re-read. The task is discarded because
            // FollowPhaseAsync catches and logs its own failures.
            if (_shown && e.PropertyName is "PhaseText" or "IsTracking" or "AwaitingCompletion" or "Debrief") _ = FollowPhaseAsync();
        };
    }

    /// <summary>Re-reads the active trip, the lead flight and the fleet once the flight's phase moves; a change while reading asks for one more pass.</summary>
    private async Task FollowPhaseAsync()
    {
        // Re-entry guard: a call during a pass only asks for one more pass. Three phase changes
        // during one read still give a single extra pass.
        if (_following) { _followAgain = true; return; }

        _following = true;
        try
        {
            do
            {
                // Cleared before reading, so a change arriving during this pass is caught by the
                // loop condition.
                _followAgain = false;
                var now = AppClock.UtcNow;
                // The active trip is read first; the lead flight and the fleet are then read
                // together against the same instant.
                _activeTrip = await trips.GetActiveTripAsync();
                await Task.WhenAll(RefreshAsync(now), FleetNowAsync(now));
                OnPropertyChanged(nameof(HasFleetNow));
            } while (_followAgain && _shown);
        }
        catch (Exception ex)
        {
            // A failure ends the loop with a warning and leaves the card as it was.
            logger.LogWarning(ex, "Home couldn't follow the flight's phase");
        }
        finally
        {
            // Reset on every exit, so the next phase change can start a pass.
            _following = false;
        }
    }

    /// <summary>What the desk says, before a phase has been arrived at: nothing in flight, the sheet's own phase - or nothing at all, and the caller keeps the card where it stands.</summary>
    internal static DeskFlight? Followed(DeskFlight shown, (DeskFlight, Trip, TripLeg, double, double) lead, LegInFlight? flying, bool tracking, DateTime now) =>
        flying is null ? null : InFlightCard(lead.Item1, lead.Item3, flying, lead.Item4, tracking) with { Manifest = Boarding.Line(lead.Item2, lead.Item3, Boarding.Of(lead.Item3, flying), now), FromCategory = shown.FromCategory, ToCategory = shown.ToCategory, FromCity = shown.FromCity, ToCity = shown.ToCity };

    /// <summary>Home's body while a leg is flying, against the data for the sealed trip sheet: at the same size - a flight that was departing and has taken off isn't suddenly half-empty - with what the desk states now in its place, what was set to fly having no part in that picture.</summary>
    internal static DeskFlight InFlightCard(DeskFlight card, TripLeg leg, LegInFlight flying, double distanceNm, bool tracking)
    {
        // Five rows in a fixed order. "To go" reads "Park and complete" while awaiting completion,
        // the remaining span when one is known, else "No plan's block". With Progress 0.42 and 812
        // NM, Progress reads "42% of 812 NM"; a zero distance drops the suffix.
        var checks = new List<DeskCheck>
        {
            new("State", flying.Label, "Info", "·", ""),
            new("Left", $"{leg.BlockOutUtc:HH:mm}Z {leg.FromIcao}", "Good", "✓", ""),
            new("Flown", LegProgress.Span(flying.Flown), "Good", "·", ""),
            new("To go", flying.Motion == LegMotion.Landed ? "Park and complete" : flying.Left is { } left ? LegProgress.Span(left) : "No plan's block", "Info", "·", ""),
            new("Progress", $"{100 * flying.Progress:0}%" + (distanceNm > 0 ? $" of {distanceNm:N0} NM" : ""), "Info", "·", ""),
        };
        // The with-expression keeps the card's airports, cities and anything not named here.
        // TimeLeft stays empty while awaiting completion. In the note, "Leg 2 " becomes "This leg
        // ", matched ordinally.
        return card with
        {
            Title = "In flight",
            TimeLabel = "ETA",
            LegChip = new Chip(flying.Label, "Info", "", ""),
            LeaveBy = flying.EtaUtc is { } eta ? $"{eta:HH:mm}Z" : "—",
            TimeLeft = flying.Left is { } remaining && flying.Motion != LegMotion.Landed ? LegProgress.Span(remaining) + " left" : "",
            TimeTone = "Accent",
            Checks = checks,
            Stops = [],
            Progress = flying.Progress,
            Note = TripPageViewModel.InFlightLine(leg, flying, tracking).Replace($"Leg {leg.Sequence} ", "This leg ", StringComparison.Ordinal),
            LeadAction = "Open the flight",
            LeadView = "Flight",
            CanHandOver = false,
        };
    }

    /// <summary>Home's chart-space: the lead leg's own view, else the world outline, else nothing.</summary>
    private void ComposeEarth() => Earth = _legEarth is { } leg ? leg : _worldScene is { } world ? EarthLayers.View(world, 0.56, 0.36) : null;

    /// <summary>The lead card's own leg's airports' places: read once for it, and the chart-space composed from them.</summary>
    private async Task EarthAsync(DeskFlight? flight)
    {
        // With no card or no airportService, the leg view is dropped and ComposeEarth falls back to the world
        // outline or nothing.
        if (flight is null || airportService is null)
        {
            _legEarth = null;
            ComposeEarth();
            return;
        }

        try
        {
            // Both lookups start before either is awaited, so the two places are read together.
            var fromAt = PlaceAsync(flight.FromIcao);
            var toAt = PlaceAsync(flight.ToIcao);
            Observe(toAt);
            // Either place missing gives the same fallback as having no card.
            if (await fromAt is not { } from || await toAt is not { } to)
            {
                _legEarth = null;                                                                                                 //The airports' places aren't known: the world outline stands in for it.
                ComposeEarth();
                return;
            }

            // Town names come from _towns, empty when absent. The card is republished with them
            // before the globe is built.
            flight = flight with { FromCity = _towns.GetValueOrDefault(flight.FromIcao, ""), ToCity = _towns.GetValueOrDefault(flight.ToIcao, "") };
            NextFlight = flight;
            // The departure label carries TimeLabel and LeaveBy, reading "ETA 14:32Z" in flight;
            // the arrival label carries the card's Span. The view uses the same 0.56 and 0.36 as
            // ComposeEarth's world view.
            _legEarth = EarthView.OfLeg(from, to, 0.56, 0.36).With([new EarthLeg(from, to, EarthLegKind.Gold)],
                                                                   [new EarthPin(from, EarthPinKind.Main), new EarthPin(to, EarthPinKind.End)],
                                                                   [new EarthLabel(from, flight.FromIcao, flight.FromShort, flight.TimeLabel + " " + flight.LeaveBy), new EarthLabel(to, flight.ToIcao, flight.ToShort, flight.Span)]);
            ComposeEarth();
        }
        catch (Exception ex)                                  //Nothing hangs off the airports' places: the flight still reads, a frame poorer.
        {
            // Any failure is logged at debug level only and falls back like a missing place.
            logger.LogDebug(ex, "Home's earth: the airports' places weren't read");
            _legEarth = null;
            ComposeEarth();
        }
    }

    /// <summary>The trip sheet's confirmation, as the desk's check: not yet sent, sent without a reply, confirmed, kept or
    /// changed as the client answered, or not yet open.</summary>
    internal static DeskCheck? ConfirmCheck(ConfirmationView? v, bool booking, DateTime now) => v?.State switch
    {
        "open" => new DeskCheck("Trip sheet", "Not confirmed", "Muted", "·", $"Confirm with {(v.ToAssistant ? $"their assistant, {v.ToName}" : v.ToName)} from {(booking ? "the Booked tab" : "the Trip page")}: the trip sheet, before they leave."),
        "waiting" => new DeskCheck("Trip sheet", "Sent, no reply yet", "Muted", "·", ConfirmationText.Line(v)),
        "replied" => new DeskCheck("Trip sheet", "Confirmed", "Good", "✓", v.Reply ?? ""),
        "kept" => new DeskCheck("Trip sheet", "Kept as sent", "Good", "✓", ConfirmationText.Line(v)),
        "changed" => new DeskCheck("Trip sheet", "Changed", "Warn", "!", ConfirmationText.Line(v)),
        "closed" when v.OpensUtc is { } at && at > now => new DeskCheck("Trip sheet", $"Opens {v.OpensUtc:ddd HH:mm}Z", "Muted", "·", v.Why ?? ""),
        _ => null,
    };
    /// <summary>The open sheet, read for the desk. An exchange doesn't gate the desk.</summary>
    private async Task<ConfirmationView?> ConfirmationSafelyAsync()
    {
        // A failure gives null, which ConfirmCheck turns into no check at all.
        try { return await trips.ConfirmationAsync(); }
        catch (Exception ex) { logger.LogDebug(ex, "Home's trip sheet wasn't read"); return null; }
    }

    /// <summary>The lead leg's checks: the plan, the aircraft, the crew, the fuel and the client.</summary>
    private static List<DeskCheck> Checks(Trip trip, TripLeg leg, AircraftReadiness? readiness, DateTime leave)
    {
        // With no readiness the rows are empty, so every group reads clear and the aircraft reads
        // "None picked".
        var rows = readiness?.Checks ?? [];
        // These labels sort rows into the Aircraft and Crew groups; "Fuel" and "Schedule" are
        // picked out below, and rows with any other label reach no check.
        string[] aircraft = ["Where", "Maintenance", "Deferred", "Range", "Diversion", "Operator"], crew = ["First officer", "Relief pilot", "Captain", "Crew", "Duty"];
        // The plan is judged only by whether an OFP was generated; its route, when present, is the
        // status and the detail.
        var plan = leg.OfpGeneratedUtc is null
                       ? new DeskCheck("Plan", "To plan", "Muted", "·", "Fetch the OFP from SimBrief on the Trip page, Dispatch.")
                       : new DeskCheck("Plan", leg.OfpRoute is { Length: > 0 } ? "Planned: " + leg.OfpRoute : "Planned", "Good", "✓", leg.OfpRoute ?? "");
        // A "Schedule" row means the client isn't ready until the leave time, and its text becomes
        // the detail.
        var until = rows.FirstOrDefault(c => c.Label == "Schedule");
        var client = until is not null ? new DeskCheck("Client", $"Ready from {leave:HH:mm}Z", "Warn", "!", until.Text)
                   : leg.IsOccupied                          ? new DeskCheck("Client", "Ready now", "Good", "✓", "")
                   :                                           new DeskCheck("Client", "None aboard", "Good", "✓", "");
        // Always five checks, in the order plan, aircraft, crew, fuel, client.
        return [plan, Verdict("Aircraft", rows.Where(c => aircraft.Contains(c.Label)), readiness is null ? "None picked" : "At " + readiness.LocationIcao + ", airworthy"),
                Verdict("Crew", rows.Where(c => crew.Contains(c.Label)), trip.CaptainId is null ? "You fly it" : "A hired crew"),
                Verdict("Fuel", rows.Where(c => c.Label == "Fuel"), "Enough on board"), client];
    }
    /// <summary>One readiness group read at the desk: its worst group with the clean sentence as the detail, clear when the group is clear.</summary>
    private static DeskCheck Verdict(string label, IEnumerable<ReadinessCheck> group, string clear)
    {
        var rows = group.ToArray();
        // A blocking row ranks 0, a non-blocking row with text ranks 1, and a row with empty text
        // ranks 2.
        int rank(ReadinessCheck c) => c.Blocks ? 0 : c.Text.Length == 0 ? 2 : 1;
        // OrderBy is stable, so the first row of the lowest rank wins in input order. With one
        // warning and one blocking row, the blocking row wins: tone "Bad", DeskMarks.Bad, its
        // shortened text as status and full text as detail. Rows that all have empty text read
        // "Good" with an empty status.
        return rows.Length > 0 ? new DeskCheck(label, Short(rows.OrderBy(rank).First().Text), Tone(rank(rows.OrderBy(rank).First())), Rank(rank(rows.OrderBy(rank).First())), rows.OrderBy(rank).First().Text)
                               : new DeskCheck(label, clear, "Good", "✓", "");
        static string Tone(int rank) => rank == 0 ? "Bad" : rank == 1 ? "Warn" : "Good";
        static string Rank(int rank) => rank == 0 ? "✕" : rank == 1 ? "!" : "✓";
    }
    /// <summary>A readiness check's own words, short enough for the column.</summary>
    private static string Verdict(ReadinessCheck c, TripLeg leg) => c.Label switch
    {
        "Where" => c.Blocks ? "Not at " + leg.FromIcao : "On its way",
        "Maintenance" => c.Blocks ? "Grounded" : "Inspection soon",
        "Deferred" => c.Blocks ? "Deferred item due" : "Deferred item",
        "Range" => "Beyond its range",
        "Diversion" => "Decide the diversion",
        "First officer" => !c.Blocks ? "FO on the way" : c.Text.Contains("by airline", StringComparison.Ordinal) ? "FO not here yet" : "No first officer aboard",
        "Relief pilot" => !c.Blocks ? "Relief pilot" : leg.Status == LegStatus.Dispatched ? "Relief pilot not aboard" : "No relief pilot",
        "Captain" or "Crew" => "No crew ready",
        "Duty" => "Out of duty time",
        "Fuel" => c.Blocks ? "No fuel on record" : "Short of the plan",
        _ => Short(c.Text),
    };
    /// <summary>A warning's first clause, short enough for the column: every check here says its reason after a full stop, a semicolon, or an ordinary pause.</summary>
    private static string Short(string text)
    {
        // Only marks past index 8 count, and the earliest of those is used. IndexOf finds only the
        // first occurrence of each mark, so a mark at index 8 or before hides later ones of that
        // kind. "Fuel below plan: 2.1 t short." cuts at 15, giving "Fuel below plan".
        var pause = new[] { ". ", ": ", "; " }.Select(m => text.IndexOf(m, StringComparison.Ordinal)).Where(i => i > 8).DefaultIfEmpty(-1).Min();
        var head = (pause > 8 ? text[..pause] : text).TrimEnd('.');
        // A head longer than 30 characters keeps its first 28, trimmed, plus an ellipsis.
        return head.Length > 30 ? head[..28].TrimEnd() + "…" : head;
    }
    /// <summary>
    /// Hours become h:mm, so 2.75 reads "2:45"; zero or less reads as empty.
    /// </summary>
    private static string Block(double hours) => hours <= 0 ? "" : $"{(int)hours}:{(int)Math.Round(hours % 1 * 60):00}";
    /// <summary>A countdown's words, shared by the desk's board and its lead card - which have to read the same, and which each computed them on their own.</summary>
    private static string Left(DateTime at, DateTime now, out string tone)
    {
        // Two days or more read as whole days, one hour or more as "3 h 20 min", and less as
        // minutes rounded up, so 90 seconds reads "2 min".
        static string Span(TimeSpan t) => t.TotalDays >= 2 ? (int)t.TotalDays + " days" : t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes:00} min" : $"{(int)Math.Ceiling(t.TotalMinutes)} min";
        var span = at - now;
        // Tone is "Bad" once the time is past, "Warn" within the hour, and "Accent" beyond it.
        tone = span.TotalMinutes < 0 ? "Bad" : span.TotalHours < 1 ? "Warn" : "Accent";
        // Within a minute either side reads "now", so a time up to a minute past reads "now" with
        // a "Bad" tone. Five minutes past reads "late 5 min".
        return span.TotalMinutes < -1 ? "late " + Span(-span) : span.TotalMinutes < 1 ? "now" : "in " + Span(span);
    }
    /// <summary>A leg's span alone: the itinerary's own when the plan is flown (a single-leg trip's plan speaks for it outright), occupied leg to occupied leg otherwise - read where an airport is taken for granted.</summary>
    private static (double DistanceNm, double BlockHours) Span(Trip trip, TripLeg leg)
    {
        // The itinerary entry is matched by its two airports, ignoring case; the first match wins.
        var card = Itinerary.Of(trip).FirstOrDefault(l => string.Equals(l.FromIcao, leg.FromIcao, StringComparison.OrdinalIgnoreCase) && string.Equals(l.ToIcao, leg.ToIcao, StringComparison.OrdinalIgnoreCase));
        // Trip totals stand in only when this leg is occupied and is the trip's sole occupied leg;
        // otherwise both values are zero.
        return card is not null ? (card.DistanceNm, card.BlockHours) :
               leg.IsOccupied && trip.Legs.Count(l => l.IsOccupied) == 1 ? (trip.DistanceNm, trip.EstimatedBlockHours) : (0, 0);
    }

    /// <summary>An airport's name, nothing when it can't be read - the card simply has no town.</summary>
    private async Task<string> NameOf(string icao)
    {
        // With no dossier, or when the lookup throws, the name is empty.
        if (dossier is null) return "";
        try { return await dossier.NameAsync(icao); }
        catch (Exception) { return ""; }
    }

    /// <summary>An airport's flight condition, as its chip - null at a station with no report, which a card reads as no chip at all.</summary>
    internal static Chip? CategoryChip(FlightCategory c) => c switch
    {
        FlightCategory.Vfr => new Chip("VFR", "VFR", "", ""),
        FlightCategory.Mvfr => new Chip("MVFR", "MVFR", "", ""),
        FlightCategory.Ifr => new Chip("IFR", "IFR", "", ""),
        FlightCategory.Lifr => new Chip("LIFR", "LIFR", "", ""),
        _ => null,
    };
}
