/*
 * Drives the quick search box: every change of Query reruns QuickSearch.Find over the known pages,
 * link names and regions and shows the result at once. For longer queries that are not code-shaped
 * it waits briefly, asks the home base service for up to five airports and shows the list again
 * with the new ones appended. A counter shared by these overlapping runs lets only the latest
 * query's results appear. Open, Close, Go and Move are the user's controls, and Go hands the
 * chosen hit to the navigator.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Data;

namespace BelveRo.App.Shell;

/// <summary>
///   The search that goes to anything the application knows by name. As the query is typed it lists what the pages
///   name, and after a short pause it also asks the home bases database for airports by name; a failed lookup
///   leaves the hits already shown.
/// </summary>
public sealed partial class QuickSearchViewModel : ObservableObject
{
    /// <summary>The pages the search knows, each by its title, its view model type and the text shown beside it.</summary>
    public IReadOnlyList<(string Title, Type Page, string View)> Pages { get; set; } = Array.Empty<(string, Type, string)>();

    /// <summary>What the current query finds.</summary>
    public ObservableCollection<SearchHit> Hits { get; } = new();

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private string _query = "";
    [ObservableProperty] private SearchHit? _selected;
    [ObservableProperty] private string _note = "Pages, tabs, your aircraft, clients and crew, operators, cities and airports";

    /// <summary>
    /// Counts query changes; each run keeps its own number and stops once a newer run has raised
    /// it.
    /// </summary>
    private int _asked;

    /// <summary>Looks airports up by name, null in a host that has none.</summary>
    private IHomeBaseService? _finder;

    /// <summary>The names the pages link to.</summary>
    private AppLinks _links;

    /// <summary>Goes to what was chosen.</summary>
    private Navigator _navigator;

    private Microsoft.Extensions.Logging.ILogger<QuickSearchViewModel> _logger;

    public QuickSearchViewModel(
        Navigator navigator,
        AppLinks links,
        Microsoft.Extensions.Logging.ILogger<QuickSearchViewModel> logger,
        IHomeBaseService? finder = null)
    {
        _navigator = navigator;
        _links = links;
        _logger = logger;
        _finder = finder;
    }

    /// <summary>
    /// FindAsync is started without being awaited, so several runs can be in progress at once and
    /// the counter decides which one may still show results.
    /// </summary>
    partial void OnQueryChanged(string value) => _ = FindAsync(value);

    /// <summary>
    ///   Each region that has somewhere to go, by its name and the target its link leads to.
    /// </summary>
    private IEnumerable<(string Name, LinkTarget Target)> Cities() =>
        _links.Regions.Values
            .Select(r => (r.Name, Target: _links.RegionTarget(r.Id)))
            .Where(c => c.Target is not null)
            .Select(c => (c.Name, c.Target!));

    private async Task FindAsync(string query)
    {
        // The page-side hits are shown at once, before any lookup or pause.
        var asked = ++_asked;
        Show(QuickSearch.Find(query, Pages, _links.Names, Cities()));
        // The lookup is skipped with no finder, with fewer than three characters, or for a code
        // shape, which Find already offers as an airport.
        if (_finder is null || query.Trim().Length < 3 || QuickSearch.IsCode(query.Trim()))
        {
            return;
        }

        // Wait a moment so the database is asked once the typing pauses rather than for every letter.
        try
        {
            await Task.Delay(250);
            // A newer keystroke inside the 250 ms pause cancels this run's lookup entirely.
            if (asked != _asked)
            {
                return;
            }

            var matches = await _finder.SearchAsync(query.Trim(), 5);
            // Checked again because the query may have changed while the database was answering.
            if (asked != _asked)
            {
                return;
            }

            // Airports not already among the hits are added after them.
            var hits = QuickSearch.Find(query, Pages, _links.Names, Cities()).ToList();
            // An airport is left out when a hit already leads to its code, such as the Airport hit
            // Find adds for a code-shaped query.
            foreach (var a in matches.Where(a => hits.All(h => h.View != a.Icao)))
            {
                // The detail starts with the city when there is one, e.g. "Lyon: runways, ...",
                // and otherwise reads "Runways, ...".
                hits.Add(new SearchHit("Airport", a.Icao + "  ·  " + a.Name, (a.City is { Length: > 0 } c ? c + ": r" : "R") + "unways, weather, charts and its ground layout", typeof(BelveRo.App.Pages.AirportPageViewModel), a.Icao));
            }

            // Airports follow the ranked hits, so a full list of twelve leaves no room for them.
            Show(hits.Take(QuickSearch.Most).ToList());
        }
        catch (Exception ex)
        {
            // The hits already shown stay.
            _logger.LogDebug(ex, "The search's airport lookup failed");
        }
    }

    private void Show(IReadOnlyList<SearchHit> hits)
    {
        Hits.Clear();
        foreach (var h in hits)
        {
            Hits.Add(h);
        }

        // Every refresh selects the first hit, or nothing when empty, and the note shows the
        // prompt for an empty query or a nothing-found message.
        Selected = Hits.FirstOrDefault();
        Note = Query.Trim().Length == 0 ? "Pages, tabs, your aircraft, clients and crew, operators, cities and airports" : Hits.Count == 0 ? "Nothing by that name." : "";
    }

    /// <summary>Clears the query and opens the search.</summary>
    [RelayCommand]
    public void Open()
    {
        // When Query is already empty the setter raises no change and no search runs, so the list
        // is cleared explicitly below.
        Query = "";
        IsOpen = true;
        Show(Array.Empty<SearchHit>());
    }

    [RelayCommand]
    public void Close() => IsOpen = false;

    /// <summary>Goes to the given hit, or to the selected one if none is given, and closes the search.</summary>
    [RelayCommand]
    private void Go(SearchHit? hit)
    {
        var target = hit ?? Selected;
        if (target is null)
        {
            return;
        }

        // The search closes before navigation, whether the hit came from a click or the current
        // selection.
        IsOpen = false;
        _navigator.To(target.Page, target.View);
    }

    /// <summary>Moves the selection by the given number of hits, kept within the list.</summary>
    public void Move(int by)
    {
        if (Hits.Count == 0)
        {
            return;
        }

        // With no selection at is -1, so moving by 1 picks the first hit; with five hits, moving
        // by 1 from the last stays on the last.
        var at = Selected is { } s ? Hits.IndexOf(s) : -1;
        Selected = Hits[System.Math.Clamp(at + by, 0, Hits.Count - 1)];
    }
}
