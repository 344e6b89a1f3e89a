/*
 * A charter trip page's view model that holds only bindable state and has no behaviour of its own.
 * Each partial property marked ObservableProperty gets its body from the CommunityToolkit.Mvvm
 * source generator, which raises a property-changed notification whenever a new value is assigned.
 * Outside code fills these values and bound views refresh from those notifications. No call order
 * is required, because every property starts with a usable default: an empty string, an empty
 * list, false, or null.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.Core.Inflight;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// Trip + Briefing → Dispatch. Ports Trip.jsx: the Departure brief (the Dispatch's
/// inputs, flatter here than the prototype's cliff edge), a pre-issue workspace panel
/// (Ground consolidated with the operations surfaces: incidents/deicing, fueling/
/// service, overnight), optional arrival times, and the Release confirm.
/// </summary>
public sealed partial class TripPageViewModel : PageViewModel
{
    /// <summary>
    /// Starts as a fixed step label, so the tag shows before any trip data is assigned.
    /// </summary>
    [ObservableProperty]
    public partial string DispatchStepTag { get; set; } = "Briefing → Dispatch";

    [ObservableProperty]
    public partial string TripRoute { get; set; } = "";

    [ObservableProperty]
    public partial string TripSubtitle { get; set; } = "";

    /// <summary>
    /// Null means there is no chip to show, and stays null until one is assigned.
    /// </summary>
    [ObservableProperty]
    public partial Chip? TripTypeChip { get; set; }

    /// <summary>
    /// Placeholder headline that stays until a charter file's headline replaces it.
    /// </summary>
    [ObservableProperty]
    public partial string DossierHeadline { get; set; } = "There is no charter file yet.";

    [ObservableProperty]
    public partial Chip? DossierMotive { get; set; }

    [ObservableProperty]
    public partial string GroundNote { get; set; } = "";

    /// <summary>
    /// Defaults to false, so views keyed on it start in the no-booking state.
    /// </summary>
    [ObservableProperty]
    public partial bool HasBooking { get; set; }

    [ObservableProperty]
    public partial string BriefLeg { get; set; } = "";

    [ObservableProperty]
    public partial Chip? TimesSource { get; set; }

    [ObservableProperty]
    public partial string FirstOfficer { get; set; } = "";

    [ObservableProperty]
    public partial string DepartureFbo { get; set; } = "";

    [ObservableProperty]
    public partial string ArrivalFbo { get; set; } = "";

    [ObservableProperty]
    public partial string FuelOrderText { get; set; } = "";

    [ObservableProperty]
    public partial string OvernightText { get; set; } = "";

    /// <summary>
    /// An em dash placeholder instead of an empty string, so the title slot is never blank.
    /// </summary>
    [ObservableProperty]
    public partial string ManifestTitle { get; set; } = "—";

    [ObservableProperty]
    public partial string DispatchFlight { get; set; } = "";

    [ObservableProperty]
    public partial string DispatchFrom { get; set; } = "";

    [ObservableProperty]
    public partial string DispatchTo { get; set; } = "";

    /// <summary>The named route "from" for the Dispatch — the trip sheet and the
    /// press release name the city, not just the IATA pair.</summary>
    [ObservableProperty]
    public partial string DispatchFromName { get; set; } = "";

    /// <summary>The named route "to" (e.g. "Quay IAP").</summary>
    [ObservableProperty]
    public partial string DispatchToName { get; set; } = "";

    /// <summary>
    /// Holds a single preformatted string, and the class does nothing to parse or check it.
    /// </summary>
    [ObservableProperty]
    public partial string DispatchFigures { get; set; } = "";

    /// <summary>Named route cities for the situation-board route diagram and their
    /// IATA codes — only named points get a town line.</summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> RouteTowns { get; set; } = [];

    /// <summary>
    /// Set separately from RouteTowns. Only assigning a new list raises a change notification, so
    /// changing items inside an existing list updates no bindings.
    /// </summary>
    [ObservableProperty]
    public partial IReadOnlyList<string> RouteCodes { get; set; } = [];

    /// <summary>
    /// Stays false until actual times are supplied, and ActualTimesNote is only meaningful when it
    /// is true.
    /// </summary>
    [ObservableProperty]
    public partial bool HasActualTimes { get; set; }

    [ObservableProperty]
    public partial string ActualTimesNote { get; set; } = "";

    // ---- The overnight itinerary card (Trip.jsx's FlightHappeningCard, serviced) ----

    /// <summary>There is an in-flight itinerary card.</summary>
    [ObservableProperty]
    public partial bool HasHappening { get; set; }

    /// <summary>The current beat ("Pushback…") or "Flying westbound — westerly jet…".</summary>
    [ObservableProperty]
    public partial string HappeningTitle { get; set; } = "";

    /// <summary>The current beat's composed play text.</summary>
    [ObservableProperty]
    public partial string HappeningText { get; set; } = "";

    /// <summary>The default beat's text, shown beneath the current one.</summary>
    [ObservableProperty]
    public partial string HappeningDefault { get; set; } = "";

    /// <summary>"14h 20m of block to Red" / "10m till you're home" — one clock, two voices.</summary>
    [ObservableProperty]
    public partial string HappeningTimeLeft { get; set; } = "";

    // ---- Client messages (Trip.jsx's ClientMessageCard) ----

    /// <summary>Outcome of the latest client message (null before the first one).</summary>
    [ObservableProperty]
    public partial ActionStatus? ClientMessageDone { get; set; }

    /// <summary>A late client message has landed on the board.</summary>
    [ObservableProperty]
    public partial bool HasLate { get; set; }

    /// <summary>
    /// Kept apart from HasLate, so a late card can be shown while sending stays disabled. The two
    /// flags are never linked here.
    /// </summary>
    [ObservableProperty]
    public partial bool CanSendLate { get; set; }

    /// <summary>The late-message card's title.</summary>
    [ObservableProperty]
    public partial string LateTitle { get; set; } = "";
}
