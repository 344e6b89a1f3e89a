/*
 * Loads upcoming events together with board jobs, tenders, pilot state and, when a fleet service
 * exists, the fleet, all started at once on navigation. Each event becomes an EventRow cached in
 * `all`; distances from the active aircraft or the pilot are then written onto those rows. Filter
 * rebuilds the visible Rows from `all` whenever search, tier, kind or sort changes. Select flags
 * one row, fills its jobs and tenders from the cached lists, and updates the sky header. Order
 * matters: LoadWorkAsync sets `here` before DistancesAsync reads it, and distances exist before
 * Filter so "Nearest first" can sort on them.
 */
using System.Collections.ObjectModel;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Events;
using BelveRo.Core.Fuel;
using BelveRo.Core.Trips;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>The events page. Upcoming real events, by tier; each one pulls a few clients
/// toward the airport nearby, and the major ones bring group tenders. Picking an event
/// shows the open board jobs headed there and the live tenders for it.</summary>
public sealed partial class EventsPageViewModel : PageViewModel
{
    private readonly IEventService events;
    private readonly ICharterBoardService board;
    private readonly ITenderService tenders;
    private readonly IPilotService pilot;
    private readonly EventOptions options;
    private readonly Navigator navigator;
    private readonly ILogger<EventsPageViewModel> logger;
    /// <summary>
    /// Optional; when it is null, distances are measured from the pilot's airport instead of an
    /// aircraft.
    /// </summary>
    private readonly IFleetService? fleet;

    /// <summary>Where you are, and what they call it; the events' distances are worked
    /// out from it.</summary>
    private (string Icao, string Who)? from;
    /// <summary>
    /// The pilot's airport, set by LoadWorkAsync and used both for the nearest region and as the
    /// distance fallback.
    /// </summary>
    private string? here;
    /// <summary>
    /// Every loaded row, unfiltered; Filter, Select and ShowSky all read from it, and each
    /// navigation replaces it with fresh row objects.
    /// </summary>
    private IReadOnlyList<EventRow> all = [];
    private IReadOnlyList<Trip> boardJobs = [];
    private IReadOnlyList<Trip> tenderTrips = [];
    /// <summary>
    /// When null, tenders are not narrowed by region in Select.
    /// </summary>
    private (string Id, string Name)? region;
    /// <summary>
    /// These two strings must match TierFilters entries and the cases in Filter's switch.
    /// </summary>
    private const string AnyTier = "Any tier";
    private const string MajorTiers = "Major (S, A, B)";

    public EventsPageViewModel(IEventService events, ICharterBoardService board,
        ITenderService tenders, IPilotService pilot, EventOptions options,
        Navigator navigator, ILogger<EventsPageViewModel> logger, IFleetService? fleet = null)
    {
        this.events = events;
        this.board = board;
        this.tenders = tenders;
        this.pilot = pilot;
        this.options = options;
        this.navigator = navigator;
        this.logger = logger;
        this.fleet = fleet;
    }

