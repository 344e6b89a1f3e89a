/*
 * Loads cabin services and arrival FBO choices per leg into bindable rows, and sends every service
 * change through one helper that shows any notes and then reloads. Ferry planning and weather
 * declarations go through the trips service, and the page reloads afterwards. The flight plan
 * display is built from a freshly fetched OFP when one is given, otherwise from what the leg
 * stored at dispatch. That display covers the map scene and globe view, a summary line, weight
 * bars, fuel lines with a proportional bar, and the navlog. Tracking text and the replan option
 * come from the flight state, and the schedule tab is filled from a static computation.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Domain;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Economy;
using BelveRo.Core.Weather;
using BelveRo.Data;
using BelveRo.Data.Views;
using Chip = BelveRo.Data.Views.Chip;

namespace BelveRo.App.Pages;

/// <summary>Everything about one trip: the packet, the plan, and how to fly it.</summary>
public sealed partial class TripPageViewModel : PageViewModel
{
    private async Task LoadServicesAsync()
    {
        // Returns before touching ServiceLegs, HasServices or CanBookAllServices when cabin
        // options are disabled, so their earlier values stay as they were.
        if (!_cabinOptions.Enabled) return;
        var services = await _cabin.ServicesAsync();
        // Clearing after the await keeps the old rows visible while the request runs; a null
        // result leaves the list empty because the loop falls back to an empty array.
        ServiceLegs.Clear();
        foreach (var leg in services?.Legs ?? Array.Empty<LegServices>())
        {
            // The charge text appears only when the client pays more than zero; otherwise the
            // column gets an empty string.
            var rows = leg.Rows.Select(r => new ServiceRowView(
                leg.LegId, r.Request, r.Name, r.Why,
                r.ClientPays > 0 ? $"client pays {BelveRo.Core.Economy.Usd.Text(r.ClientPays)}" : "",
                RequestMark.ChipOf(r.Result), r.CanBook, r.Booked)).ToList();
            // Each FBO label gathers suffixes in a fixed order: "(yours)", customs, the reason it
            // is full, then either the contract or, with no contract, the breach warning. An own
            // FBO with customs reads "Name (yours) · customs".
            var fbos = leg.ArrivalFbos.Select(f => new FboChoiceView(
                f.Id, $"{f.Name}{(f.IsOwn ? " (yours)" : "")}" +
                      $"{(f.OffersCustoms ? " · customs" : "")}" +
                      $"{(f.Full is { } why ? " · " + why : "")}" +
                      $"{(f.Contract is { } contract ? " · contract: " + contract
                          : f.BreaksContract ? " · breaks your FBO contract" : "")}")).ToList();
            // The selected option is the one whose id matches the leg's current arrival FBO, or
            // null when none does; ChooseArrivalFboAsync is handed over so a pick goes through
            // ChangeServicesAsync.
            ServiceLegs.Add(new ServiceLegView(leg.LegId,
                $"{leg.FromIcao} → {leg.ToIcao}", rows, fbos,
                fbos.FirstOrDefault(f => f.Id == leg.ArrivalFboId),
                ChooseArrivalFboAsync));
        }
        // Legs with only FBO choices and no service rows don't count toward showing the services.
        HasServices = ServiceLegs.Any(l => l.Rows.Count > 0);
        // Comparing with true turns a null result into false.
        CanBookAllServices = services?.AnyToBook == true;
    }

    /// <summary>
    /// The row is not changed here; the reload that follows the call rebuilds it with the new
    /// booked state.
    /// </summary>
    [RelayCommand]
    private Task ToggleServiceAsync(ServiceRowView row) => ChangeServicesAsync(() =>
        _cabin.SetRequestBookedAsync(row.LegId, row.Request, !row.Booked));

    [RelayCommand]
    private Task BookAllServicesAsync() => ChangeServicesAsync(() => _cabin.BookAllRequestsAsync());

    private Task ChooseArrivalFboAsync(Guid legId, string fboId)
        => ChangeServicesAsync(() => _cabin.SetArrivalFboAsync(legId, fboId));

    /// <summary>
    /// The two try blocks are separate so a failed change still reloads the list, and a failed
    /// reload only logs without replacing the change's message.
    /// </summary>
    private async Task ChangeServicesAsync(Func<Task<IReadOnlyList<string>>> change)
    {
        try
        {
            var notes = await change();
            // Notes are joined with spaces; a null or empty list leaves Message as it was.
            if (notes is { Count: > 0 }) Message = string.Join(" ", notes);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Changing the trip's services failed");
            Message = $"Couldn't change the services: {ex.Message}";
        }
        try { await LoadServicesAsync(); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the trip's services again failed");
        }
    }

    [RelayCommand]
    private async Task PlanFerryAsync()
    {
        try
        {
            // A null Trip means the ferry was refused: the blockers are shown and FerryTo is kept
            // so the user can correct it.
            var result = await _trips.CreateFerryAsync(FerryTo);
            if (result.Trip is null)
            {
                FerryText = string.Join(" ", result.Blockers);
                return;
            }
            FerryText = "";
            FerryTo = "";
            // The toast's body starts with the travel note and a space when there is one.
            _toasts.Show($"Positioning flight {result.Trip.OriginIcao} → {result.Trip.DestinationIcao} planned",
                         (result.TravelNote is { } note ? note + " " : "") + "Plan it in SimBrief, fetch the OFP and dispatch.",
                         action: "Open");
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Planning a ferry failed");
            FerryText = $"Couldn't plan the ferry: {ex.Message}";
        }
    }

    public EmptyState EmptyView { get; private set; } = new("", "");

    [RelayCommand] private void OpenClient()
    {
        // Navigates only when the trip has a client; otherwise the command does nothing.
        if (_trip?.ClientId is { } id) _navigator.To<ClientsPageViewModel>(id.ToString());
    }

    /// <summary>
    /// Needs non-empty tracking text, a loaded trip, and a step other than Flight.
    /// </summary>
    public bool ShowTrackingBanner => TrackingText.Length > 0 && HasTrip && Step != "Flight";

    /// <summary>
    /// Checks run in priority order: local tracking, waiting for completion, parked remotely,
    /// flying remotely; with none the text is empty, which hides the banner.
    /// </summary>
    private void UpdateTracking() => TrackingText = _flight.IsTracking
        ? $"Tracking now: {_flight.PhaseText}. Park, then complete the flight."
        : _flight.AwaitingCompletion
            ? "Parked: complete the flight to settle the leg and see its report."
            : _flight.RemoteParked
                ? "Parked on another PC: complete the flight to settle the leg."
                : _flight.IsRemote ? $"Flying on another PC: {_flight.PhaseText}." : "";

    /// <summary>
    /// The card shows for a first dispatch or a replan, and its title and action below switch on
    /// NeedsDispatch.
    /// </summary>
    public bool CanPlan => NeedsDispatch || CanUpdatePlan;

    public string PlanCardTitle => NeedsDispatch ? "Dispatch this leg" : "Update the flight plan";

    public string PlanCardAction => NeedsDispatch ? "Dispatch this leg" : "Re-dispatch this leg";

    /// <summary>
    /// A replan needs a next leg already dispatched, with no pending decision, no flight in
    /// progress and none waiting to be completed.
    /// </summary>
    internal static bool CanReplan(TripLeg? next, bool awaitingDecision, bool tracking, bool awaitingCompletion)
        => next is not null && next.Status == LegStatus.Dispatched
           && !awaitingDecision && !tracking && !awaitingCompletion;

    /// <summary>
    /// True only when both timestamps exist and are equal; a missing time on either side gives
    /// false.
    /// </summary>
    internal static bool IsThePlanItHas(OfpSummary ofp, TripLeg leg)
        => ofp.GeneratedUtc is { } t && leg.OfpGeneratedUtc is { } given && t == given;

    private void UpdatePlanOption(TripLeg? next)
    {
        // Flying on another PC counts as tracking here, so it also blocks replanning.
        CanUpdatePlan = CanReplan(next, AwaitingDecision,
            _flight.IsTracking || _flight.IsRemote, _flight.AwaitingCompletion);
        // next is non-null whenever CanUpdatePlan is true because CanReplan requires it; the
        // generated time is added only when the leg has one.
        DispatchedPlanText = CanUpdatePlan
            ? $"Dispatched{(next!.OfpGeneratedUtc is { } d ? " with the plan generated " + Z(d) : "")}. "
              + "Generate a new one in SimBrief, then fetch it here: the leg keeps this plan until you re-dispatch it."
            : "";
        // A finished or cancelled leg's plan must give way to the trip's next leg.
        if (!CanUpdatePlan && _ofp is not null && next is not null && next.Status == LegStatus.Dispatched)
        {
            // Runs only when a fetched plan is held but the dispatched next leg can't be
            // replanned; ShowPlanAsync starts unawaited with no OFP, so it draws from the leg's
            // stored data.
            ForgetFetchedOfp();
            if (_trip is not null) _ = ShowPlanAsync(_trip, next, null);
        }
    }

    // The follow-on actions: cards the flow reveals at the points where they apply.
    public bool ShowDispatchLink => NeedsDispatch && Step != "Dispatch";

    public bool ShowUpdatePlanLink => CanUpdatePlan && Step != "Dispatch";

    public bool ShowFlyLink => ReadyToFly && Step != "Flight";

    private async Task ShowPlanAsync(Trip t, TripLeg? leg, OfpSummary? ofp)
    {
        // Fetched OFP details take precedence over the leg's stored JSON; HasPlan needs both
        // details and a leg.
        var details = ofp?.Details ?? OfpDetails.FromJson(leg?.OfpDetailsJson);
        HasPlan = details is not null && leg is not null;
        // The spots to draw: from the fetched plan, else from what the leg recorded
        // at dispatch, so a kept plan still shows the route.
        IReadOnlyDictionary<string, (double, double)> work = new Dictionary<string, (double, double)>();
        if (leg is not null) try
        {
            // The positions are also kept in _legPoints; if the lookup throws, drawing continues
            // with an empty dictionary.
            _legPoints = work = await _board.PositionsAsync(WeatherAirports(leg, ofp?.AlternateIcao));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Map airports failed");
        }
        // Lists are cleared before the null-leg return so no stale figures remain.
        PlanWeights.Clear();
        PlanLoad.Clear();
        PlanFuel.Clear();
        PlanNavlog.Clear();
        PlanFuelBar = null;
        if (leg is null)
        {
            PlanSummary = PlanRoute = PlanTitle = "";
            _legEarth = null;
            SyncEarth(force: true);
            return;
        }
        // With a fetched OFP, a throwaway leg carries only the ends and the OFP's alternate, so
        // the scene shows the new plan's alternate rather than the one recorded at dispatch.
        var shown = ofp is not null
            ? new TripLeg { FromIcao = leg.FromIcao, ToIcao = leg.ToIcao,
                            OfpAlternateIcao = ofp.AlternateIcao }
            : leg;
        // The key joins the ends, alternate and navlog count, such as "A>B>C:42"; the scene refits
        // only when the key differs from the last one drawn, so redrawing the same plan does not
        // refit.
        var sceneKey = $"{shown.FromIcao}>{shown.ToIcao}>{shown.OfpAlternateIcao}:{details?.Navlog.Count}";
        var scene = MapScenes.Leg(shown, details, work, fit: sceneKey != _mapDrawn);
        _mapDrawn = sceneKey;
        // A navlog with fixes lets EarthLayers build a flight view; failing that, with both ends
        // in the scene, a bare two-pin leg is drawn; otherwise the globe gets no leg view.
        if (details is { Navlog: { Count: > 0 } } &&
                EarthLayers.View(scene, 0.76, 0.72,
                    OpenGround) is { } flight)
        {
            _legEarth = flight;
            SyncEarth(force: true);
        }
        else if (scene.Points.FirstOrDefault(p => p.Kind == "origin") is { } from
            && scene.Points.FirstOrDefault(p => p.Kind == "destination") is { } to)
        {
            // No shape to fly yet, but the two ends: a bare leg, the two names over their ends.
            var fromAt = new GeoPoint(from.Lat, from.Lon);
            var toAt = new GeoPoint(to.Lat, to.Lon);
            _legEarth = EarthView.OfLeg(fromAt, toAt, 0.76, 0.72).With(
                [new EarthLeg(fromAt, toAt, EarthLegKind.Gold)],
                [new EarthPin(fromAt, EarthPinKind.Main), new EarthPin(toAt, EarthPinKind.End)],
                [new EarthLabel(fromAt, "", leg.FromIcao), new EarthLabel(toAt, "", leg.ToIcao)]);
            SyncEarth(force: true);
        }
        else
        {
            _legEarth = null;
            SyncEarth(force: true);
        }
        // Without details the map is still drawn, but the text fields are blanked.
        if (details is null)
        {
            PlanSummary = PlanRoute = PlanTitle = "";
            return;
        }
        var d = details;
        var alternate = ofp is not null ? ofp.AlternateIcao : leg.OfpAlternateIcao;
        // "dispatched" appears only for the stored plan of a dispatched leg; any fetched OFP is
        // labelled as not dispatched yet.
        PlanTitle = $"Flight plan {leg.FromIcao} → {leg.ToIcao}"
                    + (alternate is not null ? $" (alternate {alternate})" : "")
                    + (ofp is null && leg.Status == LegStatus.Dispatched ? "  ·  dispatched" : "  ·  fetched, not dispatched yet");
        var route = ofp is not null ? ofp.Route : leg.OfpRoute;
        PlanRoute = route is { Length: > 0 } ? $"Route: {route}" : "";
        const string gap = "  ·  ";
        // Each entry is null when its figure is missing, and route distance wins over air
        // distance. An initial altitude of 35000 ft gives "FL350", and 9000 gives "FL090". A wind
        // of 12 shows as "wind +12 kt".
        var legs = new[]
        {
            d.RouteDistanceNm is { } r ? $"{r:N0} nm route" : d.AirDistanceNm is { } ad ? $"{ad:N0} nm air distance" : null,
            d.InitialAltitudeFt is { } a ? $"FL{a / 100:000}" : null,
            d.CruiseTasKt is { } tas ? $"{tas:N0} KTAS" : null,
            d.AverageWindComponentKt is { } wind ? $"wind {(wind >= 0 ? "+" : "")}{wind:N0} kt" : null,
            d.Airac is { } ac ? $"AIRAC {ac}" : null,
            d.Callsign is { } cs ? $"callsign {cs}" : null,
        };
        // OfType<string> drops the missing entries before joining.
        PlanSummary = string.Join(gap, legs.OfType<string>());
        // Passengers come from the OFP, else from PaxOf.
        ShowFigures(d, ofp is not null ? ofp.PlannedRampFuelLb : leg.OfpPlannedRampFuelLb,
            ofp?.PaxCount ?? PaxOf(leg, t));
        // Each navlog row joins airway (omitted for DCT), distance and elapsed time with two
        // spaces, such as "J75  120 nm  +18 min".
        foreach (var fix in d.Navlog)
            PlanNavlog.Add(new PlanRow(
                fix.Ident,
                fix.AltitudeFt is { } altft ? $"{altft:N0} ft" : "",
                string.Join("  ", new[]
                {
                    fix.Airway is { } wp && wp != "DCT" ? wp : null,
                    fix.DistanceNm is { } rm ? $"{rm:N0} nm" : null,
                    fix.TimeTotalMinutes is { } tt ? $"+{tt:0} min" : null,
                }.OfType<string>())));
    }

    /// <summary>
    /// A leg that isn't occupied gives 0 rather than null, so the Passengers row still shows and
    /// reads 0.
    /// </summary>
    private static int? PaxOf(TripLeg leg, Trip t) => leg.IsOccupied ? t.Pax : 0;

    /// <summary>The packet's loading-and-fuel slip.</summary>
    internal void ShowFigures(OfpDetails d, double? rampFuelLb, int? pax)
    {
        // The lists are cleared here as well, so this can be called without ShowPlanAsync.
        PlanWeights.Clear();
        PlanLoad.Clear();
        PlanFuel.Clear();
        foreach (var bar in WeightBars(d)) PlanWeights.Add(bar);
        if (d.PayloadLb is { } payload) PlanLoad.Add(new PlanRow("Payload", Lb(payload)));
        if (pax is { } passengers) PlanLoad.Add(new PlanRow("Passengers", $"{passengers}"));
        // Cargo is listed only above zero, while payload and passengers are listed whenever known.
        if (d.CargoLb is { } cargo and > 0) PlanLoad.Add(new PlanRow("Cargo", Lb(cargo)));
        var (lines, fuelBar) = FuelPlan(d, rampFuelLb);
        foreach (var line in lines) PlanFuel.Add(line);
        PlanFuelBar = fuelBar;
    }

    /// <summary>The masses against their limits, each only where both are known.</summary>
    internal static List<WeightBar> WeightBars(OfpDetails d)
    {
        var bars = new List<WeightBar>();
        void Add(string label, double? value, double? limit)
        {
            // A missing value or limit, or a limit not above zero, skips the bar, which also keeps
            // the ratio from dividing by zero.
            if (value is not { } kg || limit is not { } max || max <= 0) return;
            // The difference carries a plus sign at or over the limit: 5200 against 5000 gives
            // "+200" and a ratio of 1.04, while 4800 gives "-200".
            bars.Add(new WeightBar(label,
                $"{kg:N0} / {max:N0} kg",
                kg / max,
                $"{(kg - max >= 0 ? "+" : "")}{kg - max:N0} kg",
                kg > max ? "Bad" : kg / max >= 0.95 ? "Warn" : "Good"));
        }
        Add("Zero fuel weight", d.ZeroFuelWeightLb, d.MaxZeroFuelWeightLb);
        Add("Takeoff weight", d.TakeoffWeightLb, d.MaxTakeoffWeightLb);
        Add("Landing weight", d.LandingWeightLb, d.MaxLandingWeightLb);
        return bars;
    }

    /// <summary>The fuel by role, the fuel on board at take-off, taxi, ramp and landing,
    /// and the bar that sizes the roles against each other.</summary>
    internal static (List<FuelLine> Lines, FuelBar? Bar) FuelPlan(OfpDetails d, double? rampFuelLb)
    {
        // The order matters because the fuel bar takes the roles by position.
        var roles = new (string Label, double? Value, string Kind)[]
        {
            ("Trip", d.EnrouteBurnLb, "Info"),
            ("Contingency", d.ContingencyFuelLb, "Leisure"),
            ("Alternate", d.AlternateFuelLb, "Type"),
            ("Reserve", d.ReserveFuelLb, "Warn"),
            // The extra the pilot declared over the plan: on board beyond what the
            // flight needs, so the bar shows how much more it carries.
            ("Extra", d.ExtraFuelLb is > 0 ? d.ExtraFuelLb : null, "Good"),
        };
        // Only roles above zero become lines; a null value compares as false and is dropped.
        var lines = roles.Where(r => r.Value > 0).Select(r =>
            new FuelLine(r.Label, Lb(r.Value!.Value), Tone: r.Kind)).ToList();
        // The minimum note appears only when it differs from the planned take-off fuel by at least
        // 1 lb.
        if (d.PlannedTakeoffFuelLb is { } takeoff)
            lines.Add(new FuelLine("Takeoff", Lb(takeoff), IsTotal: true,
                Note: d.MinTakeoffFuelLb is { } min && Math.Abs(min - takeoff) >= 1
                    ? $"minimum {min:N0} lb" : ""));
        if (d.TaxiFuelLb is { } taxi) lines.Add(new FuelLine("Taxi", Lb(taxi)));
        if (rampFuelLb is { } ramp) lines.Add(new FuelLine("Ramp", Lb(ramp), IsTotal: true));
        if (d.PlannedLandingFuelLb is { } landing)
            lines.Add(new FuelLine("Landing", Lb(landing), Note: "left on arrival"));
        // Star widths make each segment proportional: trip 4000, contingency 200, alternate 800,
        // reserve 1000 and no extra size the segments 4000:200:800:1000:0.
        var sized = roles.Select(r => new GridLength(r.Value ?? 0, GridUnitType.Star)).ToArray();
        // When the roles sum to zero there is no bar.
        var bar = roles.Sum(c => c.Value ?? 0) is > 0
            ? new FuelBar(sized[0], sized[1], sized[2], sized[3], sized[4])
            : null;
        return (lines, bar);
    }

    private static string Lb(double lb) => $"{lb:N0} lb";

    /// <summary>The schedule tab: the when of the trip, one row per point.</summary>
    internal void ShowSchedule(Trip t)
    {
        // The deadline cutoff comes from the economy penalties and is passed to the static
        // ScheduleOf.
        var (rows, chips, notes) = ScheduleOf(t, _economy.Penalties.DeadlineCutoffHours);
        ScheduleRows.Clear();
        ScheduleChips.Clear();
        ScheduleNotes.Clear();
        foreach (var row in rows) ScheduleRows.Add(row);
        foreach (var chip in chips) ScheduleChips.Add(chip);
        foreach (var note in notes) ScheduleNotes.Add(note);
    }

    internal static string HoursMinutes(double minutes) => ViewText.HoursMinutes(minutes);

    /// <summary>What the posted figure carries with it, said once where the trip is shown.</summary>
    private static List<string> Included(Trip t)
    {
        // Standby comes first and pluralises its days, 1 giving "day" and 2 "days"; the advertised
        // extras follow.
        var included = new List<string>(t.StandbyAmount > 0
            ? new[] { $"{Usd(t.StandbyAmount)} for {t.StandbyDays} standby day{(t.StandbyDays == 1 ? "" : "s")}" }
            : Array.Empty<string>());
        included.AddRange(Extras(t));
        return included;
    }

    /// <summary>The bonuses a trip advertises beyond its posted price.</summary>
    private static IEnumerable<string> Extras(Trip t) => new[]
    {
        t.UpgradeBonusAmount > 0 ? $"{Usd(t.UpgradeBonusAmount)} upgrade bonus" : null,
        t.ReputationBonusAmount > 0 ? $"{Usd(t.ReputationBonusAmount)} for your reputation" : null,
        t.RepositionCoverAmount > 0 ? $"{Usd(t.RepositionCoverAmount)} toward the repositioning" : null,
    }.OfType<string>();

    /// <summary>What you keep of a trip under a percentage deal: the share of the
    /// price the trip shows as your pay, rounded to whole dollars the way you are paid.</summary>
    private static decimal FreelancePay(Trip t) =>
        Math.Round(t.Price * t.PilotSharePercent / 100m, 0, MidpointRounding.AwayFromZero);

    // Declaring weather near the departure can waive the cancellation fee.

    [RelayCommand]
    private Task DeclareWeatherDelayAsync() => DeclareAsync(WeatherDeclaration.Delay);

    /// <summary>
    /// Uses the same DeclareAsync path as the delay.
    /// </summary>
    [RelayCommand]
    private Task DeclareWeatherDiversionAsync() => DeclareAsync(WeatherDeclaration.Diversion);

    private async Task DeclareAsync(WeatherDeclaration kind)
    {
        try
        {
            var result = await _trips.DeclareWeatherAsync(kind);
            // The result's note replaces Message before the reload; on failure the page is not
            // reloaded.
            Message = result.Note;
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Weather declaration failed");
            Message = $"Couldn't check the weather: {ex.Message}";
        }
    }
}
