/*
 * Runs the company's crew page as three tabs picked by Mode: the roster, the search for pilots to
 * hire, and training. OnNavigatedToAsync loads the fleet's types, the regions, the model choices,
 * the payroll and the courses, then sets _opened. Filter changes made before that point therefore
 * don't search too early. Each search, lift quote and course quote records which request it is,
 * and an answer that comes back after a newer request is dropped. Every action asks for
 * confirmation, runs inside RunAsync so a failure shows in Status, and then reloads the payroll,
 * which refilters the roster and redraws the map.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRo.App.Controls;
using BelveRo.App.Pages;
using BelveRo.Core.Crew;
using BelveRo.Core.Domain;
using BelveRo.Core.Fuel;
using BelveRo.Core.News;
using BelveRo.Core.Pilot;
using BelveRo.Data;
using Chip = BelveRo.Data.Views.Chip;

using Microsoft.Extensions.Logging;

namespace BelveRo.App.Pages;

/// <summary>The pilot and copilot market for charters that send crew (scenario 30.2).</summary>
public sealed partial class CrewPageViewModel(
    ICrewService crew, ICompanyService companies, IFleetService fleetService,
    IFlightLogStore logs, ILogger<CrewPageViewModel> logger, ToastService toasts, CrewOptions crewOptions,
    ICharterBoardService board, IPilotService? pilotService = null, Navigator? navigator = null) : PageViewModel
{
    private readonly ICrewService _crew = crew;
    private readonly ICompanyService _companies = companies;
    private readonly IFleetService _fleetService = fleetService;
    private readonly IFlightLogStore _logs = logs;
    private readonly ILogger<CrewPageViewModel> _logger = logger;
    private readonly ToastService _toasts = toasts;
    private readonly CrewOptions _crewOptions = crewOptions;
    private readonly ICharterBoardService _board = board;
    /// <summary>
    /// Both of these are optional. Without a pilot service the model choices are never filled, so
    /// Model stays null and searches cover any model. Without a navigator, OpenTimeline does
    /// nothing.
    /// </summary>
    private readonly IPilotService? _pilotService = pilotService;
    private readonly Navigator? _navigator = navigator;

    /// <summary>
    /// The pilot's name goes to the charter board's timeline under the "pilot" kind. The
    /// null-conditional call makes this a no-op when no navigator was injected.
    /// </summary>
    [RelayCommand]
    private void OpenTimeline(string? name)
        => _navigator?.To<CharterBoardPageViewModel>(CharterBoardPageViewModel.TimelineOf("pilot", name));

    public const string RosterView = "Roster";
    public const string HireView = "Hire";
    public const string TrainingView = "Training";

    /// <summary>Opening the Roster or the Hire tab shows that on Crew.</summary>
    [ObservableProperty] private string _mode = RosterView;
    /// <summary>
    /// These are computed from Mode, so the generator doesn't raise their change notices;
    /// OnModeChanged raises them by hand.
    /// </summary>
    public bool IsRoster => Mode == RosterView;
    public bool IsHire => Mode == HireView;

    /// <summary>
    /// Any name other than Hire or Training falls back to the roster, so an unknown view name still
    /// opens a tab.
    /// </summary>
    public override void OpenView(string view)
        => Mode = view is HireView or TrainingView ? view : RosterView;

    /// <summary>
    /// Query matches these exact strings. A label renamed here but not in Query's switch would
    /// quietly sort nearest first.
    /// </summary>
    public IReadOnlyList<string> Sorts { get; } = ["Nearest first", "Cheapest first", "Most hours", "Best hands"];

    [ObservableProperty] private string _sort = "Nearest first";
    /// <summary>
    /// Until this is true, SearchAsync returns at once. It is set only after OnNavigatedToAsync has
    /// loaded the payroll and picked a region, so setting Region, Model or the other filters during
    /// loading starts no search.
    /// </summary>
    private bool _opened;
    /// <summary>
    /// _at is the airport the page centres on: the primary aircraft's location, else the player
    /// pilot's location, else the home base.
    /// </summary>
    private string? _at;
    /// <summary>
    /// _pilotAt is the player's own location, or null while their arrival is still ahead.
    /// FillLiftAlong compares it to decide whether the player can ride along.
    /// </summary>
    private string? _pilotAt;

    public override string Title => "Crew";
    public override string Section => "Company";
    public override string Icon => "IconAccountGroup";
    public override string Subtitle => "Your pilots, and the world's for hire";
    public override string Placeholder => "";
    /// <summary>A company sending crew needs them, and the Hire tab shows those who are.</summary>
    public override bool QuietWhenReadOnly => true;

    /// <summary>
    /// Every payroll row lives here. Roster is a filtered copy rebuilt by FilterRoster, while
    /// Picked and Trainees point back at rows in this list, so rebuilding it means re-pointing
    /// them.
    /// </summary>
    public ObservableCollection<CrewRow> Hired { get; } = [];
    [ObservableProperty] private BoardRegionChoice? _region;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _hiredText = "";
    [ObservableProperty] private string _fleetNeeds = "";
    /// <summary>
    /// LoadFleetNeedsAsync sets this, and FillModels and QuoteCoursesAsync read it.
    /// OnNavigatedToAsync awaits the fleet load before filling the models so the fleet's types can
    /// be listed first.
    /// </summary>
    private IReadOnlySet<string> _fleetTypes = new HashSet<string>();

    // ---- the roster (scenario 134.34): who's employed, by role, and who's free --------------

    public ObservableCollection<CrewRow> Roster { get; } = [];
    public ObservableCollection<CrewRow> Candidates { get; } = [];
    public ObservableCollection<BoardRegionChoice> RegionChoices { get; } = [];
    public IReadOnlyList<string> RosterRoles { get; } = ["Everyone", "Captains", "First officers"];
    [ObservableProperty] private string _rosterRole = "Everyone";
    public IReadOnlyList<string> RosterStatuses { get; } = ["Any status", "Free", "Busy"];
    [ObservableProperty] private string _rosterStatus = "Any status";
    [ObservableProperty] private CrewRow? _picked;
    public bool HasPicked => Picked is not null;
    public bool ShowPicked => HasPicked && IsRoster;
    [ObservableProperty] private string _rosterNote = "";

    /// <summary>
    /// Picking the pilot already open closes the pane. An id that isn't on the payroll also leaves
    /// nothing picked.
    /// </summary>
    [RelayCommand] private void Pick(Guid id) => Picked = Picked?.Id == id
        ? null : Hired.FirstOrDefault(h => h.Id == id);

    [RelayCommand] private void ClosePicked() => Picked = null;

    /// <summary>
    /// HasPicked and ShowPicked are computed, so they are raised here. OnModeChanged clears Picked
    /// when leaving the roster, which keeps ShowPicked false on the other tabs.
    /// </summary>
    partial void OnPickedChanged(CrewRow? value)
    {
        OnPropertyChanged(nameof(HasPicked));
        OnPropertyChanged(nameof(ShowPicked));
    }

    /// <summary>Filters the payroll by role and status for the Roster tab.</summary>
    private void FilterRoster()
    {
        // Every role other than Captain counts as a first officer. For example, with one free
        // captain and two busy first officers, "Captains" with "Busy" leaves the roster empty and
        // sets the no-match note.
        Roster.Clear();
        foreach (var row in Hired.Where(r => RosterRole switch
        {
            "Captains" => r.Role == CrewRole.Captain.ToString(),
            "First officers" => r.Role != CrewRole.Captain.ToString(),
            _ => true,
        }).Where(r => RosterStatus switch
        {
            "Free" => !r.IsBusy,
            "Busy" => r.IsBusy,
            _ => true,
        })) Roster.Add(row);
        // An empty payroll leaves the note blank because HiredText already tells the player to
        // hire; the note only appears when filters hide existing pilots.
        RosterNote = Hired.Count == 0 ? "" : Roster.Count == 0 ? "No pilot matches the filters." : "";
    }

    // ---- who's for hire ------------------------------------------------------

    public IReadOnlyList<string> Wheres { get; } = ["Anywhere", "In a region", "Near my aircraft"];
    [ObservableProperty] private string _where = "Anywhere";
    /// <summary>
    /// Raised from OnWhereChanged, because only Where changes it.
    /// </summary>
    public bool IsRegionSearch => Where == "In a region";
    public ObservableCollection<ModelChoice> ModelChoices { get; } = [];
    [ObservableProperty] private ModelChoice? _model;
    /// <summary>
    /// False for "Any model", whose TypeName is null, and also when no model choice has been set.
    /// </summary>
    public bool HasModel => Model?.TypeName is not null;
    [ObservableProperty] private bool _trainable;
    /// <summary>
    /// Ticking this moves a pilot only if their row can also relocate; HireAsync checks both when
    /// hiring.
    /// </summary>
    [ObservableProperty] private bool _relocate;

    /// <summary>Who'd relocate to the operator's airport, and at what cost: the search asks, the quotes price.</summary>
    public string RelocateTip => _crewOptions.Relocation.Enabled
        ? $"A pilot from another region moves to your aircraft's airport for {_crewOptions.Relocation.Usd.ToString("C0", Formats.Usd)}" +
          ": their home becomes it, so no nights away there."
        : "Relocation isn't offered.";
    public bool RelocationOffered => _crewOptions.Relocation.Enabled;
    [ObservableProperty] private string _searchTotal = "";
    [ObservableProperty] private bool _hasMore;
    /// <summary>
    /// _page is the last page whose rows were applied. _searchLoad numbers every search so that an
    /// older answer arriving late can be recognised and dropped.
    /// </summary>
    private int _page;
    private int _searchLoad;
    [ObservableProperty] private string _candidatesNote = "";
    /// <summary>
    /// Caps what Show more can gather. With 350 matches, HasMore turns false once 200 rows are
    /// shown, even though more exist.
    /// </summary>
    private const int MaxRows = 200;

    /// <summary>
    /// Maps the tab's strings onto the search types, and an unmatched string falls to Anywhere or
    /// Nearest. The region id goes along whatever Where says. Trainable is sent only with a model
    /// chosen, because being one course short needs a type to measure against.
    /// </summary>
    private CrewSearch Query(int page) => new(
        Where switch { "In a region" => CrewSearchWhere.Region, "Near my aircraft" => CrewSearchWhere.Near, _ => CrewSearchWhere.Anywhere },
        Region?.Id,
        TypeName: Model?.TypeName,
        Role: HireAs,
        Trainable: Trainable && HasModel,
        Sort: Sort switch { "Cheapest first" => CrewSearchSort.Cheapest, "Most hours" => CrewSearchSort.MostHours, "Best hands" => CrewSearchSort.BestHandling, _ => CrewSearchSort.Nearest },
        Page: page);

    /// <summary>
    /// Property-change handlers discard the tasks they start, so this wrapper logs any exception
    /// and shows it in Status instead of letting it go unobserved.
    /// </summary>
    private async Task SearchSafelyAsync(bool more = false)
    {
        try { await SearchAsync(more); }
        catch (Exception ex)
        { _logger.LogError(ex, "Searching the pilots for hire failed"); Status = $"Couldn't search the pilots for hire: {ex.Message}"; }
    }

    [RelayCommand] private Task ShowMoreAsync() => SearchSafelyAsync(more: true);

    private async Task SearchAsync(bool more = false)
    {
        // Searches asked for while the page is still loading are skipped. OnNavigatedToAsync runs
        // the first search itself.
        if (!_opened) return;
        // Suppose the sort changes twice quickly: the calls take numbers 1 and 2, and if call 1
        // answers last it finds 1 ≠ 2 and returns without touching the list.
        var loadId = ++_searchLoad;
        // Show more asks for the page after the last one applied, and any other search starts
        // again at page 0.
        var page = more ? _page + 1 : 0;
        var result = await _crew.SearchCandidatesAsync(Query(page));
        if (loadId != _searchLoad) return;
        // The page number moves only after an answer is accepted, so a Show more that throws asks
        // for the same page next time.
        _page = page;
        // A fresh search replaces the list, while Show more appends to it.
        if (!more) Candidates.Clear();
        NearNm = result.NearNm;
        foreach (var m in result.Rows)
        {
            // A pilot already listed is skipped, so one who comes back on two pages appears only
            // once.
            if (Candidates.Any(c => c.Id == m.View.Pilot.Id)) continue;
            var c = m.View.Pilot;
            // Row builds the columns shared with the roster; the with-expression adds the fields
            // only the hire list has.
            Candidates.Add(Row(m.View,
                    c.AvailableUntilUtc is { } u ? $"available until {Dates.Short(u)}" : "available",
                    m.DistanceNm)
                with
                {
                    // Left blank when the ticket costs nothing, otherwise the fare and the flying
                    // hours, for example "$1,240 · 3.5 h".
                    TicketLine = m.TicketUsd > 0 ? $"{m.TicketUsd.ToString("C0", Formats.Usd)} · {m.TicketHours.ToString("0.#", CultureInfo.InvariantCulture)} h" : "",
                    FitChip = m.Fit == ModelFit.Trainable && m.Course is { } course
                        ? new Chip($"+ {course}", "Type", "IconSchool",
                            $"One course short of the {Model?.Name}: the {RatingCodes.Phrase(course)}")
                        : null,
                    RelocateTo = m.RelocateToIcao ?? "",
                    RelocationUsd = m.RelocationUsd,
                });
        }
        // For example, with 45 matches and 20 rows shown, more is offered; once all 45 are shown,
        // or 200 rows are reached, it isn't.
        HasMore = Candidates.Count < result.Total && Candidates.Count < MaxRows;
        SearchTotal = result.Total == 0 ? "" : $"{Candidates.Count} of {result.Total}";
        // When nothing matches, the note suggests the likeliest way to widen the search. A chosen
        // model without "One course short" suggests the course filter first, then a search
        // narrowed by place suggests Anywhere.
        CandidatesNote = result.Total > 0 ? ""
            : Model?.TypeName is not null && !Trainable
                ? $"No pilot here is rated on the {Model.Name}. Tick \"One course short\" to see those who could be trained, or widen to Anywhere."
                : Where != "Anywhere" ? "No pilot for hire here. Widen the search to Anywhere." : "No pilot for hire matches.";
        // Redraws the map so the new candidates' airports appear beside the payroll.
        ShowMap();
    }

    /// <summary>
    /// Shows 500 until the first search reports the search's own radius.
    /// </summary>
    [ObservableProperty] private double _nearNm = 500;
    public string NearText => $"Within {NearNm:N0} nm of the aircraft";
    public string CopilotTip =>
        "Service: how passengers find a trip they fly with you. Systems: how much a flight wears the aircraft. "
        + $"Handling: a crew's touchdowns. The best (5) improves each by {_crewOptions.CopilotEffectPercent:0.#}%, the worst (1) costs as much; pay follows them.";

    /// <summary>
    /// Rules builds a new list on every read, so the duty and rate figures always follow the
    /// current options.
    /// </summary>
    public override RuleList HowItWorks => Rules;
    public RuleList Rules => new(
    [
        new("First officers", "Two-crew types need one rated on the type beside you; single-pilot types don't."),
        new("Monthly", "Paid each month in advance from the hire date."),
        new("Per flight", "A day rate for each day they fly."),
        new("Travel", "Pilots live in their home region and travel to the aircraft by airline at the company's cost."),
        new("Anywhere", "The Hire tab searches every region's pilots; one from another region can be moved to your aircraft when hired."),
        new(TrainingView, "A monthly pilot can take a type rating, multi-engine or a skill a step up. They fly nothing until the course ends; it always passes."),
        new("After a course", "Their pay holds for a while."),
        .. DutyRows(_crewOptions.Ai.Duty),
    ]);

    /// <summary>The AI crew's duty tests, per placed pilot.</summary>
    internal static IEnumerable<Rule> DutyRows(AiCrewDutyOptions d)
    {
        // Invariant culture keeps decimal points the same on every machine, and the :0 formats
        // round limits to whole hours. The first row shows the two-pilot and one-pilot flight
        // limits side by side.
        yield return new("Duty", string.Create(CultureInfo.InvariantCulture, $"14 CFR 135.267. Two pilots fly " +
            $"{CrewDutyRules.FlightLimit(2, d):0} h a duty, one {CrewDutyRules.FlightLimit(1, d):0}; " +
            $"{d.MaxDutyHours:0} h on duty, then {d.MinRestHours:0} h of rest."));
        yield return new("Days off", string.Create(CultureInfo.InvariantCulture, $"{d.DayOffHours:0} h off in every {d.DayOffEveryDays:0} days. " +
            $"At most {d.QuarterHours:N0} h of flying a quarter, {d.TwoQuartersHours:N0} in two quarters, {d.YearHours:N0} a year."));

        // Without augmented duty, or with it turned off, the list ends after the two basic rows.
        if (d.Augmented is not { Enabled: true } a) yield break;
        yield return new("Relief pilots", string.Create(CultureInfo.InvariantCulture, $"14 CFR 135.269. A third pilot past {a.FromFlightHours:0} h of flying, " +
            $"a fourth past {a.FourPilotsFromFlightHours:0} h; past {CrewDutyRules.FlightLimit(a.MaxPilots, d):0} h, a fuel stop."));
        yield return new("Who relieves", "A captain rated on the type, from the roster or a quick hire.");
        yield return new("Augmented duty", string.Create(CultureInfo.InvariantCulture, $"Three pilots {CrewDutyRules.MaxDutyHours(3, d):0} h on duty, " +
            $"four {CrewDutyRules.MaxDutyHours(4, d):0}; then {a.RestAfterHours:0} h of rest."));
    }

    public override async Task OnNavigatedToAsync()
    {
        try
        {
            // Scenario 161.3: the aircraft flies from where it starts the day, so crew placed for it find those who could fly it.
            var companyRead = _companies.GetAsync();
            // Starts the company read, fleet needs, primary aircraft, regions and model infos
            // together. The fleet load is awaited before FillModels, because FillModels lists the
            // fleet's types from _fleetTypes first.
            var fleetNeedsLoad = LoadFleetNeedsAsync(companyRead);
            var primary = _logs.PrimaryAircraftAsync();
            // Regions and models load only once; on later visits these tasks stay null and the
            // lists already filled are reused.
            var regions = RegionChoices.Count == 0 ? _crew.RegionsAsync() : null;
            var infos = ModelChoices.Count == 0 && _pilotService is not null ? _pilotService.InfosAsync() : null;
            await fleetNeedsLoad;
            if (regions is not null)
                foreach (var r in await regions) RegionChoices.Add(new(r.Id, r.Name));
            if (infos is not null) FillModels(await infos);
            // With no company, the throw lands in the catch below, and the page shows why in
            // Status.
            var company = await companyRead ?? throw new InvalidOperationException("There's no company yet.");
            var aircraft = await primary;
            _at = aircraft?.LocationIcao ?? company.PilotLocationIcao ?? company.HomeBaseIcao;
            // While the player's arrival time is still ahead, their location doesn't count, so
            // they can't be offered a lift from there.
            _pilotAt = company.PilotArrivesUtc > AppClock.UtcNow ? null : company.PilotLocationIcao;
            // The payroll loads after _at is known, because ShowMap, called at the end of the
            // load, marks the aircraft at _at.
            await LoadHiredAsync();
            // A region is picked only the first time: the one nearest the aircraft, else the one
            // nearest the home base, else the first listed. Setting Region here starts no search
            // because _opened is still false.
            if (Region is null)
            {
                var id = await _crew.RegionNearAsync(_at) ?? await _crew.RegionNearAsync(company.HomeBaseIcao);
                Region = RegionChoices.FirstOrDefault(r => r.Id == id) ?? RegionChoices.FirstOrDefault();
            }
            _opened = true;
            await LoadTrainingsAsync();
            // Only the Hire tab searches on arrival; the other tabs just redraw the map.
            if (IsHire) await SearchAsync();
            else ShowMap();
        }
        catch (Exception ex)
        { _logger.LogError(ex, "Loading crew failed"); Status = $"Couldn't load crew: {ex.Message}"; }
    }

    /// <summary>The model filter: any model, then the fleet's types, then every other flyable type.</summary>
    private void FillModels(IReadOnlyDictionary<string, AircraftRatingInfo> infos)
    {
        // The first entry has no type name, which makes it "Any model". Selecting it at the end
        // raises OnModelChanged, which searches only once the page is opened.
        ModelChoices.Clear();
        ModelChoices.Add(new ModelChoice(null, "Any model"));
        // The fleet's types are listed even when the infos don't know them and are ordered by type
        // name. Every other type must be flyable and is ordered by its label.
        foreach (var type in _fleetTypes.Order(StringComparer.Ordinal))
            ModelChoices.Add(new ModelChoice(type, AircraftLabels.Name(type)));
        foreach (var info in infos.Values
                     .Where(i => SimModels.IsFlyable(i.Sim) && !_fleetTypes.Contains(i.TypeName))
                     .OrderBy(i => AircraftLabels.Name(i.TypeName), StringComparer.Ordinal))
            ModelChoices.Add(new ModelChoice(info.TypeName, AircraftLabels.Name(info.TypeName)));
        Model = ModelChoices[0];
    }

    /// <summary>Every row that draws the markets (scenario 139.10): the search's pilots and how the payroll splits, on the map.</summary>
    private async void ShowMap()
    {
        // ShowMap is async void, so nothing awaits it; every failure is caught here and only
        // logged, leaving the previous map in place.
        try
        {
            // Gathers distinct airports, with candidates included only on the Hire tab. Empty
            // codes, such as a null _at, are left out.
            var keep = new List<string>();
            foreach (var icao in Hired.Select(h => h.Icao)
                                      .Concat(IsHire ? Candidates.Select(c => c.Icao) : Enumerable.Empty<string>())
                                      .Append(_at ?? ""))
                if (icao.Length > 0 && !keep.Contains(icao)) keep.Add(icao);
            // Positions are refetched only when an airport isn't cached yet. The fetch then
            // replaces the cache with just the airports currently shown.
            if (keep.Any(p => !_positions.ContainsKey(p)))
                _positions = await _board.PositionsAsync(keep);
            // Payroll places are marked as the company's own (true) and candidates aren't; the
            // aircraft is marked at _at.
            Earth = EarthLayers.View(MapScenes.Places(
                (IsHire ? Candidates.Select(c => new MapPlace(c.Icao, $"{c.Name} · {c.Ratings} · {c.PayShort}", false)) : Enumerable.Empty<MapPlace>())
                    .Concat(Hired.Select(h => new MapPlace(h.Icao, $"{h.Name} (yours) · {h.Ratings}", true))),
                _positions, _at, "Your aircraft"));
        }
        catch (Exception ex) { _logger.LogWarning(ex, "The crew map failed"); }
    }

    /// <summary>
    /// Takes the company read as a task so the fleet can load alongside it. The company is awaited
    /// only when the sandbox question comes up.
    /// </summary>
    private async Task LoadFleetNeedsAsync(Task<Company?> company)
    {
        // Aircraft with no type can't be placed on a model or judged for crew, so they are dropped
        // before anything is counted.
        var fleet = (await _fleetService.FleetAsync())
            .Select(f => f.Aircraft).Where(a => a.Type is not null).ToList();
        _fleetTypes = fleet.Select(a => a.Type!.JetCardName).ToHashSet();
        var twoCrew = fleet.Where(a => CrewRules.NeedsFirstOfficer(a.Type!)).ToList();
        var sandbox = (await company)?.IsSandbox == true;
        // The messages are checked in order: no aircraft at all, a sandbox with two-crew types, a
        // fleet that is all single-pilot, then one or several aircraft that need first officers.
        FleetNeeds = fleet.Count == 0 ? "No aircraft yet: hire once you know what you'll fly."
            : sandbox && twoCrew.Count > 0
                ? "Sandbox company: two-crew types fly without a hired first officer. Hire one if you'd like the company to have crew."
            : twoCrew.Count == 0 ? "Your fleet is single-pilot: you can fly it alone. Hire a captain to fly trips for you."
            : twoCrew.Count == 1 ? $"{twoCrew[0].Registration} needs a first officer rated on its type."
            : $"{NewsText.List(twoCrew.Select(a => a.Registration), 2)} need first officers rated on their types.";
    }

    private async Task LoadHiredAsync()
    {
        // The payroll and the tickets are read at once; TicketsAsync never throws, so a ticket
        // failure can't block the payroll.
        var hiredRead = _crew.HiredAsync();
        var ticketsRead = TicketsAsync();
        var hired = await hiredRead;
        var tickets = await ticketsRead;
        Hired.Clear();
        // Looking up a pilot with no tickets returns an empty sequence, so every card gets a list,
        // possibly empty.
        foreach (var v in hired) Hired.Add(Card(v, tickets[v.Pilot.Id].ToList()));
        HiredText = Hired.Count == 0 ? "No pilots hired. Find one on the Hire tab." : $"{Hired.Count} pilot{(Hired.Count == 1 ? "" : "s")} on the payroll.";
        HeaderCount = $"{Hired.Count} hired";
        // Keep the detail pane on the same pilot across a hire, card or card-button add (100.11): re-point it at the fresh row, or drop it.
        if (Picked is { } was) Picked = Hired.FirstOrDefault(h => h.Id == was.Id);
        // The roster and the map both read Hired, so they are rebuilt after it changes.
        FilterRoster();
        ShowMap();
    }

    /// <summary>The payroll's booked trips; a lookup that's down shows no tickets rather than no crew.</summary>
    private async Task<ILookup<Guid?, TravelTicket>> TicketsAsync()
    {
        // Keyed by the ticket's crew member; tickets with no crew member are never looked up by a
        // card.
        try { return (await _crew.TicketsAsync()).ToLookup(t => t.CrewMemberId); }
        catch (Exception ex)
        { _logger.LogWarning(ex, "The crew's tickets couldn't be read"); return Array.Empty<TravelTicket>().ToLookup(t => t.CrewMemberId); }
    }

    private CrewRow Card(CrewView v, IReadOnlyList<TravelTicket> tickets)
    {
        // Turns hours flown into a bar width. For example, 12 h against a 10 h limit clamps to
        // 100, and a limit of 0 gives 0 instead of dividing by zero.
        static double Percent(double flown, double limit)
            => limit <= 0 ? 0 : Math.Clamp(100.0 * flown / limit, 0, 100);

        var now = AppClock.UtcNow;
        var c = v.Pilot;
        // Pilots who are neither monthly nor per flight are day pilots, shown with the time their
        // quick hire ends.
        var contract = c.Contract switch { CrewContract.Monthly => $"monthly, next salary {c.NextPayUtc:MMM d}", CrewContract.PerFlight => "per flight", _ => $"day pilot until {CrewRules.QuickHireEndsUtc(c, _crewOptions):ddd HH:mm}Z" };
        var row = Row(v, contract, null);
        var duty = _crewOptions.Ai.Duty;
        var listed = duty.FlightHoursPer24;
        // Uses the last entry of the listed daily limits, so [8, 10] gives 10, and 10 also stands
        // in when the list is missing or empty.
        var dayLimit = listed is { Length: > 0 } ? listed[^1] : 10;
        var d = v.Duty;
        var pay = c.Contract switch { CrewContract.Monthly => $"{c.MonthlySalary.ToString("C0", Formats.Usd)}/mo", CrewContract.PerFlight => $"{c.DayRate.ToString("C0", Formats.Usd)}/day", _ => "paid for the day" };
        // The with-expression keeps Row's shared columns and fills in the payroll's own status,
        // meters and actions.
        return row with
        {
            Status = CrewStatusChips.Of(d?.State, v.CrewTrip is not null),
            HomeNote = (c.LocationIcao == c.HomeIcao ? "home" : $"home {c.HomeIcao}")
                       + (c.FormerName is { Length: > 0 } formerName ? $" · formerly {formerName}" : ""),
            DayMeter = Percent(d?.Last24Hours ?? 0, dayLimit), DayText = $"{d?.Last24Hours ?? 0:0.#}/{dayLimit:0} h",
            QuarterMeter = Percent(d?.QuarterHours ?? 0, duty.QuarterHours), QuarterText = $"{d?.QuarterHours ?? 0:0}/{duty.QuarterHours:0} h",
            YearMeter = Percent(d?.YearHours ?? 0, duty.YearHours), YearText = $"{d?.YearHours ?? 0:0}/{duty.YearHours:0} h",
            PayCell = pay,
            Details = new RuleList(new Rule?[]
            {
                new("Contract", contract),
                new("Where", c.LocationIcao == c.HomeIcao ? $"{c.LocationIcao}, home" : $"{c.LocationIcao}, home {c.HomeIcao}"),
                new("Now", d?.State ?? "Free"),
                new("Flown", $"{c.TotalHours:N1} h in all; {d?.Last24Hours ?? 0:0.#} h in 24 h, {d?.QuarterHours ?? 0:0.#} h this quarter, {d?.YearHours ?? 0:0.#} h this year"),
                new("Flies", row.FliesAll?.Replace(Environment.NewLine, ", ") ?? "Nothing the fleet has yet"),
                v.CrewTrip is { } trip ? new Rule("Crew trip", trip) : null,
                c.FormerName is { Length: > 0 } former ? new Rule("Formerly", former) : null,
            }.OfType<Rule>()),
            // The salary and release read off the row; training and promotion only apply under contract.
            IsMonthly = c.Contract == CrewContract.Monthly,
            CanTrain = c.Contract == CrewContract.Monthly && _crewOptions.Training.Enabled,
            Ticket = tickets.Where(t => TravelTickets.Stage(t, now) is "Booked" or "Travelling")
                .OrderBy(t => t.SetsOffUtc).Select(t => TicketView.Of(t, now)).FirstOrDefault(),
            Tickets = tickets.Select(t => TicketView.Of(t, now)).ToList(),
            IsBusy = v.CrewTrip is not null || d?.State is { } state && !state.StartsWith("Free", StringComparison.Ordinal),
            // The actions the service takes: promotion short of a captain, home from elsewhere, a
            // send while on no crew trip, a stay bonus once they are leaving.
            CanPromote = c.Contract != CrewContract.QuickHire && (v.Role ?? c.Role) != CrewRole.Captain,
            CanSendHome = c.LocationIcao != c.HomeIcao,
            CanSendTo = v.CrewTrip is null,
            CanKeep = c.LeavesUtc is not null,
            Leaving = c.LeavesUtc is { } leaves ? $"leaving {leaves:d MMMM}" : "",
            Away = c.ArrivesUtc is { } back && back > now ? $"away {back:d MMMM}" : "",
        };
    }

    /// <summary>Both rates of a pay offer, spelled out.</summary>
    internal static string PayChoice(CrewPay pay)
        => $"{pay.Monthly.ToString("C0", Formats.Usd)}/month or {pay.DayRate.ToString("C0", Formats.Usd)}/day";

    /// <summary>Both rates of a pay offer, in short.</summary>
    internal static string PayBrief(CrewPay pay)
        => $"{pay.Monthly.ToString("C0", Formats.Usd)}/mo · {pay.DayRate.ToString("C0", Formats.Usd)}/day";

    // ---- hiring --------------------------------------------------------------

    public IReadOnlyList<string> HireRoles { get; } = ["First officer", "Captain"];
    [ObservableProperty] private string _hireRole = "First officer";
    /// <summary>
    /// "First officer" hires for the Flying role, which the roster's role filter counts as a first
    /// officer.
    /// </summary>
    private CrewRole HireAs => HireRole == "Captain" ? CrewRole.Captain : CrewRole.FirstOfficer;

    [RelayCommand] private Task HireMonthlyAsync(Guid id) => HireAsync(id, CrewContract.Monthly);
    [RelayCommand] private Task HirePerFlightAsync(Guid id) => HireAsync(id, CrewContract.PerFlight);

    private async Task HireAsync(Guid id, CrewContract contract)
    {
        // An id no longer among the candidates does nothing, for example after a newer search has
        // replaced the list.
        var row = Candidates.FirstOrDefault(c => c.Id == id);
        if (row is null) return;
        // A move needs both the Relocate box ticked and a candidate who can relocate; only a move
        // asks for confirmation.
        var move = Relocate && row.CanRelocate;
        if (move && !Dialogs.AppDialog.Confirm(
            $"Hire {row.Name} and move them to {row.RelocateTo}?\n\n"
            + $"The move costs {row.RelocationUsd.ToString("C0", Formats.Usd)}"
            + (contract == CrewContract.Monthly ? $", besides the first month's {(HireAs == CrewRole.Captain ? row.CaptainPay : row.FoPay).Split(' ')[0]}." : "."),
            "Hire and move", "Not now"))
            return;
        await RunAsync("Hiring", async () =>
        {
            // An empty problem list means the hire went through; otherwise the problems become the
            // status line.
            var problems = await _crew.HireAsync(id, contract, role: HireAs, relocate: move);
            Status = problems.Count == 0
                ? $"Hired {row.Name} as {HireRole.ToLowerInvariant()} ({(contract == CrewContract.Monthly ? "monthly" : "per flight")}){(move ? ", moving to " + row.RelocateTo : "")}."
                : string.Join(" ", problems);
            if (problems.Count == 0) _toasts.Show($"Hired {row.Name}", contract == CrewContract.Monthly
                ? "On a monthly salary." : "Paid per flight.", action: "Open");
            // Both lists reload after any attempt, successful or not, so the candidates and the
            // payroll show the result.
            await SearchAsync();
            await LoadHiredAsync();
        });
    }

    [RelayCommand] private async Task ReleaseAsync(Guid id)
    {
        var row = Hired.FirstOrDefault(c => c.Id == id);
        // Only a confirmed release goes ahead; an id that isn't on the payroll does nothing.
        if (row is null || !Dialogs.AppDialog.Confirm($"Release {row.Name}?\n\nA monthly salary already paid isn't refunded.", "Release")) return;
        await RunAsync("Releasing the pilot", async () =>
        {
            var problems = await _crew.ReleaseAsync(id);
            Status = problems.Count == 0 ? $"Released {row.Name}." : string.Join(" ", problems);
            if (problems.Count == 0) _toasts.Show($"Released {row.Name}", action: "Open");
            await LoadHiredAsync();
        });
    }

    /// <summary>Pays the stay bonus into their balance and keeps them from moving on (scenario 28.3).</summary>
    [RelayCommand] private async Task KeepAsync(Guid id)
    {
        var row = Hired.FirstOrDefault(c => c.Id == id);
        if (row is null || !Dialogs.AppDialog.Confirm(
                $"Keep {row.Name}?\n\nA stay bonus, a share of a year's pay, is charged once, and they stay.",
                "Keep them", "Not now"))
            return;
        await RunAsync("Keeping the pilot", async () =>
        {
            // The bonus is charged by the service; this command only confirms, reports and reloads
            // the payroll.
            var problems = await _crew.KeepAsync(id);
            Status = problems.Count == 0 ? $"{row.Name} stays." : string.Join(" ", problems);
            await LoadHiredAsync();
        });
    }

    /// <summary>The person becomes a captain: monthly and at home, and they fly your trips (scenario 28.1).</summary>
    [RelayCommand] private async Task PromoteAsync(Guid id)
    {
        var row = Hired.FirstOrDefault(c => c.Id == id);
        if (row is null || !Dialogs.AppDialog.Confirm(
                $"Make {row.Name} a captain?\n\nThey'll fly your trips as a crew, at a captain's pay from their next month.",
                "Make captain"))
            return;
        await RunAsync("Making the pilot a captain", async () =>
        {
            // The change of role and pay is made by the service; the reload then shows the new
            // role on the card.
            var problems = await _crew.PromoteAsync(id);
            Status = problems.Count == 0 ? $"{row.Name} is a captain now." : string.Join(" ", problems);
            await LoadHiredAsync();
        });
    }

    [RelayCommand] private async Task SendHomeAsync(Guid id)
    {
        var row = Hired.FirstOrDefault(c => c.Id == id);
        if (row is null) return;
        await RunAsync("Sending the pilot home", async () =>
        {
            // Confirm first (scenario 110.11): name where they'd go and what it costs before the charge.
            var home = (await _crew.HiredAsync()).FirstOrDefault(v => v.Pilot.Id == id)?.Pilot.HomeIcao;
            if (home is not null)
            {
                var quote = await _crew.QuoteSendToAsync(id, home);
                // A failed quote stops here with its problems, before the dialog and before any
                // charge.
                if (!quote.Ok) { Status = string.Join(" ", quote.Problems); return; }
                if (!Dialogs.AppDialog.Confirm($"Send {row.Name} home to {home}?\n\n{quote.Summary}", "Send home", "Not now"))
                    return;
            }
            // A non-null answer is shown as it stands; null means success and shows the on-the-way
            // line.
            Status = await _crew.SendHomeAsync(id) ?? $"{row.Name} is on the way home.";
            await LoadHiredAsync();
        });
    }

    // ---- the lift-along partner (scenario 162.12) ----------------------------

    public ObservableCollection<LiftRow> SendLifts { get; } = [];
    public bool LiftsOffered => _crewOptions.Lifts.Enabled;

    // ---- riding along (scenario 163) -----------------------------------------

    public ObservableCollection<RiderChoice> LiftAlong { get; } = [];
    /// <summary>
    /// Offered when lifts are enabled and someone could ride along, whether a pilot or the player.
    /// CanLiftPlayer's attribute and FillLiftAlong both raise it.
    /// </summary>
    public bool HasLiftAlong => LiftsOffered && (LiftAlong.Count > 0 || CanLiftPlayer);

    private void FillLiftAlong(CrewRow row)
    {
        // Unsubscribes the old choices before they are cleared, so a discarded choice can no
        // longer trigger a reprice.
        foreach (var c in LiftAlong) c.PropertyChanged -= OnLiftAlongChanged;
        LiftAlong.Clear();
        CanLiftPlayer = false; LiftPlayer = false;
        if (LiftsOffered)
        {
            // Only other payroll pilots at the same airport who can be sent are offered, and each
            // starts out riding.
            foreach (var c in Hired.Where(h => h.Id != row.Id && h.Icao == row.Icao && h.CanSendTo))
            {
                var choice = new RiderChoice(c.Id, c.Name, c.Icao, there: false, riding: true);
                choice.PropertyChanged += OnLiftAlongChanged;
                LiftAlong.Add(choice);
            }
            // The player can ride only when they have arrived at the sent pilot's airport.
            CanLiftPlayer = _pilotAt == row.Icao;
        }
        OnPropertyChanged(nameof(HasLiftAlong));
    }

    /// <summary>
    /// Only a change to IsRiding reprices the lifts; other property changes are ignored.
    /// </summary>
    private void OnLiftAlongChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    { if (e.PropertyName == nameof(RiderChoice.IsRiding)) RequoteLifts(); }

    /// <summary>The lifters' column answers to who's along; any quote already shown reprices (163.B).</summary>
    private void RequoteLifts()
    {
        // Reprices only while a send is open and a quote or note is already showing; otherwise
        // CheckSendToAsync makes the first quote.
        if (SendingId is not { } id || (SendLifts.Count == 0 && LiftNote.Length == 0)) return;
        _ = QuoteLiftsAsync(id, SendToIcao);
    }

    /// <summary>Who flies together this move, and whether the player is aboard.</summary>
    private (List<Guid> Ids, bool Player) Lifted(Guid id)
    {
        // The sent pilot always comes first, then the riders. The player counts only when ticked
        // and still allowed.
        var ids = new List<Guid> { id };
        ids.AddRange(LiftAlong.Where(c => c.IsRiding).Select(c => c.CrewId));
        return (ids, LiftPlayer && CanLiftPlayer);
    }

    /// <summary>The lifters' column (162.38): the two ways up, priced for the selection (163.12).</summary>
    private async Task QuoteLiftsAsync(Guid id, string to)
    {
        // Works like the search counter: the column is cleared now, and an answer is applied only
        // if no later quote started meanwhile.
        var version = ++_liftVersion;
        SendLifts.Clear();
        LiftNote = "";
        // With lifts disabled or no destination typed, the column stays empty with no note.
        if (!_crewOptions.Lifts.Enabled || to.Trim().Length == 0) return;
        try
        {
            var (ids, player) = Lifted(id);
            var quote = await _crew.QuoteLiftAsync(ids, player, to);
            if (version != _liftVersion) return; // A later move's quote is asking meanwhile (162.37).
            var who = Hired.FirstOrDefault(h => h.Id == id)?.Name ?? "";
            // For example, two riding pilots plus the player read as "Name and 3 more".
            var along = ids.Count - 1 + (player ? 1 : 0);
            if (along > 0) who = $"{who} and {along} more";
            foreach (var option in quote.Options)
                SendLifts.Add(LiftRow.Of(option, quote, who));
            // With options, the note introduces them; with none, the quote's problems explain why.
            LiftNote = quote.Options.Count > 0 ? "Or an operator flies them there:" : string.Join(" ", quote.Problems);
        }
        catch (Exception ex) { _logger.LogWarning(ex, "The operators' lifts couldn't be quoted"); }
    }

    [RelayCommand] private async Task BookLiftAsync(LiftRow row)
    {
        if (row is null || SendingId is not { } id) return;
        var (ids, player) = Lifted(id);
        // Lists the names found on the payroll, skips blanks, and adds "you" when the player rides
        // along.
        var who = string.Join(", ", ids.Select(i => Hired.FirstOrDefault(h => h.Id == i)?.Name ?? "").Where(n => n.Length > 0)
            .Concat(player ? new[] { "you" } : []));
        if (!Dialogs.AppDialog.Confirm(
                $"Book {row.Operator} to fly {who} to {SendToIcao.Trim().ToUpperInvariant()}?\n\n{row.Aircraft}, {row.When}, {row.Price}.",
                "Book the operator", "Not now"))
            return;
        await RunAsync("Booking the operator", async () =>
        {
            var problems = await _crew.BookLiftAsync(ids, player, SendToIcao, row.AircraftId);
            Status = problems.Count == 0
                ? $"{row.Operator} flies {who} to {SendToIcao.Trim().ToUpperInvariant()}, {row.When}."
                : string.Join(" ", problems);
            if (problems.Count == 0)
            {
                _toasts.Show($"{SendingName} goes with {row.Operator}", $"{row.Aircraft}, {row.When}.", action: "Open");
                // A booked lift closes the send form, just as a confirmed airline ticket does.
                SendingId = null; SendQuote = ""; CanConfirmSend = false; SendTicket = null; SendLifts.Clear();
            }
            await LoadHiredAsync();
        });
    }

    /// <summary>Send to somewhere (scenario 89): name the airport, see the ticket and what it costs, then confirm; the travel is recorded with its cost.</summary>
    [ObservableProperty] private Guid? _sendingId;
    [ObservableProperty] private string _sendingName = "";
    [ObservableProperty] private string _sendToIcao = "";
    [ObservableProperty] private string _sendQuote = "";
    [ObservableProperty] private TicketView? _sendTicket;
    [ObservableProperty] private bool _canConfirmSend;
    [ObservableProperty] private string _liftNote = "";
    private IReadOnlyDictionary<string, (double Latitude, double Longitude)> _positions =
        new Dictionary<string, (double, double)>();
    /// <summary>
    /// SendingId alone decides whether the send form is open; OnSendingIdChanged raises this.
    /// </summary>
    public bool IsSending => SendingId is not null;

    [RelayCommand] private void BeginSendTo(Guid id)
    {
        var row = Hired.FirstOrDefault(c => c.Id == id);
        if (row is null) return;
        // The destination starts as the aircraft's airport, unless the pilot is already there, in
        // which case it is left blank to type.
        SendingId = id; SendingName = row.Name; SendToIcao = _at is { } at && at != row.Icao ? at : "";
        SendQuote = ""; CanConfirmSend = false;
        ++_liftVersion; SendLifts.Clear(); LiftNote = "";
        // Rebuilds the riders for this pilot, so choices from an earlier send don't carry over.
        FillLiftAlong(row);
        // The send form lives on the roster tab, so sending from elsewhere switches there.
        Mode = RosterView;
    }

    [RelayCommand] private void CancelSendTo()
    {
        SendingId = null; SendQuote = ""; CanConfirmSend = false; SendTicket = null;
        ++_liftVersion; SendLifts.Clear(); LiftNote = "";
    }

    [RelayCommand]
    private async Task CheckSendToAsync()
    {
        if (SendingId is not { } id) return;
        await RunAsync("Pricing the airline ticket", async () =>
        {
            // The airline quote is a preview: it sets what the confirm step may use, and nothing
            // is charged.
            var quote = await _crew.QuoteSendToAsync(id, SendToIcao);
            SendQuote = quote.Ok ? quote.Summary : string.Join(" ", quote.Problems);
            CanConfirmSend = quote.Ok;
            SendTicket = quote.Ok ? TicketView.Preview(
                quote.Name, quote.FromIcao, quote.ToIcao, quote.SetsOffUtc, quote.ArrivesUtc,
                quote.Usd, TicketKind.Airline, "", false) : null;
            // The operator lifts are priced for the same destination in the same step, so both
            // ways of getting there show together.
            await QuoteLiftsAsync(id, SendToIcao);
        });
    }

    [RelayCommand]
    private async Task ConfirmSendToAsync()
    {
        // OnSendToIcaoChanged clears CanConfirmSend, so editing the destination after a check
        // needs a new check before confirming.
        if (SendingId is not { } id || !CanConfirmSend) return;
        await RunAsync("Sending the pilot", async () =>
        {
            var quote = await _crew.SendToAsync(id, SendToIcao);
            Status = quote.Ok ? quote.Summary : string.Join(" ", quote.Problems);
            if (quote.Ok)
            {
                _toasts.Show($"{quote.Name} is on the way to {quote.ToIcao}", quote.Summary, action: "Open");
                SendingId = null; SendQuote = ""; CanConfirmSend = false; SendTicket = null;
            }
            await LoadHiredAsync();
        });
    }

    /// <summary>Runs a crew action, reporting a failure.</summary>
    private async Task RunAsync(string what, Func<Task> action)
    {
        // Actions never throw past here; the failure is logged with its label and shown as, for
        // example, "Hiring failed: …".
        try { await action(); }
        catch (Exception ex) { _logger.LogError(ex, "{What} failed", what); Status = $"{what} failed: {ex.Message}"; }
    }

    // ---- training (scenario 143.9) -------------------------------------------

    /// <summary>You send your own: the course names a type, so only a monthly pilot's rating can be raised.</summary>
    public bool IsTraining => Mode == TrainingView;
    public bool TrainingOffered => _crewOptions.Training.Enabled;
    public ObservableCollection<TrainingRow> Trainings { get; } = [];
    public ObservableCollection<CourseRow> CourseOffers { get; } = [];
    public ObservableCollection<CrewRow> Trainees { get; } = [];
    [ObservableProperty] private CrewRow? _trainPilot;
    [ObservableProperty] private string _trainingNote = "";

    private async Task LoadTrainingsAsync()
    {
        IReadOnlyList<CrewTraining> all;
        // A failed read shows no courses instead of stopping the page load.
        try { all = await _crew.TrainingsAsync(); }
        catch (Exception ex) { _logger.LogWarning(ex, "The crew's courses couldn't be read"); all = []; }
        var now = AppClock.UtcNow;
        Trainings.Clear();
        foreach (var t in all)
        {
            // At least one day, so a course that starts and ends the same day doesn't divide by
            // zero.
            var days = Math.Max(1, (t.EndsUtc - t.StartsUtc).TotalDays);
            // A course still running shows its day number, capped at the last day. For example,
            // 2.3 days into a 5-day course reads "Day 3 of 5".
            var (phase, tone) = t.Status switch
            {
                CrewTrainingStatus.Done => ("Done", "Good"),
                CrewTrainingStatus.Cancelled => ("Cancelled", "Muted"),
                _ when now < t.StartsUtc => ("Flying there", "Accent"),
                _ => ($"Day {Math.Min(days, Math.Floor((now - t.StartsUtc).TotalDays) + 1):0} of {days:0}", "Info"),
            };
            // The same course is 46% done (2.3 of 5 days). A passed course is full, while a
            // cancelled course, or one not yet started, is empty.
            var percent = t.Status == CrewTrainingStatus.Done ? 100
                : t.Status == CrewTrainingStatus.Cancelled || now < t.StartsUtc ? 0
                : Math.Clamp(100 * (now - t.StartsUtc).TotalDays / days, 0, 100);
            Trainings.Add(new(t.Id, t.CrewMemberId, t.PilotName, t.Name, t.SchoolName, t.AirportIcao, phase,
                t.EndsUtc.ToString("ddd dd MMM HH:mm", CultureInfo.InvariantCulture) + "Z", percent,
                CanCancel: t.Status == CrewTrainingStatus.Booked && now < t.StartsUtc,
                new Chip(phase, tone, "", "")));
        }
        // The picked trainee is kept across the reload if they are still eligible; otherwise the
        // first trainee is picked.
        var keep = TrainPilot?.Id;
        Trainees.Clear();
        // Trainees are the payroll rows that can be trained: monthly, with training on.
        foreach (var h in Hired.Where(h => h.CanTrain)) Trainees.Add(h);
        TrainPilot = Trainees.FirstOrDefault(t => t.Id == keep) ?? Trainees.FirstOrDefault();
        // The note is set here only when there is nobody to train; otherwise the course quote that
        // follows sets it.
        if (Trainees.Count == 0)
            TrainingNote = Hired.Count == 0
                ? "Hire a pilot first: the Hire tab."
                : "Only pilots on a monthly contract can be trained.";
    }

    private async Task QuoteCoursesSafelyAsync()
    {
        // Started from the picked-pilot change without being awaited, so failures are caught here
        // and shown in the training note.
        try { await QuoteCoursesAsync(); }
        catch (Exception ex)
        { _logger.LogError(ex, "Quoting the courses failed"); TrainingNote = $"Couldn't read the courses: {ex.Message}"; }
    }

    /// <summary>The courses the picked pilot could take, each at its first school, with the fee and the trip there.</summary>
    private async Task QuoteCoursesAsync()
    {
        CourseOffers.Clear();
        if (TrainPilot is not { } pilot) return;
        var quote = await _crew.QuoteTrainingAsync(pilot.Id);
        // If another pilot was picked while this quote was out, the late answer is dropped.
        if (TrainPilot?.Id != pilot.Id) return;
        TrainingNote = quote.Ok
            ? quote.Courses.Count == 0 ? $"{pilot.Name} has nothing left to learn here." : ""
            : string.Join(" ", quote.Problems);
        foreach (var offer in quote.Courses)
        {
            // Each course is offered at its first listed school.
            var school = offer.Schools[0];
            // For example, a course that opens three types, one of them in the fleet, reads "Opens
            // your" plus that type; with none in the fleet it reads "3 types".
            var opens = offer.Course.Opens.Where(_fleetTypes.Contains).Select(AircraftLabels.Name).ToList();
            var typeCount = offer.Course.Opens.Count;
            var what = opens.Count > 0 ? "Opens your " + string.Join(", ", opens)
                : typeCount > 0 ? $"{typeCount} type{(typeCount == 1 ? "" : "s")}" : "";
            // The trip line shows the ticket and nights, or just the nights with no fare, or
            // "there already" when neither costs anything.
            var travel = school.TicketUsd > 0
                ? $"{school.TicketUsd.ToString("C0", Formats.Usd)} ticket · {school.Nights} nights {school.NightsUsd.ToString("C0", Formats.Usd)}"
                : school.Nights > 0 ? $"{school.Nights} nights {school.NightsUsd.ToString("C0", Formats.Usd)}" : "there already";
            // The last flag marks courses that open a type the fleet flies.
            CourseOffers.Add(new CourseRow(offer.Course.Code, offer.Course.Name, what,
                offer.Course.FeeUsd.ToString("C0", Formats.Usd), $"{offer.Course.Days} days",
                school.Name, school.SchoolId, school.AirportIcao, travel,
                school.TotalUsd.ToString("C0", Formats.Usd), opens.Count > 0));
        }
    }

    /// <summary>Picking a pilot quotes what they'd learn and where (scenario 161.9): the quote is a preview, then the booking confirms.</summary>
    partial void OnTrainPilotChanged(CrewRow? value) => _ = QuoteCoursesSafelyAsync();
    partial void OnModeChanged(string value)
    {
        // The picked pilot's pane belongs to the roster, so leaving the roster drops it.
        if (value != RosterView) Picked = null;
        OnPropertyChanged(nameof(IsRoster));
        OnPropertyChanged(nameof(IsHire));
        OnPropertyChanged(nameof(IsTraining));
        ShowMap();
        // Entering Hire searches only if the list is empty, so coming back keeps the earlier
        // results and their pages.
        if (value == HireView && Candidates.Count == 0 && _opened) _ = SearchSafelyAsync();
        if (value == TrainingView && _opened) _ = LoadTrainingsAsync();
    }
    partial void OnSortChanged(string value) => _ = SearchSafelyAsync();
    /// <summary>
    /// The region only matters in a region search, so changing it re-searches only then.
    /// </summary>
    partial void OnRegionChanged(BoardRegionChoice? value) { if (IsRegionSearch) _ = SearchSafelyAsync(); }
    partial void OnRosterRoleChanged(string value) => FilterRoster();
    partial void OnRosterStatusChanged(string value) => FilterRoster();
    partial void OnWhereChanged(string value) { OnPropertyChanged(nameof(IsRegionSearch)); _ = SearchSafelyAsync(); }
    partial void OnModelChanged(ModelChoice? value) { OnPropertyChanged(nameof(HasModel)); _ = SearchSafelyAsync(); }
    partial void OnTrainableChanged(bool value) => _ = SearchSafelyAsync();
    partial void OnNearNmChanged(double value) => OnPropertyChanged(nameof(NearText));
    /// <summary>
    /// The role goes with every query, but changing it re-searches only under "Cheapest first".
    /// </summary>
    partial void OnHireRoleChanged(string value) { if (Sort == "Cheapest first") _ = SearchSafelyAsync(); }
    partial void OnSendingIdChanged(Guid? value) => OnPropertyChanged(nameof(IsSending));
    /// <summary>
    /// Any edit to the destination voids the earlier quote and its confirm, so a stale price can't
    /// be booked.
    /// </summary>
    partial void OnSendToIcaoChanged(string value)
    {
        SendQuote = ""; CanConfirmSend = false; SendTicket = null;
        ++_liftVersion; SendLifts.Clear(); LiftNote = "";
    }

    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasLiftAlong))]
    private bool _canLiftPlayer;
    [ObservableProperty] private bool _liftPlayer;
    /// <summary>
    /// Numbers the lift quotes in the same way _searchLoad numbers the searches.
    /// </summary>
    private int _liftVersion;

    partial void OnLiftPlayerChanged(bool value) => RequoteLifts();

    [RelayCommand] private void Train(Guid id)
    {
        Mode = TrainingView;
        // An id that isn't a trainee keeps the current pick, and the note then says why.
        TrainPilot = Trainees.FirstOrDefault(t => t.Id == id) ?? TrainPilot;
        if (TrainPilot?.Id != id)
            TrainingNote = "Only pilots on a monthly contract can be trained: contract and agency pilots bring their own ratings.";
    }

    [RelayCommand] private async Task BookCourseAsync(CourseRow row)
    {
        if (row is null || TrainPilot is not { } pilot) return;
        if (!Dialogs.AppDialog.Confirm(
                $"Send {pilot.Name} on the {row.Name} at {row.School} ({row.Icao})?\n\nCourse {row.Fee}, {row.Days}; {row.Travel}. About {row.Total} in all.\n"
                + "They fly nothing until it ends. It always passes; their pay stays as it is for a while after.",
                "Book the course", "Not now"))
            return;
        await RunAsync("Booking the course", async () =>
        {
            // The picked pilot and the chosen course and school go to the service; an empty
            // problem list means booked.
            var problems = await _crew.BookTrainingAsync(pilot.Id, row.Code, row.SchoolId);
            Status = problems.Count == 0
                ? $"{pilot.Name} is booked on the {row.Name} at {row.School}."
                : string.Join(" ", problems);
            if (problems.Count == 0) _toasts.Show($"{pilot.Name} is off to {row.Icao}", $"{row.Name}, {row.Days}.", action: "Open");
            // In this order because LoadTrainingsAsync rebuilds Trainees from the fresh payroll,
            // and the course quote then reads the pilot's state after the booking.
            await LoadHiredAsync();
            await LoadTrainingsAsync();
            await QuoteCoursesAsync();
        });
    }

    [RelayCommand] private async Task CancelCourseAsync(Guid id)
    {
        var row = Trainings.FirstOrDefault(t => t.Id == id);
        // The refund is 100 minus the kept share; keeping 25% gives back 75% of the fee.
        if (row is null || !Dialogs.AppDialog.Confirm(
                $"Cancel {row.Pilot}'s {row.Course}?\n\n{100 - _crewOptions.Training.CancelKeepPercent:0}% of the fee comes back; the ticket is spent.",
                "Cancel the course", "Keep it"))
            return;
        await RunAsync("Cancelling the course", async () =>
        {
            var problems = await _crew.CancelTrainingAsync(id);
            Status = problems.Count == 0 ? $"{row.Pilot}'s course is cancelled." : string.Join(" ", problems);
            await LoadHiredAsync();
            await LoadTrainingsAsync();
        });
    }
}
