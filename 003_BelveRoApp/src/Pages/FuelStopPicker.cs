/*
 * Keeps the view state for moving one flight's fuel stops. LoadAsync fills the stop rows.
 * ChangeAsync opens the picker over one stop, and SearchAsync fills that stop's candidate fields
 * as the query changes. The pick commands hand a field, or null for all suggestions, to
 * ApplyAsync. Every call works on the flight and stop index held in fields, so LoadAsync must run
 * before a stop can be opened, and ChangeAsync before a pick. Only a successful move closes the
 * picker and calls the page's callback.
 */
using System.Collections.ObjectModel;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.Logging;

using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>One fuel stop of a route, for the picker's list.</summary>
/// <param name="Index">Which stop it is.</param>
/// <param name="Icao">The airport the aircraft fuels at.</param>
/// <param name="Name">Its name.</param>
/// <param name="Hops">"from → this stop → onward": the two legs it splits the route into.</param>
/// <param name="SuggestedIcao">Set once the captain has moved the stop off the suggestion.</param>
/// <param name="Changeable">False when the stop can no longer be moved.</param>
public sealed record FuelStopSlotRow(
    int Index,
    string Icao,
    string Name,
    string Hops,
    string? SuggestedIcao,
    bool Changeable
)
{
    /// <summary>True when the captain has put the stop on a field of his own choosing.</summary>
    public bool Moved => SuggestedIcao != null;

    /// <summary>The marker for the row.</summary>
    public string Note =>
        Moved ? "Your pick · suggested " + SuggestedIcao : "Suggested";
}

/// <summary>One airport that could serve as a fuel stop.</summary>
/// <param name="Icao">The airport.</param>
/// <param name="Name">Its name.</param>
/// <param name="Figures">"+91 nm  ·  30 in, 61 out  ·  runway 2,880 ft": the detour, the distances on each side, and the runway length.</param>
public sealed record FuelStopCandidateRow(string Icao, string Name, string Figures);

/// <summary>
/// Lists the fuel stops of the current flight and lets the captain move one to another field, or put the stops back on the
/// planner's suggestions. After a move the page is told, so it can bring the trip back up to date.
/// </summary>
public sealed partial class FuelStopPicker : ObservableObject
{
    private readonly ITripService _trips;
    private readonly ILogger _logger;
    private readonly Func<Task> _changed;
    /// <summary>
    /// The flight last loaded, or null when there is none, in which case searches and picks do
    /// nothing.
    /// </summary>
    private Guid? _tripId;
    /// <summary>
    /// The stop index set by ChangeAsync, which picks and searches use until another stop is
    /// opened.
    /// </summary>
    private int _index;
    /// <summary>
    /// A ticket counter: each search takes the next number, and only the holder of the latest
    /// number may write the candidate list.
    /// </summary>
    private int _searches;

    /// <param name="trips">The trips block.</param>
    /// <param name="logger">The diagnostic log.</param>
    /// <param name="changed">Called after a stop was moved, so the page can reload the trip.</param>
    public FuelStopPicker(ITripService trips, ILogger logger, Func<Task> changed)
    {
        _trips = trips;
        _logger = logger;
        _changed = changed;
    }

    /// <summary>The fuel stops of the current flight.</summary>
    public ObservableCollection<FuelStopSlotRow> Slots { get; } = new();

    /// <summary>The airports that can be picked for the stop being moved.</summary>
    public ObservableCollection<FuelStopCandidateRow> Candidates { get; } = new();

    /// <summary>The receipt of the last move: how the stop came out, and any problems or warnings.</summary>
    public ObservableCollection<string> Notes { get; } = new();

    /// <summary>True when the current flight carries a fuel stop to move.</summary>
    [ObservableProperty] private bool _hasStops;

    /// <summary>True while at least one stop is off its suggestion, so the reset control shows.</summary>
    [ObservableProperty] private bool _anyMoved;

    /// <summary>True while the captain is choosing the field for one of the stops.</summary>
    [ObservableProperty] private bool _isPicking;

    /// <summary>"Move the stop at KLAS": names the stop the picker is over.</summary>
    [ObservableProperty] private string _pickingTitle = "";

    /// <summary>What the captain typed into the picker: filters the candidate fields, and is the manual pick.</summary>
    [ObservableProperty] private string _query = "";

    /// <summary>Why the candidate list is empty, when it is ("No field in reach matches.", "Couldn't search. Try again.").</summary>
    [ObservableProperty] private string _searchNote = "";

    /// <summary>
    /// Each keystroke starts its own delayed search without waiting on it. A search that a later
    /// keystroke overtakes within 250 ms drops out, so only the last query is read.
    /// </summary>
    partial void OnQueryChanged(string value) => _ = SearchAsync(250);

    /// <summary>Puts the current flight's fuel stops on the list.</summary>
    /// <param name="tripId">The aircraft's flight, or nothing when it is not on one.</param>
    public async Task LoadAsync(Guid? tripId)
    {
        // A different flight closes the picker and clears the receipt, so nothing from the old
        // flight stays on screen; reloading the same flight keeps the receipt showing.
        if (tripId != _tripId)
        {
            IsPicking = false;
            Say();
        }
        _tripId = tripId;

        // With no flight the list empties, and HasStops becomes false.
        var stops = tripId == null
            ? Array.Empty<FuelStopSlot>()
            : await _trips.FuelStopSlotsAsync(tripId.Value);

        Slots.Clear();
        foreach (var stop in stops)
        {
            Slots.Add(new FuelStopSlotRow(
                stop.Index,
                stop.Icao,
                stop.Name,
                $"{stop.FromIcao} → {stop.Icao} → {stop.ToIcao}",
                stop.SuggestedIcao,
                stop.Changeable));
        }
        HasStops = Slots.Count > 0;
        // The reset control shows only when some stop is moved and none is locked. For example,
        // with three stops where one is moved and another is not changeable, this is false.
        AnyMoved = Slots.Any(s => s.Moved) && Slots.All(s => s.Changeable);

        // With no stops there is nothing left to pick for.
        if (!HasStops)
            IsPicking = false;
    }