    /// <summary>Where everything's measured from: the active aircraft with a known
    /// location, or else you, at the airport you're at.</summary>
    private async Task DistancesAsync(Task<IReadOnlyList<FleetAircraft>>? fleetRead)
    {
        try
        {
            // Takes the first active aircraft that has a non-empty location; with no fleet service
            // the result stays null.
            var aircraft = fleetRead is null ? null : (await fleetRead)
                .FirstOrDefault(a => a.IsActive && !string.IsNullOrEmpty(a.Aircraft.LocationIcao));
            from = aircraft is not null ? (aircraft.Aircraft.LocationIcao!, aircraft.Aircraft.Registration)
                : here is not null ? (here, "you")
                : null;
            // With no origin every row keeps a null AwayNm, which "Nearest first" sorts last.
            if (from is not ({ } from0, var who)) return;

            // One lookup covers every event airport plus the origin; empty ICAOs are skipped and
            // Distinct avoids asking twice for the same airport.
            var positions = await board.PositionsAsync(all.Select(r => r.Icao).Where(i => i.Length > 0).Append(from0).Distinct());
            if (!positions.TryGetValue(from0, out var origin)) return;
            foreach (var row in all)
            {
                // A row whose airport has no known position keeps no distance.
                if (!positions.TryGetValue(row.Icao, out var at)) continue;
                var nm = BelveRo.Core.Tracking.GeoMath.DistanceNm(origin.Lat, origin.Lon, at.Lat, at.Lon);
                row.AwayNm = nm;
                // Under 5 nm counts as the same airport: 3.2 nm from "you" at EGLL reads "At EGLL,
                // where you are", while 1234.6 nm reads "1,235 nm from you at EGLL".
                row.Away = nm < 5 ? $"At {from0}, where {who} "
                                         + (who == "you" ? "are" : "is")
                    : $"{nm:N0} nm from {who} at {from0}";
            }
        }
        catch (Exception ex)
        {
            // Only logged at debug level; the page still loads, with distances missing.
            logger.LogDebug(ex, "The events' distances couldn't be worked out");
        }
    }

    public override string Title => "Events";
    public override string Section => "Operations";
    public override string Icon => "IconCalendar";
    public override string Subtitle => "Real events clients fly to, by tier";
    public override string Placeholder => "";

    public ObservableCollection<EventRow> Rows { get; } = [];
    public IReadOnlyList<string> TierFilters { get; } = [AnyTier, MajorTiers, "S", "A", "B", "C", "D", "E", "F"];

    [ObservableProperty] private string search = "";
    [ObservableProperty] private string tierFilter = AnyTier;

    /// <summary>Nothing loaded, nothing matching, or no feed: the empty states a person acts on.</summary>
    [ObservableProperty] private string message = "";
    [ObservableProperty] private EmptyState? emptyView;

    [ObservableProperty] private EventRow? selectedEvent;
    /// <summary>
    /// Computed, so Select raises its change notification by hand.
    /// </summary>
    public bool HasSelection => SelectedEvent is not null;

    public ObservableCollection<EventWorkRow> EventJobs { get; } = [];
    public ObservableCollection<EventWorkRow> EventTenders { get; } = [];
    [ObservableProperty] private string jobsTitle = "";
    [ObservableProperty] private string tendersTitle = "";
    [ObservableProperty] private string workNote = "";
    /// <summary>
    /// Computed from the collections; Select raises both notifications after refilling them.
    /// </summary>
    public bool HasEventJobs => EventJobs.Count > 0;
    public bool HasEventTenders => EventTenders.Count > 0;

    public override RuleList? HowItWorks => Rules;

    /// <summary>The shape of the game: what each tier pulls, and what reaching it costs.
    /// Built from the event options, so tuning the world retunes this page too; the two can't
    /// drift apart.</summary>
    public RuleList Rules => new([
        .. options.Tiers.OrderByDescending(t => t.MinImportance)
            .Select(t => new Rule(t.Name + "-tier",
                $"{t.PullPercent:0.#}% of nearby clients' trips, half that at {t.ReachNm:N0} nm"
                + (t.PremiumPercent > 0 ? $"; charters pay +{t.PremiumPercent:0}%" : "")
                + (t.MinImportance >= options.MajorAt && options.MajorAt > 0 ? "; group tenders" : ""))),
    ]);

    /// <summary>
    /// Grows as Filter meets new categories and never shrinks.
    /// </summary>
    public ObservableCollection<string> KindFilters { get; } = ["Any kind"];
    [ObservableProperty] private string kindFilter = "Any kind";

    public IReadOnlyList<string> Sorts { get; } = ["Soonest", "Biggest first", "Nearest first", "Name"];
    [ObservableProperty] private string sort = "Soonest";

