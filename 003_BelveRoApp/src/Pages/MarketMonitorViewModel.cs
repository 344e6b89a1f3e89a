/*
 * Loads a windowed market report from the monitor service and turns it into display rows:
 * observations, market and company stats, six sparkline trends, class lines and the optional
 * regional rhythm. After that report comes in, it loads the world's daily figures with a second
 * query, sizing the span in days from the same range, and shows them through Show. Both steps
 * share one load counter, so only the newest load writes its results. Helpers for numbers, money
 * and percentages fix the en-US culture for every figure they format.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Charters;
using BelveRo.Core.Market;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// The market monitor. It shows windowed figures with trends from <see cref="IMarketMonitorService"/>:
/// open jobs, freelance gigs, bookings, take-up by class and the rhythm by region. It also
/// shows the world's own daily figures. The counts only begin at the next world tick, and an
/// empty window says so.
/// </summary>
public sealed partial class MarketMonitorViewModel(IMarketMonitorService monitor, ILogger<MarketMonitorViewModel> logger, SharedWorld? shared = null) : ObservableObject
{
    // Figures are formatted the same way whatever the machine's culture is.
    private static readonly CultureInfo Us = CultureInfo.GetCultureInfo("en-US");
    // The trend sparklines.
    private const double TrendWidth = 260;
    private const double TrendHeight = 48;
    // The height of the tallest rhythm bar.
    private const double BarHeight = 44;

    // Formatting for the world's figures.
    internal static string Pct(double p) => p.ToString("0.0", Us) + "%";
    internal static string Money(long usd) => "$" + usd.ToString("N0", Us);
    /// <summary>
    /// Builds one ranked region line. For example, "Busiest", a region with 1500 posted and 62.5
    /// taken gives "1,500 posted · 62.5% taken". The scale part is added only when DemandPercent
    /// has a value.
    /// </summary>
    internal static MonitorFigureLine Ranked(string end, RegionFigureRow g) => new(
        $"{end}: {g.Name}",
        $"{N(g.Posted)} posted · {Pct(g.TakenPercent)} taken" + (g.DemandPercent is { } p ? " · scale " + p.ToString("0", Us) + "%" : ""));

    /// <summary>
    /// The window in hours, held as text. Any change reloads through OnRangeChanged, and text that
    /// isn't a number falls back to 24 hours.
    /// </summary>
    [ObservableProperty] private string _range = "24";
    [ObservableProperty] private string _window = "";
    [ObservableProperty] private string _status = "";

    [ObservableProperty] private IReadOnlyList<MonitorNote> _observations = [];
    [ObservableProperty] private IReadOnlyList<Stat> _market = [];
    [ObservableProperty] private IReadOnlyList<MonitorTrend> _trends = [];
    [ObservableProperty] private IReadOnlyList<MonitorClassLine> _classes = [];
    [ObservableProperty] private IReadOnlyList<Stat> _companies = [];
    // The rhythm: what the world did, when - the seasonal inputs.
    [ObservableProperty] private IReadOnlyList<Stat> _rhythm = [];
    [ObservableProperty] private IReadOnlyList<MonitorBars> _rhythmBars = [];
    [ObservableProperty] private IReadOnlyList<MonitorRegionLine> _rhythmRegions = [];
    [ObservableProperty] private bool _hasRhythm;
    // The world's own daily figures, counted in UTC days (<c>IMarketMonitorService.FiguresAsync</c>).
    // They are loaded apart from the window's report, over as many days as the window spans.
    [ObservableProperty] private IReadOnlyList<Stat> _figures = [];
    [ObservableProperty] private IReadOnlyList<MonitorFigureLine> _figureSources = [];
    [ObservableProperty] private IReadOnlyList<MonitorFigureLine> _figureTakeUp = [];
    [ObservableProperty] private IReadOnlyList<MonitorFigureLine> _figureRegions = [];
    [ObservableProperty] private string _figuresNote = "";
    [ObservableProperty] private bool _hasFigures;
    /// <summary>
    /// The number of loads started so far. Each load keeps its own number and writes results only
    /// while that number is still the latest.
    /// </summary>
    private int _loads;

    // The short way round: "the market" is the shared world's market on its server - not one
    // user's sim (<see cref="SharedWorld"/>).
    public string Where => "The shared world's market on " + (shared?.ServerName ?? "its server") + ": every region, operator and company (its admins alone).";

    [RelayCommand]
    private Task RefreshAsync() => LoadAsync();

    /// <summary>
    /// The returned task is discarded. Both loading stages catch their own errors, so a failure
    /// ends up in Status or hides the figures.
    /// </summary>
    partial void OnRangeChanged(string value) => _ = LoadAsync();

    public async Task LoadAsync()
    {
        // The counter goes up before any await, so a load started later marks this one stale at
        // once.
        var load = ++_loads;
        OnPropertyChanged(nameof(Where));
        Status = "Reading the market…";
        try
        {
            var hours = int.TryParse(Range, out var h) ? h : 24;
            var report = await monitor.ReportAsync(hours);
            // A newer load began during the await. This one returns without writing anything and
            // without loading figures, which the newer load does itself.
            if (load != _loads)
            {
                return;
            }
            Window = $"{report.FromUtc:MMM d HH:mm}Z to {report.ToUtc:MMM d HH:mm}Z  ·  {report.Runs:N0} market runs";
            // Any tone other than "Warn" or "Good", including an unknown one, becomes an
            // informational "Note" chip.
            Observations = report.Observations.Select(o => new MonitorNote(o.Tone switch
            {
                "Warn" => new Chip("Watch", "Warn", "IconAlertCircleOutline"),
                "Good" => new Chip("Fine", "Good", "IconCheck"),
                _ => new Chip("Note", "Info", "IconInformationOutline"),
            }, o.Text)).ToList();
            Market = report.Market.Select(f => new Stat(f.Label, f.Value, f.Note)).ToList();
            Companies = report.Companies.Select(f => new Stat(f.Label, f.Value, f.Note)).ToList();
            // All six trends read the same series. Each picks one field and its own number format.
            Trends =
            [
                Trend("Open market jobs", report.Series, p => p.OpenMarket, "N0"),
                Trend("Posted an hour", report.Series, p => p.PostedPerHour, "0.0"),
                Trend("NPC bookings an hour", report.Series, p => p.NpcPerHour, "0.0"),
                Trend("Open freelance gigs", report.Series, p => p.OpenGigs, "N0"),
                Trend("Expired an hour", report.Series, p => p.ExpiredPerHour, "0.0"),
                Trend("Companies' claims an hour", report.Series, p => p.ClaimedPerHour, "0.00"),
            ];
            Classes = report.Classes.Select(Line).ToList();
            // When the report has no rhythm, the flag goes false and the three rhythm lists are
            // replaced with empty ones.
            HasRhythm = report.Rhythm is not null;
            Rhythm = report.Rhythm?.Figures.Select(f => new Stat(f.Label, f.Value, f.Note)).ToList() ?? [];
            RhythmBars = report.Rhythm is { } rhythm
                ? [
                    Bars("Departures by local day", rhythm.DeparturesByDay),
                    Bars("Postings by local day", rhythm.PostedByDay),
                    Bars("Departures by local hour", rhythm.DeparturesByHour),
                    Bars("Postings by local hour", rhythm.PostedByHour),
                  ]
                : [];
            // Factors are shown with two decimals, and an empty Why shows as a dash.
            RhythmRegions = report.Rhythm?.Regions.Select(x => new MonitorRegionLine(x.Name, F(x.Season), F(x.Index), F(x.Day), F(x.Busy), x.Why.Length > 0 ? x.Why : "–")).ToList() ?? [];
            // When the window has no runs, the status explains why. Otherwise it is cleared, which
            // also removes the reading message.
            Status = report.Runs == 0
                ? "No market run in this window yet: the counts start with the next world tick."
                : "";
        }
        catch (Exception ex)
        {
            // A stale load that failed returns here without logging and without touching Status.
            if (load != _loads)
            {
                return;
            }
            logger.LogWarning(ex, "The market monitor couldn't load");
            // The lists keep whatever the last successful load put in them. Only the status
            // reports the error.
            Status = "Couldn't read the market: " + ex.Message;
        }
        // Days are the range's hours divided by 24 in whole numbers, never fewer than one. So 72
        // gives 3, 36 gives 1, 12 gives 0 and then 1, and text that isn't a number gives 1. This
        // runs after a success and after a failure that was still current.
        await LoadFiguresAsync(int.TryParse(Range, out var wide) ? Math.Max(1, wide / 24) : 1, load);
    }

    // The world's daily figures use their own query and their own error handling. A server
    // without the call only hides this section.
    private async Task LoadFiguresAsync(int days, int load)
    {
        try
        {
            var report = await monitor.FiguresAsync(days);
            if (load == _loads)
            {
                Show(report);
            }
        }
        catch (Exception ex)
        {
            // This is logged as information rather than as a warning. A failure only hides the
            // section, and only when this load is still the latest.
            logger.LogInformation(ex, "The market monitor's figures couldn't load (a server older than the call?)");
            if (load == _loads)
            {
                HasFigures = false;
            }
        }
    }

    internal void Show(WorldFiguresReport f)
    {
        // The work that ended: claimed, booked by NPCs or lapsed. For example, 30 + 50 + 20 = 100.
        // It serves only as the "of" count in the notes. The percentages come from the report as
        // they are.
        var routed = f.Work.Claimed + f.Work.BookedByNpcs + f.Work.Lapsed;
        Figures =
        [
            new Stat("Taken by companies", Pct(f.Work.CompaniesPercent),
                $"{N(f.Work.Claimed)} of {N(routed)} that ended"),
            new Stat("Booked by NPC operators", Pct(f.Work.NpcsPercent),
                $"{N(f.Work.BookedByNpcs)} of {N(routed)}"),
            new Stat("Left to lapse", Pct(f.Work.LapsedPercent),
                $"{N(f.Work.Lapsed)} of {N(routed)}"),
            new Stat("Repeat clients' revenue", Pct(f.Repeat.AllPercent),
                $"companies {Pct(f.Repeat.CompanyPercent)} · NPCs {Pct(f.Repeat.NpcPercent)}"),
            new Stat("Posted", N(f.Work.Posted), $"{N(f.Work.FlownByCompanies)} flown by companies"),
            new Stat("Cancelled or no-shows", N(f.Work.Cancelled), "companies' bookings"),
        ];
        FigureSources = f.Sources.Select(s => new MonitorFigureLine(s.Label,
            $"{N(s.Jobs)} jobs ({Pct(s.JobsPercent)}) · {Money(s.RevenueUsd)} ({Pct(s.RevenuePercent)})")).ToList();
        FigureTakeUp =
        [
            .. f.ByPrice.Select(t => new MonitorFigureLine($"Price {char.ToLowerInvariant(t.Band[0])}{t.Band[1..]}",
                $"{Pct(t.TakenPercent)} taken · {N(t.Taken)} taken, {N(t.Lapsed)} lapsed")),
            .. f.ByMoney.Select(t => new MonitorFigureLine("Means: " + t.Band,
                $"{Pct(t.TakenPercent)} taken · {N(t.Taken)} taken, {N(t.Lapsed)} lapsed")),
        ];
        FigureRegions =
        [
            .. f.Busiest.Select(g => Ranked("Busiest", g)),
            .. f.Quietest.Where(q => f.Busiest.All(b => b.RegionId != q.RegionId)).Select(g => Ranked("Quietest", g)),
        ];
        // One day or fewer reads as today so far; more days name the count.
        var span = f.Days <= 1 ? "Today so far (UTC)" : $"The last {f.Days} UTC days, today so far among them";
        FiguresNote = f.Counting
            ? span + ", from the world's daily totals."
            : span + ". Counting is off on the server (WORLD_FIGURES_ENABLED=false): these are what was kept.";
        // Set only after every figure list is filled, so the section never shows with half-built
        // lists.
        HasFigures = true;
    }

    /// <summary>
    /// Capitalises the class's display name and shows a dash for each optional value that is
    /// missing. The median per hour uses en-US currency with no decimals. The final flag is true
    /// only when the NPC share is known and at least 90; a missing share gives false.
    /// </summary>
    private static MonitorClassLine Line(MonitorClassRow r)
    {
        var name = ClassProfiles.DisplayName(r.Class);
        return new(char.ToUpperInvariant(name[0]) + name[1..],
            N(r.Open), N(r.OpenGigs), N(r.Posted), N(r.NpcTaken), N(r.Claimed), N(r.Expired),
            r.NpcSharePercent is { } nps ? $"{nps:0}%" : "–",
            r.NpcWaitHours is { } wait ? $"{wait:0.0} h" : "–",
            r.MedianPerHour is { } mph ? mph.ToString("C0", Us) : "–",
            $"{r.OpenSharePercent:0}%",
            r.NpcSharePercent is >= 90);
    }

    private static string N(int n) => n.ToString("N0", Us);

    private static string F(double factor) => factor.ToString("0.00", Us);

    /// <summary>
    /// Bars are scaled so that the tallest one is <see cref="BarHeight"/> high. Each bar uses
    /// its label and share as its hint (<see cref="MonitorBarLine"/>).
    /// </summary>
    private static MonitorBars Bars(string label, IReadOnlyList<MonitorBar> bars)
    {
        // Scales to the largest percentage, never below 0.1. Percentages of 10, 20 and 40 give
        // heights of 11, 22 and 44. All zeros give top 0.1 and height 0 for every bar.
        var top = bars.Count > 0 ? Math.Max(0.1, bars.Max(b => b.Percent)) : 1;
        return new(label, bars.Select(b => new MonitorBarLine(b.Label, Math.Round(BarHeight * b.Percent / top, 1), b.Label + ": " + b.Percent.ToString("0.0", Us) + "%")).ToList());
    }

    private static MonitorTrend Trend(string label, IReadOnlyList<MonitorPoint> series, Func<MonitorPoint, double> pick, string format)
    {
        // Points are spread evenly across the width, and y is inverted so larger values sit
        // higher. The low end is held at zero or below, so the line keeps a zero baseline. Values
        // 0, 5 and 10 give (0,48), (130,24) and (260,0). A single value draws no line, but its
        // last value and range are still shown.
        var values = series.Select(pick).ToList();
        var stroke = new GeometryGroup();
        if (values.Count > 1)
        {
            var low = Math.Min(0, values.Min());
            var high = values.Max();
            // When every value equals the low end (all zeros, say), a span of 1 avoids dividing by
            // zero and lays the line along the bottom.
            var span = high - low <= 0 ? 1 : high - low;
            var points = values.Select((v, i) => new System.Windows.Point(i * TrendWidth / (values.Count - 1), TrendHeight - ((v - low) / span) * TrendHeight)).ToList();
            stroke.Children.Add(new PathGeometry([new PathFigure(points[0], [new PolyLineSegment(points.Skip(1), isStroked: true)], closed: false)]));
        }
        // Two zero-length points pin the bounds to the full box, so a flat line doesn't collapse them.
        stroke.Children.Add(new LineGeometry(new System.Windows.Point(0, 0), new System.Windows.Point(0, 0)));
        stroke.Children.Add(new LineGeometry(new System.Windows.Point(TrendWidth, TrendHeight), new System.Windows.Point(TrendWidth, TrendHeight)));
        // Freezing makes the geometry read-only once it is built.
        stroke.Freeze();
        var last = values.Count > 0 ? values[^1].ToString(format, Us) : "–";
        // An empty series shows a dash as its last value and "no runs yet" as its range.
        var range = values.Count > 0 ? values.Min().ToString(format, Us) + " to " + values.Max().ToString(format, Us) + " over the window" : "no runs yet";
        return new(label, last, range, stroke);
    }
}
