/*
 * Lists, on request, the aircraft titles the sim reports and, for each fleet type, the sim model
 * ramp traffic would use for it. It also exposes the keep-on-taxi setting and a status line for
 * the ramp driver. ListAsync starts the link, then gathers titles, the catalogue and pilot
 * ratings, and derives types and models through RampTrafficRules. Show then refills the two
 * observable collections and the summary text. Listing blocks a second run while one is in
 * progress, and Refresh re-raises Status, which reads the optional driver.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Ramp;
using BelveRo.Core.Pilot;
using BelveRo.Core.Ramp;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>One line of the list of aircraft titles the sim reported.</summary>
public sealed record RampTitleRow(string Title, string Liveries);

/// <summary>One line of what the Ramp will create: a fleet type, the model the sim gives it, and how.</summary>
public sealed record RampTypeRow(string Model, string InThisSim, Chip How);

/// <summary>Ramp traffic.</summary>
public sealed partial class RampToolsViewModel : ObservableObject
{
    private readonly IRampLink link;
    private readonly ICharterBoardService board;
    private readonly IPilotService pilot;
    private readonly RampTrafficOptions options;
    private readonly ILogger<RampToolsViewModel> logger;
    /// <summary>
    /// May be null, in which case Status is always an empty string.
    /// </summary>
    private readonly RampTrafficDriver? driver;

    [ObservableProperty] private string _listStatus = "Lists what your sim can show, in a flight; nothing is created.";
    /// <summary>
    /// Set before the first await and cleared in finally, so a failed or early-returning run never
    /// leaves the command locked.
    /// </summary>
    [ObservableProperty] private bool _listing;

    public RampToolsViewModel(IRampLink link, ICharterBoardService board, IPilotService pilot, RampTrafficOptions options, ILogger<RampToolsViewModel> logger, RampTrafficDriver? driver = null)
    {
        this.link = link;
        this.board = board;
        this.pilot = pilot;
        this.options = options;
        this.logger = logger;
        this.driver = driver;
        Types = [];
        Titles = [];
    }

    /// <summary>What the Ramp is doing right now, for the banner that follows this page.</summary>
    public string Status => driver is null ? "" : $"Now: {driver.Status} ({driver.CreatedThisRun} of {options.MaxPerSession} asked of the sim in this run).";

    public bool KeepOnTaxi
    {
        // Settings are loaded on every read, so a value saved elsewhere shows up the next time
        // this is read.
        get => PlayerSettings.Load().RampTrafficKeepOnTaxi;
        set
        {
            var settings = PlayerSettings.Load();
            // Saves and raises the change only when the value actually differs.
            if (settings.RampTrafficKeepOnTaxi == value)
            {
                return;
            }
            settings.RampTrafficKeepOnTaxi = value;
            settings.Save();
            OnPropertyChanged();
        }
    }

    /// <summary>
    /// The driver raises no change notice here, so callers must call this to update the banner.
    /// </summary>
    public void Refresh() => OnPropertyChanged(nameof(Status));

    public ObservableCollection<RampTypeRow> Types { get; }
    public ObservableCollection<RampTitleRow> Titles { get; }

    /// <summary>Ask the sim which aircraft titles it has, read what the catalogue says it needs, and list the result.</summary>
    [RelayCommand]
    private async Task ListAsync()
    {
        // A second click during a listing returns at once instead of querying the sim twice.
        if (Listing)
        {
            return;
        }
        Listing = true;
        ListStatus = "Asking MSFS 2024 for its aircraft…";
        try
        {
            if (!await link.StartAsync())
            {
                // Types and Titles keep whatever an earlier listing put in them.
                ListStatus = "The ramp link didn't start: the app's log says why.";
                return;
            }
            var titles = await link.ListAsync();
            var catalogue = await board.TypesAsync();
            var ratings = await pilot.InfosAsync();
            // Types have to be built before Models can be worked out, because Models takes them as
            // input.
            var types = RampTrafficRules.TypesFrom(catalogue.Values, ratings);
            var models = RampTrafficRules.Models(titles, types, options);
            Show(titles, types, models);
            logger.LogInformation("Ramp traffic: this sim lists {Count} aircraft titles: {Titles}", titles.Count, string.Join("; ", titles.Select(t => $"{t.Title} ({t.Liveries.Count} liveries)")));
            // Logs the rows after Show has built them, so the log matches what is on screen.
            foreach (var row in Types)
            {
                logger.LogInformation("Ramp traffic: {Model} gets {Model2} ({How})", row.Model, row.InThisSim, row.How.Text);
            }
        }
        catch (Exception ex)
        {
            logger.LogWarning(ex, "Ramp traffic: the sim's aircraft couldn't be listed");
            // As with a failed start, rows from an earlier listing stay in place if Show was not
            // reached.
            ListStatus = "The sim's aircraft couldn't be listed: " + ex.Message;
        }
        finally
        {
            Listing = false;
            Refresh();
        }
    }

    /// <summary>
    /// What the listing shows. Two lists rather than one: the fleet types with the model each gets, and the titles
    /// the sim reported with their liveries.
    /// </summary>
    internal void Show(IReadOnlyList<SimTitle> titles, IReadOnlyList<RampType> types, RampModels models)
    {
        Types.Clear();
        foreach (var row in Rows(types, models))
        {
            Types.Add(row);
        }
        Titles.Clear();
        foreach (var title in titles)
        {
            // A title with 0 liveries shows "its default livery", 1 shows "1 livery", and 3 shows
            // "3 liveries".
            Titles.Add(new RampTitleRow(title.Title, title.Liveries.Count == 0 ? "its default livery" : title.Liveries.Count == 1 ? "1 livery" : $"{title.Liveries.Count} liveries"));
        }
        // The counts match on chip text, so these strings must stay identical to the ones Rows
        // uses.
        var own = Types.Count(r => r.How.Text == "Own model");
        var standIn = Types.Count(r => r.How.Text == "Stand-in");
        ListStatus = $"{titles.Count} titles, {titles.Sum(t => Math.Max(1, t.Liveries.Count))} liveries. Types: {own} own model, {standIn} stand-in, {Types.Count - own - standIn} none.";
    }

    /// <summary>Type by type, and the model the sim gives it and how.</summary>
    internal static IReadOnlyList<RampTypeRow> Rows(IReadOnlyList<RampType> types, RampModels models) => [.. types
        .OrderBy(t => t.Class)
        .ThenBy(t => t.TypeName, StringComparer.Ordinal)
        .Select(t =>
        {
            // A type's own model wins over any substitute.
            var own = models.Own(t.TypeName);
            if (own is not null)
            {
                return new RampTypeRow(AircraftLabels.Name(t.TypeName), own, new Chip("Own model", "Good", "", ""));
            }
            var standIn = models.StandInType(t.TypeName);
            if (standIn is not null && models.Own(standIn) is { } substituted)
            {
                return new RampTypeRow(AircraftLabels.Name(t.TypeName), substituted + ", the " + AircraftLabels.Name(standIn) + "'s", new Chip("Stand-in", "Info", "", ""));
            }
            return new RampTypeRow(AircraftLabels.Name(t.TypeName), "No native model of its class in this sim", new Chip("Not shown", "Muted", "", ""));
        })];
}
