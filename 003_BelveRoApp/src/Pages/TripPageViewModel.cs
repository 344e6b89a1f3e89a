/*
 * Runs the aircraft-readiness part of the trip workspace and the two ways of seating a missing
 * first officer. LoadReadinessAsync feeds a readiness result into ShowReadiness, which fills the
 * panel's bound properties from the pure ReadinessView. ShowReadiness also starts the quick-hire
 * offer read, which needs FirstOfficerBlock set first. The hire and seat commands reload the page
 * afterwards so the checks are shown again. The remaining fields hold page state: the flight plan,
 * fuel stop, happenings, late notices and the parking-stand picker, most of them observable
 * properties the view binds to.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRo.App.Controls;
using Microsoft.Extensions.Configuration.UserSecrets;
using Microsoft.Extensions.Logging;
using BelveRo.App.Ramp;
using BelveRo.Core.Airports;
using BelveRo.Core.Cabin;
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Happenings;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Inflight;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
using BelveRo.Data;
using BelveRo.Data.Efb;
using BelveRo.Data.Views;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

/// <summary>
/// The vertical-stepper trip workspace: Negotiate -> Dispatch -> Fly -> Review.
/// Ferries and empty-leg offers live here too.
/// </summary>
public sealed partial class TripPageViewModel : PageViewModel
{
    private ConfirmationView? _confirmation;




    private readonly ITripService _trips;
    private readonly IContractService _contracts;
    private readonly ClientCancelOptions _cancels;
    private readonly SimBriefClient _simBrief;
    private readonly Navigator _navigator;
    private readonly EconomyOptions _economy;
    private readonly ILogger<TripPageViewModel> _logger;
    private readonly IEmptyLegService _emptyLegs;
    private readonly ICharterBoardService _board;
    private readonly FlightPageViewModel _flight;
    private readonly ToastService _toasts;
    private readonly IFuelService _fuel;
    private readonly ICabinService _cabin;
    private readonly CabinOptions _cabinOptions;
    private readonly WeatherOptions _weatherOptions;
    private readonly ICrewService? _crewService;

    private OfpSummary? _ofp;
    private Guid? _ofpLegId;
    private Trip? _trip;


    private Guid? _fuelStopLegId;
    private FuelStopPicker? _stopPicker;










    /// <summary>
    /// A change here re-evaluates whether FetchOfpCommand and PlanInSimBriefCommand can run, and
    /// raises change notices for the properties derived from it.
    /// </summary>


    /// <summary>
    /// Only DispatchLegCommand depends on this, so its can-run state is re-evaluated when the flag
    /// changes.
    /// </summary>






    private string? _mapDrawn;
    private bool _shown;

    /// <summary>
    /// Shown as the message when the flight is already under way on another PC.
    /// </summary>
    internal const string OnAnotherPc = "The flight is under way on another PC: complete it first.";


    /// <summary>
    /// Holds a flag and a text as one pair, or null when nothing is held.
    /// </summary>
    private (bool, string)? _dispatched;
    private int _emptyLegQuoteVersion;
    private readonly ITripDossierService _dossier;
    private string? _stepFor;
    private string? _requestedStep;
    // A booking opened by its id (the Booked tab's Open): shown in place of the trip in hand until the page is left.
    private Guid? _openTrip;





    private readonly IAirportService _airportService;
    private EarthView? _legEarth;


    private TripLeg? _timesLeg;
    private HappeningCard? _happening;
    private Guid? _happeningToasted;
    private readonly ClientMessageLog _clientMessages;



    private LateCard? _late;






    /// <summary>True when an assistant card is up.</summary>
    public bool HasAssistant => Assistant is not null;

    /// <summary>True while the first-officer check blocks the leg: the ways to seat one show.</summary>
    public bool ShowFirstOfficerWays => FirstOfficerBlock.Length > 0;

    /// <summary>
    /// Puts the service's reason in Message whether or not a first officer was seated, then reloads
    /// so the readiness checks reflect the change; any exception becomes the message instead.
    /// </summary>
    [RelayCommand]
    private async Task SeatFirstOfficerAsync()
    {
        try
        {
            Message = (await _trips.SetFirstOfficerAsync()).Message;
            await LoadAsync();
        }
        catch (Exception ex) { Message = ex.Message; }
    }

    [RelayCommand]
    private async Task QuickHireFirstOfficerAsync()
    {
        // Without a crew service there is nothing to hire from, so the command does nothing.
        if (_crewService is null) return;
        try
        {
            // The reason always goes to Message, but the toast only shows on success; the reload
            // runs either way so a failed hire still refreshes the checks.
            var (ok, why) = await _crewService.QuickHireAsync();
            Message = why;
            if (ok) _toasts.Show("Day pilot hired", why);
            await LoadAsync();
        }
        catch (Exception ex) { Message = ex.Message; }
    }

    /// <summary>
    /// Reads the day pilot's offer for the quick-hire button while a first officer is missing;
    /// silent when there's no crew service or the offer can't be read.
    /// </summary>
    private async Task ReadQuickHireOfferAsync()
    {
        // Skipped when no first-officer check blocks, since the offer is only read while one is
        // missing.
        if (_crewService is null || FirstOfficerBlock.Length == 0) return;
        try
        {
            var offer = await _crewService.QuickHireOfferAsync();
            // An empty or null offer leaves QuickHireOffer as it was.
            if (offer is { Length: > 0 }) QuickHireOffer = offer;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "The day pilot's offer couldn't be read; the button keeps its tip");
        }
    }

    /// <summary>The readiness check label for the relief pilot.</summary>
    internal const string ReliefLabel = "Relief pilot";


    private Guid? _riderLeg;

    private StandService? _stands;
    private TripLeg? _standLeg;
    private readonly StandMarshaller _marshaller;

    private async Task LoadReadinessAsync()
    {
        // The relief data is loaded before readiness is asked for.
        await LoadReliefAsync();
        try
        {
            // Readiness is weighed against the flight plan's planned ramp fuel; with no plan
            // loaded that value is null.
            ShowReadiness(await _trips.ReadinessAsync(_ofp?.PlannedRampFuelLb));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Whether the aircraft can fly the leg couldn't be read");
            // On failure the panel is cleared rather than left showing a stale result.
            ShowReadiness(null);
        }
    }

    /// <summary>Shows whether the aircraft can fly the leg, or clears the view when that's unknown.</summary>
    internal void ShowReadiness(AircraftReadiness? r)
    {
        // The stand class and type come only from a real result, so clearing the panel with null
        // keeps the last known values for the stand picker.
        if (r is not null) _standClass = r.Class;
        if (r is not null) _standType = (r.LegId, r.TypeName);
        if (r is null)
        {
            FirstOfficerBlock = "";
            ReliefBlock = "";
            _reliefLines = [];
        }
        ReadinessRows.Clear();
        HasReadiness = r is not null;
        if (r is null)
        {
            ReadinessChip = null;
            ReadinessBlocked = false;
            ReadinessTitle = "";
            ReadinessSimModel = "";
            ReadinessLine = "";
            return;
        }
        // Only a first-officer check that blocks fills this; a passing one leaves it empty, which
        // hides the hire options and stops the offer read.
        FirstOfficerBlock = r.Checks.FirstOrDefault(c => c.Label == "First officer" && c.Blocks)?.Text ?? "";
        // Every relief-pilot check's text is kept, blocking or not, while ReliefBlock takes only a
        // blocking one.
        _reliefLines = r.Checks.Where(c => c.Label == ReliefLabel).Select(c => c.Text).ToList();
        ReliefBlock = r.Checks.FirstOrDefault(c => c.Label == ReliefLabel && c.Blocks)?.Text ?? "";
        // Started without awaiting, and only after FirstOfficerBlock is set, because the read
        // returns early while that field is empty.
        _ = ReadQuickHireOfferAsync();
        var next = _trip;
        // Runs after the first-officer and relief fields are refreshed, with the trip's next leg.
        if (next is not null) ShowNextStep(next, TripRules.NextLeg(next));
        ShowManifest();
        var (chip, line, rows) = ReadinessView(r);
        foreach (var row in rows) ReadinessRows.Add(row);
        ReadinessChip = chip;
        ReadinessBlocked = !r.Available;
        ReadinessLine = line;
        // The location is appended only when one is known and the aircraft is not freelance, e.g.
        // "R-123 · <name> · at CYOW".
        ReadinessTitle = $"{r.Registration} · {AircraftLabels.Name(r.TypeName)}"
            + (r.LocationIcao.Length > 0 && !r.Freelance ? " · at " + r.LocationIcao : "");
        ReadinessSimModel = AircraftLabels.SimModel(r.TypeName);
    }

    /// <summary>
    /// The aircraft-availability view's content, testable without the UI: the status chip, the sentence under it, and a row per check:
    /// blockers first, then cautions, then the checks that pass.
    /// </summary>
    internal static (Chip Chip, string Line, List<ReadinessRow> Rows) ReadinessView(AircraftReadiness r)
    {
        // A check counts as a blocker whenever Blocks is set; a caution is one that neither passes
        // nor blocks.
        var blockers = r.Checks.Where(c => c.Blocks).ToList();
        var warnings = r.Checks.Where(c => !c.Ok && !c.Blocks).ToList();
        // The chip and the opening of the line follow Available alone, not the blocker count.
        var chip = r.Available ? new Chip("Available", "Good", "IconCheck") : new Chip("Not available", "Bad", "IconClose");
        // The cases are tried in order. With one blocker and Available false the line reads "R-123
        // can't fly this leg until this is put right.", and with two blockers "until these 2 are
        // put right". A Schedule caution wins over any other caution. Two non-schedule cautions
        // read "mind the cautions under it".
        var line = !r.Available
            ? $"{r.Registration} can't fly this leg until {(blockers.Count == 1 ? "this is" : $"these {blockers.Count} are")} put right."
            : warnings.Any(c => c.Label == "Schedule") ? $"{r.Registration} can fly this leg once the client's ready."
            : warnings.Count > 0 ? $"{r.Registration} can fly this leg now; mind {(warnings.Count == 1 ? "the caution" : "the cautions")} under it."
            : $"{r.Registration} can fly this leg now.";
        // Row order is blockers ("Bad"), then cautions ("Warn"), then passing checks ("Good").
        // Each group keeps the order the checks came in.
        var rows = blockers.Select(c => new ReadinessRow(c.Label, c.Text, Tone: "Bad", Icon: "IconClose"))
            .Concat(warnings.Select(c => new ReadinessRow(c.Label, c.Text, Tone: "Warn", Icon: "IconAlertCircleOutline")))
            .Concat(r.Checks.Where(c => c.Ok).Select(c => new ReadinessRow(c.Label, c.Text, Tone: "Good", Icon: "IconCheck")))
            .ToList();
        return (chip, line, rows);
    }




    private int _standPick;

    private bool _standAnyFits;

    private ChosenStand? _standSmall;






    /// <summary>
    /// The map legend used when a stand is chosen and the sim's stands are known.
    /// </summary>
    internal const string StandMapKey = "Yours in gold, the arrow the way you'll face. The sim's other stands: free ones as rings, taken ones filled, those too small dashed. Click a free ring to pick it instead.";

    /// <summary>
    /// The legend used when no stand is chosen yet, only the sim's stands.
    /// </summary>
    internal const string StandMapKeyNone = "The sim's stands: free ones as rings, taken ones filled, those too small dashed. Click a free ring to pick it.";

    /// <summary>
    /// The legend used while only the chosen stand is drawn, before the sim answers.
    /// </summary>
    internal const string StandMapKeyAlone = "Yours in gold, the arrow the way you'll face. The sim's other stands show once it answers.";

    private string? _standMapIcao;

    private bool _standMapPartial;

    private Task? _standMapLoad;

    private AircraftClass? _standClass;

    /// <summary>
    /// The stand load in progress, and the leg it was started for.
    /// </summary>
    private Task? _standLoad;

    private Guid? _standLoadFor;

    internal const string LookingLine = "Asking MSFS 2024 for the stands in its scenery.";

    private StandWatch _standWatch;


    /// <summary>
    /// The leg and aircraft type from the latest readiness result, set together in ShowReadiness.
    /// </summary>
    private (Guid LegId, string Icao)? _standType;
}
