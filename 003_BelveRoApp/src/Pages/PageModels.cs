/*
 * Shared view-model pieces that the pages build on. PageViewModel is the base every page derives
 * from: it holds the header card (Sky), the globe and its place and layers, the shortcut, the
 * header count and actions, and the load state, and it leaves virtual hooks for navigation,
 * visibility and globe clicks. A page starts each load with NextLoad and checks Superseded before
 * applying results, so only the newest load writes its results. OperatorReactionRow wraps one
 * reaction view and builds its answer buttons once. When an answer is chosen, it sends the
 * button's key to the service and, on success, awaits the page's refresh callback.
 */
using System.Windows;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using BelveRo.App.Controls;
using BelveRo.App.Controls.Charts;
using BelveRo.Contracts;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>
/// One operator's open place and their answer to it, as a row of the dining room's
/// "What's around the table" card. The door's offer row is <see cref="OperatorOfferRow"/>;
/// a reaction that is not an offer (a scolding, a bonus, a poaching where nobody is hiring)
/// lands here, and the answers it asks are buttons under its line.
/// </summary>
public sealed partial class OperatorReactionRow : ObservableObject
{
    private readonly IOperatorReactionService service;
    private readonly Core.Operators.OperatorReactionView view;
    /// <summary>
    /// Captured once at construction. Detail formats every date against this moment, so the row's
    /// relative times stay as they were when the row was built.
    /// </summary>
    private readonly DateTime now;
    /// <summary>
    /// The owning page's reload, awaited only after the service reports success.
    /// </summary>
    private readonly Func<Task> refresh;

    public OperatorReactionRow(IOperatorReactionService service, Core.Operators.OperatorReactionView view, DateTime now, Func<Task> refresh)
    {
        this.service = service;
        this.view = view;
        this.now = now;
        this.refresh = refresh;
        // The list is built once from view.Answers and never recomputed. A positive cost is
        // appended to the label through Usd.Text, while a zero or negative cost shows the bare
        // label. The Key travels separately, so the command receives the key and not the displayed
        // text.
        Answers = view.Answers.Select(a => new OperatorReactionAnswerButton(
            a.Cost > 0 ? a.Label + ": " + Core.Economy.Usd.Text(a.Cost) : a.Label, a.Key)).ToList();
    }

    /// <summary>Who asks and what about.</summary>
    public string Text => view.Text;
    /// <summary>When to answer by, and what "with no answer" comes to. Empty when there is no deadline (a bonus).</summary>
    public string Detail => view.Status switch
    {
        "Matched" or "Bonus" or "LetGo" or "Declined" when view.AnsweredUtc is { } answered => "Answered " + Dates.Short(answered, now),
        "Offered" when view.ExpiresUtc is { } by => "Answer by " + Dates.Short(by, now) + (view.Kind == "Poach" ? ": with no answer, they leave" : ""),
        _ when view.UntilUtc is { } until => "Until " + Dates.Short(until, now),
        _ => "",
    };
    /// <summary>The answers that are still open, as buttons.</summary>
    public IReadOnlyList<OperatorReactionAnswerButton> Answers { get; }
    /// <summary>
    /// False when the reaction asks nothing, such as an answered one, so the view can drop the
    /// button row.
    /// </summary>
    public bool HasAnswers => Answers.Count > 0;

    /// <summary>Answer one of them; the outcome comes back on this row, summary and all.</summary>
    [ObservableProperty] private string result = "";
    /// <summary>
    /// Set for the duration of one answer request, so that a second click is ignored.
    /// </summary>
    [ObservableProperty] private bool busy;

    /// <summary>
    /// The toolkit generates AnswerCommand from this method, and each button passes its Key as the
    /// command parameter.
    /// </summary>
    [RelayCommand]
    private async Task AnswerAsync(string key)
    {
        // A repeat click while a request is in flight, or a missing key, returns without touching
        // Result.
        if (Busy || string.IsNullOrEmpty(key)) return;
        Busy = true;
        try
        {
            // The service's text is shown whether or not the answer succeeded.
            var (ok, text) = await service.AnswerAsync(view.Id, key);
            Result = text;
            // The refresh runs only on success, so a refused answer leaves the row and its message
            // in place. An exception from the refresh itself also lands in the catch and replaces
            // Result.
            if (ok) await refresh();
        }
        catch (Exception ex) { Result = "That didn't go through: " + ex.Message; }
        finally { Busy = false; }
    }
}

