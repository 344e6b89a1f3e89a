/*
 * Backs the new-career screen: it collects a company name, code and callsign, turns typing in the
 * airport box into a debounced search, and founds the company on the shared world. Changes to
 * HomeBaseQuery run SearchAsync. A pick goes through PickAsync, which sets HomeBase, empties the
 * match list and fills Details. CanCreate lets CreateAsync run only once all four fields pass.
 * CreateAsync then shows the starter list, or raises Created at once. The searches share _search,
 * so a newer keystroke cancels an older search before it can write results.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Fuel;
using BelveRo.Data;
using BelveRo.Online;

namespace BelveRo.App.Pages;

/// <summary>
/// Where you set up your own company: <see cref="CreateAsync"/> founds it on the shared world
/// (name, three-letter code, callsign, home base) and, on a new career, lands the first starter.
/// </summary>
public sealed partial class NewGameViewModel : ObservableObject
{
    private readonly IHomeBaseService _homeBases;
    private readonly ILogger<NewGameViewModel> _logger;
    /// <summary>
    /// Null means Starter is always null, so CreateAsync raises Created without a starter step.
    /// </summary>
    private readonly IStarterService? _starter;
    /// <summary>
    /// Null means not signed in: CreateAsync then stops with an error message before any server
    /// call.
    /// </summary>
    private readonly SharedWorld? _shared;
    /// <summary>
    /// Token of the newest search. Each search cancels the one before it, so a slower, older answer
    /// never overwrites a newer one.
    /// </summary>
    private CancellationTokenSource? _search;

    public NewGameViewModel(IHomeBaseService homeBases, ILogger<NewGameViewModel> logger, IStarterService? starter = null, SharedWorld? shared = null)
    {
        _homeBases = homeBases;
        _logger = logger;
        _starter = starter;
        _shared = shared;
    }

    /// <summary>Raised once the game is created (after a starter is picked, on a new career).</summary>
    public event EventHandler? Created;

    /// <summary>The main company's starter list, built the first time it is asked for.</summary>
    private StarterPicker? _starterPicker;
    public StarterPicker? Starter
    {
        get
        {
            // Builds the picker once and caches it, so the Started handler below is attached only
            // once. Without a starter service it stays null on every call.
            if (_starterPicker is not null || _starter is null) return _starterPicker;
            _starterPicker = new StarterPicker(_starter, _logger);
            // Finishing the starter pick counts as finishing the setup, so listeners hear one
            // Created either way.
            _starterPicker.Started += (_, _) => Created?.Invoke(this, EventArgs.Empty);
            return _starterPicker;
        }
    }

    [RelayCommand]
    private void StartFreelance() => Created?.Invoke(this, EventArgs.Empty);

    /// <summary>
    /// Set true only by CreateAsync, after the picker has loaded with at least one group.
    /// </summary>
    [ObservableProperty] private bool _choosingStart;

    /// <summary>
    /// Each edit re-asks CreateCommand whether it can run and refreshes CreateHint. The code and
    /// callsign fields below work the same way.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand)), NotifyPropertyChangedFor(nameof(CreateHint))]
    private string _companyName = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand)), NotifyPropertyChangedFor(nameof(CreateHint))]
    private string _companyCode = "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand)), NotifyPropertyChangedFor(nameof(CreateHint))]
    private string _telephonyCallsign = "";

    /// <summary>
    /// An empty string means no pick. Changes also refresh HasHomeBase and OkText.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CreateCommand)), NotifyPropertyChangedFor(nameof(HasHomeBase), nameof(OkText), nameof(CreateHint))]
    private string _homeBase = "";

    /// <summary>The home-base search box; typing anything the panel didn't choose is a search.</summary>
    [ObservableProperty] private string _homeBaseQuery = "";
    [ObservableProperty] private string _homeBaseTitle = "";
    [ObservableProperty] private string _homeBaseWarning = "";

    /// <summary>The search box's answer: a nudge, empty space ("why is nothing here?"), or a failure.</summary>
    [ObservableProperty] private string _searchNote = "";

    /// <summary>True when the airport database holds no airports at all.</summary>
    [ObservableProperty] private bool _noAirportData;
    [ObservableProperty] private string _error = "";

    /// <summary>Matching airports, up to eight, as you type.</summary>
    public ObservableCollection<HomeBaseMatch> Matches { get; } = [];

    /// <summary>The chosen base's facts, one per row.</summary>
    public ObservableCollection<HomeBaseRow> Details { get; } = [];

    /// <summary>Shown instead of the list when there's nothing to search.</summary>
    public string NoAirportText => "The shared world's airports aren't there yet. Try again in a while, or send the log to support.";

    /// <summary>True once a home base is chosen.</summary>
    public bool HasHomeBase => HomeBase.Length > 0;

    /// <summary>Says what the button is asking for, step by step, so it never reads as broken.</summary>
    public string OkText => HasHomeBase ? "OK, start my career at " + HomeBase : "OK";

    /// <summary>Explains why the button won't take a click yet, or nothing once it will.</summary>
    public string CreateHint
    {
        get
        {
            // Stays empty until a base is chosen, so the form doesn't list gaps while the user is
            // still searching. With a base chosen, a blank name and a valid code and callsign, the
            // hint reads "Still needed above: the company's name."
            if (!HasHomeBase) return "";
            var missing = new List<string>();
            if (string.IsNullOrWhiteSpace(CompanyName)) missing.Add("the company's name");
            if (!HasCompanyCode) missing.Add("its three-letter code (letters A to Z)");
            if (!HasTelephony) missing.Add("its telephony callsign (2 to 20 letters)");
            return missing.Count == 0 ? "" : "Still needed above: " + string.Join(", ", missing) + ".";
        }
    }

    /// <summary>
    /// Keeps the same checks as CreateHint, so the hint names exactly what holds the button back.
    /// </summary>
    private bool CanCreate() => !string.IsNullOrWhiteSpace(CompanyName) && HasCompanyCode
                                && HasTelephony && HasHomeBase;

    /// <summary>
    /// The code and callsign are judged in their normalized form. The create call receives them as
    /// typed; only the name is trimmed.
    /// </summary>
    private bool HasCompanyCode => FlightNumbers.IsValidAirlineCode(FlightNumbers.Normalize(CompanyCode));
    private bool HasTelephony =>
        FlightNumbers.IsValidTelephony(FlightNumbers.NormalizeTelephony(TelephonyCallsign));

    /// <summary>Founds the company and home base, then shows the starter list for the new career.</summary>
    [RelayCommand(CanExecute = nameof(CanCreate))]
    private async Task CreateAsync()
    {
        // Clears the last failure so a retry starts without it.
        Error = "";
        try
        {
            // Goes to the outer catch and shows as Error, like any other failure here.
            if (_shared is null) throw new InvalidOperationException("Not signed in to the shared world.");

            // A found company's answer can be lost in transit, and then the route fails while the
            // company already exists. COMPANY_EXISTS is that case: re-read, and a company is there.
            // Anything else is a real failure: speak it, rather than the route's "that got lost on the
            // way" for a working server.
            try
            {
                await _shared.Api.CreateCompanyAsync(new(CompanyName.Trim(), HomeBase, CompanyCode,
                    TelephonyCallsign));
            }
            catch (Exception e) when (e is CharterApiException { Code: "COMPANY_EXISTS" }
                                       || Failure.OutcomeUnknown(e))
            {
                // If the re-read finds no company, the original exception is rethrown to the outer
                // catch. Otherwise creation counts as done.
                if (await _shared.Api.CompanyAsync() is null) throw;
                _logger.LogInformation("The new company's answer was lost, but the server has it: going on");
            }

            // A new career ends here with the start chosen: Eligible was fixed when the career was
            // founded, and the picker repeats what the server will do. Anything short of that, a field
            // that won't load, or a career that somehow isn't new, keeps the old screen and its button,
            // not a dead end.
            var picker = Starter;
            if (picker is not null)
            {
                await picker.LoadAsync();
                // Any other outcome falls through to Created: no picker, not eligible, or no
                // groups.
                if (picker.Eligible && picker.Groups.Count > 0)
                {
                    ChoosingStart = true;
                    return;
                }
            }

            Created?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "New game failed");
            // The shared world's Problem wording is used when signed in; otherwise the exception's
            // own message.
            Error = "Couldn't make the company: " + (_shared?.Problem(e) ?? e.Message);
        }
    }

    /// <summary>Reads whether the airport database has anything at all, before the first keystroke asks it.</summary>
    public async Task LoadAsync()
    {
        // On failure NoAirportData keeps its value, false unless set before, so searching is still
        // tried.
        try { NoAirportData = !await _homeBases.HasAirportsAsync(); }
        catch (Exception e) { _logger.LogWarning(e, "Reading the airport database for the new-career screen failed"); }
    }

    private async Task SearchAsync(string text)
    {
        _search?.Cancel();
        // The local cts keeps pointing at this search's token after a newer search replaces
        // _search.
        var cts = _search = new CancellationTokenSource();
        try
        {
            // A short pause first, so a burst of keystrokes searches once.
            await Task.Delay(200, cts.Token);
            var matches = await _homeBases.SearchAsync(text, 8, cts.Token);
            // Drops the answer if a newer search started or a base was picked meanwhile, for
            // example by Enter through PickFirst. This keeps the list from reappearing under a
            // chosen base.
            if (cts.IsCancellationRequested || HasHomeBase) return;
            Matches.Clear();
            foreach (var m in matches) Matches.Add(m);
            // Says nothing once fewer than two letters are typed, and says why, rather than an empty
            // list, when two or more were and nothing matched.
            var typed = text.Trim();
            // Typing "z" shows no note. Typing "zq" with no match shows the note. When the
            // database is empty, NoAirportText speaks instead.
            SearchNote = typed.Length >= 2 && matches.Count == 0 && !NoAirportData
                ? $"No airport with a runway matches \"{typed}\"."
                : "";
            // A whole four-letter code that matches exactly is picked at once.
            if (typed.Length == 4)
            {
                var exact = matches.FirstOrDefault(m => string.Equals(m.Icao, typed, StringComparison.OrdinalIgnoreCase));
                if (exact is not null) await PickAsync(exact.Icao);
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { _logger.LogWarning(e, "Airport search failed"); SearchNote = "Couldn't search the airports: " + e.Message; }
    }

    /// <summary>Picks the first match, for Enter.</summary>
    [RelayCommand]
    private async Task PickFirstAsync()
    {
        var first = Matches.FirstOrDefault();
        // With an empty list, Enter does nothing.
        if (first is not null) await PickAsync(first.Icao);
    }

    [RelayCommand]
    private async Task PickAsync(string? icao)
    {
        try
        {
            var d = await _homeBases.DetailsAsync(icao!);
            // A null answer leaves any current matches and pick as they were and only explains.
            if (d is null) { SearchNote = $"{icao} isn't in the airport database."; return; }
            Matches.Clear();
            SearchNote = "";
            // HomeBase is set before HomeBaseQuery on purpose. The query's change handler then
            // finds the pick already in place and returns. In the other order it would clear the
            // pick and start a new search.
            HomeBase = d.Icao;
            HomeBaseQuery = d.Icao;
            // Falls back to the code alone when the database has no name.
            HomeBaseTitle = d.Name.Length > 0 ? $"{d.Icao}  ·  {d.Name}" : d.Icao;
            Details.Clear();
            foreach (var row in Rows(d)) Details.Add(row);
            // Empty when work is in reach. The region clause appears only when both the region and
            // its distance are known.
            HomeBaseWarning = d.WorkInReach ? "" :
                $"No freelance work reaches {d.Icao}: " +
                (d.Region is { } region && d.RegionNm is { } nm ? $"the nearest region airport ({region.Name}) is {nm:N0} nm away, " : "") +
                $"beyond the board's {d.ReachNm:N0} nm. " +
                "You'd fly to the work by airline first (Pilot page). A new career has no money: " +
                "the fare takes a bank loan (Finance page).";
        }
        catch (Exception e)
        {
            _logger.LogWarning(e, "Reading {Icao} for the new-career screen failed", icao);
            SearchNote = $"Couldn't read {icao}: " + e.Message;
        }
    }

    /// <summary>The chosen base, explained: category, region, work in reach, runway, FBOs.</summary>
    internal static IEnumerable<HomeBaseRow> Rows(HomeBaseDetails d)
    {
        yield return new HomeBaseRow("Category", Category(d.Tier));
        // The label shows whether the base lies inside its region. The distance is added only when
        // outside. A one-airport region reads "of 1 airport".
        yield return new HomeBaseRow(d.InRegion ? "Region" : "Nearest region",
            d.Region is null ? "None in the region list" :
            $"{d.Region.Name}, {Size(d.Region.Size)} of {d.Region.Airports.Count} airport{(d.Region.Airports.Count == 1 ? "" : "s")}" +
            (!d.InRegion && d.RegionNm is { } nm ? $", {nm:N0} nm away" : ""));
        yield return new HomeBaseRow("Freelance work",
            d.WorkInReach ? $"Operators' jobs within {d.ReachNm:N0} nm show on your board" : $"None within {d.ReachNm:N0} nm");
        yield return new HomeBaseRow("Longest hard runway", d.LongestRunway ?? "None (unpaved or water)");
        yield return new HomeBaseRow("Elevation", $"{d.ElevationFt:N0} ft");
        yield return new HomeBaseRow("Tower", d.HasTower ? "Yes" : "No");
        yield return new HomeBaseRow("FBOs", d.Fbos.Count == 0
            ? "None: you can open the first one later (Facilities page)"
            : string.Join(", ", d.Fbos));
    }

    /// <summary>
    /// Any tier not named here, including ones added later, gets the Remote text.
    /// </summary>
    private static string Category(AirportTier tier) => tier switch
    {
        AirportTier.CongestedHub => "Congested hub: one of the world's busiest airports",
        AirportTier.MajorMetro => "Major metro: a very busy airport or a major business-aviation hub",
        AirportTier.SecondaryMetro => "Secondary metro: another airport of a charter region",
        AirportTier.Regional => "Regional: a towered field, or a long runway with an FBO",
        _ => "Remote: no tower, and no long runway with an FBO",
    };

    /// <summary>
    /// Any size other than Major or Mid reads as a small market.
    /// </summary>
    private static string Size(RegionSize size) => size switch
    {
        RegionSize.Major => "a major market",
        RegionSize.Mid => "a mid-size market",
        _ => "a small market",
    };

    /// <summary>Edits past what was chosen turn the choice back into a search.</summary>
    private void ClearHomeBase()
    {
        // HomeBaseQuery and Matches are left alone. The caller's search that follows refills the
        // list.
        HomeBase = "";
        HomeBaseTitle = "";
        HomeBaseWarning = "";
        Details.Clear();
    }

    /// <summary>Typing by hand is a search too, from the first keystroke, not only an Enter pick. An
    /// exact typed code matches the chosen base and does nothing; anything else clears the pick first.</summary>
    partial void OnHomeBaseQueryChanged(string value)
    {
        // With EGLL chosen, a query of "egll " matches after trimming and changes nothing. Typing
        // "EGL" clears the pick and searches.
        if (HasHomeBase && string.Equals(value.Trim(), HomeBase, StringComparison.OrdinalIgnoreCase)) return;
        if (HasHomeBase) ClearHomeBase();
        // Not awaited. SearchAsync catches its own failures and writes them to SearchNote.
        _ = SearchAsync(value);
    }
}
