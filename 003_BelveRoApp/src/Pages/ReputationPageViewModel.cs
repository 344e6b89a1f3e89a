/*
 * Builds the Reputation page's display state from one reputation snapshot and the reputation
 * options. On navigation, OnNavigatedToAsync awaits the service state and refills the observable
 * collections in a fixed order: group rows, stats and the sky header, client rows, event lines,
 * parsed change rows with their filter choices, per-group chart lines, and finally the top five
 * clients. It raises change notifications by hand for computed properties that read those
 * collections. The cached _changes list and GroupFilter are shared between loading and
 * ShowChanges, so changing the filter re-filters without another service call. Static helpers turn
 * options into rule text and cells, and parse event reason strings into chips.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls.Charts;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Reputation;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class ReputationPageViewModel : PageViewModel
{
    /// <summary>
    /// Cells, chips and signed values format through this culture, so decimals always use "."
    /// whatever the user's culture is.
    /// </summary>
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    private readonly IReputationService reputation;
    private readonly ReputationOptions options;
    private readonly CharterOptions chartsOptions;
    private readonly Navigator navigator;
    private readonly ILogger<ReputationPageViewModel> logger;

    /// <summary>
    /// "All groups" is a sentinel matched by exact string in ShowChanges and re-added first to
    /// GroupChoices on every load; all these places must use the same text.
    /// </summary>
    [ObservableProperty] private string _groupFilter = "All groups";
    /// <summary>
    /// The full, unfiltered change list from the last load; Changes only holds the rows that pass
    /// GroupFilter.
    /// </summary>
    private List<ReputationChange> _changes = new();
    /// <summary>
    /// Empty after a successful load; holds the error text when loading throws.
    /// </summary>
    [ObservableProperty] private string _summary = "";

    public ReputationPageViewModel(IReputationService reputation, ReputationOptions options,
        CharterOptions charters, Navigator navigator, ILogger<ReputationPageViewModel> logger)
    {
        this.reputation = reputation; this.options = options; this.chartsOptions = charters; this.navigator = navigator; this.logger = logger;
        Stats = new ObservableCollection<Stat>();
        Groups = new ObservableCollection<ReputationRow>();
        Clients = new ObservableCollection<ReputationRow>();
        Events = new ObservableCollection<string>();
        Changes = new ObservableCollection<ReputationChange>();
        Lines = new ObservableCollection<StandingLine>();
        // Seeded so the default filter value is already a valid choice before the first load.
        GroupChoices = new ObservableCollection<string> { "All groups" };
        TopClients = new ObservableCollection<ReputationRow>();
    }

    public override string Title => "Reputation";
    public override string Section => "Company";
    public override string Icon => "IconStar";
    public override string Subtitle => "How clients and operators see you";
    public override string Placeholder => "";
    public override bool QuietWhenReadOnly => true;
    public ObservableCollection<Stat> Stats { get; }
    public ObservableCollection<ReputationRow> Groups { get; }
    public ObservableCollection<ReputationRow> Clients { get; }
    public ObservableCollection<string> Events { get; }
    public ObservableCollection<ReputationChange> Changes { get; }
    public ObservableCollection<StandingLine> Lines { get; }
    public bool HasLines => Lines.Count > 0;
    public ObservableCollection<string> GroupChoices { get; }
    public ObservableCollection<ReputationRow> TopClients { get; }

    /// <summary>
    /// Not observable on its own; the load raises it after TopClients is filled. With 8 clients and
    /// 5 shown it reads "3 more on the Clients page".
    /// </summary>
    public string MoreClients => Clients.Count <= TopClients.Count ? ""
        : $"{Clients.Count - TopClients.Count} more on the Clients page";

    public string ClientsEmpty => Clients.Count == 0
        ? "No clients flown yet: the ones you fly show here, with loyalty." : "";

    public string EventsEmpty => Events.Count == 0
        ? "Nothing has moved yet. Every settled trip moves the group's score." : "";

    public override RuleList? HowItWorks => Rules;

    /// <summary>
    /// Rebuilt from options on every read. With gain bands configured, a separate Losses row is
    /// spread in; without them the GainLine text already says that losses count in full.
    /// </summary>
    public RuleList Rules => new(
    [
        new("By client group", $"0–100, starting at {options.Start:0}; every settled company trip moves it with that client's group."),
        new("Gains", options.GainBands.Count > 0
            ? "Each gain counts less as the standing rises: the bands on the page."
            : GainLine(options)),
        .. options.GainBands.Count > 0 ? (Rule[])[new Rule("Losses",
            "Count in full. Both apply to every group, your pilot reputation and each client's loyalty.")] : [],
        new("Builds it", "On-time arrivals and smooth landings."),
        new("Costs it", "Late arrivals (not excused by a declared weather delay or diversion), diversions, cancellations, no-shows and hard landings: each more than a good trip earns."),
        new("Comfort", options.Comfort.Ladder.Count > 0
            ? "The passengers' score out of 5, averaged over the legs, moves both at each 0.5: the ladder on the page."
            : ComfortLine(options.Comfort)),
        new("Drift", $"Back toward {options.Start:0} by {options.DriftPerMonth:0.#} a month."),
        new("Finance", $"The bank loan rate {options.LoanRateAtBest:+0.#;-0.#} points at 100 and {options.LoanRateAtWorst:+0.#;-0.#} at 0; aircraft finance {options.AircraftLoanRateAtBest:+0.#;-0.#} and {options.AircraftLoanRateAtWorst:+0.#;-0.#}."),
        new("Unlocks", $"Premium jobs at {options.PremiumMin:0}; the top classes at {string.Join(", ", options.ClassMin.Select(kv => $"{ClassProfiles.DisplayName(ClassProfiles.FromRateKey(kv.Key))} {kv.Value:0}"))}."),
        new("Pay", $"Up to {options.MaxPayoutBonusPercent:0}% more from clients."),
        new("Loyalty", $"Clients you serve well grow loyal; at {options.LoyalAt:0} they offer you some trips directly."),
        new("Freelance", "Flights for operators build your pilot reputation instead."),
    ]);

    /// <summary>
    /// Bands are sorted by From, and each band ends where the next one starts, the last ending at
    /// 100. A share of 0.999 or more counts as full, which absorbs rounding. Bands From 0 share 1
    /// and From 50 share 0.5 give "Each gain counts in full up to 50, 50% to 100." Rules calls this
    /// only when there are no bands, so it shows the early-return text.
    /// </summary>
    internal static string GainLine(ReputationOptions o)
    {
        if (o.GainBands.Count == 0) return "In full up to 50, then less and less toward 100; losses count in full.";
        var bands = o.GainBands.OrderBy(b => b.From).ToList();
        var parts = bands.Select((b, i) =>
        {
            var top = i + 1 < bands.Count ? bands[i + 1].From : 100d;
            return b.Share >= 0.999
                ? string.Format(CultureInfo.InvariantCulture, "in full up to {0:0}", top)
                : string.Format(CultureInfo.InvariantCulture, "{0:0.#}% to {1:0}", b.Share * 100, top);
        });
        return "Each gain counts " + string.Join(", ", parts) + ".";
    }

    /// <summary>
    /// The ladder is sorted ascending. The boundary is the lowest threshold whose reputation is
    /// positive, falling back to the top step's threshold. Steps 3.0 (0), 3.5 (+0.5, +1) and 4.5
    /// (+1, +2) give "From 3.5 it earns … up to +1 reputation and +2 loyalty at 4.5."
    /// </summary>
    internal static string ComfortLine(ComfortOptions c)
    {
        if (c.Ladder.Count == 0) return "A comfortable flight earns a little; an uncomfortable one costs more.";
        var steps = c.Ladder.OrderBy(s => s.AtLeastShown).ToList();
        var top = steps[^1];
        var boundary = steps.Where(s => s.Reputation > 0).Select(s => s.AtLeastShown).DefaultIfEmpty(top.AtLeastShown).Min();
        return string.Format(CultureInfo.InvariantCulture,
               "The passengers' score out of 5, averaged over the legs. " +
               "From {0:0.0} it earns, more each 0.5: up to {1:+0.##} reputation and " +
               "{2:+0} loyalty at {3:0.0}.", boundary, top.Reputation, top.Loyalty, top.AtLeastShown);
    }

    /// <summary>Comfort ladder steps as cells for the wrapped rule row, with the loyalty alongside.</summary>
    public IReadOnlyList<Fact> ComfortSteps => ComfortCells(options.Comfort);
    /// <summary>Gain-band rows as cells: "0–50 · 100%", "50–75 · 50%" …</summary>
    public IReadOnlyList<Fact> GainSteps => GainCells(options);

    /// <summary>
    /// Sorted highest first. The first cell shows its own threshold, the last reads "Under" the
    /// threshold of the step above it, and middle cells get "+". Thresholds 4.5, 3.5 and 0 become
    /// "4.5", "3.5+" and "Under 3.5". A single step shows just its threshold, and an empty ladder
    /// gives no cells.
    /// </summary>
    internal static IReadOnlyList<Fact> ComfortCells(ComfortOptions c)
    {
        var steps = c.Ladder.OrderByDescending(s => s.AtLeastShown).ToList();
        var cells = new List<Fact>();
        cells.AddRange(steps.Select((s, i) => new Fact(
            i == 0 ? s.AtLeastShown.ToString("0.0", Inv)
                   : i == steps.Count - 1 ? "Under " + steps[i - 1].AtLeastShown.ToString("0.0", Inv)
                   : s.AtLeastShown.ToString("0.0", Inv) + "+",
            Signed(s.Reputation),
            "loyalty " + Signed(s.Loyalty),
            s.Reputation > 0 ? "Good" : s.Reputation < 0 ? "Bad" : "", false)));
        return cells;
    }

    /// <summary>
    /// Ranges end at the next band's From, or 100 for the last band. Bands From 0 share 1 and From
    /// 50 share 0.5 give "0–50 · 100%" and "50–100 · 50%".
    /// </summary>
    internal static IReadOnlyList<Fact> GainCells(ReputationOptions o)
    {
        var bands = o.GainBands.OrderBy(b => b.From).ToList();
        var cells = new List<Fact>();
        cells.AddRange(bands.Select((b, i) => new Fact(
            string.Create(Inv, $"{b.From:0}–{(i + 1 < bands.Count ? bands[i + 1].From : 100d):0}"),
            string.Create(Inv, $"{b.Share * 100:0.#}%"),
            "of a gain",
            "", false)));
        return cells;
    }

    /// <summary>
    /// Negative values get a typographic minus sign rather than a hyphen, and zero prints as a bare
    /// "0".
    /// </summary>
    private static string Signed(double v) => v > 0 ? "+" + v.ToString("0.##", Inv)
        : v < 0 ? "−" + (-v).ToString("0.##", Inv) : "0";

    /// <summary>
    /// A client counts as loyal only at or above LoyalAt and while not dormant; the loyal count on
    /// the stats card applies the same test.
    /// </summary>
    private bool Loyal(LoyalClient c) => c.Relation.Loyalty >= options.LoyalAt && !c.Relation.IsDormant;

    public override async Task OnNavigatedToAsync()
    {
        try
        {
            // Everything below is built from this one snapshot. If anything throws, the
            // collections keep whatever they held before and only Summary changes.
            var state = await reputation.StateAsync();
        // Clears any error left by an earlier failed load.
        Summary = "";
        Groups.Clear();
        foreach (var (group, value) in state.Groups)
        {
            // Each group row carries the nearest threshold above its score, or none once
            // everything is unlocked.
            var (next, what) = NextUnlock(value);
            Groups.Add(new ReputationRow(Capital(ReputationRules.GroupName(group)), $"{value:0}", value, Unlocks(value), null, next, what));
        }

        // Combines the freelance pilot share setting with the pilot score; the result is shown as
        // the percent of the charter paid.
        var pilot = ReputationRules.PilotShare(chartsOptions.Freelance.PilotSharePercent, state.Pilot, options);
        // Dormant clients are left out even when their loyalty reaches LoyalAt.
        var loyal = state.LoyalClients.Count(c => c.Relation.Loyalty >= options.LoyalAt && !c.Relation.IsDormant);
        Stats.Clear();
        // An explicit "+" is added for non-negative adjustments because the "0.##" format only
        // prints a minus sign.
        Stats.Add(new Stat("Average", $"{state.Average:0}",
            $"bank loans {(state.LoanRateAdjust >= 0 ? "+" : "")}{state.LoanRateAdjust:0.##} points", false, false, state.Average));
        // Below PilotHireFloor, the card shows a warning in place of the freelance pay.
        Stats.Add(new Stat("Pilot, with operators", $"{state.Pilot:0}",
            state.Pilot < options.PilotHireFloor
                ? $"below {options.PilotHireFloor:0}: operators won't hire you"
                : $"freelance pay {pilot:0.#}% of the charter",
            false, state.Pilot < options.PilotHireFloor, state.Pilot));
        // The shown count is capped at "20+", while the real count still decides the flag.
        Stats.Add(new Stat("Loyal clients", loyal >= 20 ? "20+" : $"{loyal}",
            $"at {options.LoyalAt:0} loyalty they book you directly",
            loyal > 0, false, null));
        // Built only after Groups and Stats are refilled, because it reads both; the spread copies
        // the current stats.
        Sky = new PageSky($"A reputation of {state.Average:0}",
            string.Join(" · ", Groups.Select(g => g.Name + " " + g.Value)),
            [.. Stats]);

        Clients.Clear();
        // A dormant client's note replaces the direct-booking line. A loyal client's share is
        // formatted with P0, so 0.25 shows as 25 percent.
        foreach (var (by, relation) in state.LoyalClients)
        {
            Clients.Add(new ReputationRow(
                by.Name,
                $"{relation.Loyalty:0}",
                relation.Loyalty,
                $"{relation.TripsFlown} trip{(relation.TripsFlown == 1 ? "" : "s")} with you"
                + (relation.IsDormant ? " · won't fly with you again"
                   : relation.Loyalty >= options.LoyalAt
                       ? $" · offers you {ReputationRules.DirectBookingChance(relation.Loyalty, options):P0} of their trips directly" : ""),
                by.Id,
                After: by.Company is { } c ? ", " + c : ""));
        }

        Events.Clear();
        foreach (var e in state.Recent)
        {
            // Events without a group are labelled "pilot". The delta format always shows a sign
            // and prints zero as "0", e.g. "+2.5 → 64".
            Events.Add($"{e.OccurredUtc:MMM d} · {(e.Group is { } g ? ReputationRules.GroupName(g) : "pilot")} "
                + $"{e.Delta:+0.#;-0.#;0} → {e.After:0} · {e.Reason}");
        }

        // Each event is parsed once here; filtering later reuses this list.
        _changes = state.Recent.Select(Change).ToList();
        GroupChoices.Clear();
        GroupChoices.Add("All groups");
        // Offers only the groups that appear in recent changes, sorted by their display text.
        foreach (var g in _changes.Select(c => c.Group.Text).Distinct().Order()) GroupChoices.Add(g);
        // Resetting the filter runs OnGroupFilterChanged, and ShowChanges then runs again, so the
        // table is correct whether or not the filter changed.
        if (!GroupChoices.Contains(GroupFilter)) GroupFilter = "All groups";
        ShowChanges();

        Lines.Clear();
        // Client groups come first because false sorts before true; the group-less pilot series
        // comes last; groups are then ordered by their enum value.
        foreach (var g in state.Recent.GroupBy(e => e.Group).OrderBy(g => !g.Key.HasValue).ThenBy(g => g.Key))
        {
            var title = Capital(g.Key is { } k ? ReputationRules.GroupName(k) : "pilot");
            // Points are in time order, with values rounded to whole scores and tooltips showing
            // the exact value and delta.
            var points = g.OrderBy(e => e.OccurredUtc)
                .Select(e => new LinePoint(e.OccurredUtc, Math.Round(e.After),
                    [$"{e.After:0}", $"{Dates.Short(e.OccurredUtc)} · {e.Delta:+0.#;-0.#;0}"]))
                .ToList();
            // Every grouping holds at least one event, so the last point always exists; its value
            // is the line's current score.
            Lines.Add(new StandingLine(title, $"{points[^1].Value:0}", points));
        }
        // HasLines is computed from Lines, so the binding is told about it by hand.
        OnPropertyChanged(nameof(HasLines));

        TopClients.Clear();
        // TopClients must be filled after Clients, since MoreClients compares the counts of the
        // two.
        foreach (var client in Clients.Take(5)) TopClients.Add(client);
        OnPropertyChanged(nameof(MoreClients));
        OnPropertyChanged(nameof(ClientsEmpty));
        OnPropertyChanged(nameof(EventsEmpty));
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Loading reputation failed");
            Summary = "Couldn't load reputation: " + ex.Message;
        }
    }

    /// <summary>
    /// Empty strings are returned unchanged, so indexing s[0] is never reached for them.
    /// </summary>
    private static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // The nearest client class (or premium) above a score, to show the next raise out of reach.
    private (double? At, string What) NextUnlock(double value)
    {
        // Gathers the class minimums plus the premium threshold and keeps those strictly above the
        // score, lowest first. Scoring 62 with classes at 60 and 80 and premium at 70 gives
        // "Premium jobs at 70". A score equal to a threshold counts as unlocked, matching Unlocks.
        var next = options.ClassMin
            .Select(kv => (kv.Value, Name: ClassProfiles.DisplayName(ClassProfiles.FromRateKey(kv.Key))))
            .Append((options.PremiumMin, "premium jobs"))
            .Where(u => u.Item1 > value).OrderBy(u => u.Item1).ToList();
        return next.Count == 0 ? (null, "") : (next[0].Item1, $"{Capital(next[0].Item2)} at {next[0].Item1:0}");
    }

    /// <summary>
    /// Hook generated by the toolkit for the observable property; it refreshes the table on every
    /// filter change.
    /// </summary>
    partial void OnGroupFilterChanged(string value) => ShowChanges();

    private void ShowChanges()
    {
        Changes.Clear();
        // Matches the group chip's text exactly, so the choices must come from the same text.
        foreach (var c in _changes.Where(c => GroupFilter == "All groups" || c.Group.Text == GroupFilter))
            Changes.Add(c);
    }

    // A reputation event's reason reads "<outcome> for <target>: <part>, <part>, …". Parse it into the
    // fields the Changes table shows; a reason without parts becomes a single muted chip.
    internal static ReputationChange Change(ReputationEvent e)
    {
        // Premium, Executive, Medical and Sports get their own chip styles; every other group, and
        // pilot events, use Muted.
        var group = Capital(e.Group is { } g ? ReputationRules.GroupName(g) : "pilot");
        var kind = e.Group switch
        {
            ClientGroup.Vip => "Premium",
            ClientGroup.Corporate => "Executive",
            ClientGroup.Medical => "Medical",
            ClientGroup.Sports => "Sports",
            _ => "Muted",
        };

        string outcome = "", target = "";
        IReadOnlyList<Chip> why = [];

        var reason = e.Reason;
        // For "Arrived on time for the client: smooth landing, comfortable." the outcome is
        // "Arrived on time", the target is "the client", and there are two chips. A colon at
        // position 0 counts as not found, so the whole reason becomes one chip.
        var colon = reason.IndexOf(": ", StringComparison.Ordinal);
        if (colon > 0)
        {
            var head = reason[..colon];
            var nameFor = head.IndexOf(" for ", StringComparison.Ordinal);
            // Adding 5 skips the " for " separator itself.
            if (nameFor > 0) { outcome = head[..nameFor]; target = head[(nameFor + 5)..]; }
            else outcome = head;
            // The trailing period is removed before splitting, and empty or blank parts are
            // dropped.
            why = reason[(colon + 2)..].TrimEnd('.').Split(", ", StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(Why).ToList();
        }
        else why = [new Chip(reason, "Muted", "", "")];

        // A zero delta counts as non-negative for the flag.
        return new ReputationChange(
            Dates.Short(e.OccurredUtc),
            new Chip(group, kind, "", ""),
            $"{e.Delta:+0.#;-0.#;0}",
            e.Delta >= 0,
            $"{e.After:0}",
            outcome, target, why, reason);
    }

    // One reason part → a chip: a leading "landed at ", "passengers found it " or "a " dropped,
    // the "(4 of 5 over 5 legs)" marker → "4/5", with the raw part in the hover. Toned
    // Bad/Good/Muted by its wording.
    private static Chip Why(string part)
    {
        var text = part;
        // Each lead is stripped at most once, case-insensitively, in this order, so "a " is tested
        // after the longer leads are gone.
        foreach (var lead in new[] { "landed at ", "passengers found it ", "a " })
            if (text.StartsWith(lead, StringComparison.OrdinalIgnoreCase)) text = text[lead.Length..];
        // "(4 of 5 over 5 legs)" becomes "4/5", and "(4.5 of 5)" becomes "4.5/5".
        text = Regex.Replace(text, @"\((\d+(?:\.\d+)?) of 5(?: over (\d+) legs)?\)", m => m.Groups[1].Value + "/5");
        text = text.Replace("Delivered after the deadline", "Late", StringComparison.Ordinal);

        // The tone is judged on the unedited part, so words removed from the display still count.
        var lowered = part.ToLowerInvariant();
        // Bad words are checked first, so they win over Good ones; because this is substring
        // matching, "uncomfortable" must be caught here before "comfortable" is tested.
        var tone = lowered.Contains("uncomfortable") || lowered.Contains("late") || lowered.Contains("deadline")
            || lowered.Contains("hard") || lowered.Contains("cancel") || lowered.Contains("divert")
            || lowered.Contains("no-show") || lowered.Contains("bounce") ? "Bad"
            : lowered.StartsWith("delivered") || lowered.Contains("comfortable") || lowered.Contains("smooth") ? "Good" : "Muted";
        return new Chip(text, tone, "", part);
    }

    private string Unlocks(double value)
    {
        // Each class is locked while the score is strictly below its minimum; premium jobs, when
        // locked, are listed first.
        var locked = options.ClassMin.Where(kv => value < kv.Value).Select(kv => ClassProfiles.DisplayName(ClassProfiles.FromRateKey(kv.Key))).ToList();
        if (value < options.PremiumMin) locked.Insert(0, "premium jobs");
        return locked.Count == 0 ? "Everything open" : "Locked: " + string.Join(", ", locked);
    }

    [RelayCommand]
    private void OpenClient(Guid? clientId)
    {
        // A null id does nothing; the id is passed to the Clients page as a string.
        if (clientId is { } id) navigator.To<ClientsPageViewModel>(id.ToString());
    }
}