/// <summary>One answer a pending operator reaction asks, as the button under its line.</summary>
public sealed record OperatorReactionAnswerButton(string Label, string Key);

/// <summary>
/// A page's big top card. "Where you"re standing" for the current place, "coffee at
/// 9:00" for the next thing on the calendar, "$44,820" for cash. The sentence the page
/// is about; <see cref="Readouts"/> is the supporting row under it (twelve hours on the
/// calendar, attendance on the people page).
/// </summary>
public sealed record PageSky(
    string Headline,
    string Line = "",
    IReadOnlyList<Stat>? Readouts = null,
    string Kicker = "",
    IReadOnlyList<Chip>? Chips = null)
{
    /// <summary>"3rd", "21st", "12th": the day of the month as it is read aloud.</summary>
    public static string Ordinal(int n) =>
        n % 100 is 11 or 12 or 13 ? $"{n}th" : (n % 10) switch { 1 => $"{n}st", 2 => $"{n}nd", 3 => $"{n}rd", _ => $"{n}th" };

    /// <summary>"1 residence" and "2 residences": a count followed by the noun it counts.</summary>
    public static string Count(int n, string noun, string? plural = null) =>
        n.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " " + (n == 1 ? noun : plural ?? noun + "s");
    /// <summary>The paragraph, when the page has one: the canon narration on the Lannetro's card in its right third.</summary>
    public bool HasLine => Line.Length > 0;
    /// <summary>
    /// A null list and an empty list both count as no chips, and HasReadouts below follows the same
    /// rule.
    /// </summary>
    public bool HasChips => Chips is { Count: > 0 };
    /// <summary>
    /// The card's right third, where the Lannetro stood open: the same artwork as the
    /// door, with the shortest line that says the judgment. Null is the full-width
    /// card - the <see cref="Line"/> alone.
    /// </summary>
    public EarthOpening? Open { get; init; }
    public bool HasKicker => Kicker.Length > 0;
    public bool HasReadouts => Readouts is { Count: > 0 };
}

/// <summary>
/// Where the current place is on the globe beside the sky card, and what to call it.
/// The label is the person's own words for where they are (the residence's display
/// name when they live there, the airport's municipality when they do not), with the
/// airport's code printed beside it: the world map knows coordinates, not the names
/// the rest of the app uses.
/// </summary>
public sealed record EarthPlace(string Icao, string Line = "", bool Marked = true);

/// <summary>
/// Subclasses must supply Title and Placeholder, and they override the virtual members and hooks
/// they need. Every setter goes through SetProperty, so bindings are notified only when a value
/// actually changes.
/// </summary>
public abstract class PageViewModel : ObservableObject
{
    public abstract string Title { get; }
    public abstract string Placeholder { get; }
    /// <summary>
    /// Pages that do not override this are filed under "Operations".
    /// </summary>
    public virtual string Section => "Operations";

