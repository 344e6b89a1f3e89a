/*
 * Loads a job's plan from the talks service, keeps one start time per leg, and turns each drop of
 * dragged legs into a proposal that is sent for the client's quote. When the client refuses a leg,
 * the refused leg is moved to the client's counter time and the client is asked once more. A
 * shared counter, _asked, stamps every load and every quote, so only the newest request may set
 * Quote, Status or Busy. The title, hints, table and agree button are derived from Plan and Quote
 * and are refreshed through change notifications. Positioning flights go through the optional
 * planner and then reload the plan with the dragged starts kept, and events tell the board when
 * starts are kept, a leg snaps back or zones are read.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.Core.Trips;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// A job's sheet, dressed for the "agree a time" dialog (the planner's
/// "Agree a time..."): drag a leg and the client answers, fold the others
/// in with the one who moved, then accept. Positioning flights for the job's
/// jet are planned and moved from here as well.
/// </summary>
public sealed partial class PlannerSheetViewModel : ObservableObject
{
    private readonly ITimeTalksService _talks;
    private readonly Guid _jobId;
    private readonly ILogger _logger;
    /// <summary>
    /// When no planner is given, both positioning actions return without doing anything.
    /// </summary>
    private readonly IPlannerService? _planner;
    private readonly TimeTalkOptions? _options;

    [ObservableProperty]
    private string _repositionTo = "";

    [ObservableProperty]
    private bool _repositionByFerry;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Title), nameof(GiveLine), nameof(Table), nameof(LeadText), nameof(CanAgree),
        nameof(Aircraft), nameof(CanReposition), nameof(KeysHint), nameof(CanSwitchAircraft), nameof(PlannedOn))]
    private JobPlan? _plan;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Ledger), nameof(CanAgree), nameof(CanFavour), nameof(FavourText), nameof(Answer))]
    private TimeQuote? _quote;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(Ledger))]
    private bool _asFavour;

    [ObservableProperty]
    private string _status = "";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAgree))]
    private bool _busy;

    /// <summary>
    /// Raised by every LoadAsync and DroppedAsync. A quote reply is applied only while its own
    /// stamp still equals this counter, so a reload or a later drag makes any reply still in flight
    /// stale.
    /// </summary>
    private int _asked;

    public PlannerSheetViewModel(ITimeTalksService talks, Guid jobId, ILogger logger,
        IPlannerService? planner = null, TimeTalkOptions? options = null)
    {
        _talks = talks;
        _jobId = jobId;
        _logger = logger;
        _planner = planner;
        _options = options;
    }

    /// <summary>Start a positioning flight for the chosen jet.</summary>
    [RelayCommand]
    private async Task AddRepositioningAsync()
    {
        // Returns silently when there is no planner, the plan has no aircraft, or the destination
        // is blank.
        if (_planner is null || Plan?.AircraftId is not { } aircraftId
            || RepositionTo.Trim().Length == 0) return;
        try
        {
            // Uses the first dragged start if there is one, otherwise the plan's first leg.
            var depart = Starts.Count > 0 ? Starts[0] : Plan!.Legs[0].StartUtc;
            // Three hours before departure, but never earlier than one hour after the plan's now.
            // Example: departure 14:00 and now 12:30 give 11:00 against 13:30, so 13:30 is used.
            var at = depart.AddHours(-3) > Plan!.NowUtc.AddHours(1) ? depart.AddHours(-3) : Plan.NowUtc.AddHours(1);
            var planned = await _planner.AddPositioningAsync(aircraftId, RepositionTo.Trim(), at,
                RepositionByFerry, _jobId);
            Status = planned.Problems.Count > 0
                ? string.Join(" ", planned.Problems)
                : $"Positioning planned: {planned.Plan.Registration} {planned.Plan.FromIcao} → {planned.Plan.ToIcao}"
                  + $" at {at.ToString("ddd HH:mm", Formats.Usd)}Z"
                  + (planned.Plan.ByFerryCrew
                      ? ", a ferry crew for " + Money(planned.Plan.QuotedFee) + "."
                      : ", you fly it (start it from the Booked tab).");
            // Reloads only on success, on the same jet, keeping the dragged starts so they are
            // quoted again.
            if (planned.Problems.Count == 0) await LoadAsync(aircraftId, keepStarts: true, status: Status);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Planning a positioning flight failed");
            Status = "Couldn't plan the positioning: " + ex.Message;
        }
    }

    /// <summary>The planner moved a positioning flight's plan row: save its clock.</summary>
    public async Task PositioningMovedAsync(Guid planId, DateTime plannedUtc)
    {
        if (_planner is null || Plan?.AircraftId is not { } aircraftId) return;
        try
        {
            var planned = await _planner.MovePositioningAsync(planId, plannedUtc);
            Status = planned.Problems.Count > 0
                ? string.Join(" ", planned.Problems)
                : $"Positioning moved: {planned.Plan.Registration} {planned.Plan.FromIcao} → {planned.Plan.ToIcao}"
                  + $" at {planned.Plan.PlannedUtc.ToString("ddd HH:mm", Formats.Usd)}Z"
                  + (planned.Plan.ByFerryCrew
                      ? ", a ferry crew for " + Money(planned.Plan.QuotedFee) + "."
                      : ".");
            // Reloads even when there were problems. The status is passed in so the reload shows
            // it instead of clearing it.
            await LoadAsync(aircraftId, keepStarts: true, status: Status);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Moving a positioning flight failed");
            Status = "Couldn't move the positioning: " + ex.Message;
        }
    }

    /// <summary>
    /// The keyboard-only hint under the buttons: how the operator drives the
    /// sheet without a mouse, and how long a key press weighs.
    /// </summary>
    public string KeysHint
    {
        get
        {
            var p = Plan;
            // Returns an empty hint exactly when keys would move nothing: no plan, paused, locked,
            // or no legs.
            if (p is null || !p.Enabled || p.Locked is not null || p.Legs is not { Count: > 0 }) return "";
            return $"Keys: ↑ ↓ pick a leg, ← → move it {p.SnapMinutes} minutes,"
                   + " with Shift an hour; the client answers when you let go.";
        }
    }

    /// <summary>
    /// Whole amounts only, with no decimals.
    /// </summary>
    private static string Money(decimal usd) => usd.ToString("C0", Formats.Usd);

    /// <summary>
    /// At most one decimal, with a trailing zero dropped: 3.0 gives "3" and 2.46 gives "2.5".
    /// </summary>
    private static string Num(double value) => value.ToString("0.#", Formats.Usd);

    /// <summary>Each leg's agreed start, in sheet order; edited as the legs are dragged.</summary>
    public IReadOnlyList<DateTime> Starts { get; private set; } = Array.Empty<DateTime>();

    /// <summary>The booked result, once accepted.</summary>
    public AcceptResult? Result { get; private set; }

    /// <summary>The client countered one leg's proposal: show it where the leg landed.</summary>
    public event Action<int, DateTime>? SnappedBack;

    /// <summary>
    /// The sheet confirmed the asked-for starts (before the quote that follows):
    /// "more" takes the proposal's own legs, so what was dragged is kept.
    /// </summary>
    public event Action<IReadOnlyList<DateTime>>? StartsKept;

    /// <summary>Each leg's two time zones, QuotedZones-shaped: the board paints the agreed times in their own zones.</summary>
    public event Action<IReadOnlyList<IReadOnlyList<TalkZone>>>? ZonesRead;

    /// <summary>Done with the sheet: accepted, or cancelled.</summary>
    public event Action? Done;

    public string Title =>
        Plan is null ? "Agree a time" : "Agree a time with " + Plan.ClientName;

    public string GiveLine
    {
        get
        {
            var p = Plan;
            if (p is null) return "";
            // A lock reason takes precedence over everything else. Without one, the text depends
            // on whether agreeing is enabled or paused.
            return p.Locked is null
                ? p.Enabled
                    ? p.GiveWord + ": how far they'll move beyond their own time."
                      + " Drag a leg; the first takes the others along, a later one moves alone."
                    : "Agreeing a time is paused in this world: the legs stay where they are."
                : "Fixed: " + p.Locked;
        }
    }

    /// <summary>
    /// Builds a fresh list on every read, with each cell measured against the plan's NowUtc.
    /// </summary>
    public IReadOnlyList<LegTimeCell> Table =>
        Plan is { } p
            ? p.Rows.Select(r => LegTimesTable.Cell(r, p.NowUtc)).ToList()
            : new List<LegTimeCell>();

    /// <summary>
    /// The jets to swap the job onto: the fleet on a job not yet booked,
    /// none on a booked one.
    /// </summary>
    public IReadOnlyList<SheetAircraft> Aircraft =>
        Plan is null || Plan.Booked ? Array.Empty<SheetAircraft>() : Plan.Fleet;

    public bool CanSwitchAircraft => Plan is { Booked: false, Fleet.Count: > 0 };

    /// <summary>
    /// Empty on a job that is not booked. On a booked job, the registration is looked up in the
    /// fleet and the generic wording is used if it isn't found.
    /// </summary>
    public string? PlannedOn =>
        Plan is not { Booked: true } p ? ""
        : p.Fleet.FirstOrDefault(a => a.Id == p.AircraftId)?.Registration is string reg
            ? reg + ", the booking's aircraft: moving it keeps it"
            : "the booking's aircraft";

    public string LeadText =>
        Plan is { Booked: true }
            ? "Agree the new time"
            : Plan is { CanBook: true }
                ? "Agree and book"
                : "Agree and accept";

    public bool CanAgree
    {
        get
        {
            var p = Plan;
            var q = Quote;
            // A yes that moves nothing is "nothing to agree", so Moves is required as well. Busy
            // blocks agreeing while a quote is in flight.
            return p is { Enabled: true } && q is { Yes: true, Moves: true } && !Busy;
        }
    }

    public string FavourText =>
        Quote?.FavourLoyalty is { } loyalty
            ? "As a favour instead: " + Num(loyalty) + " loyalty, no credit"
            : "";

    public string Answer
    {
        get
        {
            var q = Quote;
            if (q is null) return "Drag a leg to a time, and the client answers.";
            if (q.Yes) return q.Moves
                ? Plan?.ClientName + " takes it, on these terms:"
                : "Within their own time: nothing to agree. Accept or book it as it is.";
            return Plan?.ClientName + " won't: " + q.Reason;
        }
    }

    /// <param name="aircraftId">
    /// Read the job's alternatives on this jet: a booked client's set is its own
    /// aircraft's, and a jet in a current shows the availability window with its
    /// own flight cost. Default: the job's own aircraft.
    /// </param>
    public async Task LoadAsync(Guid? aircraftId = null, bool keepStarts = false, string? status = null)
    {
        // Invalidates any pending quote. Busy is cleared here because that quote's finally block
        // will no longer see itself as current.
        _asked++;
        Busy = false;
        // Captured before the fresh plan overwrites Starts with its own leg times.
        var keptStarts = Starts;
        try
        {
            Plan = await _talks.PlanAsync(_jobId, aircraftId);
            Starts = Plan?.Legs.Select(l => l.StartUtc).ToList() ?? [];
            Quote = null;
            Status = status ?? (Plan is null
                ? "This job is no longer on the board."
                : Plan.Enabled ? "" : "Agreeing a time is paused in this world: the sheet only shows.");
            // Re-asks only when the kept starts still match the new plan leg for leg and actually
            // differ from it. StartsKept fires first so the board shows the dragged times before
            // the quote arrives.
            if (keepStarts && Plan?.Enabled is true
                && keptStarts.Count == Starts.Count && !keptStarts.SequenceEqual(Starts))
            {
                StartsKept?.Invoke(keptStarts);
                await DroppedAsync(keptStarts, 1);
                // DroppedAsync clears Status on a plain answer, so the caller's message is put
                // back.
                if (status is not null && Status.Length == 0) Status = status;
            }
            // Starts is not an observable property, so the ledger is notified by hand.
            OnPropertyChanged(nameof(Ledger));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Reading the planner sheet failed");
            // Any failure ends up here, and Plan keeps whatever value it had before.
            Status = "The planner isn't there on this server yet: take or book the job as it is.";
        }
    }

    /// <summary>
    /// The asks, leg by leg: the first that moves takes the others in sheet
    /// order; every later one moves alone. The first ask carries the ones
    /// before it unchanged, so the quote's read stays per leg.
    /// </summary>
    internal static TimeProposal Proposal(
        JobPlan plan, IReadOnlyList<DateTime> starts,
        bool asFavour = false, TimeQuote? seen = null)
    {
        // The quote's totals are what they were read on, so the ask carries
        // them back: a loyalty spend does not outrun the shown price.
        var levels = new List<TimeAsk>();
        // With no starts, the proposal has no asks and no favour.
        if (starts.Count == 0)
            return new TimeProposal(levels, plan.AircraftId, plan.CanBook, false, null, null);
        // Example: legs at 09:00 and 13:00 with starts 10:00 and 14:00 give a delta of one hour,
        // so only the ask (1, 10:00, false) is made. A second start of 15:00 would instead add an
        // ask for leg two's Stop at 15:00.
        var firstDelta = starts[0] - plan.Legs[0].StartUtc;
        if (firstDelta != TimeSpan.Zero)
            levels.Add(new TimeAsk(1, starts[0], false));
        // Stops at whichever list is shorter. A later leg is asked about only when it differs from
        // where the first leg's shift would carry it.
        for (var i = 1; i < starts.Count && i < plan.Legs.Count; i++)
            if (starts[i] != plan.Legs[i].StartUtc + firstDelta)
                levels.Add(new TimeAsk(plan.Legs[i].Stop, starts[i], true));
        // Carries the credit and loyalty of the quote that was read, so the booking is priced on
        // the figures that were shown.
        return new TimeProposal(levels, plan.AircraftId, plan.CanBook, asFavour,
            seen?.CreditPercent, seen?.FavourLoyalty);
    }

    [RelayCommand]
    private async Task SwitchAircraftAsync(SheetAircraft aircraft)
    {
        // Does nothing for a null jet, when switching isn't allowed, or when the jet is already
        // the plan's. Otherwise reloads on the new jet without keeping the dragged starts.
        if (aircraft is null || !CanSwitchAircraft || Plan?.AircraftId == aircraft.Id) return;
        await LoadAsync(aircraft.Id);
    }

    /// <summary>The legs were dropped in this order; ask the client about the times.</summary>
    public async Task DroppedAsync(IReadOnlyList<DateTime> starts, int stop)
    {
        var plan = Plan;
        if (plan is null) return;
        // This request's stamp, compared after each await.
        var mine = ++_asked;
        // Copied so that later changes to the caller's list do not alter Starts.
        Starts = starts.ToList();
        OnPropertyChanged(nameof(Ledger));
        Busy = true;
        try
        {
            var proposal = await _talks.QuoteAsync(_jobId, Proposal(plan, Starts));
            if (mine != _asked) return;   // a later drag is the truth now
            // The last leg the client won't take, named with the time they'll
            // take instead: the sheet snaps the wheel back to it and asks that,
            // so there is one price per agreed time and one message about a snap.
            var no = proposal.Yes ? null : proposal.Legs.LastOrDefault(l => !l.Yes);
            // Stop is 1-based. The leg snaps only when the counter differs from its current start,
            // so an answer that is already in place doesn't loop.
            if (no is not null && Starts.Count >= no.Stop && no.CounterUtc != Starts[no.Stop - 1])
            {
                SnappedBack?.Invoke(no.Stop, no.CounterUtc);
                // Whatever the dropped leg carries along (the legs the operator
                // dragged together, every leg the first drop answered for)
                // keeps its offset: the counter moves the wheel, not the story.
                var snapped = Starts.ToList();
                // Example: starts 10:00 and 14:00 with a counter of 09:30 on leg one give carried
                // = -30 minutes, so the starts become 09:30 and 13:30. A later leg is only set to
                // its own counter.
                var carried = no.CounterUtc - snapped[no.Stop - 1];
                if (no.Stop == 1)
                    for (var i = 0; i < snapped.Count; i++) snapped[i] += carried;
                else snapped[no.Stop - 1] = no.CounterUtc;
                Starts = snapped;
                // A single second ask on the snapped times. Its answer replaces the first without
                // any further snap.
                var answered = await _talks.QuoteAsync(_jobId, Proposal(plan, Starts));
                if (mine != _asked) return;
                Status = $"{plan.ClientName} won't take that ({no.Reason}): the nearest they'd take is {no.CounterUtc.ToString("ddd HH:mm", Formats.Usd)}Z.";
                proposal = answered;
            }
            else Status = "";
            Quote = proposal;
            // Passes the quoted zones on so the board can paint each leg's times in its own zones.
            ZonesRead?.Invoke(proposal.Zones);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Quoting a time failed");
            // An error is shown only if no newer request has taken over.
            if (mine == _asked) Status = "Couldn't ask the client: " + ex.Message;
        }
        finally
        {
            // A newer request owns Busy and clears it itself.
            if (mine == _asked) Busy = false;
        }
    }
}
