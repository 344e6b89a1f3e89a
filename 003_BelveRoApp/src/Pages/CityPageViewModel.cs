/*
 * Builds the view state for one city's page from the profile the airport service reads. OpenView
 * parks a requested "city#Section" string, and the next OnNavigatedToAsync takes it up, loads the
 * city, and hands the result to Show. Show clears everything and then rebuilds the airport rows,
 * the seasonal bars, the client-type chips and the titled sections. Clear and Show share the
 * observable properties and collections, so every load starts from an empty page. The static
 * helpers turn a twelve-value seasonal curve into bar heights and a scale line.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Airports;
using BelveRo.Core.Charters;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// A city's page — what brings clients to it: its airports and their share of
/// what each draws, the seasonal curve, and the things to do there — events,
/// holidays, resorts, firms' HQ. Arriving with a section (the Arts or Resorts
/// chip) opens that section.
/// </summary>
public sealed partial class CityPageViewModel : PageViewModel
{
    /// <summary>The height a full-height season bar reaches.</summary>
    internal const double BarTop = 56;

    /// <summary>
    /// Numbers and month names are all formatted with the invariant culture, so "Jan" and "1.50" do
    /// not change with the machine's locale.
    /// </summary>
    private static readonly System.Globalization.CultureInfo Us = System.Globalization.CultureInfo.InvariantCulture;

    private readonly IAirportService _airports;
    private readonly ILogger<CityPageViewModel> _logger;
    private readonly CharterOptions? _charters;
    /// <summary>
    /// Set only by OpenView and taken up at the next navigation, so a request made before
    /// navigation is not lost.
    /// </summary>
    private string? _pending;
    /// <summary>
    /// Stays set after a load, so returning to the page without a new request reloads the same
    /// city.
    /// </summary>
    private string? _current;
    /// <summary>
    /// The fragment after '#', read by Show to decide which section arrives opened. It is set
    /// before the await, so Show always sees the fragment of its own request.
    /// </summary>
    private string? _section;

    /// <summary>
    /// When charters is null, the event-trip window used for chips falls back to 0 days.
    /// </summary>
    public CityPageViewModel(IAirportService airports, ILogger<CityPageViewModel> logger, CharterOptions? charters = null)
    {
        _airports = airports;
        _logger = logger;
        _charters = charters;
        Status = "";
        Name = "";
        DemandLine = "";
        Rhythm = "";
        SeasonLine = "";
        SeasonScale = "";
        Airports = [];
        Season = [];
        Sections = [];
        ClientTypes = [];
    }

    public override string Title => "City";
    public override string Section => "Operations";
    public override string Icon => "IconMapMarker";
    public override string Subtitle => "What brings clients to a city";
    public override string Placeholder => "";

    [ObservableProperty]
    public partial string Status { get; set; }

    [ObservableProperty]
    public partial bool HasCity { get; set; }

    [ObservableProperty]
    public partial string Name { get; set; }

    /// <summary>"Demand measured from real charter flying" or the estimate note.</summary>
    [ObservableProperty]
    public partial string DemandLine { get; set; }

    /// <summary>The city's rhythm line, as the profile gives it.</summary>
    [ObservableProperty]
    public partial string Rhythm { get; set; }

    /// <summary>"Busiest in Dec, quietest in …".</summary>
    [ObservableProperty]
    public partial string SeasonLine { get; set; }

    /// <summary>The bars' baseline — the curve the bar heights are measured from.</summary>
    [ObservableProperty]
    public partial string SeasonScale { get; set; }

    [ObservableProperty]
    public partial bool HasSeason { get; set; }

    /// <summary>Whether any chips say what kind of clients the city brings.</summary>
    [ObservableProperty]
    public partial bool HasClientTypes { get; set; }

    /// <summary>One line per airport: the card's rows and their shares.</summary>
    public ObservableCollection<CityAirportRow> Airports { get; }

    /// <summary>Twelve bars — how busy the city's draw runs by month.</summary>
    public ObservableCollection<SeasonBar> Season { get; }

    /// <summary>Every populated bucket, each under its heading.</summary>
    public ObservableCollection<CitySection> Sections { get; }

    /// <summary>Who the city brings, one chip per client type.</summary>
    public ObservableCollection<DrawChipView> ClientTypes { get; }

    /// <summary>The event-trip window, in days, the chips are viewed against.</summary>
    private double postDays;

    /// <summary>"#Arts" — arriving from a chip: land on that section, opened.</summary>
    public override void OpenView(string view)
    {
        // A blank or whitespace-only view is ignored and leaves any earlier pending request in
        // place.
        if (view.Trim().Length > 0)
        {
            _pending = view.Trim();
        }
    }

    // --- Reading -------------------------------------------------------------

    public override async Task OnNavigatedToAsync()
    {
        // A pending request replaces the current city exactly once and is then consumed.
        if (_pending is { } pending)
        {
            _current = pending;
            _pending = null;
        }

        // With no city ever requested, the page is left as it is and nothing is loaded.
        if (_current is not { } id)
        {
            return;
        }

        // A section rides after the city as "city#Arts".
        string leaf;
        string? fragment;
        // The split keeps at most two parts. "Paris#Arts" gives leaf "Paris" and fragment "Arts",
        // while "Paris#Arts#x" gives fragment "Arts#x". With no '#', the fragment is null.
        if (id.Split('#', 2) is [var l, var f])
        {
            (leaf, fragment) = (l, f);
        }
        else
        {
            (leaf, fragment) = (id, null);
        }

        _section = fragment;
        var load = NextLoad();
        try
        {
            var city = await _airports.CityAsync(leaf);
            // A later navigation may have started while this read awaited. When Superseded says
            // so, the stale result is dropped without touching the page.
            if (Superseded(load))
            {
                return;
            }

            Show(city);
        }
        catch (Exception ex)
        {
            // A failure from a superseded load is dropped too, so it cannot wipe a newer city's
            // page.
            if (Superseded(load))
            {
                return;
            }

            _logger.LogWarning(ex, "Reading the city {Region} failed", leaf);
            // The page is cleared before the status is set, because Clear also empties Status.
            Clear();
            Status = $"Couldn't read this city: {ex.Message}";
        }
    }

    private void Clear()
    {
        HasCity = false;
        Name = "";
        DemandLine = "";
        Rhythm = "";
        SeasonLine = "";
        SeasonScale = "";
        HasSeason = false;
        Status = "";
        Airports.Clear();
        Season.Clear();
        Sections.Clear();
        ClientTypes.Clear();
        HasClientTypes = false;
        // Sky is reset as well, so a failed or missing city leaves no header from the previous
        // one.
        Sky = null;
    }

    // --- Shaping -------------------------------------------------------------

    /// <summary>Fills the page from the city that read — deterministic, and the test seam.</summary>
    internal void Show(CityProfile? city)
    {
        // Clear runs first on every call, so Show can be called repeatedly without rows piling up.
        Clear();
        if (city is null)
        {
            Status = "No city page for this region.";
            return;
        }

        Name = city.Name;
        HasCity = true;
        foreach (var apt in city.Airports)
        {
            // An airport the region doesn't draw from shows no share.
            var share = apt.SharePercent is { } p
                ? p < 1 ? "Under 1%" : $"{p.ToString("0", Us)}%"
                : "—";
            // A null share with Measured still reads "Measured". The row tone is "Good" only for
            // measured airports.
            var note = apt.Measured ? "Measured"
                : apt.SharePercent is null ? "Not drawn from"
                : "Estimate";
            var from = apt.Source.Length > 0 ? apt.Source
                : apt.SharePercent is null ? "No hard runway the board draws from"
                : "Its share of the region's draw, evenly";
            Airports.Add(new CityAirportRow(apt.Icao, apt.Name, share, note, from,
                apt.Measured ? "Good" : "Muted"));
        }

        DemandLine = city.Measured
            ? "Demand measured from real charter flying"
            : "Demand is an estimate: no source measures this city";

        // A curve is used only when it has exactly twelve values. Any other length leaves
        // HasSeason false and shows no bars.
        if (city.Season is { Length: 12 } season)
        {
            foreach (var bar in SeasonBars(season, AppClock.UtcNow.Month))
            {
                Season.Add(bar);
            }

            // Busiest and quietest by the months themselves, whatever the bar
            // rendering does with a flat or near-flat curve.
            var busy = Array.IndexOf(season, season.Max()) + 1;
            // IndexOf returns the first match, so on a tie the earliest month wins. The +1 turns
            // the 0-based index into a month number from 1 to 12.
            var quiet = Array.IndexOf(season, season.Min()) + 1;
            SeasonLine = $"Busiest in {Us.DateTimeFormat.GetAbbreviatedMonthName(busy)}, "
                + $"quietest in {Us.DateTimeFormat.GetAbbreviatedMonthName(quiet)}";
            SeasonScale = SeasonScaleOf(season);
            HasSeason = true;
        }

        Rhythm = city.Rhythm ?? "";
        // Must be assigned before the chip loops below, because the local View function reads
        // postDays at each call.
        postDays = _charters?.Clients.EventTrips.WindowDays ?? 0;
        foreach (var chip in city.ClientTypes ?? [])
        {
            ClientTypes.Add(View(chip));
        }

        HasClientTypes = ClientTypes.Count > 0;

        foreach (var kind in DrawKinds.Institutions)
        {
            // Sections follow the order of DrawKinds.Institutions. An institution whose kind is
            // not in that list gets no section.
            var chips = city.Institutions.Where(c => c.Kind == kind).Select(View).ToList();
            if (chips.Count > 0)
            {
                // The arrival carries "#Arts" to the arts section, opened.
                Sections.Add(new CitySection(KindTitle(kind), chips, "", kind == "Arts" && _section == "Arts"));
            }
        }

        if (city.Events.Count > 0)
        {
            Sections.Add(new CitySection($"Events, next {city.EventDays} days",
                new List<DrawChipView>(city.Events.Select(View))));
        }

        if (city.Teams.Count > 0)
        {
            Sections.Add(new CitySection("Teams and venues", new List<DrawChipView>(city.Teams.Select(View))));
        }

        // The city's culture bucket is two horizons: the public holidays closing
        // in over the coming days, then the people the city sends abroad.
        var holidays = (city.Culture ?? []).Where(c => c.Section == "Holidays").ToList();
        if (holidays is { Count: > 0 })
        {
            Sections.Add(new CitySection("Holidays ahead", new List<DrawChipView>(holidays.Select(View))));
        }

        var abroad = (city.Culture ?? []).Where(c => c.Section == "Abroad").ToList();
        if (abroad is { Count: > 0 })
        {
            Sections.Add(new CitySection("Where its people go abroad", new List<DrawChipView>(abroad.Select(View))));
        }

        if (city.Resorts.Count > 0)
        {
            Sections.Add(new CitySection("Resorts and seasons",
                new List<DrawChipView>(city.Resorts.Select(View)), "", _section == "Resorts"));
        }

        if (city.Centre is { } centre)
        {
            Sections.Add(new CitySection("Financial centre", [View(centre)]));
        }

        // The note reads "" with no other firms. With no known firms and 3 others it reads "3
        // firms you don't know yet". With 2 known firms and 1 other it reads "and 1 more firm".
        if (city.Firms.Count + city.OtherFirms > 0)
        {
            Sections.Add(new CitySection("Firms headquartered here",
                new List<DrawChipView>(city.Firms.Select(View)),
                city.OtherFirms == 0 ? ""
                    : city.Firms.Count == 0
                        ? $"{Count(city.OtherFirms, "firm")} you don't know yet"
                        : $"and {Count(city.OtherFirms, "more firm")}"));
        }

        if (city.SecondHomes is { } homes)
        {
            Sections.Add(new CitySection("Second homes", [View(homes)]));
        }

        var institutions = city.Institutions.Count;
        Sky = new PageSky(
            city.Name,
            $"{city.Size} city · {city.Country} · {Count(city.Airports.Count, "airport")}",
            new[]
            {
                new Stat("Airports", city.Airports.Count.ToString(Us), ""),
                new Stat("Institutions", institutions.ToString(Us), ""),
                new Stat("Events", city.Events.Count.ToString(Us), $"next {city.EventDays} days"),
            });

        // The globe marker uses the first airport listed. A city with no airports gets none.
        EarthPlace = city.Airports.FirstOrDefault() is { } first
            ? new EarthPlace(first.Icao)
            : null;

        // Counts chips in the sections only; the client-type chips are not included.
        HeaderCount = Count(Sections.Sum(s => s.Chips.Count), "draw");

        // Every chip is viewed against this city and the event-trip window.
        DrawChipView View(DrawChip c) => DrawChips.View(c, city.RegionId, null, city.Name, postDays);
    }

    /// <summary>
    /// The twelve bars: one letter per month, each a fraction of a full-height
    /// bar above a baseline just under the curve's own trough — so the
    /// month-to-month rise reads, not just where the tallest is. The shortest
    /// month keeps a sliver of height: a bar is never empty.
    /// </summary>
    internal static IReadOnlyList<SeasonBar> SeasonBars(double[] season, int nowMonth)
    {
        // Worked example with min 0.8 and max 1.2: the baseline is 0.8 − 0.04 = 0.76. The peak
        // month is 56 × 0.44 / 0.44 = 56, and the trough is 56 × 0.04 / 0.44 ≈ 5.1.
        var min = season.Min();
        var max = season.Max();
        var baseline = Baseline(min, max);
        var bars = new List<SeasonBar>(12);
        for (var month = 1; month <= 12; month++)
        {
            var name = Us.DateTimeFormat.GetAbbreviatedMonthName(month);
            // A range under 1e-9 counts as flat, which also avoids dividing by a zero range.
            var height = max - min < 1e-9
                ? BarTop / 2 // a flat curve: every bar at half height
                : Math.Max(4, BarTop * (season[month - 1] - baseline) / (max - baseline));
            // The bar label is the first letter of the invariant month name. The tooltip reads,
            // for example, "Dec: 1.20× a usual month".
            bars.Add(new SeasonBar(name[..1], height, month == nowMonth,
                $"{name}: {season[month - 1].ToString("0.00", Us)}× a usual month"));
        }

        return bars;
    }

    /// <summary>The baseline the bars are measured from: 10% below the trough.</summary>
    private static double Baseline(double min, double max)
        => Math.Max(0, min - ((max - min) * 0.1));

    /// <summary>What the bars' bottom means — the one line the labels need.</summary>
    internal static string SeasonScaleOf(double[] season)
    {
        var min = season.Min();
        var max = season.Max();
        // With min 0.8 and max 1.2 this gives "Bars from 0.76× a usual month · busiest 1.50× the
        // quietest". When min is 0 or below, the ratio is replaced by "far over".
        return max - min < 1e-9
            ? "Every month the same"
            : $"Bars from {Baseline(min, max).ToString("0.00", Us)}× a usual month · "
              + $"busiest {(min > 0 ? $"{(max / min).ToString("0.00", Us)}×" : "far over")} the quietest";
    }

    /// <summary>The section heading for an institution kind.</summary>
    private static string KindTitle(string kind) => kind switch
    {
        "University" => "Universities",
        "Hospital" => "Hospitals",
        "Government" => "Government",
        "Club" => "Clubs",
        "Arts" => "Arts",
        "Research" => "Research",
        "Finance" => "Finance",
        "Convention" => "Conventions",
        "Studio" => "Studios",
        // Any other kind heads its own section.
        _ => kind,
    };

    /// <summary>
    /// N0 adds group separators, so 1200 gives "1,200 draws". Only exactly 1 drops the "s".
    /// </summary>
    private static string Count(int n, string noun) => $"{n.ToString("N0", Us)} {noun}{(n == 1 ? "" : "s")}";
}