    private EarthView? _earth;
    /// <summary>The globe beside the sky card.</summary>
    public EarthView? Earth
    {
        get => _earth;
        // Only the page itself assigns the globe. SetProperty skips notification when the same
        // instance is assigned again.
        protected set => SetProperty(ref _earth, value);
    }
    private EarthPlace? _earthPlace;
    public EarthPlace? EarthPlace
    {
        get => _earthPlace;
        protected set => SetProperty(ref _earthPlace, value);
    }
    private EarthLayer _layersShown;
    /// <summary>
    /// What the globe draws. A change is handed to <see cref="OnLayersShown"/>; no
    /// change notification is raised.
    /// </summary>
    public EarthLayer LayersShown
    {
        get => _layersShown;
        set
        {
            // Assigning the current value does nothing. Only a real change reaches OnLayersShown,
            // and since no PropertyChanged is raised, bindings do not see changes made from code.
            if (_layersShown == value) return;
            _layersShown = value;
            OnLayersShown();
        }
    }
    /// <summary>
    /// The base does nothing, and a page overrides this to redraw or reload for the new layers.
    /// </summary>
    protected virtual void OnLayersShown() { }
    private PageSky? _sky;
    public PageSky? Sky
    {
        get => _sky;
        protected set => SetProperty(ref _sky, value);
    }
    /// <summary>
    /// The base ignores every click and returns false, and pages override this to react to the
    /// globe.
    /// </summary>
    public virtual bool EarthClicked(GlassFrame.EarthClick click) => false;
    private string? _shortcut;
    /// <summary>The page's keyboard shortcut.</summary>
    public string? Shortcut
    {
        get => _shortcut;
        // The internal setter lets code elsewhere in the assembly assign the shortcut, while pages
        // cannot.
        internal set => SetProperty(ref _shortcut, value);
    }
    /// <summary>The icon this page is filed under.</summary>
    public virtual string Icon => "IconHome";
    /// <summary>The line under the title.</summary>
    public virtual string Subtitle => "";
    private string _headerCount = "";
    /// <summary>The count in the page's own header, after its title: "18 of 24", "312 guests".</summary>
    public string HeaderCount
    {
        get => _headerCount;
        protected set => SetProperty(ref _headerCount, value);
    }
    /// <summary>
    /// By default a page offers no header actions.
    /// </summary>
    public virtual IReadOnlyList<HeaderAction> HeaderActions => [];
    public virtual void OpenView(string view) { }
    /// <summary>The "How it works" panel's content, or null when it has none.</summary>
    public virtual RuleList? HowItWorks => null;
    /// <summary>
    /// This reads the virtual HowItWorks on every call, so an override that builds a new RuleList
    /// builds it again each time this is checked.
    /// </summary>
    public bool HasHowItWorks => HowItWorks is not null;
    /// <summary>Whether the page's do-anything commands disable in read-only mode.</summary>
    public virtual bool QuietWhenReadOnly => false;

    /// <summary>
    /// Observe each read where it starts, so a failure is never left unobserved when
    /// nobody awaits it. Idempotent (the continuation fires once per task); null is skipped.
    /// </summary>
    protected static void Observe(params Task?[] reads)
    {
        // Each continuation reads the task's Exception, which marks a fault as observed. The
        // options make it run only when the task faulted, never after success or cancellation.
        // ExecuteSynchronously lets it run inline on the completing thread.
        foreach (var t in reads)
            t?.ContinueWith(x => x.Exception,
                CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled,
                TaskScheduler.Default);
    }

    private bool _isLoading;
    public bool IsLoading
    {
        get => _isLoading;
        // Assigned from within the assembly, so the page's loading state can be driven from
        // outside the page class.
        internal set => SetProperty(ref _isLoading, value);
    }
    private string _loadError = "";
    /// <summary>
    /// A read the page asked for and the store refused (the server down, the table gone):
    /// empty while the reads answer.
    /// </summary>
    public string LoadError
    {
        get => _loadError;
        // Set from within the assembly, like IsLoading.
        internal set => SetProperty(ref _loadError, value);
    }
    /// <summary>
    /// The default completes at once, for pages with nothing to load.
    /// </summary>
    public virtual Task OnNavigatedToAsync() => Task.CompletedTask;
    /// <summary>The number of the latest load.</summary>
    private int _loads;

    /// <summary>Take the number a load asks under, at the top of one; superseded says another load has started since.</summary>
    protected int NextLoad() => ++_loads;
    /// <summary>
    /// Example: load A takes ticket 1 and load B then takes 2. When A's reads return, Superseded(1)
    /// is true because _loads is now 2, so A discards its results and B's stand.
    /// </summary>
    protected bool Superseded(int ticket) => ticket != _loads;

    /// <summary>
    /// These three hooks default to no-ops. OnShown receives how long the page was hidden, so an
    /// override can decide whether its data has gone stale.
    /// </summary>
    public virtual void OnNavigatedFrom() { }
    public virtual void OnHidden() { }
    public virtual void OnShown(TimeSpan hidden) { }
}

/// <summary>One thing a page's header offers: a label and the command behind it.</summary>
public sealed record HeaderAction(string Label, ICommand Command, bool IsPrimary = false);
