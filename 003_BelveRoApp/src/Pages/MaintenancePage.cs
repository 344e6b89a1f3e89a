/*
 * Loads each aircraft's maintenance status from the service when the page is opened and turns
 * every aircraft into a MaintenanceCard carrying display-ready inspection, squawk, job and history
 * rows. The full fleet is cached in _cards. Show copies the cards that match the current filter
 * into Aircraft, and ShowSky builds the header summary from the whole cache. Booking asks for
 * confirmation, calls the service, reports any blockers or shows a toast, and then reloads
 * everything. The rules text and the squawk rows depend on whether the squawk system is enabled in
 * the options.
 */
using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using BelveRo.App.Dialogs;
using BelveRo.Core;
using BelveRo.Core.Domain;
using BelveRo.Core.Maintenance;
using BelveRo.Data;
using BelveRo.Data.Views;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelveRo.App.Pages;

/// <summary>
/// The fleet page: each aircraft's reserve and condition, the inspections that
/// govern it and the squawks open on it, with the work that can be booked now.
/// </summary>
public sealed partial class MaintenancePageViewModel(
    IMaintenanceService maintenance, MaintenanceOptions options,
    ILogger<MaintenancePageViewModel> logger,
    ToastService toasts, Navigator navigator) : PageViewModel
{
    private readonly IMaintenanceService maintenance = maintenance;
    private readonly MaintenanceOptions options = options;
    private readonly ILogger<MaintenancePageViewModel> logger = logger;
    private readonly ToastService toasts = toasts;
    private readonly Navigator navigator = navigator;

    public override string Title => "Maintenance";
    public override string Section => "Aircraft";
    public override string Icon => "IconWrench";
    public override string Subtitle => "Inspections, squawks and repairs";
    public override string Placeholder => "";
    public ObservableCollection<MaintenanceCard> Aircraft { get; } = [];
    public IReadOnlyList<string> Filters { get; } = ["All aircraft", "Due soon", "Squawks open", "Grounded"];

    /// <summary>
    /// The value must match an entry of Filters and a case in Show's switch character for
    /// character. Any other string falls through to the default case and shows every aircraft.
    /// </summary>
    [ObservableProperty] private string _filter = "All aircraft";
    /// <summary>
    /// The whole fleet from the last load. It is rebuilt only in LoadAsync, while Aircraft is the
    /// filtered copy that Show derives from it.
    /// </summary>
    private List<MaintenanceCard> _cards = [];

    [ObservableProperty] private string _filterNote = "";
    /// <summary>
    /// Maps each registration to its location ICAO, or to an empty string when the location is
    /// null. LoadAsync fills it and ShowSky reads it.
    /// </summary>
    private readonly Dictionary<string, string> _icaoOf = [];

    [ObservableProperty] private string _status = "";

    [ObservableProperty] private EmptyState? _emptyView;

    /// <summary>
    /// A new filter refilters the cached cards and does not reload from the service.
    /// </summary>
    partial void OnFilterChanged(string value) => Show();

    private void Show()
    {
        // Clears and refills the existing collection so bindings keep the same instance.
        Aircraft.Clear();
        foreach (var card in _cards.Where(c => Filter switch
        {
            "Due soon" => c.IsDueSoon,
            "Squawks open" => c.Squawks.Count > 0,
            "Grounded" => c.IsGrounded,
            _ => true,
        }))
            Aircraft.Add(card);
        // The note appears only when the fleet has aircraft but none passes the filter; an empty
        // fleet is covered by EmptyView. For example, with Filter "Grounded" and no grounded
        // aircraft, the note reads "No aircraft is grounded right now."
        FilterNote = Aircraft.Count == 0 && _cards.Count > 0 ? "No aircraft is " + Filter.ToLowerInvariant() + " right now." : "";
    }

    private void ShowSky()
    {
        // This early return also protects the Average calls, which throw on an empty sequence, and
        // the _cards[0] lookups further down.
        if (_cards.Count == 0)
        {
            Sky = null;
            EarthPlace = null;
            return;
        }

        // The plane most in need of attention: one grounded, else one inspection nears.
        var watch = _cards.FirstOrDefault(c => c.IsGrounded) ?? _cards.FirstOrDefault(c => c.IsDueSoon);
        // Grounded wins over an inspection coming due. Otherwise the watched plane's nearest
        // inspection is named, with "due now" for an overdue one. For example, a plane registered
        // X whose next row has the name "Annual" and Left "8 h" reads "X: annual in 8 h".
        string headline =
            watch == null ? _cards.Count == 1 ? _cards[0].Registration + " is airworthy" : $"All {_cards.Count} aircraft airworthy"
            : watch.IsGrounded ? watch.Registration + " can't fly"
            : watch.NextDue is { } next ? (next.Left == "Due now" ? watch.Registration + ": " + next.Name.ToLowerInvariant() + " due now" : $"{watch.Registration}: {next.Name.ToLowerInvariant()} in {next.Left}")
            : _cards.Count == 1 ? _cards[0].Registration + " is airworthy"
            : $"All {_cards.Count} aircraft airworthy";
        // The squawk count sums over the whole fleet, not only the aircraft that pass the filter.
        int squawks = _cards.Sum(c => c.Squawks.Count);
        // The location's leading "At " is lowercased because it appears in the middle of the
        // detail line.
        string detail = watch == null
            ? "Nothing due soon."
            : $"{watch.TypeName}  ·  {watch.Status}  ·  {watch.Where.Replace("At ", "at ", StringComparison.Ordinal)}";
        // The squawk stat is flagged Grounded when any aircraft is grounded. The condition stat
        // shows the fleet average both as text, rounded to a whole percent, and as the Percent
        // value.
        Sky = new PageSky(headline, detail, [
            new Stat("Squawks open", squawks.ToString(System.Globalization.CultureInfo.InvariantCulture), squawks == 0 ? "none" : "across the fleet", IsBad: _cards.Any(c => c.IsGrounded)),
            new Stat("Condition", $"{_cards.Average(c => c.ConditionPercent):0}%", "the fleet's average", Percent: _cards.Average(c => c.ConditionPercent)),
            new Stat("Due soon", _cards.Count(c => c.IsDueSoon).ToString(System.Globalization.CultureInfo.InvariantCulture), "an inspection near")]);
        // The watched aircraft, or the first card when none needs attention, picks the map place.
        string icao = _icaoOf.GetValueOrDefault((watch ?? _cards[0]).Registration, "");
        // A missing location is stored as an empty string and so yields no EarthPlace; any code
        // shorter than three characters is skipped too.
        EarthPlace = icao.Length >= 3 ? new EarthPlace(icao, (watch ?? _cards[0]).Registration) : null;
    }

    public override bool QuietWhenReadOnly => true;

    public override RuleList? HowItWorks => Rules;

    /// <summary>The rules shown — they differ between the two squawk systems.</summary>
    public RuleList Rules => options.Squawks.Enabled ? SquawkRuleList : OldRules;

    /// <summary>
    /// Built anew on every access, so the day counts and squawk rates come from the current
    /// options.
    /// </summary>
    private RuleList SquawkRuleList => new(
    [
        new("Reserve", "Every flight's maintenance charge goes into the aircraft's reserve, which pays the inspections first; cash covers the rest, and pays for squawks."),
        new("Inspections", "Due by hours or months, and restore some condition. An inspection also fixes the open squawks, their price on its bill."),
        new("Squawks", $"Any flight can raise one, likelier as condition falls: about one every {Hours(90)} flight hours at 90%, {Hours(75)} at 75%, {Hours(60)} at 60%."),
        new("Likelier", $"After firm landings, bounces, fast taxiing and speed warnings. A disciplined first officer makes them less likely."),
        new("Deferred", $"Most wait under their MEL category ({options.Squawks.CategoryDays.B}, {options.Squawks.CategoryDays.C} or {options.Squawks.CategoryDays.D} days), with a limit meanwhile: a seat out, no Wi-Fi, a ceiling, day only."),
        new("Left open", "Some cost more the longer they stay open."),
        new("Shops", $"At every airport above the Remote tier; elsewhere a mobile team comes for a callout fee by class. A squawk's repair or a check takes {Duration(options.UnscheduledDays)}."),
        new("Grounded", "At a deferral's deadline; at once after a heavy landing, two bounces, a crash or a speed warning past its allowance, until inspected or repaired."),
    ]);

    /// <summary>
    /// The rate for a given condition percentage is formatted with group separators and no
    /// decimals.
    /// </summary>
    private string Hours(double condition) =>
        $"{SquawkRules.HoursPerSquawk(condition, options.Squawks):N0}";

    private RuleList OldRules => new(
    [
        new("Reserve", "Every flight's maintenance charge goes into the aircraft's reserve; work is paid from it first, and cash covers the rest."),
        new("Inspections", "Due by hours or months, and restore some condition. An aircraft that's due, grounded by a squawk or in the shop can't be dispatched."),
        new("Squawks", $"Below {options.SquawksBelowCondition:0}% condition, wear starts raising them, likelier the lower it goes; a refurbishment brings it back up."),
        new("Shops", $"At every airport above the Remote tier; at a Remote one a mobile team comes for {options.CalloutUsd.ToString("C0", Formats.Usd)}. Work takes at most {options.MaxDays:0} days; a squawk's repair or an inspection after an event, {options.UnscheduledMinutes:0} minutes."),
        new("Grounded", $"After {options.DeferDays} days of a deferrable squawk; at once after a heavy landing, a crash or a long overspeed, until inspected or repaired."),
    ]);

    /// <summary>A duration in minutes or hours for under a day.</summary>
    internal static string Duration(double days) => days * 24 < 1
        ? string.Create(Formats.Usd, $"{Math.Max(1, Math.Round(days * 24 * 60)):0} min")
        : days < 1 ? string.Create(Formats.Usd, $"{days * 24:0.#} h") : string.Create(Formats.Usd, $"{days:0.#} day{(days == 1 ? "" : "s")}");

    /// <summary>
    /// Load failures are logged and shown in Status instead of being thrown back to navigation.
    /// </summary>
    public override async Task OnNavigatedToAsync()
    {
        try { await LoadAsync(); }
        catch (Exception ex) { logger.LogError(ex, "Loading maintenance failed"); Status = "Couldn't load maintenance: " + ex.Message; }
    }

    [RelayCommand]
    private async Task BookAsync(MaintenanceJobRow job)
    {
        // The note about booking early is added as its own paragraph only when there is one, and
        // it also changes the confirm button's label.
        string early = job.Early.Length > 0 ? "\n\n" + job.Early : "";
        if (!AppDialog.Confirm($"{job.Title}\n\n{job.Price} · {job.Detail}{early}",
            job.Early.Length > 0 ? "Book it early" : "Book"))
            return;
        try
        {
            // An empty list of blockers means the booking went through; otherwise each entry
            // explains why it did not.
            var blockers = await maintenance.BookAsync(job.AircraftId, job.Key, job.SquawkId);
            Status = blockers.Count == 0 ? "Booked: " + job.Title + "." : string.Join(" ", blockers);
            // The toast appears only on success. A blocked booking reports its reasons only
            // through Status.
            if (blockers.Count == 0) toasts.Show("Booked: " + job.Title, job.Detail, null, "Open");
            // Reloads after both outcomes, so the cards, the jobs' CanBook flags and the header
            // show the service's state.
            await LoadAsync();
        }
        catch (Exception ex) { logger.LogError(ex, "Booking maintenance failed"); Status = "Couldn't book it: " + ex.Message; }
    }

    private async Task LoadAsync()
    {
        // A single clock reading is shared by the shop check and every squawk's standing, so all
        // rows agree on "now".
        var now = AppClock.UtcNow;
        var status = await maintenance.StatusAsync();
        EmptyView = status.Count == 0
            ? new EmptyState("IconWrench",
                "No delivered aircraft yet. Inspections, squawks and repairs appear here once you own or lease one.",
                "Open the Aircraft market", new RelayCommand(() => navigator.To<MarketPageViewModel>())) : null;
        // Both caches are cleared before rebuilding; without this, a reload would duplicate cards
        // and keep stale locations.
        _cards.Clear();
        _icaoOf.Clear();
        HeaderCount = status.Count == 0 ? "" : $"{status.Count} aircraft";
        foreach (var view in status)
        {
            var a = view.Aircraft;
            // If two aircraft share a registration, the later one's location wins.
            _icaoOf[a.Registration] = a.LocationIcao ?? "";
            // The aircraft counts as in the shop only while its end time is still in the future.
            bool inShop = a.InMaintenanceUntilUtc is { } u && u > now;
            // IsGrounded comes from FlyBlockers alone, while the status text puts the shop first,
            // then "Airworthy", then the joined blockers. A job can be booked only when it has no
            // blockers and the aircraft is not in the shop. Its detail adds the reserve and cash
            // split when the cost is above zero and notes the callout when the work is away from a
            // shop. With the squawk system off, a squawk that is not grounding shows its deferral
            // date, and a grounding one shows the date it was raised.
            _cards.Add(new MaintenanceCard(a.Registration, a.Type?.DisplayName ?? "",
                $"At {a.LocationIcao}" + (view.AtShop ? " (maintenance shop)" : " (no shop: a mobile team comes for a callout fee)"),
                inShop ? $"In the shop until {Dates.ShortTime(a.InMaintenanceUntilUtc!.Value)}"
                    : view.FlyBlockers.Count == 0 ? "Airworthy" : string.Join(" ", view.FlyBlockers),
                view.FlyBlockers.Count > 0, a.MaintenanceReserve.ToString("C0", Formats.Usd), $"{a.ConditionPercent:0.#}%",
                [.. view.Inspections.Select(ToInspectionRow)],
                [.. view.OpenSquawks.Select(s => options.Squawks.Enabled ? ToRow(s, view, now)
                    : s.Severity != SquawkSeverity.Grounding
                        ? new SquawkRow(new Chip("Deferred", "Warn", "IconClockOutline"), s.Title, $"until {s.DeferUntilUtc:MMM d}", "")
                        : new SquawkRow(new Chip("Grounding", "Bad", "IconAlertCircleOutline"), s.Title, $"raised {s.RaisedUtc:MMM d}", ""))],
                [.. view.Jobs.Select(j => new MaintenanceJobRow(a.Id, j.Key, j.SquawkId, j.Title,
                    j.Cost.ToString("C0", Formats.Usd), Duration(j.Days) + (j.Cost > 0m ? " · reserve " + j.FromReserve.ToString("C0", Formats.Usd) + ", cash " + j.FromCash.ToString("C0", Formats.Usd) : "") + (j.AtShop ? "" : " · includes the callout"),
                    j.Blockers.Count == 0 && !inShop, string.Join(" ", j.Blockers), EarlyLine(view.Inspections, j.Key)))],
                [.. view.History.Select(w => $"{Dates.Short(w.StartedUtc)} · {w.Description} at {w.AirportIcao} · {w.Cost.ToString("C0", Formats.Usd)}")],
                options.Squawks.Enabled
                    ? $"At {a.ConditionPercent:0}% condition, about one squawk every {Hours(a.ConditionPercent)} flight hours."
                    : "", (double)a.ConditionPercent));
        }
        // Show runs first and then ShowSky; both read the freshly rebuilt _cards.
        Show();
        ShowSky();
    }

    /// <summary>What booking an inspection now gives back — its unused interval is reset.</summary>
    internal static string EarlyLine(IReadOnlyList<InspectionStatus> inspections, string key)
    {
        // Matches the job key to an inspection through the Kind's string form. A key such as
        // "Repair" matches nothing and so gives no note.
        var due = inspections.FirstOrDefault(s => s.Kind.ToString() == key);
        // No note when the inspection is due or due soon, since booking it then gives up little of
        // its interval.
        if (due == null || due.IsDue || due.IsDueSoon) return "";
        // The hours are rounded to a whole number, and the calendar limit is added only when the
        // inspection also has a due date.
        return $"Not due for {due.HoursLeft:N0} h" + (due.DueUtc == null ? "" : $" (or until {due.DueUtc:MMM d, yyyy})")
             + ". Booking it now restarts the interval.";
    }

    /// <summary>One inspection as a ledger row: how much of its interval is left, and when it falls due.</summary>
    internal static InspectionRow ToInspectionRow(InspectionStatus s) => new(
        $"{char.ToUpperInvariant(MaintenanceRules.Name(s.Kind)[0])}{MaintenanceRules.Name(s.Kind)[1..]}",
        s.IsDue ? "Due now" : $"{s.HoursLeft:N0} h",
        s.IsDue ? "" : (s.DueUtc is { } due ? $"or by {due:MMM d, yyyy}" : "") + (s.IsDueSoon ? (s.DueUtc == null ? "due soon" : ", due soon") : ""),
        Math.Clamp(s.ShareLeft * 100, 0, 100), s.IsDue ? "Bad" : s.IsDueSoon ? "Warn" : "Good", s.IsDue ? -1 : s.HoursLeft);

    /// <summary>One squawk as a display row: its standing, and what it will cost to fix now.</summary>
    internal static SquawkRow ToRow(Squawk s, AircraftMaintenance m, DateTime at)
    {
        // A squawk must be fixed before flight when it is grounding, has no deferral deadline, or
        // its deadline has been reached at the given time.
        bool beforeFlight = s.Severity == SquawkSeverity.Grounding || s.DeferUntilUtc is not { } d || d <= at;
        var standing = beforeFlight
            ? new Chip("Before flight", "Bad", "IconAlertCircleOutline")
            : new Chip("Deferred", "Warn", "IconClockOutline");
        var lines = new List<string>();
        // Only a deferred squawk has an operating limit worth showing; its first letter is
        // capitalised for the start of the line.
        if (!beforeFlight)
        {
            var limit = SquawkRules.LimitText(s);
            if (limit != null) lines.Add(char.ToUpperInvariant(limit[0]) + limit[1..]);
        }
        var cause = SquawkRules.CauseText(s);
        // A null or empty cause adds no line.
        if (cause != null && cause.Length > 0) lines.Add("from " + cause);
        // Looks up this squawk's repair among the aircraft's bookable jobs. When no such job
        // exists, no cost line is shown.
        var repair = m.Jobs.FirstOrDefault(j => j.Key == "Repair" && j.SquawkId == s.Id);
        if (repair != null)
        {
            // The job's cost is split by the squawk's parts percentage, and the split is shown
            // only when that percentage is positive.
            var (parts, labour) = SquawkRules.PartsAndLabour(repair.Cost, s.PartsPercent);
            lines.Add(repair.Cost.ToString("C0", Formats.Usd) + " to fix now" + (s.PartsPercent > 0 ? $" (parts {parts.ToString("C0", Formats.Usd)}, labour {labour.ToString("C0", Formats.Usd)})" : ""));
        }
        // The growth rate is shown rounded to a whole percent and only when it is above zero.
        if (s.GrowsPercentPer10Hours > 0) lines.Add($"{s.GrowsPercentPer10Hours:0}% more for each 10 flight hours open");
        if (s.FlownBeyondLimit) lines.Add("flown beyond its limit: twice the price");
        // The remaining lines are joined with " · " into the cost text, and the limit column takes
        // the standing text for the given time.
        return new SquawkRow(standing, s.Title, SquawkRules.Standing(s, at), string.Join(" · ", lines));
    }
}
