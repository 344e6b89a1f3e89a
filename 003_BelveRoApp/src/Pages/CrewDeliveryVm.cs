/*
 * Holds the data the crew and cockpit screens bind to. CrewChoiceRow is fixed at construction
 * apart from IsChosen, whose [ObservableProperty] field lets the toolkit generate a property that
 * raises change notifications, so the view can mark a row as chosen. Ok is worked out from
 * Problems on every read. The leg and trip records only carry values. CrewTripCard builds each
 * button argument from its TripId, a pipe and an action name, giving strings such as
 * "<guid>|EndHere" for a handler to split.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelveRo.App.Pages;

/// <summary>One row in the crew-pick list: who would fly, any problems they would bring.</summary>
public sealed partial class CrewChoiceRow : ObservableObject
{
    /// <summary>
    /// Whether this row is the one given to the flight.
    /// </summary>
    [ObservableProperty]
    private bool _isChosen;

    /// <summary>
    /// Creates a row.
    /// </summary>
    /// <param name="id">The row's id.</param>
    /// <param name="name">The name.</param>
    /// <param name="detail">The detail.</param>
    /// <param name="problems">The problems it would bring, empty when it would fly cleanly.</param>
    public CrewChoiceRow(Guid id, string name, string detail, string problems)
    {
        // Id, Name and Detail are getter-only, so a row never changes them after construction;
        // only the chosen flag changes, and it is the only value here that raises change
        // notifications.
        Id = id;
        Name = name;
        Detail = detail;
        // Problems must not be null, because Ok reads its Length. An empty string means the row
        // flies clean: "" gives Ok true, while any text, even a single space, gives Ok false.
        Problems = problems;
    }

    /// <summary>The row's id.</summary>
    public Guid Id { get; }

    /// <summary>The name.</summary>
    public string Name { get; }

    /// <summary>The detail.</summary>
    public string Detail { get; }

    /// <summary>The problems it would bring, empty when it would fly clean.</summary>
    public string Problems { get; }

    /// <summary>Whether it would fly clean.</summary>
    public bool Ok => Problems.Length == 0;
}

/// <summary>One leg on the cockpit's flight card, for binding.</summary>
/// <param name="Route">The leg, "Origin to Destination".</param>
/// <param name="State">How it ended and when.</param>
/// <param name="Planned">The hours the schedule gave the leg.</param>
/// <param name="Flown">The hours actually spent.</param>
/// <param name="Log">The leg's narrative.</param>
/// <param name="Tone">The leg's tone, as a keyword.</param>
public sealed record CrewLegRow(
    string Route, string State, string Planned, string Flown, IReadOnlyList<string> Log, string Tone);

/// <summary>One trip on the cockpit's flight card, for binding.</summary>
/// <param name="TripId">The trip the buttons work on.</param>
/// <param name="Route">The trip as a whole, "Origin to Destination".</param>
/// <param name="Client">The client's line.</param>
/// <param name="Crew">The crew's names, empty when it has none.</param>
/// <param name="Aircraft">The aircraft's registration, when it has one.</param>
/// <param name="State">How the trip's current leg is doing.</param>
/// <param name="Legs">The trip's legs, flown and to fly.</param>
/// <param name="CanRecall">Whether the crew can be recalled.</param>
/// <param name="AwaitingDecision">Whether the cockpit is waiting on a decision for this trip.</param>
/// <param name="DecisionText">The decision the trip is waiting on.</param>
public sealed record CrewTripCard(
    Guid TripId, string Route, string Client, IReadOnlyList<string> Crew, string? Aircraft,
    string State, IReadOnlyList<CrewLegRow> Legs, bool CanRecall, bool AwaitingDecision,
    string? DecisionText)
{
    /// <summary>The button argument for settling for what has been flown.</summary>
    public string EndHereArg => $"{TripId}|EndHere";

    /// <summary>The button argument for finishing the trip.</summary>
    public string ContinueArg =>
        $"{TripId}|ContinueToDestination";

    /// <summary>The button argument for stranding the client.</summary>
    public string StrandArg =>
        $"{TripId}|StrandClient";
}