    public override async Task OnNavigatedToAsync()
    {
        // Rows are rebuilt as new objects, so the selection is restored by Id; if that event is
        // gone, Select receives null and clears the detail.
        var keep = SelectedEvent?.Id;
        // The board brings jobs and the nearest region to bid; the tenders bring the
        // group flights; the pilot, where you are; the fleet, which plane to start from.
        var eventsRead = events.UpcomingAsync();
        var boardRead = board.ListAsync();
        var tendersRead = tenders.ListAsync();
        var pilotRead = pilot.StateAsync();
        var fleetRead = fleet?.FleetAsync();
        Observe(boardRead, tendersRead, pilotRead, fleetRead);
        try
        {
            var today = DateOnly.FromDateTime(AppClock.UtcNow);
            // This local shadows the field, so the field is assigned through `this`.
            var all = await eventsRead;
            this.all = [.. all.Select(e => Row(e, today))];
            Message = "";
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Loading the events failed");
            Message = "Couldn't load the events: " + ex.Message;
            // The try block's local is out of scope here, so this clears the field and no stale
            // events stay listed.
            all = [];
        }
        // Must run before DistancesAsync, which falls back to the `here` this sets.
        await LoadWorkAsync(boardRead, tendersRead, pilotRead);
        await DistancesAsync(fleetRead);
        Filter();
        Select(this.all.FirstOrDefault(r => r.Id == keep));
    }

    /// <summary>The work around the events: the open board jobs an event is the destination
    /// of, and the live tenders in the nearest region. Grouped under each event card, with
    /// the same badges they wear anywhere else.</summary>
    private async Task LoadWorkAsync(Task<BoardList> boardRead, Task<IReadOnlyList<TenderView>> tendersRead,
        Task<PilotState> pilotRead)
    {
        try
        {
            var jobs = await boardRead;
            // Only jobs tied to an event are kept; Select matches them by EventId.
            boardJobs = [.. jobs.Jobs.Select(j => j.Job).Where(j => j.EventId is not null)];
            var tenderList = await tendersRead;
            // Keeps tenders that are still open, under bids or booked, and only those tied to an
            // event.
            tenderTrips = [.. tenderList.Select(v => v.Tender)
                .Where(t => t.IsTender && t.EventId is not null && t.Status is TripStatus.Open or TripStatus.Tendered or TripStatus.Booked)];
            here = (await pilotRead).Location;
            (Region near, double _)? nearRegion = here is null ? null : await board.RegionNearAsync(here);
            // No location or no nearby region leaves region null, which lifts the region filter on
            // tenders.
            region = nearRegion is ({ } r, _) ? (r.Id, r.Name) : null;
            WorkNote = "";
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Loading the events' jobs and tenders failed");
            // All three are cleared together so Select shows no leftovers from an earlier load.
            boardJobs = [];
            tenderTrips = [];
            region = null;
            WorkNote = "Couldn't load the jobs and tenders: " + ex.Message;
        }
    }

    /// <summary>The events as far as the sky's concerned: their count when nothing's
    /// open, the one open on the ground named.</summary>
    private void ShowSky(EventRow? row)
    {
        // Without a selection the sky shows the event count, or nothing at all when no events
        // loaded.
        if (row is null)
        {
            Sky = all.Count == 0 ? null
                : new PageSky(PageSky.Count(all.Count, "event") + " ahead",
                    "Pick one for its jobs on the board and its tenders.", null, "", null);
            EarthPlace = null;
            return;
        }
        // The earth marker's label drops the "On now" prefix, and an ICAO shorter than three
        // characters, such as an empty one, gives no marker.
        Sky = new PageSky(
            row.Name, row.Days + "  ·  " + row.Where, null,
            row.Kind, [row.TierChip]);
        // The airport it's at, if the feed names one.
        EarthPlace = row.Icao.Length >= 3 ? new EarthPlace(row.Icao, row.Days.Replace("On now  ·  ", "", StringComparison.Ordinal), true) : null;
    }

