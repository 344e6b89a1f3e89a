/*
 * Holds the trip page's bindable state as source-generated observable properties: plan and check
 * texts, fuel display, readiness flags, the flight number, and the fields for the weather
 * decision. Each setter raises change notification for its own property. Several setters also
 * raise it for the dependent properties and commands named in their attributes, so bindings and
 * button enablement update without manual calls. NeedsDispatch, CanUpdatePlan, OfpOk and Step
 * drive most of these cascades.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.Contracts;
using BelveRo.Core.Weather;
using BelveRo.Data;
using BelveRo.Online;

namespace BelveRo.App.Pages;

/// <summary>
/// Trip tab: shows the assigned leg's SimBrief plan, its OFP and weather checks, the plan fuel,
/// dispatch and fly readiness, and the accept/decline decision on takeoff weather.
/// </summary>
public sealed partial class TripPageViewModel : PageViewModel
{

    /// <summary>
    /// The toolkit generator supplies the backing storage and a setter that raises PropertyChanged
    /// only when the new value differs from the stored one.
    /// </summary>
    [ObservableProperty] public partial string OfpText { get; set; } = "";
    [ObservableProperty] public partial string OfpProblems { get; set; } = "";
    [ObservableProperty] public partial string OfpWarnings { get; set; } = "";
    [ObservableProperty] public partial string PlanFuelText { get; set; } = "";
    [ObservableProperty] public partial bool CanFillToPlan { get; set; }
    [ObservableProperty] public partial bool FillToPlan { get; set; } = true;
    [ObservableProperty] public partial string Message { get; set; } = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowTrackingBanner))]
    public partial string TrackingText { get; set; } = "";
    /// <summary>
    /// Defaults to true, so until a value is assigned the leg is treated as still needing dispatch,
    /// and the dependent link, card texts and both plan commands reflect that state.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDispatchLink))]
    [NotifyPropertyChangedFor(nameof(CanPlan))]
    [NotifyPropertyChangedFor(nameof(PlanCardTitle))]
    [NotifyPropertyChangedFor(nameof(PlanCardAction))]
    [NotifyCanExecuteChangedFor(nameof(FetchOfpCommand))]
    [NotifyCanExecuteChangedFor(nameof(PlanInSimBriefCommand))]
    public partial bool NeedsDispatch { get; set; } = true;
    /// <summary>
    /// Shares CanPlan and both plan commands with NeedsDispatch, so a change to either flag makes
    /// those commands re-evaluate whether they can execute.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanPlan))]
    [NotifyPropertyChangedFor(nameof(ShowUpdatePlanLink))]
    [NotifyCanExecuteChangedFor(nameof(FetchOfpCommand))]
    [NotifyCanExecuteChangedFor(nameof(PlanInSimBriefCommand))]
    public partial bool CanUpdatePlan { get; set; }
    [ObservableProperty] public partial string DispatchedPlanText { get; set; } = "";
    /// <summary>
    /// DispatchLegCommand is the only command tied to this flag, so setting it re-queries just that
    /// command's CanExecute.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DispatchLegCommand))]
    public partial bool OfpOk { get; set; }
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFlyLink))]
    public partial bool ReadyToFly { get; set; }
    [ObservableProperty] public partial string FlightNumber { get; set; } = "";
    [ObservableProperty] public partial string FlightNumberError { get; set; } = "";
    [ObservableProperty] public partial bool AwaitingDecision { get; set; }
    [ObservableProperty] public partial string WeatherReport { get; set; } = "";
    [ObservableProperty] public partial string WeatherWarnings { get; set; } = "";
    [ObservableProperty] public partial bool HasWeatherWarnings { get; set; }
    [ObservableProperty] public partial string WeatherLog { get; set; } = "";
    [ObservableProperty] public partial FuelBar PlanFuelBar { get; set; }
    [ObservableProperty] public partial string PlanTitle { get; set; } = "";
    [ObservableProperty] public partial string PlanRoute { get; set; } = "";
    [ObservableProperty] public partial string PlanSummary { get; set; } = "";
    [ObservableProperty] public partial bool HasPlan { get; set; }
    [ObservableProperty] public partial string DecisionText { get; set; } = "";
    [ObservableProperty] public partial bool NeedsSimBrief { get; set; }
    [ObservableProperty] public partial string SimBriefIdentity { get; set; } = "";
    [ObservableProperty] public partial string StartAt { get; set; } = "";
    /// <summary>
    /// One assignment refreshes four visibility flags at once. ShowFlyLink and ShowTrackingBanner
    /// are also refreshed separately by ReadyToFly and TrackingText.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDispatchLink))]
    [NotifyPropertyChangedFor(nameof(ShowFlyLink))]
    [NotifyPropertyChangedFor(nameof(ShowUpdatePlanLink))]
    [NotifyPropertyChangedFor(nameof(ShowTrackingBanner))]
    public partial string Step { get; set; } = "Trip";
    [ObservableProperty] public partial string TripStepTag { get; set; } = "";
}
