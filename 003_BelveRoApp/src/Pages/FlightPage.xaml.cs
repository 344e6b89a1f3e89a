/*
 * Holds the observable state of the flight page view model and the handlers that run when that
 * state changes. Each annotated field becomes a generated property whose setter raises change
 * notifications. The attributes also make named commands re-check whether they can run, or notify
 * derived properties, so buttons follow the tracking, completion, unfinished, suspended and remote
 * flags without manual calls. The generated change handlers push new values into the shown lists,
 * clear remote state when a local flight state begins, and update presence and caching.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRo.Data.Views;


namespace BelveRo.App.Pages;

public sealed partial class FlightPageViewModel
{
    /// <summary>
    /// When this drops to false, as it does when tracking starts, FillToPlanCommand re-evaluates
    /// whether it can run.
    /// </summary>


    /// <summary>
    /// One attribute covers both variables, so ConnectionText and AircraftText each get their own
    /// generated property.
    /// </summary>

    /// <summary>
    /// Tracking changes the enablement of four commands at once. Any new command whose guard reads
    /// IsTracking needs its own attribute here too, or its button keeps a stale enabled state.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(StartTrackingCommand))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(StopTrackingCommand))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(ResumeFlightCommand))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(DiscardFlightCommand))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowsCabinButtons))]
    bool isTracking;

    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(StartTrackingCommand))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(RestoreAircraftCommand))]
    bool canTrack;






    /// <summary>
    /// ShowsStart and ShowsComplete are derived, so changing this flag tells bindings to re-read
    /// them, along with the two commands below.
    /// </summary>
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowsStart))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyPropertyChangedFor(nameof(ShowsComplete))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(CompleteFlightCommand))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(StartTrackingCommand))]
    bool awaitingCompletion;






    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(StartTrackingCommand))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(ResumeFlightCommand))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(DiscardFlightCommand))]
    bool hasUnfinishedFlight;


    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(ResumeFlightCommand))]
    [CommunityToolkit.Mvvm.ComponentModel.NotifyCanExecuteChangedFor(nameof(DiscardFlightCommand))]
    bool agentHoldsFlight;




    /// <summary>
    /// Parking a remote flight feeds the same completion display and command that
    /// AwaitingCompletion does.
    /// </summary>


    partial void OnCabinCardChanged(BelveRo.Data.Views.InflightCardView value)
        => CabinRowsShown.Set(value?.Rows);

    partial void OnComfortCardChanged(BelveRo.Data.Views.ComfortCardView value)
    {
        ComfortRowsShown.Set(value?.Rows);
        // A null card yields an empty reason list. The list is reassigned only when its items
        // differ in value or order, so an equal list in a new card raises no change. For example,
        // shown [A, B] and new [A, B] keeps the old instance.
        var reasons = value?.Reasons ?? Array.Empty<string>();
        if (!reasons.SequenceEqual(ComfortReasonsShown))
            ComfortReasonsShown = reasons;
    }

    partial void OnIsTrackingChanged(bool value)
    {
        OnPropertyChanged(nameof(ShowsTabletReconnect));
        // Starting tracking drops the loaded fuel plan and its text and disables fill-to-plan.
        // Stopping leaves them untouched.
        if (value)
        {
            _planForFuel = null;
            PlanFuelText = "";
            CanFillToPlan = false;
        }
        // Remote state is cleared whenever a local flight begins. The completion and
        // unfinished-flight handlers below apply the same rule.
        if (value) ClearRemote();
        // Presence goes through OnUi on both start and stop, while the cache call receives the
        // flag directly.
        OnUi(() => AppPresence.SetFlightActive(value));
        _shared.CacheWhileFlying(value);
    }

    partial void OnInstrumentsChanged(IReadOnlyList<Stat> value)
    {
        InstrumentsShown.Set(value);
    }

    partial void OnAwaitingCompletionChanged(bool value)
    {
        if (value) ClearRemote();
    }

    partial void OnCheckrideTextChanged(string value)
        => OnPropertyChanged(nameof(ShowCheckrideBooked));

    partial void OnHasUnfinishedFlightChanged(bool value)
    {
        if (value) ClearRemote();
    }

    partial void OnDebriefChanged(FlightDebriefView? value)
    {
        // These derived flags depend on the debrief, so bindings are told to re-read them.
        OnPropertyChanged(nameof(HasComfortNow));
        OnPropertyChanged(nameof(HasCabinNow));
        OnPropertyChanged(nameof(HasDebrief));
        // The read is started without being awaited. A null debrief or a null Sharing skips it.
        value?.Sharing?.ReadAsync();
    }
}