    [RelayCommand]
    private void Select(EventRow? row)
    {
        // Compared by reference, so only the chosen row is flagged and a null row unflags all of
        // them.
        foreach (var other in all) other.IsSelected = other == row;
        SelectedEvent = row;
        OnPropertyChanged(nameof(HasSelection));
        EventJobs.Clear();
        EventTenders.Clear();
        if (row is not null)
        {
            // Jobs for the event, earliest departure first; a taken job names the booking
            // operator, any other reads "Open", and times print like "Sat 13 Jun 14:30Z".
            foreach (var job in boardJobs.Where(j => j.EventId == row.Id).OrderBy(j => j.DepartureWindowStartUtc))
                EventJobs.Add(new EventWorkRow(Itinerary.Route(job), job.ClientId, job.ClientName,
                    $"  ·  {job.Pax} pax", job.DepartureWindowStartUtc.ToString("ddd dd MMM HH:mm", Formats.Usd) + "Z",
                    Usd.Text(job.Price),
                    job.Status == TripStatus.Taken
                        ? new Chip("Booked by " + job.TakenByOperatorName, "Muted")
                        : new Chip("Open", "Good")));
            // Tenders are narrowed to the nearest region only when one is known, ordered by bid
            // closing time; a bid tender shows "Booked by you".
            foreach (var t in tenderTrips.Where(t => t.EventId == row.Id && (region is not ({ } r, _) || t.RegionId == r))
                                         .OrderBy(t => t.BidClosesUtc))
                EventTenders.Add(new EventWorkRow(Itinerary.Route(t), t.ClientId, t.ClientName,
                    $"  ·  {t.Pax} pax",
                    t.Status == TripStatus.Booked ? "Booked by you" : $"Bids close {t.BidClosesUtc?.ToString("ddd dd MMM HH:mm", Formats.Usd)}Z",
                    Usd.Text(t.MarketPrice), Tones.TenderKind(t.TenderKind)));
        }
        JobsTitle = $"Jobs near you ({EventJobs.Count})";
        // The region's name appears in the title only when a region was found.
        TendersTitle = region is (_, var name) ? $"Tenders from {name} ({EventTenders.Count})" : $"Tenders ({EventTenders.Count})";
        OnPropertyChanged(nameof(HasEventJobs));
        OnPropertyChanged(nameof(HasEventTenders));
        // Runs last so the sky reflects the row just chosen.
        ShowSky(row);
    }

    /// <summary>The board, on the picked event's jobs when one is picked.</summary>
    [RelayCommand]
    private void OpenBoard() => navigator.To<CharterBoardPageViewModel>(
        SelectedEvent is { } e ? CharterBoardPageViewModel.EventView(e.Icao, e.Name) : null);

    [RelayCommand]
    private void OpenClient(Guid? clientId)
    {
        // A null id does nothing.
        if (clientId is Guid id) navigator.To<ClientsPageViewModel>(id.ToString());
    }

    [RelayCommand]
    private void OpenTenders() => navigator.To<TendersPageViewModel>();

    /// <summary>2026-06-13 → "Sat 13 Jun"; a range reads "Sat 13 Jun – Tue 16 Jun".</summary>
    private static EventRow Row(EventListing e, DateOnly today)
    {
        // Invariant culture keeps the day and month names in English whatever the machine's
        // locale.
        static string Day(DateOnly d) => d.ToString("ddd d MMM", System.Globalization.CultureInfo.InvariantCulture);
        // A LastDay that is not after FirstDay gives a single date.
        var dates = e.LastDay > e.FirstDay ? $"{Day(e.FirstDay)} – {Day(e.LastDay)}" : Day(e.FirstDay);
        // Venue is preferred over city; when both are null, Where is just the ICAO.
        var where = e.Venue ?? e.City;
        return new EventRow
        {
            Id = e.Id,
            Tier = e.Tier,
            TierChip = Tones.Tier(e.Tier.Length > 0 ? e.Tier : "F"),
            Name = e.Name,
            Kind = string.Join("  ·  ", new[] { e.League, e.Category }.Where(s => s.Length > 0).Distinct()),
            // The day it's underway says so; a week away it's just the date.
            Days = e.FirstDay <= today ? "On now  ·  " + dates : dates,
            Where = where is null ? e.AirportIcao : string.Concat(e.AirportIcao, "  ·  ", where),
            // Major events bring group tenders, and charters there may pay a premium.
            Brings = e.IsMajor
                ? "Major: group tenders" + (e.PremiumPercent > 0 ? $", charters pay +{e.PremiumPercent:0}%" : "")
                : "",
            SearchKey = Key(string.Join(" ", e.Name, e.League, e.AirportIcao, e.Venue, e.City, e.Country)),
            FirstDay = e.FirstDay,
            LastDay = e.LastDay,
            Category = e.Category,
            Icao = e.AirportIcao,
        };
    }

