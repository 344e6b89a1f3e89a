/*
 * Shows the server's league tables for one measure, period and region, and switches the company in
 * or out of the public tables. Every filter change, and every successful toggle, runs LoadAsync.
 * LoadAsync first tries the server's Around you view through LoadAroundAsync and falls back to the
 * whole table when that view is missing or switched off. Both paths rebuild Rows, Standing and the
 * page header the same way. A shared load counter lets only the newest read write to the page. The
 * _reading flag keeps values set by code from being sent back to the server or starting extra
 * reads.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Rankings;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// The server's rankings of companies: revenue, hours flown, reputation,
/// on-time service and landings, this month, last month or all time,
/// inside the company's region or worldwide. The server ranks the rows and
/// flags the hidden ones; this page shows them, the company's standing and
/// its peers. The company's own toggle for the public tables lives here,
/// under the table it hides itself from.
/// </summary>
public sealed partial class RankingsPageViewModel(
    IRankingService rankings,
    ILogger<RankingsPageViewModel> logger) : PageViewModel
{
    public override string Title => "Rankings";
    public override string Section => "Company";
    public override string Icon => "IconTrophy";
    public override string Subtitle => "The shared world's league tables";
    public override string Placeholder => string.Empty;
    public bool HasYou => You is not null;

    /// <summary>
    /// One line of a table, already resolved: the share of the table's own
    /// leader (0..100) drives the bar, and the markers say how to read it.
    /// </summary>
    public ObservableCollection<RankingLine> Rows { get; } = [];

    /// <summary>Revenue and hours are the only figures the world's operators report themselves.</summary>
    public bool HasNpcs => Measure is "Revenue" or "HoursFlown";

    /// <summary>
    /// The filters are stored as strings and turned into enums in LoadAsync, which uses Revenue and
    /// ThisMonth when a string does not parse; a change to any of them starts a new read.
    /// </summary>
    [ObservableProperty] private string _measure = "Revenue";
    [ObservableProperty] private string _period = "ThisMonth";
    [ObservableProperty] private bool _inRegion = true;
    [ObservableProperty] private bool _playersOnly;

    /// <summary>
    /// Mirrors the server's public-tables setting; code only writes it while _reading is set, so
    /// only a change by the user is saved.
    /// </summary>
    [ObservableProperty] private bool _shownPublicly = true;
    [ObservableProperty] private string _regionChoice = "Your region";
    [ObservableProperty] private bool _hasRegion;

    [ObservableProperty] private string _explanation = string.Empty;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private string _empty = string.Empty;
    [ObservableProperty] private string _entrants = string.Empty;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasYou))] private RankingLine? _you;

    /// <summary>
    /// Stays null when the company has no region or reading it failed, and then every read goes
    /// worldwide.
    /// </summary>
    private RankingRegion? _home;
    private bool _reading;
    /// <summary>
    /// Counts reads. Each read takes the next number, and a result is shown only if no later read
    /// has started since.
    /// </summary>
    private int _load;

    public override async Task OnNavigatedToAsync()
    {
        try
        {
            _reading = true;     // loading the owner reads its toggle, which must not echo back
            // If this call throws, nothing below it in the try runs: HasRegion and InRegion keep
            // their values, the toggle is not read, and the load still runs with _home null.
            _home = await rankings.HomeRegionAsync();
            var hasRegion = _home is not null;
            var regionChoice = _home?.Name ?? "Your region";
            HasRegion = hasRegion;
            RegionChoice = regionChoice;
            // Set while _reading is on, so it starts no extra read; the single LoadAsync at the
            // end covers it.
            if (_home is null) InRegion = false;
            var publicly = await rankings.IsPublicAsync();
            // Being inside _reading keeps OnShownPubliclyChanged from saving back the value just
            // read.
            ShownPublicly = publicly;
        }
        catch (Exception ex)
        {
            // The filters are served again either way; only the region's name is missing.
            logger.LogWarning(ex, "Reading the company's region for the rankings failed");
        }
        finally
        {
            _reading = false;
        }

        // Runs whether or not the reads above failed, so the page always gets a table.
        await LoadAsync();
    }

    partial void OnMeasureChanged(string value)
    {
        // HasNpcs is computed from Measure and has no field of its own, so its change is raised
        // here before the reload reads it.
        OnPropertyChanged(nameof(HasNpcs));
        _ = LoadAsync();
    }
    partial void OnPeriodChanged(string value) => _ = LoadAsync();
    /// <summary>
    /// Only InRegion is set during navigation, so only this handler checks _reading to avoid a
    /// second read.
    /// </summary>
    partial void OnInRegionChanged(bool value) { if (!_reading) _ = LoadAsync(); }
    partial void OnPlayersOnlyChanged(bool value) => _ = LoadAsync();

    partial void OnShownPubliclyChanged(bool value)
    {
        // The owner's own toggle, here because its effect lands here. Echoes
        // of the load are swallowed by _reading.
        if (!_reading) _ = ShowAsync(value);
    }

    /// <summary>
    /// Saves the new setting and reloads so hidden rows show at once. On failure it shows the error
    /// and sets the switch back to the old value. _reading is on during that reset, so it does not
    /// trigger another save.
    /// </summary>
    private async Task ShowAsync(bool shown)
    {
        try
        {
            await rankings.SetPublicAsync(shown);
            await LoadAsync();           // the masked rows appear (or come back) at once
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Changing the company's place in the public rankings failed");
            Status = "Couldn't change it: " + ex.Message;
            // A failed save must not leave the switch lying about the state.
            _reading = true;
            try { ShownPublicly = !shown; }
            finally { _reading = false; }
        }
    }

    // ---- Around you, welded into the table view.

    [ObservableProperty] private bool _aroundYou = true;
    [ObservableProperty] private string _peersTitle = string.Empty;
    [ObservableProperty] private string _peersNote = string.Empty;
    [ObservableProperty] private bool _hasPeers;
    [ObservableProperty] private string _tableTitle = "Around you";

    partial void OnAroundYouChanged(bool value) => _ = LoadAsync();

    /// <summary>
    /// The company's peers as the server picks them, shown below the table.
    /// </summary>
    public ObservableCollection<RankingLine> Peers { get; } = [];

    /// <summary>
    /// Set once the server turned out to have no Around you view; from then
    /// on the whole table is read instead.
    /// </summary>
    private bool _noAround;

    /// <summary>
    /// Reads and shows the rows around the company and its peers. Returns
    /// <c>false</c> when the server has no such view, so the caller reads the
    /// whole table instead.
    /// </summary>
    private async Task<bool> LoadAroundAsync(int load, RankingMeasure measure, RankingPeriod period)
    {
        RankingAround around;
        try
        {
            // The players-only filter is sent only for measures that have non-player operators;
            // for the others the server always gets false.
            around = await rankings.AroundAsync(measure, period,
                InRegion ? _home?.Id : null, PlayersOnly && HasNpcs);
        }
        catch (Exception ex)
        {
            // An older server has no neighbourhood endpoint; the whole table
            // is the worst case, and the caller continues with it.
            logger.LogInformation(ex,
                "The server has no Around you view: the top of the table instead");
            // Stays set for the life of this view model: every later load goes straight to the
            // whole table.
            _noAround = true;
            return false;
        }
        if (load != _load) return true;     // a newer read has it; a stale result changes nothing

        // Clears an error message left by an earlier failed read.
        Status = string.Empty;
        TableTitle = "Around you";
        Explanation = around.Explanation;

        // Share of the leader across every shown row, so the bars of the
        // rows and the peers read sensibly taken together.
        var shares = around.Near.Concat(around.Peers)
            .Select(r => Math.Abs(r.Value)).ToList();
        // Example: Near and Peers values 200, 50 and 0 give max 200 and min 50, because zero is
        // left out of min.
        var max = shares.DefaultIfEmpty(0).Max();
        var min = shares.Where(v => v > 0).DefaultIfEmpty(0).Min();
        // Where lower is better, the smallest figure fills the bar.
        var lowestLeads = RankingRules.LowerIsBetter(measure);
        // Where higher is better, 50 of 200 gives 25. Where lower is better, 50 gives 100, 200
        // gives 25, and 0 gives 0.
        double Share(RankingRow r) => lowestLeads
            ? Math.Abs(r.Value) > 0 && min > 0 ? min / Math.Abs(r.Value) * 100 : 0
            : max <= 0 ? 0 : Math.Abs(r.Value) / max * 100;

        Rows.Clear();
        foreach (var r in around.Near) Rows.Add(LineOf(r, InRegion, Share(r)));
        // The company's own row is among Near here; only the whole-table read sets You.
        You = null;

        Standing.Clear();
        if (around.You is { } mine)
        {
            // A hidden company's rank is shown in parentheses. A company that has not entered
            // shows "Not yet", but its figure is still quoted.
            Standing.Add(new Fact("Your place", around.Entered
                    ? (mine.Hidden ? $"({mine.Rank})" : $"{mine.Rank}") : "Not yet",
                $"of {around.Entrants:N0}"));
            // When the rival to pass is a non-player operator and the server gives its period, the
            // note compares that period with this month; otherwise it compares the two figures
            // directly.
            Standing.Add(around.ToPass is { } pass
                ? new Fact("Next to pass", pass.Name,
                    (pass.IsNpc && around.NpcPeriod is { } npcPeriod
                        ? $"{pass.ValueText} in its {npcPeriod}, "
                        + $"against your {mine.ValueText} this month"
                        : $"{pass.ValueText} against your {mine.ValueText}"))
                : new Fact("Ahead of you", "No one", "you lead it", "Good"));
            Standing.Add(new Fact("Your figure", mine.ValueText, mine.Detail));
        }
        // Without a row of its own, the last in the table is what entering it takes.
        else if (around.ToPass is { } gap)
            Standing.Add(new Fact("To enter", gap.Name, "the last in the table, at " + gap.ValueText));
        // A company that has not entered goes to the header as null, so the header reads "Not in
        // this table yet".
        ShowSky(measure, period, around.Entered ? around.You : null, around.Entrants);

        Peers.Clear();
        foreach (var r in around.Peers) Peers.Add(LineOf(r, InRegion, Share(r)));
        // Peers share their bar scale with the main rows, so a peer's bar can be compared with a
        // row's.
        HasPeers = Peers.Count > 0;
        PeersTitle = around.PeersTitle;
        PeersNote = around.PeersEntrants switch
        {
            0 => string.Empty,
            1 => "1 in this size",
            var n => $"{n:N0} in this size"
        };

        // The empty-table message shows only when no rows came back and nobody has entered; rows
        // missing for other reasons leave it blank.
        Empty = Rows.Count > 0 ? string.Empty
            : around.Entrants == 0
                ? "No one stands in this table yet: the first company to fly in the period will."
                : string.Empty;
        Entrants = around.Entrants switch
        {
            0 => string.Empty,
            1 => "1 in the table",
            var n => $"{n:N0} in the table"
        };
        // The header count uses the same text as the entrants line.
        HeaderCount = Entrants;
        return true;
    }

    // ---- Loading.

    private async Task LoadAsync()
    {
        // Taking the number before any await means a read that starts later always holds a higher
        // number.
        var load = ++_load;
        try
        {
            var measure = Enum.TryParse<RankingMeasure>(Measure, out var m) ? m : RankingMeasure.Revenue;
            var period = Enum.TryParse<RankingPeriod>(Period, out var p) ? p : RankingPeriod.ThisMonth;

            // Around you is the view's look: the company's own place and the
            // rows near it, its peers below. The server places the
            // filters; the shares are taken over what is shown.
            if (AroundYou && !_noAround && await LoadAroundAsync(load, measure, period)) return;
            // Reached when Around you is off, already known to be missing, or has just failed; a
            // newer read may have started during that failed call.
            if (load != _load) return;

            // The whole table, without the peers block: an older server, or
            // Around you switched off.
            HasPeers = false;
            // The peers block is cleared before the table is fetched, so old peers never sit
            // beside the new table.
            PeersTitle = string.Empty;
            PeersNote = string.Empty;
            TableTitle = "The table";
            Peers.Clear();
            var table = await rankings.TableAsync(measure, period,
                InRegion ? _home?.Id : null, PlayersOnly && HasNpcs);
            if (load != _load) return;   // a newer read has it; a stale result changes nothing
            Status = string.Empty;
            Explanation = table.Explanation;

            // Each bar is the row's share of the table's leader. A table whose
            // first figure is below its last leads with the smallest figure,
            // so the smallest figure above zero fills the bar.
            var lowestLeads = table.Rows.Count > 1
                && table.Rows[0].Value < table.Rows[^1].Value;
            // Example: rows 3, 5, 9 have first below last, so best is 3. Then 9 gets 33.3, 3 gets
            // 100, and a zero value gets 100. Rows 9, 5, 3 instead take best 9, so 3 gets 33.3.
            var best = lowestLeads
                ? table.Rows.Select(r => Math.Abs(r.Value)).Where(v => v > 0).DefaultIfEmpty(0).Min()
                : table.Rows.Select(r => Math.Abs(r.Value)).DefaultIfEmpty(0).Max();
            double Share(RankingRow r) => best <= 0
                ? 0                            // empty table or an all-zero leader: nothing to share out
                : lowestLeads
                    ? Math.Abs(r.Value) <= 0 ? 100 : best / Math.Abs(r.Value) * 100
                    : Math.Abs(r.Value) / best * 100;

            Rows.Clear();
            foreach (var r in table.Rows)
                Rows.Add(LineOf(r, InRegion, Share(r)));

            You = table.You is { } you ? LineOf(you, InRegion, Share(you)) : null;

            Standing.Clear();
            // If the company's row is not among the listed rows, the table's separate You row is
            // used.
            var mine = table.Rows.FirstOrDefault(r => r.IsYou) ?? table.You;
            if (mine is not null)
            {
                Standing.Add(new Fact("Your place", mine.Hidden ? $"({mine.Rank})" : $"{mine.Rank}",
                    $"of {table.Entrants:N0}"));
                // Finds the nearest better rank on show: with your rank 7 and listed ranks 1 to 5,
                // it picks rank 5.
                var above = table.Rows.Where(r => r.Rank < mine.Rank).OrderByDescending(r => r.Rank).FirstOrDefault();
                Standing.Add(above is null
                    ? new Fact("Ahead of you", "No one", "you lead it", "Good")
                    : new Fact("To pass", above.Name,
                        above.IsNpc && above.Detail.StartsWith("last 30 days", StringComparison.Ordinal)
                            ? $"{above.ValueText} in 30 days, against your {mine.ValueText}"
                            : $"{above.ValueText} against your {mine.ValueText}"));
                Standing.Add(new Fact("Your figure", mine.ValueText, mine.Detail));
            }
            // Must come after Standing is filled, because the header takes its stats from
            // Standing.
            ShowSky(measure, period, mine, table.Entrants);

            // No empty-table message when the explanation contains "off", even with no entrants.
            Empty = Rows.Count > 0 ? string.Empty
                : table.Entrants == 0 && !table.Explanation.Contains("off", StringComparison.Ordinal)
                    ? "No one stands in this table yet: the first company to fly in the period will."
                    : string.Empty;
            Entrants = table.Entrants switch
            {
                0 => string.Empty,
                1 => "1 in the table",
                var n => $"{n:N0} in the table"
            };
            HeaderCount = Entrants;
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Reading the rankings failed");
            // An older read that fails leaves the newer read's status alone.
            if (load == _load) Status = "Couldn't read the rankings: " + ex.Message;
        }
    }

    /// <summary>
    /// Builds the page header. The title gives the rank, marked "Would be" when hidden, with the
    /// measure. The subtitle gives the place and period. The stats are copied from Standing,
    /// leaving out "Your place" because the title already says it.
    /// </summary>
    private void ShowSky(RankingMeasure measure, RankingPeriod period,
        RankingRow? mine, int entrants)
    {
        var what = measure switch
        {
            RankingMeasure.HoursFlown => "in hours flown",
            RankingMeasure.Reputation => "in reputation",
            RankingMeasure.OnTime => "on time",
            RankingMeasure.SmoothLandings => "for smooth landings",
            _ => "in revenue"
        };
        var when = period switch
        {
            RankingPeriod.LastMonth => "last month",
            RankingPeriod.AllTime => "all time",
            _ => "this month"
        };
        // The region's name appears only when the region filter is on and the home region is
        // known; otherwise the header says Worldwide.
        var place = InRegion && _home is { } r ? "Around " + r.Name : "Worldwide";
        var title = mine is null
            ? "Not in this table yet"
            : $"{(mine.Hidden ? "Would be " : "")}{PageSky.Ordinal(mine.Rank)} of {entrants:N0} {what}";
        Sky = new PageSky(
            title,
            $"{place}, {when}" + (mine?.Hidden == true ? "; kept out of the public tables" : ""),
            [.. Standing.Where(f => f.Label != "Your place").Select(f => new Stat(f.Label, f.Value, f.Note, f.Tone == "Good"))]);
    }

    /// <summary>The ranks worth quoting on their own.</summary>
    public ObservableCollection<Fact> Standing { get; } = [];

    /// <summary>
    /// Turns a server row into a display line. Hidden ranks are shown in parentheses and carry the
    /// marker explaining them. The region column is blank when the view is limited to one region.
    /// The share is clamped to 0..100 for the bar.
    /// </summary>
    private static RankingLine LineOf(RankingRow r, bool inRegion, double share) => new(
        Rank: r.Hidden ? $"({r.Rank})" : r.Rank.ToString(CultureInfo.InvariantCulture),
        Name: r.Name,
        Code: r.Code ?? string.Empty,
        IsNpc: r.IsNpc,
        Value: r.ValueText,
        Detail: r.Detail,
        Region: inRegion ? string.Empty : r.RegionName ?? string.Empty,
        IsYou: r.IsYou,
        Note: r.Hidden ? "Kept out of the public tables: this is where you'd stand."
            : r.IsYou ? "You" : string.Empty,
        Share: Math.Clamp(share, 0, 100),
        Hidden: r.Hidden,
        Look: r.Look);
}
