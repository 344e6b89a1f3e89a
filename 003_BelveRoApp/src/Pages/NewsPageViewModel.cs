/*
 * Backs the news page: it fetches feed lines for the chosen filter, keeps them newest first in a
 * private list, and rebuilds the visible rows from that list through the kind chip. A filter
 * change always reloads from scratch, while returning to the page merges newer lines onto those
 * already held. Paging back appends older lines after the oldest one held. After every load or
 * failure, Counted refreshes the header count, the banner, the map place and the empty-list hint
 * from the current rows.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// News reads the in-app feed: a leg takes off, a board resolves, a bonus pays, a fuel shipment
/// lands all write here. The near-you, the whole world, or your own, fifty a page; the
/// kind chips narrow in hand and a change to the near-you or the world asks the feed again.
/// </summary>
public sealed partial class NewsPageViewModel : PageViewModel
{
    private readonly INewsService news;
    private readonly ICharterBoardService board;
    private readonly ILogger<NewsPageViewModel> logger;

    internal const int PageSize = 50;

    /// <summary>The lines already read, newest first, so a chip change narrows in hand.</summary>
    private readonly List<NewsRow> _read = [];

    [ObservableProperty]
    private string _kind = "Every kind";

    [ObservableProperty]
    private string _filter = "NearYou";

    [ObservableProperty]
    private string _message = "";

    [ObservableProperty]
    private EmptyState? _emptyView;

    [ObservableProperty]
    private bool _canPageBack;

    /// <summary>Region id → name, so a line's region reads as a place.</summary>
    private IReadOnlyDictionary<string, string> _regionNames = new Dictionary<string, string>();

    public NewsPageViewModel(INewsService news, ICharterBoardService board, ILogger<NewsPageViewModel> logger)
    {
        this.news = news;
        this.board = board;
        this.logger = logger;
    }

    public override string Title => "News";
    public override string Section => "Operations";
    public override string Icon => "IconEarth";
    public override string Subtitle =>
        "What's happening in the world: near you, everywhere, and your own";

    public override string Placeholder => "";

    public ObservableCollection<NewsRow> Rows { get; } = [];

    public IReadOnlyList<string> KindChoices => NewsKinds.Families;

    /// <summary>
    /// Rebuilds Rows entirely from _read, so the chip and the clock apply to every line each time.
    /// </summary>
    private void Show()
    {
        Rows.Clear();
        foreach (var row in NewsKinds.Grouped(_read, Kind, AppClock.UtcNow))
            Rows.Add(row);
        Counted();
    }

    /// <summary>
    /// Any unknown string falls through to NearYou.
    /// </summary>
    internal static NewsFilter FilterOf(string filter) => filter switch
    {
        "All" => NewsFilter.All,
        "Yours" => NewsFilter.Yours,
        _ => NewsFilter.NearYou
    };
    /// <summary>
    /// Not fresh, so coming back merges new lines instead of discarding what was paged in.
    /// </summary>
    public override Task OnNavigatedToAsync() => LoadAsync(false);

    public override void OpenView(string view)
    {
        // Other view names are ignored and leave the filter unchanged.
        if (view is "NearYou" or "All" or "Yours")
            Filter = view;
    }

    private async Task LoadAsync(bool fresh)
    {
        try
        {
            // Region names are fetched on the first load and then reused by every later load.
            if (_regionNames.Count == 0)
            {
                var regions = await board.RegionsAsync();
                _regionNames = regions.ToDictionary(r => r.Id, r => r.Name);
            }

            var filter = Filter;
            var lines = await news.FeedAsync(FilterOf(filter), null, PageSize);
            // The filter changed while awaiting; that change started its own fresh load, so this
            // result is stale and dropped.
            if (filter != Filter)
                return;

            var now = AppClock.UtcNow;
            // A full page whose lines are all newer than the held head may leave a gap before the
            // held lines, so it replaces them. For example, holding ids 100 to 51, a page of 200
            // to 151 replaces them, while a page of 120 to 71 only inserts ids 101 to 120.
            var extend = !fresh && _read.Count > 0 && lines.Count >= PageSize &&
                         lines.All(l => l.Id > _read[0].Id);
            if (fresh || extend || _read.Count == 0)
            {
                _read.Clear();
                // One timestamp is captured per load, so every row in it is stamped against the
                // same moment.
                _read.AddRange(lines.Select(line => NewsRow.Of(line, _regionNames, now)));
                CanPageBack = lines.Count >= PageSize;
            }
            else
            {
                // The page overlaps what's already held: add only the newer lines at
                // the head, so a line already on screen doesn't slide out from under.
                var newest = _read[0].Id;
                _read.InsertRange(0,
                    lines.Where(l => l.Id > newest).Select(l => NewsRow.Of(l, _regionNames, now)));
                // Trimming drops the oldest lines, so Older must stay available to read them
                // again.
                if (_read.Count > 500)
                {
                    _read.RemoveRange(500, _read.Count - 500);
                    CanPageBack = true;
                }
            }

            Message = "";
            Show();
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "The news couldn't be read");
            Message = "The news couldn't be read: " + exception.Message;
            Counted();
        }
    }

    [RelayCommand]
    private async Task OlderAsync()
    {
        // With nothing held there is no oldest id to continue from.
        if (_read.Count == 0)
            return;
        try
        {
            // Passes the oldest held line's id so the feed continues from there.
            var filter = Filter;
            var lines = await news.FeedAsync(FilterOf(filter), _read[^1].Id, PageSize);
            // The filter changed while awaiting; this page belongs to the previous list and is
            // dropped.
            if (filter != Filter)
                return;
            var now = AppClock.UtcNow;
            _read.AddRange(lines.Select(line => NewsRow.Of(line, _regionNames, now)));
            // A page shorter than PageSize turns paging back off.
            CanPageBack = lines.Count >= PageSize;
            Show();
        }
        catch (Exception exception)
        {
            logger.LogWarning(exception, "The older news couldn't be read");
            Message = "The older news couldn't be read: " + exception.Message;
            Counted();
        }
    }

    [RelayCommand]
    private void ShowWorld() => Filter = "All";

    private void Counted()
    {
        // For example, 1234 rows read "1,234 lines" under an English culture, and one row reads "1
        // line".
        HeaderCount = Rows.Count == 0 ? "" : $"{Rows.Count:N0} line{(Rows.Count == 1 ? "" : "s")}";

        var latest = Rows.FirstOrDefault();
        Sky = latest is null
            ? null
            : new PageSky(latest.Headline, latest.When + "  ·  " + latest.Where, null,
                Filter switch
                {
                    "Yours" => "Your company's latest",
                    "All" => "The world's latest",
                    _ => "The latest near you"
                }, null);

        // The latest line's place, when it names an airport rather than a region.
        var origin = latest is { WhereIsRegion: false, Where: { Length: 4 } and not ("Yours" or "World") }
            ? latest
            : null;
        // Cleared whenever the latest line has no airport, so an earlier place never lingers.
        EarthPlace = origin is null
            ? null
            : new EarthPlace(origin.Where, origin.When, true);

        // Checked in order: rows shown need no hint; a load error shows its message instead; lines
        // read but all hidden by the chip offer to reset the kind; nothing read at all gives a
        // hint for the filter.
        EmptyView = Rows.Count > 0
            ? null
            : Message.Length > 0
                ? null
                : _read.Count > 0
                    ? new EmptyState("IconEarth", $"None of the {_read.Count:N0} lines read is " +
                        (Kind is "Your company" ? "your company's" : Kind is "Other" ? "of another kind" : "about " + Kind.ToLowerInvariant()) + "." +
                        (CanPageBack ? " Older ones may be: Older reads them." : ""),
                        "Show every kind", new RelayCommand(() => Kind = "Every kind"))
                    : Filter switch
                    {
                        "Yours" => new EmptyState("IconEarth",
                            "Nothing of your own yet. A tender won or lost, an empty leg sold and your company's other news show here.",
                            "Show the world's news", new RelayCommand(() => Filter = "All")),
                        "All" => new EmptyState("IconEarth",
                            "No news in the world yet. Weather at the hubs, storms, events, operators and FBOs show here as they happen.",
                            "", null),
                        _ => new EmptyState("IconEarth",
                            "Nothing near you yet: news at your base, your FBOs, your aircraft and your trips shows here.",
                            "Show the world's news", new RelayCommand(() => Filter = "All"))
                    };
    }

    /// <summary>
    /// A chip change narrows the held lines without asking the feed again.
    /// </summary>
    partial void OnKindChanged(string value) => Show();
    /// <summary>
    /// Fire and forget is acceptable here because LoadAsync catches and reports its own failures.
    /// </summary>
    partial void OnFilterChanged(string value) => _ = LoadAsync(fresh: true);
}