    /// <summary>Folded and lowercased, so a player can search "sao paulo" or "monaco"
    /// without typing the accents, and "spa" finds Spa-Francorchamps.</summary>
    private static string Key(string s)
    {
        // FormD splits an accented letter into its base letter and a combining mark, and the loop
        // drops those marks, so "São" becomes "sao".
        var sb = new StringBuilder(s.Length);
        foreach (var c in s.Normalize(NormalizationForm.FormD))
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.NonSpacingMark)
                sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    private void Filter()
    {
        // The search is folded the same way as SearchKey; every word must appear somewhere in the
        // key, and an empty search gives no words, so everything matches.
        var words = Key(Search).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        IEnumerable<EventRow> rows = all
            .Where(r => TierFilter switch
            {
                AnyTier => true,
                MajorTiers => r.Tier is "S" or "A" or "B",
                _ => r.Tier == TierFilter,
            })
            .Where(r => words.All(r.SearchKey.Contains))
            .Where(r => KindFilter == "Any kind" || r.Category == KindFilter);
        // Unknown sorts fall back to "Soonest", by first day and then tier; in "Biggest first" an
        // empty tier sorts as "Z" so it falls last.
        rows = Sort switch
        {
            // Biggest first groups by tier, soonest within it.
            "Biggest first" => rows.OrderBy(r => r.Tier.Length == 0 ? "Z" : r.Tier == "S" ? "0" : r.Tier).ThenBy(r => r.FirstDay),
            "Name" => rows.OrderBy(r => r.Name, StringComparer.OrdinalIgnoreCase),
            // Nearest overall: straight-line miles from where you fly; events with no known
            // distance sort last. Soonest within a ring.
            "Nearest first" => rows.OrderBy(r => r.AwayNm ?? double.MaxValue).ThenBy(r => r.FirstDay),
            _ => rows.OrderBy(r => r.FirstDay).ThenBy(r => r.Tier),
        };
        // Materialized once, so the sort runs a single time for both the count and the collection.
        var list = rows.ToList();
        // New categories are added in sorted order but after any already present, and only ones
        // not yet listed.
        foreach (var k in all.Select(r => r.Category).Where(c => c.Length > 0).Distinct().Order())
            if (!KindFilters.Contains(k)) KindFilters.Add(k);
        Rows.Clear();
        foreach (var row in list) Rows.Add(row);
        // Reads "40 events" when nothing is filtered out and "12 of 40 events" otherwise; it is
        // blank when nothing loaded.
        HeaderCount = all.Count == 0 ? "" : list.Count == all.Count ? $"{all.Count} events" : $"{list.Count} of {all.Count} events";

        // The empty states say where a person goes from here; the feed's silence isn't an error, and neither is a filter that matched nothing.
        EmptyView = Message.Length > 0 ? null
            : all.Count == 0 ? new EmptyState("IconCalendar", "No events yet: the feed fetches them once a day from 00:00 UTC.")
            : list.Count == 0 ? new EmptyState("IconCalendar", "No event matches that search, tier and kind.")
            : null;
    }

    /// <summary>
    /// Each filter or sort change rebuilds Rows; the current selection and its detail stay as they
    /// are, even if the row is filtered out.
    /// </summary>
    partial void OnSearchChanged(string value) => Filter();
    partial void OnTierFilterChanged(string value) => Filter();
    partial void OnKindFilterChanged(string value) => Filter();
    partial void OnSortChanged(string value) => Filter();
}
