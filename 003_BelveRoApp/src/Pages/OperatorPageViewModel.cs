/*
 * Serves the operators page: a region list of computer-run charter operators and, once one is
 * chosen by its id, that operator's page. LoadAsync is the single entry point; it bumps a load
 * counter, reads either one profile or the region, and every async part compares its captured
 * counter to the current one before writing, so a slow read for an earlier choice never overwrites
 * a newer one. An operator's page is filled in stages: the profile first, then the earth, bids,
 * purchase sheet and answers in parallel, each catching its own failures. While the page is
 * visited and someone is engaged at the screen, a dispatcher timer rereads live flights and
 * redraws the globe, reloading the profile only when this operator's set of airborne trips
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Domain;
using BelveRo.Core.Operators;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// The NPC charter operators. A list, and one operator's page: who it is and what it
/// flies like, its aircraft and the bases it works from, where it is flying right now,
/// and the jobs it wins, loses and banks.
/// </summary>
public sealed partial class OperatorPageViewModel(
    IOperatorService operators, Navigator navigator, ILogger<OperatorPageViewModel> logger,
    // Bidding for its jobs. Optional: the page runs without it.
    IUndercutService? undercut = null,
    // The live flights, and the places and names they are drawn against.
    ICharterBoardService? board = null,
    // Buying the company, when it is for sale. Optional.
    IAcquisitionService? acquisitions = null,
    // Its answers to the player. Optional.
    IOperatorReactionService? reactions = null) : PageViewModel
{
    private readonly IOperatorService _operators = operators;
    private readonly Navigator _navigator = navigator;
    private readonly ILogger<OperatorPageViewModel> _logger = logger;
    private readonly IUndercutService? _undercut = undercut;
    private readonly ICharterBoardService? _board = board;
    private readonly IAcquisitionService? _acquisitions = acquisitions;
    private readonly IOperatorReactionService? _reactions = reactions;

    /// <summary>
    /// Every number on the page is formatted with the invariant culture, so separators and signs do
    /// not follow the user's locale.
    /// </summary>
    private static readonly CultureInfo Us = CultureInfo.InvariantCulture;
    /// <summary>
    /// The live sky rereads flights every 15 seconds while the timer runs.
    /// </summary>
    private static readonly TimeSpan LiveEvery = TimeSpan.FromSeconds(15);

    /// <summary>
    /// A name handed over by OpenView before arrival; OnNavigatedToAsync moves it into _current and
    /// clears it.
    /// </summary>
    private string? _pending;
    /// <summary>
    /// The id or name of the operator being shown; null means the region list.
    /// </summary>
    private string? _current;
    /// <summary>
    /// Generation counter for LoadAsync: each load takes the next value, and results from a read
    /// whose captured value no longer matches are dropped.
    /// </summary>
    private int _load;

    /// <summary>
    /// What the globe was last drawn from, kept so a room change or a live tick can redraw without
    /// reading everything again; null when no operator sky is shown.
    /// </summary>
    private (OperatorProfile P, IReadOnlyList<AirborneFlight> Flights,
        IReadOnlyDictionary<string, (double, double)> Places, IReadOnlyDictionary<string, string> Names)? _drawn;
    private System.Windows.Threading.DispatcherTimer? _liveTimer;
    /// <summary>
    /// True between arriving and leaving; StartLive and OnPresence do nothing while it is false, so
    /// the timer cannot restart on a page that is not visited.
    /// </summary>
    private bool _visiting;
    /// <summary>
    /// Trip ids of this operator's airborne flights at the last draw; a live tick compares against
    /// it to decide whether the profile must be read again.
    /// </summary>
    private HashSet<Guid> _liveMine = [];
    /// <summary>
    /// Sequence for live ticks: overlapping ticks each take the next value, and only the latest one
    /// may write its result.
    /// </summary>
    private int _liveSeq;

    public override string Title => "Operators";
    public override string Section => "Company";
    public override bool QuietWhenReadOnly => true;
    public override string Icon => "IconAccountGroup";
    public override string Subtitle => "The NPC operators you fly against";
    public override string Placeholder => "";

    // No search: an operator is reached by its name.
    public override void OpenView(string view)
    {
        // Blank or whitespace-only names are ignored, leaving any earlier pending name in place.
        if (view.Trim().Length > 0) _pending = view.Trim();
    }

    // A name handed over before arriving opens that operator.
    public override Task OnNavigatedToAsync()
    {
        _visiting = true;
        // Without a pending name, _current is kept, so returning to the page reopens the operator
        // last shown.
        if (_pending is { } pending) { _current = pending; _pending = null; }
        return LoadAsync();
    }

    // ---- The list ----

    public ObservableCollection<OperatorListRow> Region { get; } = [];

    // ---- The page ----

    [ObservableProperty] private bool _hasOperator;
    [ObservableProperty] private AcquisitionPanel? _buy;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _regionEmpty = "";

    [ObservableProperty] private string _name = "";
    [ObservableProperty] private string _about = "";
    public ObservableCollection<Chip> Tags { get; } = [];
    public ObservableCollection<Fact> Facts { get; } = [];

    public ObservableCollection<OperatorTypeRow> Types { get; } = [];
    public ObservableCollection<OperatorAircraftRow> Aircraft { get; } = [];
    public ObservableCollection<OperatorBaseRow> Bases { get; } = [];

    [ObservableProperty] private string _flyingEmpty = "";
    public ObservableCollection<OperatorLine> Flying { get; } = [];

    [ObservableProperty] private string _newsEmpty = "";
    public ObservableCollection<OperatorLine> News { get; } = [];

    [ObservableProperty] private string _ranksEmpty = "";
    public ObservableCollection<OperatorLine> Ranks { get; } = [];

    public ObservableCollection<Fact> History { get; } = [];

    [ObservableProperty] private string _tendersEmpty = "";
    public ObservableCollection<OperatorLine> Tenders { get; } = [];

    [ObservableProperty] private string _bookingsEmpty = "";
    public ObservableCollection<OperatorLine> Bookings { get; } = [];

    // Operators of the same name somewhere else.
    public ObservableCollection<OperatorListRow> SameName { get; } = [];
    [ObservableProperty] private bool _hasSameName;

    // ---- How it stands with you ----

    [ObservableProperty] private bool _hasStanding;
    public ObservableCollection<Chip> StandingTags { get; } = [];
    [ObservableProperty] private string _standingSince = "";
    [ObservableProperty] private string _standingScore = "";
    [ObservableProperty] private string _standingEmpty = "";
    // Where the printed score stands on the meter: ordinary terms, right of it the
    // partner's ground.
    [ObservableProperty] private System.Windows.GridLength _meterBefore = new(1, System.Windows.GridUnitType.Star);
    [ObservableProperty] private System.Windows.GridLength _meterAfter = new(1, System.Windows.GridUnitType.Star);
    [ObservableProperty] private string _standingBands = "";
    public ObservableCollection<string> StandingEffects { get; } = [];
    public ObservableCollection<OperatorLine> StandingRecord { get; } = [];

    private void ShowStanding(OperatorStandingCard? standing, DateTime now)
    {
        StandingEffects.Clear();
        StandingTags.Clear();
        StandingRecord.Clear();
        HasStanding = standing is not null;
        if (standing is null) return;

        // Anything other than Partner or Rival gets the neutral chip, so the standing section
        // always shows exactly one tag.
        StandingTags.Add(StandingChip(standing.Standing)
            ?? new Chip("Neutral", "Muted", "", "Ordinary terms: no record either way"));
        StandingSince = standing.SinceUtc is { } since ? "Since " + Dates.Short(since, now) : "";
        // The format prints a sign on positive scores only: 40 gives "+40 of ±100", -12 gives "-12
        // of ±100", 0 gives "0 of ±100".
        StandingScore = string.Create(Us, $"{standing.Score:+0;-0;0} of ±100");
        // 100 both ways: the score is the bar's own percentage, with the two grounds
        // as the bar's sections. A sliver floor keeps a pole's section from vanishing.
        var share = Math.Clamp((standing.Score + 100.0) / 200.0, 0.0, 1.0);
        // Worked example: score 40 gives share (40 + 100) / 200 = 0.7, so 0.7 star before and 0.3
        // star after; score -100 gives share 0, and the floor turns the before section into 0.001
        // instead of zero.
        MeterBefore = new(Math.Max(share, 0.001), System.Windows.GridUnitType.Star);
        MeterAfter = new(Math.Max(1.0 - share, 0.001), System.Windows.GridUnitType.Star);
        // PartnerAt is printed with a forced plus sign, RivalAt as it stands, so 60 and -40 read
        // "A partner from +60, a rival from -40".
        StandingBands = string.Create(Us, $"A partner from {standing.PartnerAt:+0}, " +
                        $"a rival from {standing.RivalAt:0}");
        foreach (var effect in standing.Effects) StandingEffects.Add(effect);
        foreach (var row in standing.Record)
        {
            // The second text is the short date alone when there is no detail, or the date, a
            // middle dot and the detail.
            StandingRecord.Add(new OperatorLine(
                row.What,
                row.Detail.Length > 0 ? Dates.Short(row.AtUtc, now) + " · " + row.Detail
                    : Dates.Short(row.AtUtc, now),
                row.Points,
                row.Points.StartsWith('+') && !row.Points.StartsWith("+0", StringComparison.Ordinal) ? "Good"
                    : row.Points.StartsWith('-') ? "Bad" : "Muted"));
        }
        // The empty note is set from the record just built, so it clears as soon as one entry
        // exists.
        StandingEmpty = StandingRecord.Count == 0
            ? "No business with them yet: flying for them, renting from them and " +
              "handing them trips all count."
            : "";
    }

    // Partner and rival only: ordinary is what it is without such a chip.
    private static Chip? StandingChip(string standing) => standing switch
    {
        "Partner" => new Chip("Partner", "Good", "", "Its overflow first, a trade rate, and it leaves your clients alone"),
        "Rival" => new Chip("Rival", "Bad", "", "No overflow, a premium on its quotes, and it courts your clients"),
        _ => null,
    };

    // The jobs of theirs you could bid for, and the bids you have in against them. A
    // failure here never loses the page.
    public ObservableCollection<UndercutOfferRow> UndercutOffers { get; } = [];
    public ObservableCollection<UndercutPlayRow> UndercutPlays { get; } = [];
    [ObservableProperty] private bool _hasUndercut;
    [ObservableProperty] private string _undercutEmpty = "";

    private async Task LoadUndercutAsync(OperatorProfile p, int load)
    {
        UndercutOffers.Clear();
        UndercutPlays.Clear();
        HasUndercut = false;
        // A closed operator has no jobs to bid for, so the section stays hidden after being
        // cleared.
        if (_undercut is null || p.ClosedUtc is not null) return;
        try
        {
            var now = AppClock.UtcNow;
            // Both reads are started before either is awaited, so they run at the same time.
            var offersRead = _undercut.CandidatesAsync(null, p.Name);
            var playsRead = _undercut.PlaysAsync();
            Observe(playsRead);
            var offers = await offersRead;
            // A bid is matched by operator id, or by exact name when the bid carries no id.
            var plays = (await playsRead).Where(x => x.OperatorId == p.Id
                || (x.OperatorId is null && x.OperatorName == p.Name)).ToList();
            // Checked after both awaits, since the user may have opened another operator while the
            // reads were in flight.
            if (load != _load) return;   // another operator was picked meanwhile

            // Each row gets a refresh callback that reloads the whole page, not just this section,
            // after the player acts on it.
            foreach (var o in offers) UndercutOffers.Add(new UndercutOfferRow(_undercut, o, RefreshUndercutAsync));
            foreach (var x in plays) UndercutPlays.Add(new UndercutPlayRow(_undercut, x, now, RefreshUndercutAsync));

            UndercutEmpty = offers.Count == 0 ? "None of their bookings is far enough off to bid for." : "";
            // The section shows when there is either something to bid for or a bid already in,
            // even if one of the lists is empty.
            HasUndercut = offers.Count > 0 || plays.Count > 0;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the undercut offers failed");
        }
    }

    private Task RefreshUndercutAsync() => LoadAsync();

    // Read on their own: failing costs this list, never another's.
    public ObservableCollection<OperatorReactionRow> Reactions { get; } = [];
    [ObservableProperty] private bool _hasReactions;

    private async Task LoadReactionsAsync(OperatorProfile p, int load)
    {
        Reactions.Clear();
        HasReactions = false;
        if (_reactions is null) return;
        try
        {
            var views = await _reactions.ReactionsAsync(p.Id);
            if (load != _load) return;
            var now = AppClock.UtcNow;
            // The row callback reads _load when it runs, so reloading this list passes the stale
            // check unless another load has started since.
            foreach (var view in views) Reactions.Add(new OperatorReactionRow(_reactions, view, now, () => LoadReactionsAsync(p, _load)));
            HasReactions = Reactions.Count > 0;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Reading the operator's answers failed");
        }
    }

    // ---- Buying the company, when it is for sale ----

    /// <summary>Whether there is a purchase sheet to show.</summary>
    public bool HasBuy => Buy is not null;

    partial void OnBuyChanged(AcquisitionPanel? value) => OnPropertyChanged(nameof(HasBuy));

    private async Task LoadBuyAsync(OperatorProfile p, int load)
    {
        // Cleared first, so a failed or skipped read never leaves the previous operator's sheet
        // showing.
        Buy = null;
        // An operator already acquired has no sheet to show.
        if (_acquisitions is null || p.AcquiredBy is not null) return;
        try
        {
            var sheet = (await _acquisitions.SheetAsync(p.Id));
            if (load != _load || sheet is null) return;
            // A closed operator's sheet is shown only when its deal is an acquisition; any other
            // closed sheet is dropped.
            if (p.ClosedUtc is not null && sheet.Deal?.Kind != OperatorDealKind.GoingConcern) return;
            Buy = new AcquisitionPanel(_acquisitions, sheet, LoadAsync);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the purchase sheet failed");
        }
    }

    // ---- Commands ----

    [RelayCommand]
    private Task AllAsync()
    {
        _current = null;
        _pending = null;
        return LoadAsync();
    }

    /// <summary>
    /// Blank ids are ignored, leaving the current page as it is.
    /// </summary>
    [RelayCommand]
    private Task OpenAsync(string id)
    {
        if (string.IsNullOrWhiteSpace(id)) return Task.CompletedTask;
        _current = id;
        return LoadAsync();
    }

    private async Task LoadAsync()
    {
        // The value captured here is compared after each await; the earlier load stops at its next
        // check once a newer one has taken the counter.
        var load = ++_load;
        try
        {
            string? numbered = _current;
            if (numbered is not null)
            {
                // Can raise, and inside the try: a failed read keeps the page.
                OperatorProfile? p = await _operators.ProfileAsync(numbered);
                if (load != _load) return;
                // An unknown name sets the status and then falls through to read and show the
                // region list beneath it.
                if (p is null) Status = "No operator is called " + numbered + ".";
                else
                {
                    // The profile is shown before the four follow-up reads are started.
                    Show(p);
                    // The profile is shown first; the reads behind it fill in their
                    // parts as they land.
                    await Task.WhenAll(
                        OperatorEarthAsync(p, load),
                        LoadUndercutAsync(p, load),
                        LoadBuyAsync(p, load),
                        LoadReactionsAsync(p, load));
                    // Returning here skips the region code, so an operator page never rebuilds the
                    // list.
                    return;
                }
            }
            else Status = "";

            var region = await _operators.RegionAsync();
            if (load != _load) return;
            // Setting HasOperator false also makes a pending live tick stop the timer at its next
            // run.
            HasOperator = false;

            Region.Clear();
            foreach (var o in region) Region.Add(ListRow(o));
            RegionEmpty = Region.Count == 0 ? "No operator trades in your region yet." : "";
            HeaderCount = Region.Count == 0 ? "" : $"{Region.Count} in your region";

            // The focus is the open operator with the most jobs in 30 days; closed operators are
            // skipped, and ties keep the first in region order.
            var focus = region.Where(o => !o.Closed).OrderByDescending(o => o.Jobs30).FirstOrDefault();
            Sky = new PageSky(
                Region.Count == 0 ? "No operator in your region yet" :
                $"{PageSky.Count(Region.Count, "operator")} in your region",
                focus is not null && focus.Jobs30 > 0
                    ? string.Create(Us, $"{focus.Name} flew the most, {focus.Jobs30:0} job{(Math.Round(focus.Jobs30) == 1 ? "" : "s")} in 30 days")
                    : "",
                Region.Count == 0 ? [] : [
                    new Stat("Their aircraft", region.Sum(o => o.Fleet).ToString("N0", Us), ""),
                    new Stat("Jobs, 30 days", string.Create(Us, $"{region.Sum(o => o.Jobs30):0}"), "flown by them"),
                    new Stat("Premium", region.Count(o => o.Style == "Premium").ToString(Us), "over the market's prices"),
                ]);
            // No aircraft to a region page: the sky belongs to an operator.
            EarthPlace = null;
            // Clearing _drawn as well as Earth stops room changes and live ticks from redrawing an
            // operator over the list.
            _drawn = null;
            Earth = null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the operators failed");
            // Only the latest load may report its failure, so a stale error never overwrites a
            // newer page's status.
            if (load == _load) Status = "Couldn't read the operators: " + ex.Message;
        }
    }

    /// <summary>
    /// The standing chip, when there is one, comes first, then closed, style and health.
    /// </summary>
    private static OperatorListRow ListRow(OperatorSummary o) => new(
        o.Id.ToString(), o.Name, o.HomeIcao, Count(o.Fleet, "aircraft", "aircraft"),
        string.Create(Us, $"{o.Jobs30:0} job{(Math.Round(o.Jobs30) == 1 ? "" : "s")} in 30 days"),
        [
            .. StandingChip(o.Standing) is { } stands ? new[] { stands } : [],
            .. Chips(o.Style, o.Health, o.Closed),
        ]);

    private static IReadOnlyList<Chip> Chips(string style, string? health, bool closed)
    {
        var chips = new List<Chip>();
        // Order is closed, style, health; a closed operator shows no health chip.
        if (closed) chips.Add(new Chip("Closed", "Bad", "", ""));
        chips.Add(new Chip(style, style == "Premium" ? "Accent" : "Muted", "",
            style == "Budget" ? "Prices under the market, often late"
                : style == "Premium" ? "Prices over the market, rarely late"
                : "Prices near the market"));
        // Steady books are not shown; any other value is Good when it is Growing and Warn
        // otherwise.
        if (!closed && health is { } books && books != "Steady")
            chips.Add(new Chip(books, books == "Growing" ? "Good" : "Warn", "", "How its books stand"));
        return chips;
    }

    private static string When(DateTime at, DateTime now)
    {
        // Under an hour reads "Just now", 5.4 hours reads "5 h ago", and from 24 hours on the
        // short date is used.
        var ago = now - at;
        return ago.TotalHours switch
        {
            < 1 => "Just now",
            < 24 => string.Create(Us, $"{ago.TotalHours:0} h ago"),
            _ => Dates.Short(at, now),
        };
    }

    /// <summary>
    /// The teens take "th" whatever their last digit: 11 gives "11th", 112 gives "112th", while 21
    /// gives "21st" and 102 gives "102nd".
    /// </summary>
    private static string Ordinal(int n) => n % 100 is >= 11 and <= 13
        ? $"{n}th"
        : (n % 10) switch
        {
            1 => $"{n}st",
            2 => $"{n}nd",
            3 => $"{n}rd",
            _ => $"{n}th",
        };

    /// <summary>
    /// Without a plural form an "s" is added: 3 with "job" gives "3 jobs", 1200 gives "1,200 jobs",
    /// and 1 gives "1 job".
    /// </summary>
    private static string Count(int n, string one, string? many = null) =>
        string.Create(Us, $"{n:N0} {(n == 1 ? one : many ?? one + "s")}");

    [RelayCommand]
    private void OpenAirport(string icao)
    {
        // Blank codes are ignored, so no navigation happens.
        if (!string.IsNullOrWhiteSpace(icao)) _navigator.To<AirportPageViewModel>(icao);
    }

    /// <summary>The room the operator's earth is drawn in, made once.</summary>
    public EarthOpening SkyOpen => _skyOpen ??= Opened();
    /// <summary>
    /// Made once on first read and kept, so the Changed handler is attached only once.
    /// </summary>
    private EarthOpening? _skyOpen;

    private EarthOpening Opened()
    {
        var opening = new EarthOpening();
        // When the room changes, the sky already drawn is drawn again to fit it.
        opening.Changed += () =>
        {
            // Redraws only while an operator page is shown and a sky has been drawn; a null view
            // leaves the current picture.
            if (HasOperator && _drawn is { } drawn)
                if (OperatorEarth.View(drawn.P, drawn.Flights, drawn.Places, drawn.Names, AppClock.UtcNow, SkyGround(opening)) is { } view) Earth = view;
        };
        return opening;
    }

    /// <summary>The ground the earth is drawn on, room-relative: the room less a thin
    /// margin, or a fixed guess while the room has no usable size.</summary>
    internal static System.Windows.Rect SkyGround(EarthOpening room)
    {
        var whole = room.Area;
        // Written with negated comparisons so a NaN width or height also takes the fallback, along
        // with empty areas and those under 0.04 wide or 0.08 high.
        if (whole.IsEmpty || !(whole.Width > 0.04) || !(whole.Height > 0.08))
            return new System.Windows.Rect(0.6, 0.08, 0.37, 0.34); // no read for this room: the flat guess stands
        // The margin is 0.015 each side and 0.02 top and bottom: an area at (0.5, 0.1) of 0.4 by
        // 0.3 becomes (0.515, 0.12) of 0.37 by 0.26.
        return new System.Windows.Rect(
            whole.X + 0.015, whole.Y + 0.02,
            whole.Width - 0.03, whole.Height - 0.04);
    }

    /// <summary>
    /// The company on the sphere: ground for the bases it runs from, and the charters of
    /// its own that are airborne this minute. An operator with nothing airborne still
    /// gets the ground, with no aircraft on it.
    /// </summary>
    private async Task OperatorEarthAsync(OperatorProfile p, int load)
    {
        // Another operator's sky goes before this one's read lands.
        if (_drawn is { } shown && shown.P.Id != p.Id)
        {
            // The same operator's sky is kept while it reloads, so the globe does not blank on
            // every refresh.
            _drawn = null;
            Earth = null;
        }
        if (_board is null) return;
        try
        {
            var airports = OperatorEarth.Airports(p);
            // With nothing listed as flying, the live board is not read and an empty flight list
            // stands in, so the ground is still drawn.
            var flightsRead = p.Flying.Count == 0
                ? Task.FromResult<IReadOnlyList<AirborneFlight>>([])
                : _board.LiveFlightsAsync();
            // Positions and names are read for the operator's own airports only, at the same time
            // as the flights.
            var placingRead = _board.PositionsAsync(airports);
            var namingRead = _board.NamesAsync(airports);
            Observe(flightsRead, placingRead, namingRead);
            var flights = await flightsRead;
            var placing = await placingRead;
            var naming = await namingRead;
            if (load != _load) return;
            // The read flights, places and names are kept for redraws and live ticks, and the trip
            // set becomes the baseline for change checks.
            _drawn = (p, flights, placing, naming);
            _liveMine = Mine(p, flights);
            Earth = OperatorEarth.View(p, flights, placing, naming, AppClock.UtcNow,
                SkyGround(SkyOpen));
            // Called after every successful draw; StartLive itself decides whether the timer
            // should run.
            StartLive();
        }
        catch (Exception ex)
        {
            // A page with no sky is a better page than one with no operator.
            _logger.LogDebug(ex, "{Operator}'s aircraft weren't placed on the earth", p.Name);
            // Only the latest load clears the sky, so a failure for an older choice cannot blank a
            // newer operator's globe.
            if (load == _load) { _drawn = null; Earth = null; }
        }
    }

    public override void OnNavigatedFrom()
    {
        _visiting = false;
        _liveTimer?.Stop();
        // Unsubscribing here keeps presence changes from restarting the timer after the page has
        // been left.
        AppPresence.Changed -= OnPresence;
    }

    /// <summary>Whether the live sky is currently ticking.</summary>
    internal bool LiveRunning => _liveTimer?.IsEnabled ?? false;

    // The operator's own sky moves: while the page is in front of someone the picture is
    // kept true, on a timer the page starts with a sky and stops with it.
    private void StartLive()
    {
        if (!_visiting || _board is null || _drawn is null) return;
        if (_liveTimer is null)
        {
            // The timer is created once and reused for every later operator.
            _liveTimer = new System.Windows.Threading.DispatcherTimer { Interval = LiveEvery };
            _liveTimer.Tick += async (_, _) => await RefreshLiveAsync();
        }
        // Nobody in front of the screen stops the timer; someone coming back starts it
        // again and redraws at once.
        AppPresence.Changed -= OnPresence;
        AppPresence.Changed += OnPresence;
        // The timer starts only when someone is engaged; otherwise it waits for OnPresence.
        if (AppPresence.Level == PresenceLevel.Normal) _liveTimer.Start(); else _liveTimer.Stop();
    }

    private void OnPresence(object? sender, EventArgs e)
    {
        if (!_visiting || _liveTimer is null || _drawn is null) return;
        if (AppPresence.Level != PresenceLevel.Normal) { _liveTimer.Stop(); return; }
        // An already running timer is left alone, so the immediate refresh happens only when
        // ticking resumes.
        if (_liveTimer.IsEnabled) return;
        _liveTimer.Start();
        _ = RefreshLiveAsync();
    }

    // This operator's flights among the airborne ones: the trips it flies, and anything
    // else flown under its name, crew flights aside.
    internal static HashSet<Guid> Mine(OperatorProfile p, IReadOnlyList<AirborneFlight> live)
    {
        // Trips the profile lists as flying, for matching the live board by trip id.
        var flying = p.Flying.Select(f => f.TripId).ToHashSet();
        return new(live
            .Where(l => !l.Crew && (flying.Contains(l.TripId)
                || string.Equals(l.Operator, p.Name, StringComparison.Ordinal)))
            .Select(l => l.TripId));
    }

    // One tick of the live sky: the flights read again, and when this operator's own set
    // of flights has changed, its profile and the places and names not yet kept.
    internal async Task RefreshLiveAsync()
    {
        // With no operator or no sky the timer stops itself, so ticks end on the region list
        // without anyone stopping them.
        if (_board is null || !HasOperator || _drawn is not { } drawn) { _liveTimer?.Stop(); return; }
        // Returns without stopping the timer; OnPresence stops it when presence changes.
        if (AppPresence.Level != PresenceLevel.Normal) return; // nobody is in front of it
        var load = _load;
        var seq = ++_liveSeq;
        try
        {
            // The value of _drawn is captured before the read, and the checks below compare it
            // with what is current after.
            var flights = await _board.LiveFlightsAsync();
            // Another read or another operator landed meanwhile: that sky stands.
            if (seq != _liveSeq || load != _load || _drawn is not { } now || now.P.Id != drawn.P.Id)
                return;
            var mine = Mine(now.P, flights);
            // The profile is read again only when the set of trip ids differs, not on every tick.
            if (!mine.SetEquals(_liveMine))
            {
                // A flight turned up or went: the profile again, and only the places and
                // names the drawn sky does not hold yet.
                var fresh = await _operators.ProfileAsync(now.P.Id.ToString());
                // With no profile the new set is still kept as the baseline, so the next tick does
                // not read the profile again for the same change.
                if (fresh is null) { if (seq == _liveSeq) _liveMine = mine; return; }
                var airports = OperatorEarth.Airports(fresh);
                // Only airports missing from the kept places and names are read; if none are
                // missing, that read is skipped entirely.
                var needed = airports.Where(i => !now.Places.ContainsKey(i)).ToList();
                var naming = airports.Where(i => !now.Names.ContainsKey(i)).ToList();
                var placingRead = needed.Count == 0 ? null : _board.PositionsAsync(needed);
                var namingRead = naming.Count == 0 ? null : _board.NamesAsync(naming);
                Observe(placingRead, namingRead);
                var placing = placingRead is null ? now.Places
                    : Merged(now.Places, await placingRead);
                var names = namingRead is null ? now.Names : Merged(now.Names, await namingRead);
                // Checked again after the second round of awaits, because another tick or load may
                // have landed during them.
                if (seq != _liveSeq || load != _load || _drawn is not { } again || again.P.Id != fresh.Id) return;
                Show(fresh);
                now = (fresh, flights, placing, names);
                _liveMine = Mine(fresh, flights);
            }
            // The kept sky always takes the newest flights, even when the picture itself is not
            // replaced.
            _drawn = now with { Flights = flights };
            // The earlier view is passed in, and Earth is replaced only when the new view's key
            // differs, so an unchanged picture causes no rebinding.
            if (OperatorEarth.View(now.P, flights, now.Places, now.Names, AppClock.UtcNow, SkyGround(SkyOpen), EarthGround.Now, Earth) is { } next
                && next.Key != Earth?.Key) Earth = next;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "{Operator}'s flights weren't read again for the earth", drawn.P.Name);
        }
    }

    // What was kept, with the fresh read laid over it; keys compared without case.
    private static Dictionary<string, T> Merged<T>(IReadOnlyDictionary<string, T> kept,
        IReadOnlyDictionary<string, T> read)
    {
        // Keys are compared without case, so "egll" and "EGLL" end up as one entry.
        var merged = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var (key, value) in kept) merged[key] = value;
        // The fresh read goes in last, so on the same key its value replaces the kept one.
        foreach (var (key, value) in read) merged[key] = value;
        return merged;
    }
}
