/*
 * Builds the charter board's visible list and its summary lines from the jobs already held in
 * `_all`. `Summarize` works out the scope wording and two sets of footer figures, one for
 * freelance and one for your own aircraft, and stores them in fields. `Show` later reads those
 * fields, so `Summarize` must run first. `Show` filters, counts and sorts the jobs, then turns
 * each one into a row from per-job lookups, adds the repositioning cost and net for jobs flown in
 * your own aircraft, and keeps or moves the selection. `TailAsync` and `MotivesAsync` call
 * `counted` just before their read, log any failure other than cancellation, and return an empty
 * result so the board still fills.
 */
using System.Globalization;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using BelveRo.Core.Cabin;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Pilot;
using BelveRo.Core.Trips;
using BelveRo.Data.Views;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>
/// The charter board: open charters by net, filtered by place and dates. Real freelance jobs at
/// other operators - all of them, under Freelance; only those you can take, in your own aircraft
/// or one you're commissioned on, under Mine and Past. Each open job shows what you'd fly into
/// its airport - repositioning, from your current location - before you accept.
/// </summary>
public sealed partial class CharterBoardPageViewModel : PageViewModel
{
    // The scope line above the numbers: where these figures apply.
    private void Summarize(
        Aircraft? jet, decimal pilotShare)
    {
        // Scope is chosen in this order: an active search, then the chosen regions, then no view
        // ("near you"), then the two special view ids, and otherwise the view's own name.
        var where = IsSearching
            ? SearchWhere()
            : ChosenRegions.Count > 0
                ? RegionsWhere([.. ChosenRegions.Select(r => r.Name)])
                : View.Id is null
                    ? "near you"
                    : View.Id == "@next"
                        ? "from your next stop (accept them once you've landed)"
                        : View.Id == "@past-anywhere"
                            ? "from your past clients, anywhere"
                            : $"in {View.Name}";
        // Kept so that `Show` can reuse it in the Past footer.
        _where = where;
        // Freelance jobs are counted whatever their status, while own charters count only when
        // open; `booked` counts claimed jobs of either kind.
        var free = _all.Where(x => x.Job.IsFreelance).ToList();
        var open = _all.Where(x => !x.Job.IsFreelance && x.Job.Status == TripStatus.Open).ToList();
        var booked = _all.Count(x => x.Job.Status == TripStatus.Taken);

        // A job with no `Fit` counts as not cleared. The share is formatted invariantly with
        // "0.#", so 12.5 gives "12.5%" and 30 gives "30%".
        _footFreelance =
        [
            new($"{free.Count}", $"freelance jobs {where}"),
            new($"{free.Count(x => x.Fit?.IsEligible == true)}", "you're cleared for"),
            new(string.Create(CultureInfo.InvariantCulture, $"{pilotShare:0.#}%"), "your share, in their aircraft"),
        ];

        // When there is no aircraft this is null, and `Show` falls back to the freelance figures.
        // The booked figure is added only when at least one job is claimed.
        _footOwn = jet is not null
            ?
            [
                new($"{open.Count}", $"open charters {where}"),
                new($"{open.Count(x => x.Fit?.IsEligible == true)}", $"{jet.Registration} can fly"),
                ..booked > 0
                    ? new[] { new BoardFigure($"{booked}", "booked by other operators") }
                    : [],
            ]
            : null;
    }

    /// <summary>
    /// Only accepted chips count toward the place names.
    /// </summary>
    private string SearchWhere() => PlacesWhere(
        [.. FromChips.Where(c => c.Accepted).Select(c => c.Label)],
        [.. ToChips.Where(c => c.Accepted).Select(c => c.Label)]);

    /// <summary>"from A and B to C" - a list that names the places rather than counting them.</summary>
    internal static string PlacesWhere(IReadOnlyList<string> from, IReadOnlyList<string> to)
    {
        // For example, from ["A"] to [] reads "from A to anywhere", and three origins read "from 3
        // places to …".
        static string Of(IReadOnlyList<string> p) =>
            p.Count switch { 0 => "anywhere", 1 => p[0], _ => $"{p.Count} places" };
        return $"from {Of(from)} to {Of(to)}";
    }