    /// <summary>Opens the picker over one of the fuel stops, with that stop's candidate fields.</summary>
    [RelayCommand]
    private async Task ChangeAsync(FuelStopSlotRow? row)
    {
        // Locked rows are ignored, so no picker opens over a stop that cannot move.
        if (row is null || !row.Changeable)
            return;

        _index = row.Index;
        PickingTitle = "Move the stop at " + row.Icao;
        IsPicking = true;
        // Clears the receipt of an earlier move.
        Say();

        // Setting Query to "" raises OnQueryChanged, which searches after the delay. When Query is
        // already empty, the setter raises nothing, so the search is started directly.
        if (Query.Length > 0)
            Query = "";
        else
            await SearchAsync();
    }

    /// <summary>Reads the candidate fields for the stop being moved, narrowed by what the captain is asking, and fills the candidate list with the answer.</summary>
    /// <param name="delayMs">How long to wait before reading, when a captain typing is what is asking.</param>
    /// <returns>A task that is done once the candidate list is refilled, or when a later search took over.</returns>
    private async Task SearchAsync(int delayMs = 0)
    {
        // No search runs while the picker is closed or no flight is loaded.
        if (!IsPicking || _tripId is not { } tripId)
            return;
        var mine = ++_searches;

        if (delayMs > 0)
            await Task.Delay(delayMs);
        // A newer search started during the delay; for example, "K" holds ticket 1, "KL" takes
        // ticket 2, and ticket 1 returns here.
        if (mine != _searches)
            return;

        try
        {
            // The trimmed query goes out, so spaces around the typed text do not narrow the
            // answer.
            var candidates = await _trips.FuelStopCandidatesAsync(tripId, _index, Query.Trim());
            // Checked again because a newer search may have started while this one awaited the
            // planner.
            if (mine != _searches)
                return;

            Candidates.Clear();
            foreach (var candidate in candidates)
                Candidates.Add(new FuelStopCandidateRow(
                    candidate.Icao,
                    candidate.Name,
                    $"+{candidate.DetourNm:N0} nm  ·  {candidate.InNm:N0} in, {candidate.OutNm:N0} out  ·  runway {candidate.RunwayFt:N0} ft"));
            SearchNote = candidates.Count == 0 ? "No field in reach matches." : "";
        }
        catch (Exception ex)
        {
            // On failure the previous candidate rows stay, and only the note changes.
            _logger.LogError(ex, "Reading the fuel stop's candidates failed");
            SearchNote = "Couldn't search. Try again.";
        }
    }

    /// <summary>Puts the fuel stop being moved on the field in the candidate row that was clicked.</summary>
    [RelayCommand]
    private Task PickAsync(string? icao) =>
        _tripId is { } tripId && !string.IsNullOrWhiteSpace(icao)
            ? ApplyAsync(tripId, _index, icao.Trim().ToUpperInvariant())
            : Task.CompletedTask;

    /// <summary>Puts the fuel stop being moved on the field the captain typed.</summary>
    [RelayCommand]
    private Task PickTypedAsync() => PickAsync(Query);

    /// <summary>Puts the fuel stops back on the planner's suggestions.</summary>
    [RelayCommand]
    private async Task UseSuggestionAsync()
    {
        // A null field is what asks for the suggestions, and the index passed is 0.
        if (_tripId is { } tripId)
            await ApplyAsync(tripId, 0, null);
    }

    /// <summary>Takes the picker away.</summary>
    [RelayCommand]
    private void ClosePicker() => IsPicking = false;

    /// <summary>Writes the picker's receipt.</summary>
    /// <param name="lines">One line a block of text, none for nothing.</param>
    private void Say(params string[] lines)
    {
        // The old receipt is always replaced; calling with no lines just clears it.
        Notes.Clear();
        foreach (var line in lines)
            Notes.Add(line);
    }

    /// <summary>Puts a fuel stop where the captain asked, and gives him the receipt.</summary>
    /// <param name="id">The flight.</param>
    /// <param name="index">Which stop.</param>
    /// <param name="icao">The airport, or nothing for the suggestion.</param>
    private async Task ApplyAsync(Guid id, int index, string? icao)
    {
        try
        {
            var result = await _trips.SetFuelStopAsync(id, index, icao);
            // A refused move leaves the picker open on the same stop and skips the callback, so
            // the captain can choose again.
            if (result.Problems.Count > 0)
            {
                // The planner's own word on why the stop was not put there.
                Say(result.Problems.ToArray());
                return;
            }

            IsPicking = false;
            // The receipt's first line is the outcome, followed by each of the planner's warnings
            // in order.
            Say([
                icao == null ? "Back to the suggested stops." : "Fuel stop now at " + icao + ".",
                .. result.Warnings]);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Picking the fuel stop failed");
            Say("Couldn't move the stop. Try again.");
            return;
        }

        // Reached only after a move the planner accepted; refusals and failures return before this
        // line.
        await _changed();
    }
}
