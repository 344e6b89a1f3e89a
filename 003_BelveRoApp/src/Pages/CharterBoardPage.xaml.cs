/*
 * Drives the charter board's booked-trips globe, its quick location toggles, lazy region loading
 * and the opening of the board on named views. ShowBookedEarthAsync gathers the airports of the
 * visible bookings and draws at once with the places already known. It then reads the missing
 * positions and names together and redraws only if it is still the latest call and the booked view
 * is showing. ShowBookedEarth merges the read caches with the board's own and keeps the previous
 * camera when BookedEarth.KeepsCamera allows it. RegionsAsync shares one region read among
 * callers, appends the regions to the choices and then restores or opens the pending region;
 * OpenView turns view strings into modes, region openings or event searches.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Fuel;
using BelveRo.Core.Reputation;
using BelveRo.Core.Trips;
using BelveRo.Core.Vatsim;
using BelveRo.Data;
using BelveRo.Data.Views;
using BelveRo.Sim.Tracking;

namespace BelveRo.App.Pages;

public sealed partial class CharterBoardPageViewModel : PageViewModel
{
    /// The places the visible bookings fly, with their whereabouts read in one pass — the jets off on a legal turnaround carry
    /// moves beyond them, and the orders named from the same road get their countries here too. A place already known — from
    /// the board or a reading already done — isn't asked for again.
    private async Task ShowBookedEarthAsync()
    {
        // Each call takes a new number, so a slower earlier call can tell it has been overtaken:
        // if call A gets 1 and call B gets 2 while A is awaiting, A's final check fails and only B
        // redraws.
        int seq = _bookedSeq = _bookedSeq + 1;
        // Adds each booking's empty-leg origin to its trip airports; a missing empty leg adds an
        // empty string, which the next line drops. Duplicates are compared case-insensitively, so
        // "egll" and "EGLL" count as one place.
        var hubs = Bookings.Views.SelectMany(v => BoardEarth.Airports(v.Trip).Append(v.EmptyLeg?.FromIcao ?? string.Empty))
            .Where(i => i.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        // Positions and names are checked separately, so a place whose position is known but whose
        // name isn't still gets its name read.
        var missing = hubs.Where(i => !_bookedAt.ContainsKey(i) && !_positions.ContainsKey(i)).ToList();
        var unknown = hubs.Where(i => !_bookedNames.ContainsKey(i) && !_names.ContainsKey(i)).ToList();

        ShowBookedEarth(); // the places already known, without waiting for the rest

        if (missing.Count == 0 && unknown.Count == 0) return;

        try
        {
            // Both reads are started before either is awaited, so they run together; null marks a
            // side with nothing to read.
            var world = missing.Count == 0 ? null : _board.PositionsAsync(missing);
            var naming = unknown.Count == 0 ? null : _board.NamesAsync(unknown);
            Observe(world, naming);
            // Results go into _bookedAt and _bookedNames, which the missing/unknown checks above
            // consult, so later calls don't ask for them again.
            if (world is not null) foreach (var (icao, at) in await world) _bookedAt[icao] = at;
            if (naming is not null) foreach (var (icao, name) in await naming) _bookedNames[icao] = name;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "The bookings' airports couldn't be read for the earth");
        }

        if (seq == _bookedSeq && IsBookedMode) ShowBookedEarth(); // once more, with what was read
    }

    private void ShowBookedEarth()
    {
        // Returns without drawing while _visiting is false.
        if (!_visiting) return;

        // Merged copies with case-insensitive keys; TryAdd never overwrites, so a booked reading
        // wins over the board's value for the same airport.
        var at = new Dictionary<string, (double Lat, double Lon)>(_bookedAt, StringComparer.OrdinalIgnoreCase);
        foreach (var (icao, where) in _positions) at.TryAdd(icao, where);
        var names = new Dictionary<string, string>(_bookedNames, StringComparer.OrdinalIgnoreCase);
        foreach (var (icao, name) in _names) names.TryAdd(icao, name);
        var picked = Bookings.Picked?.Id;
        // The open area of whichever booked view, list or timeline, is showing.
        var room = Bookings.IsList ? Bookings.ListOpen : Bookings.TimelineOpen;
        var key = BookedEarth.Key(Bookings.Views, at, names);
        // Captures the layout the camera was framed for: the picked booking, list or timeline, the
        // room's report and area, and the number of lanes.
        var ground = $"{picked}|{Bookings.IsList}|{room.Reported}|{room.Area}|{Bookings.Lanes.Count}";
        var frame = EarthGround.Now;
        var framed = frame;
        EarthView? near = null;
        // The previous camera is reused only if a view was drawn before and KeepsCamera approves,
        // given the old and new keys and grounds and whether the globe was turned by hand or the
        // frame has turned since.
        if (_bookedFramed is { } fr && fr.View is not null
            && BookedEarth.KeepsCamera(fr.Key, fr.Ground, key, ground, EarthGround.TurnedByHand || frame.TurnedFrom(fr.Frame)))
        {
            framed = fr.Frame;
            near = fr.View;
        }
        var around = BookedGround(room, Bookings.IsList, Bookings.Lanes.Sum(l => l.Height), frame.Size);
        var view = BookedEarth.View(Bookings.Views, picked, at, names, around, AppClock.UtcNow, frame, near);
        // With no view there is nothing to measure against, so zero is passed as the out-of-view
        // count.
        Bookings.EarthLine = BookedEarth.Line(Bookings.Views, picked, at,
            view is null ? 0 : BookedEarth.OutOfView(Bookings.Views, at, view, around, frame));
        // Fallback when no booking can be shown but the player's own aircraft position is known: a
        // view centred on the middle of the projection area carrying a single aircraft pin.
        if (view is null && _jetAt is { } me)
        {
            var pos = new GeoPoint(me.Lat, me.Lon);
            view = EarthView.Around(pos, around.X + around.Width / 2, around.Y + around.Height / 2, 3).With(null,
                new[] { new EarthPin(pos, EarthPinKind.Aircraft, null, $"Your aircraft at {me.Icao}", 0) });
        }
        // Remembered for the next call's camera check; when the camera was kept, the old frame is
        // stored again rather than the current one.
        _bookedFramed = (key, ground, framed, view);
        // Earth is replaced only when the view key differs, so an equal view doesn't replace the
        // one on screen.
        if (view?.Key != Earth?.Key) Earth = view;
    }

    /// The ground the booked earth projects onto, as window fractions — the echoes drawn around the edges are
    /// not it, nor is what a bigger window has room for. The pull-down's at rest is none at all, so the world keeps the window.
    internal static Rect BookedGround(EarthOpening room, bool list, double lanesHeight, Size window)
    {
        // Pixel sizes; every inset below is divided by them to become a window fraction.
        var width = window.Width;
        var height = window.Height;
        // Insets a rectangle by 26 px left and right, 18 px at the top and 18 px plus under at the
        // bottom. For a 1000×800 window, r=(0,0.2,1,0.8) and under=18 give (0.026, 0.2225, 0.948,
        // 0.755). If the insets leave no width or height, the whole window is used.
        Rect Less(Rect r, double under) // the own page's gap on the other axes too, under what ran up against the backing
        {
            var left = r.X + 26 / width;
            var along = r.Y + 18 / height;
            var across = r.Width - 52 / width;
            var down = r.Height - (18 + under) / height;
            return across > 0 && down > 0 ? new Rect(left, along, across, down) : EarthLayers.WholeWindow;
        }
        var canopy = list ? 64.0 : 18.0; // under a list's rows; and the gap above the own page
        // A reported room with an empty area means the pull-down is at rest, so the globe gets the
        // whole window.
        if (room.Reported) return room.Area.IsEmpty ? EarthLayers.WholeWindow : Less(room.Area, canopy);
        var top = BoardTop / height; // under the toolbar — and further down, under a list's rows the player can see
        // A narrow board puts the globe in the top 40% of the space under the toolbar, across the
        // full width; otherwise it takes everything right of ListRight.
        if (list) return width - PageLeft < NarrowBoard ? Less(new Rect(0, top, 1, (1 - top) * 0.4), canopy) : Less(new Rect(ListRight / width, top, 1 - ListRight / width, 1 - top), canopy);
        // For a window 800 px high, 120 px of lanes gives 575/800 ≈ 0.719, so the globe sits below
        // that line; 130 px gives ≈ 0.731, which is over 0.72, so the whole window is used
        // instead.
        var under = (455 + lanesHeight) / height; // the timeline itself; and the gap under the compass line
        return under > 0.72 ? EarthLayers.WholeWindow : Less(new Rect(0, under, 1, 1 - under), canopy);
    }

    /// <summary>
    /// Returns false only for a pin that isn't a booking pin, leaving that click to other handlers.
    /// A click on empty globe is taken without changing the pick.
    /// </summary>
    private bool BookedEarthClicked(GlassFrame.EarthClick click)
    {
        if (click.PinId is null) return true; // off every jet
        if (!click.PinId.StartsWith("booked:", StringComparison.Ordinal)) return false; // The aircraft mark over the have-a-nice-flight
        // The id after the "booked:" prefix and the current pick decide the next booking; a null
        // result leaves the pick unchanged.
        var next = BookedEarth.Next(Bookings.Views, Bookings.Picked?.Id, click.PinId["booked:".Length..]);
        if (next is { } picked) Bookings.PickCommand.Execute(picked); // what the timeline's mark would say
        return true;
    }

    public override bool QuietWhenReadOnly => true;

    /// <summary>
    /// Uses the page's current jet type and economy settings.
    /// </summary>
    private string RepositionLine(Trip job) => RepositionLine(job, _jetType, _economy);

    /// The class-pinned rows' cost line — what words saw them fly back to them, the rule free of the settings.
    internal static string RepositionLine(Trip job, AircraftType jetType, EconomyOptions economy) =>
        BoardWords.RepositionLine(job, jetType, economy);

    private void KeepPick()
    {
        // While _holdMap is set the selection is left alone; otherwise a selected job that is no
        // longer among _shown is cleared.
        if (_holdMap) return;
        if (SelectedJobId is { } id && _shown.All(j => j.Id != id)) SelectedJobId = null;
    }

    /// <summary>
    /// Most services are optional. The Contracts tab exists only when both contracts and fleet are
    /// given, so OpenView ignores "Contracts" otherwise; Bookings is always created. A "Rules"
    /// change on the Contracts tab calls Ruled, and each overlay timer tick runs
    /// RefreshOverlayAsync.
    /// </summary>
    public CharterBoardPageViewModel(ICharterBoardService board, ITripService trips, Navigator navigator, IFlightLogStore logs,
        CharterOptions options, EconomyOptions economy, ILogger<CharterBoardPageViewModel> logger, IPilotService pilot,
        IReputationService reputation, ReputationOptions repOptions, ToastService toasts, ITripDossierService dossier,
        VatsimFeed vatsim, SimConnectManager sim, VatsimOptions vatsimOptions, IAircraftPricingService aircraftPricing,
        ICabinService cabin, CabinOptions cabinOptions, IContractService? contracts = null, IFleetService? fleet = null,
        IAirportService? airports = null, ICrewService? crew = null, ICrewFlightService? crewFlights = null,
        IHomeBaseService? homeBases = null, IClientService? clients = null, ISubcharterService? subcharters = null,
        IPlannerService? planner = null, ITimeTalksService? talks = null, TimeTalkOptions? talkOptions = null,
        IJetCardService? jetCards = null, IAgreementService? agreements = null, IPassOnService? passOn = null)
    {
        _talks = talks;
        _planner = planner;
        _talkOptions = talkOptions ?? new TimeTalkOptions();
        _fleetService = fleet;
        _crewService = crew;
        _crewFlights = crewFlights;
        _homeBases = homeBases;
        Contracts = contracts is not null && fleet is not null
            ? new ContractsTabViewModel(contracts, fleet, trips, navigator, toasts, options, cabinOptions, logger, agreements)
            : null;
        Bookings = new BookingsTabViewModel(trips, fleet, navigator, toasts, economy, logger, crew, crewFlights, subcharters,
            planner, talks, _talkOptions, jetCards, passOn);
        Bookings.PropertyChanged += OnBookingsChanged;
        Bookings.ListOpen.Changed += OnBookedRoom;
        Bookings.TimelineOpen.Changed += OnBookedRoom;
        if (Contracts is not null)
        {
            Contracts.PropertyChanged += (_, e) =>
            {
                if (e.PropertyName == "Rules") Ruled();
            };
        }
        _cabin = cabin;
        _airports = airports;
        _cabinOptions = cabinOptions;
        _aircraftPricing = aircraftPricing;
        _vatsim = vatsim;
        _sim = sim;
        _vatsimOptions = vatsimOptions;
        _overlayTimer = new DispatcherTimer();
        _overlayTimer.Tick += async (_, _) => await RefreshOverlayAsync();
        _dossier = dossier;
        _toasts = toasts;
        _reputation = reputation;
        _repOptions = repOptions;
        _pilot = pilot;
        _board = board;
        _trips = trips;
        _navigator = navigator;
        _logs = logs;
        _options = options;
        _economy = economy;
        _logger = logger;
        // The quick toggles rely on these two entries staying at indexes 0 and 1; loaded regions
        // are appended after them.
        RegionChoices = new ObservableCollection<BoardRegionChoice>
        {
            new BoardRegionChoice(null, "Near me"),
            new BoardRegionChoice("@next", "From my next stop"),
        };
        _view = RegionChoices[0];
    }

    public ObservableCollection<BoardRegionChoice> RegionChoices { get; }

    private async Task<IReadOnlyList<Region>> RegionsAsync()
    {
        // The cached list is returned directly; otherwise all callers share one pending read.
        if (_regions is not null) return _regions;
        var reading = _regionsRead ??= _board.RegionsAsync();
        IReadOnlyList<Region> read;
        try
        {
            read = await reading;
        }
        catch
        {
            // Clearing the pending read on failure lets a later call try again; the exception
            // still reaches the caller.
            _regionsRead = null;
            throw;
        }
        // Another caller may have finished the same read while this one awaited and already
        // appended the choices, so adding them again would duplicate them.
        if (_regions is not null) return _regions;

        foreach (var region in read)
        {
            var choice = new BoardRegionChoice(region.Id, region.Name);
            RegionChoices.Add(choice);
            RegionList.Add(choice);
        }
        _regions = read;
        // While an event search is open, remembered regions are stored into it for later instead
        // of being applied now. Otherwise they are restored unless a plain region opening is
        // pending.
        if (_eventSearch is { } search)
        {
            if (search.Regions.Count == 0)
                _eventSearch = search with { Regions = Remembered(PlayerSettings.Load().BoardRegions, RegionList) };
        }
        else if (_openRegion is null || _openRegionAdded)
        {
            RestoreRegions();
        }
        OpenPendingRegion();
        return read;
    }

    private void ViewMoved(BoardRegionChoice value)
    {
        AirportFilter = null;
        // Choosing "@past-anywhere" also turns off OnlyEligible; the reload is started without
        // waiting for it.
        if (value.Id == "@past-anywhere") OnlyEligible = false;
        LoadAsync();
    }

    /// <summary>
    /// Each quick toggle's getter is derived from View and OriginFilter, and its setter acts only
    /// on true, so a radio button being unchecked changes nothing.
    /// </summary>
    public bool QuickLocation
    {
        get => View == RegionChoices[0] && OriginFilter != "Here";
        set
        {
            if (!value) return;
            View = RegionChoices[0];
            OriginFilter = "Anywhere";
        }
    }

    public bool QuickAirport
    {
        get => View == RegionChoices[0] && OriginFilter == "Here";
        set
        {
            if (!value) return;
            View = RegionChoices[0];
            OriginFilter = "Here";
        }
    }

    public bool QuickNextStop
    {
        get => View == RegionChoices[1];
        set
        {
            if (!value) return;
            View = RegionChoices[1];
            OriginFilter = "Anywhere";
        }
    }

    public bool QuickAnywhere
    {
        get => View.Id == "@past-anywhere";
        set
        {
            if (!value) return;
            // Does nothing unless a "@past-anywhere" choice is present in RegionChoices; the
            // constructor doesn't add one.
            if (RegionChoices.FirstOrDefault(c => c.Id == "@past-anywhere") is { } anywhere)
            {
                View = anywhere;
                OriginFilter = "Anywhere";
            }
        }
    }

    /// <summary>
    /// All four are raised together because they derive from the same View and OriginFilter state.
    /// </summary>
    private void QuickChanged()
    {
        OnPropertyChanged(nameof(QuickLocation));
        OnPropertyChanged(nameof(QuickAirport));
        OnPropertyChanged(nameof(QuickNextStop));
        OnPropertyChanged(nameof(QuickAnywhere));
    }

    public override string Title => "Charter board";

    public override string Section => "Operations";

    public override string Icon => "IconBriefcaseOutline";

    public override string Subtitle => "Open charters and freelance gigs on the world market";

    public override string Placeholder => "";

    public ObservableCollection<CharterRow> Jobs { get; } = new();

    public ContractsTabViewModel? Contracts { get; }

    public bool IsContractsMode => Mode == "Contracts";

    public BookingsTabViewModel Bookings { get; }

    public bool IsBookedMode => Mode == BookedView;

    /// <summary>
    /// Builds the three-part "view:kind:name" string; OpenView reads a kind of "aircraft" or
    /// "pilot" from it when the view starts with "Booked:".
    /// </summary>
    public static string TimelineOf(string kind, string name) => $"{BookedView}:{kind}:{name}";

    /// <summary>The view that opens the board filtered to one region.</summary>
    public static string RegionView(string regionId) => RegionPrefix + regionId;

    /// <summary>The view that adds a region to the board's filter.</summary>
    public static string AddRegionView(string regionId) => AddRegionPrefix + regionId;

    /// <summary>The view that opens the board on one event's jobs: its field and its name.</summary>
    public static string EventView(string field, string name) => EventPrefix + field + "|" + name;

    public override void OpenView(string view)
    {
        // Splitting into at most three parts keeps a name containing colons whole. The checks run
        // in order, and a view matching none of them is ignored.
        if (view.StartsWith("Booked:", StringComparison.Ordinal) && view.Split(':', 3) is [_, var kind, var name])
        {
            Mode = BookedView;
            Bookings.FilterTo(kind == "aircraft" ? name : null, kind == "pilot" ? name : null);
            return;
        }
        if (view == BookedView)
        {
            Mode = BookedView;
            return;
        }
        if (view == "Contracts" && Contracts is not null)
        {
            Mode = "Contracts";
            return;
        }
        if (view.StartsWith(RegionPrefix, StringComparison.Ordinal))
        {
            _openRegion = view[RegionPrefix.Length..];
            _openRegionAdded = false;
            OpenPendingRegion();
            return;
        }
        if (view.StartsWith(AddRegionPrefix, StringComparison.Ordinal))
        {
            _openRegion = view[AddRegionPrefix.Length..];
            _openRegionAdded = true;
            OpenPendingRegion();
            return;
        }
        // A single event needs a valid field and a non-empty name after the '|'.
        if (view.StartsWith(EventPrefix, StringComparison.Ordinal)
            && view[EventPrefix.Length..].Split('|', 2) is [{ } field, { Length: > 0 } eventName]
            && DrawChips.IsField(field))
        {
            OpenEvents([field.ToUpperInvariant()], [eventName], true);
            return;
        }
        if (DrawChips.ReadEventsView(view) is { } events)
        {
            OpenEvents([.. events.Item1.Select(f => f.ToUpperInvariant())], events.Item2, false);
        }
    }

    private void OpenEvents(IReadOnlyList<string> fields, IReadOnlyList<string> names, bool byName)
    {
        // The board's current search is saved only on the first opening, so repeated event
        // openings keep the state from before the first one.
        _eventSearch ??= new EventSearch([.. ChosenRegions], [.. _fromPlaces], [.. ToChips], WhenFilter, SearchText,
            _lastRegions, Mode);
        _resetting = _eventOpening = true;
        try
        {
            Mode = "Own";
            if (ChosenRegions.Count > 0) ChooseRegions(Array.Empty<BoardRegionChoice>());
            _fromPlaces.Clear();
            FromChipsChanged();
            ToChips.Clear();
            // Destinations become at most 20 airport chips, one per field, with duplicates
            // compared case-insensitively.
            foreach (var field in fields.Distinct(StringComparer.OrdinalIgnoreCase).Take(20))
                ToChips.Add(new PlaceChip(ToSide, "airport", CharterBoardService.AirportToken(field), field, true, null));
            OnPropertyChanged("ToAnywhere");

            // Opened by name, the first name becomes the search text and no name set is kept;
            // otherwise the search text is cleared and the names are kept as an exact-match set.
            var search = byName ? names[0] : "";
            WhenFilter = WhenAny;
            SearchText = search;
            _eventNames = byName ? null : names.ToHashSet(StringComparer.Ordinal);
            // _resetting is cleared before PlacesChanged so that call runs normally, while
            // _eventOpening stays set until the finally block, which clears both flags even if
            // something throws.
            _resetting = false;
            PlacesChanged();
        }
        finally
        {
            _resetting = _eventOpening = false;
        }
    }
}
