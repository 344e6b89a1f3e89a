/*
 * Reads the pilot's starter offers through IStarterService, turns each into a StarterRow, keeps
 * them all in _all, and rebuilds Groups from them by aircraft class. Add-ons are hidden unless the
 * box is ticked or the row is chosen. Select marks exactly one row across _all, sets Selected and
 * refills Terms from TermsOf. StartAsync commits the lease by the row's type name and raises
 * Started only when nothing fails. Loading or starting never throws to the caller: failures are
 * logged and put in Message. LoadAsync must run before any row exists, and inside it the choice is
 * restored before Group, because the filter reads IsSelected.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Pilot;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// One offer, laid out for the list.
/// </summary>
public sealed partial class StarterRow : ObservableObject
{
    /// <summary>The offer behind the row.</summary>
    public required StarterOffer Offer { get; init; }

    /// <summary>The type, as the lease is taken by it.</summary>
    public string Name => Offer.TypeName;

    /// <summary>The name of the aircraft.</summary>
    public string DisplayName => Offer.DisplayName;

    /// <summary>Where it's flown, and that it arrives with its simulator: an edition, or an add-on you'd buy for one.</summary>
    public string InTheSim => Offer.SimModelText;

    /// <summary>What it carries, and how fast, where that's known.</summary>
    public required string Specs { get; init; }

    /// <summary>The weekly bill.</summary>
    public required string Weekly { get; init; }

    /// <summary>What the bill is made of, when there's more than the lease.</summary>
    public required string WeeklyNote { get; init; }

    /// <summary>When the company's work covers it, in hours flown a week.</summary>
    public required string BreakEven { get; init; }

    /// <summary>The simulator, or that it's an add-on you'd buy for one.</summary>
    public required Chip Edition { get; init; }

    /// <summary>What it comes with: the type ratings its pilots are rated on.</summary>
    public required IReadOnlyList<Chip> RatingChips { get; init; }

    /// <summary>Whether it's an add-on you'd buy for the simulator, hidden until asked.</summary>
    public bool IsAddOn => Offer.Sim == SimModel.AddOn;

    /// <summary>Whether this is the chosen one.</summary>
    [ObservableProperty]
    private bool _isSelected;
}

/// <summary>One group on the page: its noun, and the rows under it.</summary>
/// <param name="Title">"Airliners", "Turboprops", and so on.</param>
/// <param name="Rows">Its offers.</param>
public sealed record StarterGroup(string Title, IReadOnlyList<StarterRow> Rows);

/// <summary>
/// The page: what you can start in, what it'll cost you each week, and where the chosen one's
/// agreement is spelled out before you say yes.
/// </summary>
public sealed partial class StarterPicker : ObservableObject
{
    /// <summary>
    /// One service serves both steps: LoadAsync reads offers from it and StartAsync commits through
    /// it.
    /// </summary>
    private readonly IStarterService starter;
    private readonly Microsoft.Extensions.Logging.ILogger logger;

    /// <param name="starter">What the page reads and commits through.</param>
    /// <param name="logger">Where failures are recorded, naming the step.</param>
    public StarterPicker(IStarterService starter, Microsoft.Extensions.Logging.ILogger logger)
    {
        this.starter = starter;
        this.logger = logger;
        // Both collections are created once and only ever cleared and refilled in place, so a
        // bound view keeps the same instance throughout.
        Groups = [];
        Terms = [];
    }

    /// <summary>Raised once the lease is taken, so the host opens the work.</summary>
    public event EventHandler? Started;

    /// <summary>The offers on the page, grouped.</summary>
    public ObservableCollection<StarterGroup> Groups { get; }

    /// <summary>The chosen offer written out, a line a term.</summary>
    public ObservableCollection<Fact> Terms { get; }

    /// <summary>Whether this pilot may start in one of the offers.</summary>
    [ObservableProperty]
    private bool _eligible;

    /// <summary>Why not, when the pilot may not.</summary>
    [ObservableProperty]
    private string _why = "";

    /// <summary>A failure, said in the window rather than in a thrown exception.</summary>
    [ObservableProperty]
    private string _message = "";

    /// <summary>How many offers are left out of the list below, and where to find them.</summary>
    [ObservableProperty]
    private string _addOnNote = "";

    /// <summary>Add-ons show only while its box is ticked, so whatever is ticked changes the list, not just that box.</summary>
    [ObservableProperty]
    private bool _showAddOns;

    /// <summary>The offer to start in, if there is one.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelection), nameof(StartText))]
    [NotifyCanExecuteChangedFor(nameof(StartCommand))]
    private StarterRow? _selected;

    /// <summary>Whether there is one: the bar commits to somebody, never to nothing.</summary>
    public bool HasSelection => Selected is not null;

    /// <summary>What the bar says, named for the aircraft it'll start a company in.</summary>
    public string StartText => Selected is { } s ? $"Start in the {s.DisplayName}" : "Start";

    /// <summary>Every offer, before the add-ons filter, so that ticking the box can bring them back without asking twice.</summary>
    private IReadOnlyList<StarterRow> _all = [];

    /// <summary>Asks what this pilot can start in, shows the offers, and keeps the earlier choice if it is still here.</summary>
    public async Task LoadAsync()
    {
        try
        {
            // The result carries eligibility, an optional reason and the offers themselves.
            var got = await starter.StarterAsync();
            Eligible = got.Eligible;
            // A null reason becomes an empty string, so Why is never null.
            Why = got.Why ?? "";

            // A successful fetch wipes any earlier failure text; if the fetch throws, the catch
            // below replaces it instead.
            Message = "";
            // Every load builds fresh StarterRow objects, so the previously selected row is no
            // longer an element of _all.
            _all = [.. got.Offers.Select(Row)];

            // The count covers all offers, whatever the box says: three add-ons give "3 more as
            // add-ons you'd buy for the sim", and none gives an empty note.
            var addOns = _all.Count(r => r.IsAddOn);
            AddOnNote = addOns == 0 ? "" : $"{addOns} more as add-ons you'd buy for the sim";

            // Keeps the earlier choice when it is still on offer.
            var kept = Selected;
            // Because the rows are new objects, the earlier choice is found by type name, not by
            // reference. A match goes through Select, so the new row is marked and Terms is
            // rebuilt; no match clears Selected, which turns HasSelection false and disables
            // StartCommand.
            var again = kept is null ? null : _all.FirstOrDefault(r => r.Name == kept.Name);
            if (again is not null) Select(again);
            else Selected = null;

            // Grouping runs after the choice is restored, because a chosen add-on stays visible
            // only once its IsSelected is set.
            Group();
        }
        catch (Exception ex)
        {
            // The exception goes to the log in full, while the window shows only its message text.
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(logger, ex, "Loading the starter aircraft failed");
            Message = $"Couldn't load the starter aircraft: {ex.Message}";
        }
    }

    /// <summary>Ticking or unticking the box rebuilds the tiles.</summary>
    partial void OnShowAddOnsChanged(bool value) => Group();

    /// <summary>Rebuilds the tiles, add-ons left out while the box is unticked unless one is chosen.</summary>
    private void Group()
    {
        // Groups are rebuilt from nothing on each call, and GroupBy keeps classes in the order
        // their first offer appears in _all.
        Groups.Clear();

        // A row passes if the box is ticked, if it isn't an add-on, or if it is selected. With the
        // box unticked, an unchosen add-on is dropped, while a chosen one still shows under its
        // class.
        foreach (var g in _all.Where(r => ShowAddOns || !r.IsAddOn || r.IsSelected).GroupBy(r => r.Offer.Class))
            Groups.Add(new StarterGroup(Plural(g.Key), [.. g]));
    }

    /// <summary>The row that was pressed is the one you'll start in.</summary>
    [RelayCommand]
    private void Select(StarterRow row)
    {
        // Selection is by reference, so at most one row in _all is marked; a null row unmarks them
        // all.
        foreach (var s in _all) s.IsSelected = ReferenceEquals(s, row);
        Selected = row;

        // Terms is emptied before the null check, so selecting nothing leaves the terms list empty
        // rather than stale.
        Terms.Clear();
        var o = row?.Offer;
        if (o is null) return;

        foreach (var f in TermsOf(o)) Terms.Add(f);
    }

    /// <summary>Commits to the chosen offer: the lease is taken and the company opens.</summary>
    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task StartAsync()
    {
        // The guard repeats the CanExecute rule for calls that don't go through the command.
        if (Selected is not { } row) return;
        // Old failure text is cleared before trying, so a success leaves no message behind.
        Message = "";
        try
        {
            // The service answers with a list of failure texts: an empty list means the lease was
            // taken, otherwise they are joined with spaces and the page stays open.
            var failed = await starter.TakeStarterLeaseAsync(row.Name);
            if (failed.Count > 0) { Message = string.Join(" ", failed); return; }

            // Started is raised only after an empty failure list, never on failure or exception.
            Started?.Invoke(this, EventArgs.Empty);
        }
        catch (Exception ex)
        {
            // The type name goes in as a structured log value, while the window names the aircraft
            // by its display name.
            Microsoft.Extensions.Logging.LoggerExtensions.LogError(logger, ex, "Starting in {Type} failed", row.Name);
            Message = $"Couldn't start in the {row.DisplayName}: {ex.Message}";
        }
    }

    /// <summary>The tile: what it is, what it carries, and what it costs each week.</summary>
    internal static StarterRow Row(StarterOffer o) => new()
    {
        Offer = o,
        Specs = string.Join("  ·  ",
            new[] { $"built {o.YearBuilt}", o.MaxPax is { } pax ? $"{pax} seats" : "", o.RangeNm is { } rng ? $"{rng:N0} nm" : "" }
                .Where(s => s.Length > 0)),
        Weekly = $"{Usd(o.WeeklyTotal)} a week",
        WeeklyNote = string.Join(" + ", new[]
            {
                o.TrainingPayment > 0 || o.FirstOfficerWeekly > 0 ? $"{Usd(o.Payment)} lease" : "",
                o.TrainingPayment > 0 ? $"{Usd(o.TrainingPayment)} training ({o.TrainingYears} years)" : "",
                o.FirstOfficerWeekly > 0 ? $"{Usd(o.FirstOfficerWeekly)} first officer" : ""
            }.Where(s => s.Length > 0)),
        BreakEven = o.BreakEvenHoursPerWeek is { } hrs
            ? $"about {hrs:0.#} paid hours a week cover it"
            : "a paid hour doesn't cover its own flying",
        Edition = o.Sim == SimModel.AddOn
                ? new Chip("Add-on", "Muted", "", "")
                : new Chip(Edition(o.Sim), "Info", "IconAirplane", ""),
        RatingChips = [.. o.Ratings.Select(r => new Chip(
            r.Code == "ME" ? "+ multi-engine" : $"+ {r.Code} type rating",
            Tones.Rating(r.Code), "IconSchool", ""))]
    };

    /// <summary>The chosen offer written out, a line a term.</summary>
    internal static IEnumerable<Fact> TermsOf(StarterOffer o)
    {
        // What arrives, and in what state.
        yield return new Fact("Aircraft",
            $"{o.DisplayName}, built {o.YearBuilt}",
            $"{o.ConditionPercent:0}% condition · {o.AirframeHours:N0} h · at your home base", "", false);

        // An offer with empty sim text gets no sim line at all; otherwise the detail depends on
        // whether it is the add-on model.
        if (o.SimModelText.Length > 0)
            yield return new Fact("In the sim", o.SimModelText,
                o.Sim == SimModel.AddOn
                    ? "An add-on you'd buy for the sim"
                    : "Comes with that edition of the sim", "", false);

        // The lease line combines weekly payment, term and rate, then adds the full price as the
        // detail.
        yield return new Fact("Lease to buy",
            $"{Usd(o.Payment)} a week for {o.TermYears} years at {o.RatePercent:0.##}%",
            "No deposit · the price is " + Usd(o.Price), "", false);

        // The closing payment is stated separately from the weekly payments.
        yield return new Fact("Then",
            "A final " + Usd(o.FinalPayment) + " makes it yours",
            "Or buy it out sooner from the Fleet page", "", false);

        // The first-officer term appears only when that weekly cost is above zero.
        if (o.FirstOfficerWeekly > 0)
            yield return new Fact("First officer",
                $"A pilot rated on it, hired with it: {Usd(o.FirstOfficerWeekly)} a week",
                "It needs two pilots. They join at your home base, paid monthly, the first month now; release them from the Crew page", "", false);

        // What the training course costs, when the pilot has to take one.
        if (o.Ratings.Count > 0)
        {
            // Rating names are joined with "and", so two ratings read as "A and B".
            yield return new Fact("Ratings",
                string.Join(" and ", o.Ratings.Select(r => r.Name)),
                "Added now: you can fly it today", "", false);

            // The training loan line sits inside the same block, so it is shown exactly when the
            // offer adds ratings.
            yield return new Fact("Training loan",
                $"{Usd(o.TrainingPayment)} a week for {o.TrainingYears} years at {o.TrainingRatePercent:0.##}%",
                $"The courses' {Usd(o.TrainingPrincipal)}", "", false);
        }

        // This is the only fact here passed true as its last argument; its value is the same
        // WeeklyTotal the tile shows.
        yield return new Fact("Each week", Usd(o.WeeklyTotal),
            "Due every 7 days of real time, whether you fly or not", "", true);

        // What the week has to earn back to cover what it costs.
        var worth = o.BreakEvenHoursPerWeek;
        // A null break-even reads "Not by flying alone". The tone is "Warn" when break-even is
        // null or above StretchFromHoursPerWeek: with 22.4 hours against a stretch of 20, it reads
        // "About 22.4 paid hours a week" and is marked Warn.
        yield return new Fact("To cover it",
            worth is { } h ? $"About {h:0.#} paid hours a week" : "Not by flying alone",
            $"{Capital(ClassProfiles.DisplayName(o.Class))} work pays it about {Usd(o.RatePerHour)} a flown hour; " +
            $"fuel and maintenance cost about {Usd(o.CostPerHour)}",
            worth is not { } beyond || beyond > o.StretchFromHoursPerWeek ? "Warn" : "", false);

        // The same test decides whether the stretch fact follows, so it appears exactly when the
        // line above is marked Warn; with 15 hours against 20, neither happens.
        if (worth is not { } need || need > o.StretchFromHoursPerWeek)
            yield return new Fact("A stretch",
                worth is not { } m ? "Flying won't pay the week" : $"More than {o.StretchFromHoursPerWeek:0} paid hours a week",
                "A new company's board rarely fills that: your starting cash carries the weeks you can't fly enough",
                "Warn", false);

        // The last three facts are fixed risk terms, added for every offer whatever its numbers.
        yield return new Fact("A missed week", "An overdraft, with a late fee",
            "When cash can't cover the payment", "Warn", false);

        // Repossession is described as three missed payments in a row.
        yield return new Fact("Falling behind",
            "Owe three weeks and the lessor takes it back",
            "Three missed in a row, with three weeks' payments owed", "Warn", false);

        // This closes the list by stating what repossession costs and what it clears.
        yield return new Fact("Taken back", "The equity is lost",
            "The missed payments are forgiven, and you may start once more", "Warn", false);
    }

    /// <summary>A noun that can lead a sentence.</summary>
    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    /// <summary>The noun for what's for sale, capitalised: "Airliners", "Turboprops".</summary>
    private static string Plural(AircraftClass c)
    {
        // A class display name such as "turboprop" leads to "Turboprops".
        var one = ClassProfiles.DisplayName(c);
        // The plural is formed only by appending "s" after capitalising the first letter.
        return char.ToUpperInvariant(one[0]) + one[1..] + "s";
    }

    /// <summary>The simulator an aircraft arrives with, in words.</summary>
    private static string Edition(SimModel sim) => sim switch
    {
        SimModel.Standard => "MSFS 2024 Standard",
        SimModel.Deluxe => "MSFS 2024 Deluxe",
        SimModel.PremiumDeluxe => "MSFS 2024 Premium Deluxe",
        SimModel.Aviator => "MSFS 2024 Aviator",
        _ => "MSFS 2024"
    };

    /// <summary>US dollars, the way the rest of the app writes money.</summary>
    private static string Usd(decimal v) => BelveRo.Core.Economy.Usd.Text(v);
}