    /// <summary>
    /// The aircraft's cabin. A read failure degrades to unknown rather than withholding every
    /// market job.
    /// </summary>
    private async Task<TailCabin?> TailAsync(
        Task<Aircraft?> jetRead, Action counted, CancellationToken ct)
    {
        // The aircraft read is awaited first. With no aircraft, or with the cabin option off, the
        // method returns null before `counted` is called, so skipped reads are never counted.
        var jet = await jetRead;
        if (jet is null || !_cabinOptions.Enabled) return null;
        try
        {
            // Cancellation still propagates; any other failure is logged and the cabin becomes
            // unknown.
            counted();
            return await _cabin.TailAsync(jet.Id, ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Reading the aircraft's cabin failed");
            return null;
        }
    }

    /// <summary>Why each job is worth there being, read in one pass.</summary>
    private async Task<IReadOnlyDictionary<Guid, TripMotive>> MotivesAsync(
        IReadOnlyList<Trip> jobs, Action counted, CancellationToken ct)
    {
        // A failed read gives an empty dictionary, so every later `GetValueOrDefault` lookup finds
        // no motive.
        try
        {
            counted();
            return await _dossier.MotivesAsync([.. jobs.Select(j => j.Id)], ct);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning(ex, "Trip motives for the board failed");
            return new Dictionary<Guid, TripMotive>();
        }
    }

    /// <summary>
    /// How a multi-stop charter's stops read: its planned fuel stops, its rest stops and whether
    /// they come each way, or quick stops flown in one day; otherwise nothing.
    /// </summary>
    internal static string StopsNote(Trip j)
    {
        // Planned fuel stops are a semicolon-separated string, so "A;B" reads "2 fuel stops · A,
        // B". Rest stops are then added as " · rest stop" for one and " · 3 rest stops" for three.
        if (j.PlannedFuelStops is { Length: > 0 } stops)
        {
            var names = stops.Split(';');
            return (names.Length == 1 ? $"Fuel stop · {names[0]}" : $"{names.Length} fuel stops · {string.Join(", ", names)}")
                + (j.RestStops > 0 ? j.RestStops == 1 ? " · rest stop" : $" · {j.RestStops} rest stops" : "")
                + (Itinerary.StopsEachWay(j) ? " · each way" : "");
        }

        // This runs only when there are no planned fuel stops, so fuel stops win over quick stops.
        return j.QuickStops ? $"Quick stops · {Itinerary.Of(j).Count} legs · one day" : "";
    }

    private void Show()
    {
        // The clock is read once, so filtering, counting and every row agree on the same instant.
        var now = AppClock.UtcNow;
        RefreshDays(now);
        // While resetting, only the day list is refreshed and the rows stay as they are.
        if (_resetting) return;
        // `rows` is lazy; `Count(now)` runs before the sort and the listing.
        var rows = _all.Where(x => Passes(x, now));
        Count(now);
        // Price reads what the charter pays - milestones and bonuses in, service fees and
        // repositioning out - the whole job.
        rows = SortBy switch
        {
            "Price" => rows.OrderByDescending(x => Paid(x)),
            "PerHour" => rows.OrderByDescending(x => PerHour(x)),
            // Nearest first, by the distance known for the job; then the earliest departure.
            "Nearest" => rows.OrderBy(x => _away.GetValueOrDefault(x.Job.Id) ?? 0)
                .ThenBy(x => x.Job.DepartureWindowStartUtc),
            _ => rows.OrderBy(x => Itinerary.ArriveByUtc(x.Job, 1)),
        };

        // The list is cleared and rebuilt on every call.
        Jobs.Clear();
        var listed = rows.ToList();
        foreach (var (j, fit) in listed)
        {
            // Each lookup falls back to its default when the job has no entry. The model name is
            // looked up only when the job names an operator aircraft type.
            var row = ToRow(j, fit, now, _clashes.GetValueOrDefault(j.Id),
                _motives.GetValueOrDefault(j.Id), _names, _pricing, _relations.GetValueOrDefault(j.Id)?.TripsFlown ?? 0,
                SimOf(j), _options.Itineraries.MaxWaitHours,
                j.OperatorAircraftType is { } type ? _infos?.GetValueOrDefault(type)?.ModelName : null,
                _cabinOptions.Enabled, _bags.GetValueOrDefault(j.Id), _legs.GetValueOrDefault(j.Id), _repOptions.Upgrade)
            with
            {
                // `CanBook` is true only when the blocker map holds the job with a null value; a
                // missing key yields "", which is not null, so the job cannot be booked.
                OpenClient = OpenClientCommand, Card = CardOf(j), Reposition = RepositionLine(j),
                CanBook = _bookBlockers.GetValueOrDefault(j.Id, "") == null,
                BookNote = BookNote(j, fit, _bookBlockers.GetValueOrDefault(j.Id), now),
            };
            // Net after repositioning applies only to your own charters that have a reposition
            // origin, a known aircraft type and a cost estimate; other rows keep the values from
            // `ToRow`.
            if (!j.IsFreelance && j.RepositionFromIcao is { } from && _jetType is { } jet
                && FlightCosts.Estimate(j.RepositionNm, jet, _economy) is { } deadhead)
            {
                // For example, Paid 8,000 and a dead run of 9,500 gives net −1,500: the minus sign
                // is written out, Usd formats the 1,500, and `NetIsLoss` is set.
                var net = Paid((j, fit)) - deadhead.Cost;
                row = row with
                {
                    GettingThere = $"{j.RepositionNm:N0} nm empty from {from}, about {deadhead.Hours:0.0} h",
                    GettingThereCost = $"−{Usd(deadhead.Cost)}",
                    Net = (net < 0 ? "−" : "") + Usd(Math.Abs(net)),
                    NetIsLoss = net < 0,
                };
            }

            Jobs.Add(row with { IsSelected = row.Id == SelectedJobId });
        }

        // Keeps the jobs in the order they are shown.
        _shown = [.. listed.Select(x => x.Job)];
        // The current selection is kept if it is still listed; otherwise the first row is
        // selected, or nothing when the list is empty.
        var picked = SelectedJobId is Guid sel && Jobs.Any(r => r.Id == sel)
            ? sel
            : Jobs.FirstOrDefault()?.Id;
        // If the id has not changed, the setter would not raise the change, so the handler is
        // called directly to refresh what depends on the selection.
        if (SelectedJobId != picked) SelectedJobId = picked;
        else OnSelectedJobIdChanged(picked);

        var inMode = _all.Count(x => InMode(x.Job));
        var later = _all.Count(x => InMode(x.Job) && IsLater(x.Job, now, SoonDays));
        // For example, 12 rows out of 20 jobs in the mode reads "12 / 20 jobs".
        HeaderCount = Jobs.Count == inMode ? $"{inMode} jobs" : $"{Jobs.Count} / {inMode} jobs";
        var openHere = _all.Count(x => InMode(x.Job) && x.Job.Status == TripStatus.Open);
        // Past mode counts open charters in the mode. Freelance mode, or having no own-aircraft
        // footer, uses the freelance figures.
        IReadOnlyList<BoardFigure> modeFooter = Mode == "Past"
            ? [new($"{openHere}", $"open charters from past clients, {_where}")]
            : Mode == "Freelance" || _footOwn is null ? _footFreelance : _footOwn;
        // The "shown" figure appears only when filters hide jobs, and the later figure only under
        // the soon filter when some jobs fall later.
        Footer =
        [
            ..modeFooter,
            ..Jobs.Count == inMode ? [] : new[] { new BoardFigure($"{Jobs.Count} of {inMode}", "shown") },
            ..WhenFilter == WhenSoon && later > 0 ? new[] { LaterFigure(later) } : [],
            new("", "times UTC"),
        ];
    }

    /// <summary>The simulator model a freelance job's aircraft type maps to.</summary>
    private SimModel? SimOf(Trip j) =>
        j.IsFreelance && j.OperatorAircraftType is { } t
            && _infos?.GetValueOrDefault(t) is { } info ? info.Sim : null;

    /// <summary>What the job earns you: milestones and bonuses in, service fees and the dead run out.</summary>
    private static decimal Paid((Trip Job, CharterFit? Fit) x) => BoardWords.Paid(x);

    /// <summary>
    /// Passes through to `BoardWords`, as `Paid` and `Share` do.
    /// </summary>
    internal static string AcceptAmount((Trip Job, CharterFit? Fit) x) => BoardWords.AcceptAmount(x);

    private static decimal Share(Trip j) => BoardWords.Share(j);

    /// <summary>
    /// What the charter pays per block hour - Paid over the job's block plus the dead run's,
    /// when there is one.
    /// </summary>
    private decimal PerHour((Trip Job, CharterFit? Fit) x)
    {
        // Repositioning hours are added only when there is a reposition origin and the aircraft's
        // cruise speed is known and above zero.
        var block = x.Job.EstimatedBlockHours
            + (x.Job.RepositionFromIcao is not null && _jetCruiseKtas > 0
                ? CharterPricing.EstimateBlockHours(x.Job.RepositionNm, _jetCruiseKtas, _economy.BlockTime)
                : 0);
        // A zero block gives 0 instead of dividing; for example, 10,000 over 4 block hours gives
        // 2,500.
        return block > 0 ? Paid(x) / (decimal)block : 0;
    }

    /// <summary>The departure column's limit word, which moves with how the job is worked out.</summary>
    internal static Chip DepartsTag(Trip j)
    {
        // Deadline jobs read "due", jobs timed by a set time read "until", and all others read
        // "leaves".
        var (label, tip) = LegTimesTable.Tag(
            j.IsDeadlineJob ? "due"
            : TripTimings.Kind(j) == TimingKind.DueBy ? "until" : "leaves");
        return new Chip(label, tip, "", "");
    }
}
