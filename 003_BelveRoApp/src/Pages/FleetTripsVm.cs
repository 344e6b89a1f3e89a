/*
 * Holds the page's bindable state: the trip cards, the hand-over card's lists, quote and offers,
 * and the message line. The generated properties notify ShowEmpty and the two CanQuickHire flags
 * whenever their sources change. CrewTripCard carries one trip's ready-made text and flags.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using BelveRo.Data;

namespace BelveRo.App.Pages;

public partial class FleetTripsPageViewModel
{
    /// <summary>
    /// Reply of the last recall, cancel or decision call, or the message of the error it threw.
    /// </summary>
    [ObservableProperty] private string _message = "";

    /// <summary>
    /// The trip the hand-over card is for. It is null while the card is closed, which makes the
    /// loaders, the quote and the hand-over return early.
    /// </summary>
    private Guid? _handOverTrip;

    /// <summary>One card per crew trip; several can fly at once.</summary>
    public ObservableCollection<CrewTripCard> CrewTrips { get; } = new();
    /// <summary>
    /// Set only after a successful read, so a failed poll keeps the previous value.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    private bool _hasCrewTrips;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmpty))]
    private bool _handOverOpen;
    [ObservableProperty] private string _handOverRoute = "";

    /// <summary>The choice lists under the hand-over card: the spare aircraft, the
    /// captains, and the first officers.</summary>
    public ObservableCollection<CrewChoiceRow> HandOverAircraft { get; } = new();
    public ObservableCollection<CrewChoiceRow> HandOverCaptains { get; } = new();
    public ObservableCollection<CrewChoiceRow> HandOverFirstOfficers { get; } = new();
    /// <summary>
    /// When false, no first officer is picked by default.
    /// </summary>
    [ObservableProperty] private bool _handOverNeedsFirstOfficer;

    /// <summary>The picked pairing's plan, money and notes, quoted before the hand-over.</summary>
    public ObservableCollection<PlanRow> HandOverLegs { get; } = new();
    public ObservableCollection<PlanRow> HandOverMoney { get; } = new();
    public ObservableCollection<string> HandOverNotes { get; } = new();
    [ObservableProperty] private string _handOverProblems = "";
    /// <summary>
    /// Reset to false at the start of every quote, and true only when the latest quote came back
    /// Ok.
    /// </summary>
    [ObservableProperty] private bool _canHandOver;
    [ObservableProperty] private string _handOverNet = "";

    /// <summary>Standing hires, one offer per seat; empty when none can be made.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanQuickHireCaptain))]
    private string _quickHireCaptainOffer = "";
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanQuickHireFirstOfficer))]
    private string _quickHireFirstOfficerOffer = "";
}

/// <summary>One trip the ops desk has with the crews.</summary>
public sealed class CrewTripCard
{
    public required Guid Id { get; init; }
    public required string Tail { get; init; }
    public required string Crew { get; init; }
    public required bool SideBySide { get; init; }
    public required string Remaining { get; init; }
    public required string Reason { get; init; }
    public required string State { get; init; }
    /// <summary>What the trip brings in.</summary>
    public required string Income { get; init; }
    /// <summary>How many legs the plan holds, cancelled ones aside.</summary>
    public required int Legs { get; init; }
    /// <summary>
    /// Empty string when the trip has no diversion.
    /// </summary>
    public required string Diversion { get; init; }
    public required bool CanResolveDiversion { get; init; }
    /// <summary>
    /// Only cancelled legs are missing from Rows, so its count matches Legs.
    /// </summary>
    public List<CrewLegRow> Rows { get; init; } = new();
    public required bool CanRecall { get; init; }
    public required bool CanCancel { get; init; }
}
