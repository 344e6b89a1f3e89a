/*
 * Holds the trip page's bindable state as toolkit-generated observable properties, and reacts to
 * changes through the generated partial hooks. A change to any empty-leg input starts a new quote.
 * A change to trip or step state refreshes the steps, and changes to the stand target, stand list
 * or layout refresh the map note. Two commands hand crew seating and hiring to shared helpers.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRo.Core.Airports;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

public sealed partial class TripPageViewModel : PageViewModel
{
    [ObservableProperty] public partial string? LateTold { get; set; } = "";
    [ObservableProperty] public partial DateTime LateAtUtc { get; set; }
    [ObservableProperty] public partial bool LateAskMove { get; set; }

    [ObservableProperty] public partial bool CanAskMove { get; set; }
    [ObservableProperty] public partial string? LateMove { get; set; } = "";

    /// <summary>
    /// Changing ReliefBlock also raises a change for ShowReliefWays, so bindings on that derived
    /// value refresh with it.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowReliefWays))]
    public partial string? ReliefBlock { get; set; } = "";

    [ObservableProperty] public partial bool HasRiderLeg { get; set; }

    [ObservableProperty] public partial string? RidersNote { get; set; } = "";

    [ObservableProperty] public partial bool HasStand { get; set; }

    [ObservableProperty] public partial string? StandTitle { get; set; } = "";
    [ObservableProperty] public partial string? StandLine { get; set; } = "";
    [ObservableProperty] public partial bool ShowStandList { get; set; }

    [ObservableProperty] public partial bool StandMissed { get; set; }
    [ObservableProperty] public partial string? StandPicking { get; set; } = "";

    [ObservableProperty] public partial bool HasStandMap { get; set; }
    [ObservableProperty] public partial ChosenStand StandTarget { get; set; }
    /// <summary>
    /// The map collections start as empty lists rather than null, so bindings see no stands, FBOs
    /// or runways until real data is assigned.
    /// </summary>
    [ObservableProperty] public partial IReadOnlyList<StandRow> StandMapStands { get; set; } = [];
    [ObservableProperty] public partial AirportLayout StandMapLayout { get; set; }
    [ObservableProperty] public partial IReadOnlyList<FboPlace> StandMapFbos { get; set; } = [];
    [ObservableProperty] public partial IReadOnlyList<Data.AirportRunway> StandMapRunways { get; set; } = [];
    [ObservableProperty] public partial double StandMapLatitude { get; set; }
    [ObservableProperty] public partial double StandMapLongitude { get; set; }
    [ObservableProperty] public partial string? StandMapNote { get; set; } = "Yours in gold, the arrow the way you'll face. The sim's other stands: free ones as rings, taken ones filled, those too small dashed. Click a free ring to pick it instead.";

    /// <summary>
    /// The returned task is discarded, so the setter returns at once, and each edit to destination,
    /// departure or discount starts its own quote.
    /// </summary>
    partial void OnEmptyLegToChanged(string? value) => _ = QuoteEmptyLegAsync();
    partial void OnEmptyLegDepartsChanged(string? value) => _ = QuoteEmptyLegAsync();
    partial void OnEmptyLegDiscountChanged(string? value) => _ = QuoteEmptyLegAsync();

    partial void OnHasTripChanged(bool value) => StepsChanged();
    partial void OnStepChanged(string? value) => StepsChanged();

    /// <summary>
    /// LateAtText and LateNoShow are derived from LateAtUtc, so they are announced here because the
    /// generator does not raise changes for them.
    /// </summary>
    partial void OnLateAtUtcChanged(DateTime value)
    {
        OnPropertyChanged(nameof(LateAtText));
        OnPropertyChanged(nameof(LateNoShow));
    }

    /// <summary>
    /// Any of these three inputs changing re-runs ShowStandMapNote, so the note follows the latest
    /// target, stands and layout.
    /// </summary>
    partial void OnStandTargetChanged(ChosenStand value) => ShowStandMapNote();
    partial void OnStandMapStandsChanged(IReadOnlyList<StandRow> value) => ShowStandMapNote();
    partial void OnStandMapLayoutChanged(AirportLayout value) => ShowStandMapNote();

}
