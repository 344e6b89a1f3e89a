/*
 * Drives the stand panel of the trip page. It turns the sim's stand survey into tiles with a state
 * each, centres a map on them, and checks every pick against the latest survey and the leg in
 * hand. Looks run one at a time through _standLoad. A per-leg watch listens to position reports to
 * look again near the destination or after a landing, and to report where the aircraft parked once
 * the flight is complete. Those callbacks post their work through _standUi.BeginInvoke rather than
 * setting bound state themselves. The tablet methods run the page's plan commands and fold their
 * results into one message.
 */
using System.Globalization;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using BelveRo.App.Controls;
using BelveRo.App.Ramp;
using BelveRo.Core.Airports;
using BelveRo.Core.Domain;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

public sealed partial class TripPageViewModel
{
    [ObservableProperty]
    private bool _hasReadiness;

    [ObservableProperty]
    private Chip _readinessChip;

    // Show the stands at the stop: the sim's live list when we have it, laid out as
    // tiles with their size. `all` includes taken and too-small stands, for the map.
    void Show(IReadOnlyList<StandRow> rows, IReadOnlyList<StandRow> all, ChosenStand? chosen,
        string icao, bool noSpan = false, bool keptSmall = false)
    {
        // Both lists are kept so that later checks (Current, CanPickOnMap, WhyNotPicked,
        // NeighboursOf) judge a clicked tile against the latest survey, not the row it was drawn
        // from.
        _standList = rows;
        _standAll = all;
        StandRows.Clear();
        // Judged over all stands, taken and small ones included, and cached so the pick checks
        // agree with the tile states set below.
        var anyFits = _standAnyFits = StandPicker.AnyFits(all);
        // One spare slot for the chosen stand, which may be put in front of the sim's rows.
        var shown = new List<StandRow>(rows.Count + 1);
        // The chosen stand is found again in the full list and shown first, so it stays visible
        // when the sim's filtered list has left it out.
        if (chosen is not null && !rows.Any(r => StandService.Same(r, chosen)))
        {
            // The chosen one always reads, even where the sim's list has it missed.
            var mine = all.FirstOrDefault(r => StandService.Same(r, chosen));
            if (mine is not null) shown.Add(mine);
        }
        shown.AddRange(rows);
        // Seeded from the caller, so a stand already known to be too small stays flagged even when
        // no rows are passed, as ShowMiss does.
        var smallKept = keptSmall;
        foreach (var row in shown)
        {
            var yours = chosen is not null && StandService.Same(row, chosen);
            // One chosen row that doesn't fit is enough to flag it for the title.
            smallKept |= yours && !row.Fits;
            // For example, a free stand that doesn't fit reads "Too small" while some stand fits,
            // but "Smaller, free" when none does, because it is then the best on offer.
            var state = yours ? row.Fits ? "Yours" : "Yours, smaller"
                : !row.Free ? "Taken"
                : !row.Fits ? anyFits ? "Too small" : "Smaller, free"
                : "Free";
            // Pickable follows the same rule as CanPickOnMap: free, not already yours, and fitting
            // unless nothing fits. A radius of 12.4 m shows as "25 m"; a NaN distance leaves the
            // FBO text empty.
            StandRows.Add(new StandRowView(row, row.Label, row.Kind,
                string.Create(CultureInfo.InvariantCulture, $"{row.Stand.RadiusM * 2:0} m"),
                double.IsNaN(row.MetresToFbo)
                    ? "" : string.Create(CultureInfo.InvariantCulture, $"{row.MetresToFbo:N0} m from the FBO"),
                state, CanPick: row.Free && !yours && (row.Fits || !anyFits), Chosen: yours));
        }
        // With no chosen stand, noSpan decides between asking for the sim flight and saying
        // nothing is free. Otherwise the title reads like "icao: B12, your pick, smaller than your
        // aircraft".
        StandTitle = chosen is null ? noSpan ? $"{icao}: load your sim flight to pick a stand" : $"No free stand at {icao}"
            : $"{icao}: {chosen.Label}{(chosen.ByHand ? ", your pick" : "")}"
              + (smallKept ? ", smaller than your aircraft" : "");
        // Remembered so ShowMiss can tell that the stand it keeps is the same small one.
        _standSmall = smallKept ? chosen : null;
        StandMissed = false;
        HasStand = true;
        ShowOnMap(all, chosen, icao);
    }

    // "Looking" while the sim's stands are surveyed.
    void ShowLooking(TripLeg leg)
    {
        // Set before clearing, so picks made later are tied to this leg.
        _standLeg = leg;
        ClearStand();
        StandTitle = $"{leg.ToIcao}: looking for a stand";
        StandLine = LookingLine;
        StandMissed = false;
        HasStand = true;
    }

    // The sim gave no stand: say so, and show the stand kept for the leg, if any.
    internal void ShowMiss(TripLeg leg, StandMiss miss)
    {
        // No miss means nothing to report, so the panel hides.
        if (miss == StandMiss.None) { HasStand = false; StandMissed = false; return; }
        _standLeg = leg;
        var got = ChosenStand.FromJson(leg.ArrivalStandJson);
        // A stored stand counts only when it lies at this leg's destination.
        ChosenStand? kept = got is not null && got.IsAt(leg.ToIcao) ? got : null;
        // Same label and less than 1 m from the last stand flagged small means it is still that
        // stand, so the flag carries over.
        var keptSmall = kept is not null && _standSmall is { } small
            && small.Label == kept.Label
            && StandPicker.Metres(small.Latitude, small.Longitude, kept.Latitude, kept.Longitude) < 1;
        ClearStand();
        if (kept is not null)
        {
            // Empty lists leave just the kept stand on show, and the map centres on it.
            Show([], [], kept, leg.ToIcao, keptSmall: keptSmall);
            StandLine = MissText(leg.ToIcao, miss, kept: true).Line + " " + StandService.Line(kept, keptSmall);
        }
        else
            (StandTitle, StandLine) = MissText(leg.ToIcao, miss);
        StandMissed = true;
        HasStand = true;
    }

    /// <summary>
    /// With kept set, the wording asks the pilot to look again for other stands rather than for one
    /// at all.
    /// </summary>
    internal static (string Title, string Line) MissText(string icao, StandMiss miss,
        bool kept = false) => miss switch
    {
        StandMiss.NoSim when kept => ($"{icao}: no stand yet",
            "MSFS 2024 isn't running: start it (its main menu is enough) to see its other stands, then look again."),
        StandMiss.NoSim => ($"{icao}: no stand yet",
            "Start MSFS 2024 (its main menu is enough), then look again. Or pick it in flight, on the Flight step."),
        StandMiss.NoStands when !kept => ($"{icao}: no parking stands in the sim's scenery",
            "Park on your FBO's ramp. An add-on scenery for the field may list stands: look again once it's in."),
        StandMiss.NoStands => ($"{icao}: no parking stands in the sim's scenery",
            "The sim's scenery lists no parking stands here now: look again once it does."),
        // Timeout, and any other shape a later release reports: the sim did not
        // answer, which is none of the two above.
        _ when !kept => ($"{icao}: no stand yet",
            "MSFS 2024 didn't answer in time: it can be busy loading a flight. Look again in a moment."),
        _ => ($"{icao}: no stand yet",
            "MSFS 2024 didn't answer in time: it can be busy loading a flight. Look again in a moment to see its other stands."),
    };

    // Empty the stand list and the stands on the map.
    void ClearStand()
    {
        StandRows.Clear();
        IReadOnlyList<StandRow> noRows = [];
        _standList = noRows;
        _standAll = noRows;
        // Reset so the pick checks don't rely on a survey that is gone.
        _standAnyFits = false;
        noRows = [];
        // Clearing the target stops the map marking a stand and lets CanPickOnMap stop excluding
        // it.
        StandTarget = null;
        StandMapStands = noRows;
        HasStandMap = false;
        ShowStandList = false;
    }

    // Put the stands on the map and centre it.
    void ShowOnMap(IReadOnlyList<StandRow> rows, ChosenStand? chosen, string icao)
    {
        // Centre on the chosen stand, else the field when the sim has found it,
        // else the first stand.
        if (chosen is not null)
        {
            StandMapLatitude = chosen.Latitude;
            StandMapLongitude = chosen.Longitude;
        }
        else if (_stands?.PointOf(icao) is var point and not null)
        {
            (StandMapLatitude, StandMapLongitude) = point.Value;
        }
        else if (rows.Count > 0)
        {
            StandMapLatitude = rows[0].Stand.Latitude;
            StandMapLongitude = rows[0].Stand.Longitude;
        }
        // The target also feeds CanPickOnMap and WhyNotPicked, which refuse a pick of the stand
        // already held.
        StandTarget = chosen;
        StandMapStands = rows;
        // The map shows only when there is something to draw.
        HasStandMap = chosen is not null || rows.Count > 0;

        // One picture of a field is enough: fetch the airport's own map (its layout,
        // FBO places and runways) once per airport, not on every report. One that
        // came out partial is read again on the next report.
        var fresh = !string.Equals(_standMapIcao, icao, StringComparison.OrdinalIgnoreCase);
        if (fresh)
        {
            _standMapIcao = icao;
            StandMapLayout = null;
            StandMapFbos = [];
            StandMapRunways = [];
            _standMapPartial = false;
        }
        // A fetch starts when the service is on and no fetch is still running, and the field is
        // new, nothing has loaded yet, or the last map came back partial.
        if (_stands is { On: true } && (fresh || StandMapLayout is null && StandMapRunways.Count == 0
            || _standMapPartial) && _standMapLoad is not { IsCompleted: false })
            _standMapLoad = LoadStandMapAsync(icao);
    }

    async Task LoadStandMapAsync(string icao)
    {
        try
        {
            // Only reached after the On check above.
            var map = await _stands!.MapAsync(icao);
            // A result for a field the page has since left is dropped.
            if (map is null || !string.Equals(_standMapIcao, icao, StringComparison.OrdinalIgnoreCase))
                return;
            (StandMapLayout, StandMapFbos, StandMapRunways, _standMapPartial)
                = (map.Layout, map.Fbos, map.Runways, map.GroundFailed);
        }
        catch (Exception ex)
        {
            // Only logged: the layout stays empty, so the next report for this field tries again.
            _logger.LogInformation(ex, "No map for the stand at {Icao}", icao);
        }
    }

    /// <summary>
    /// Open or close the stand list on the loaded leg.
    /// </summary>
    [RelayCommand]
    void ToggleStandList() => ShowStandList = !ShowStandList;

    [RelayCommand]
    Task LookForStandAsync()
    {
        // Only the leg the stand panel serves can be looked for; otherwise the command does
        // nothing.
        if (StandLegOf(_trip) is not { } leg) return Task.CompletedTask;
        return LookOnceAsync(leg.Id, again: false, sayLooking: true);
    }

    // Looks never stack: one asked while another is under way waits for it, then
    // runs only if its leg is still the one in hand.
    async Task LookOnceAsync(Guid legId, bool again, bool sayLooking)
    {
        // The loop checks again after each wait, since another look may have started while this
        // one waited.
        while (_standLoad is { IsCompleted: false } pending)
            await pending;
        // A repeat look runs only while the leg is still loaded.
        if (StandLegOf(_trip) is not { } leg || leg.Id != legId
            || again && leg.Status != LegStatus.Dispatched) return;
        if (sayLooking) (StandTitle, StandLine) = ($"{leg.ToIcao}: looking for a stand", LookingLine);
        _standLoadFor = leg.Id;
        // Stored before it is awaited, so a look asked meanwhile sees it pending and waits.
        await (_standLoad = LoadStandAsync(leg, again));
    }

    // Pick a stand from the list or straight off the map.
    [RelayCommand]
    Task PickStandAsync(StandRowView row) => PickAsync(row.Row);

    [RelayCommand(CanExecute = nameof(CanPickOnMap))]
    Task PickOnMapAsync(StandRow? row) => row is null ? Task.CompletedTask : PickAsync(row);

    bool CanPickOnMap(StandRow? row)
    {
        // A row from an older survey that the latest one no longer has, or one now taken, can't be
        // picked.
        if (row is null || Current(row) is not { Free: true } now || _standLeg is null) return false;
        return (now.Fits || !_standAnyFits)
            && (StandTarget is not { } mine || !StandService.Same(now, mine));
    }

    /// <summary>
    /// A row is matched first by reference, then by label within the larger of 5 m and the stand's
    /// radius. With a 3 m radius, a same-label stand 4 m away matches; with a 20 m radius, one 15 m
    /// away does.
    /// </summary>
    StandRow? Current(StandRow row)
        => _standAll.FirstOrDefault(r => ReferenceEquals(r, row))
           ?? _standAll.FirstOrDefault(r => r.Label == row.Label
               && StandPicker.Metres(r.Stand.Latitude, r.Stand.Longitude,
                   row.Stand.Latitude, row.Stand.Longitude) <= Math.Max(5, r.Stand.RadiusM));

    // Why the stand can't be picked for the leg now; null when it can.
    string? WhyNotPicked(StandRow row, Guid legId)
    {
        // Both the panel's leg and the trip's current leg must still be the leg the pick was made
        // for.
        if (_standLeg?.Id != legId || StandLegOf(_trip) is not { } leg || leg.Id != legId)
            return $"{row.Label} wasn't picked: its leg is no longer the one in hand.";
        var current = Current(row);
        if (current is not { Free: true })
            return $"{row.Label} isn't free now: the sim's latest look has it taken or gone. Pick another.";
        if (StandTarget is { } mine && StandService.Same(current, mine))
            return $"{row.Label} is your stand already.";
        // A small stand is refused only while a fitting one is free.
        if (!current.Fits && _standAnyFits)
            return $"{row.Label} is smaller than your aircraft, and a stand that fits is free now. Pick another.";
        return null;
    }

    // Start watching the sim's position for this leg's stand, unless the watch
    // already runs on this leg.
    void Watch(TripLeg leg)
    {
        // Read and written with Volatile because the Tracked handler reads the watch from the
        // tracking side. A watch already on this leg is left running.
        if (Volatile.Read(ref _standWatch)?.LegId == leg.Id) return;
        // The point comes from the stand service, then from the known leg points, else it stays
        // null.
        var point = _stands?.PointOf(leg.ToIcao)
             ?? (_legPoints.TryGetValue(leg.ToIcao, out var known) ? known : ((double, double)?)null);
        Volatile.Write(ref _standWatch, new StandWatch(leg.Id, leg.ToIcao, point));
    }

    // Watch the sim's position reports for the leg's stand: in the air near the
    // destination, or once landed, look again; at the end of the flight, say where
    // it parked.
    void WatchTheStand()
    {
        _flight.Tracked += (sample, tracker, flight) =>
        {
            // Reports for any other leg are ignored.
            if (Volatile.Read(ref _standWatch) is not { } watch || flight.LegId != watch.LegId)
                return;
            if (tracker.Phase == Core.Tracking.FlightPhase.Parked)
            {
                // The flight is over and nothing else will look: say where the sim
                // says we're parked, so the owner sees the job end somewhere.
                if (watch.Parked())
                    _standUi.BeginInvoke(() => ShowParked(watch.LegId, watch.Icao, sample.Latitude, sample.Longitude));
                return;
            }
            if (_stands is not { On: true } timing) return;
            var landed = tracker.Phase is Core.Tracking.FlightPhase.Landed
                or Core.Tracking.FlightPhase.TaxiIn;
            // In the air, the live field point is preferred over the one the watch was given.
            if (!landed && !sample.OnGround
                && (timing.PointOf(watch.Icao) ?? watch.Point) is var point and not null)
            {
                var miles = Core.Tracking.GeoMath.DistanceNm(
                    sample.Latitude, sample.Longitude, point.Value.Item1, point.Value.Item2);
                // Within RecheckNm of the field, and when watch.Near() allows, a look is posted.
                if (miles <= timing.RecheckNm && watch.Near())
                    _standUi.BeginInvoke(() => LookAgainAsync(watch.LegId, landed));
                return;
            }
            // Once landed, the look runs again and the marshaller is put out on the stand.
            if (landed && watch.Landed())
                _standUi.BeginInvoke(() => LookAndMarshalAsync(watch.LegId, landed));
        };
    }

    // Look for a stand again the way the plan step does, for an approach or a
    // landing. A stand is kept before a landing and checked again after one. Scoped
    // to the leg, so a report can't answer a later leg.
    internal Task LookAgainAsync(Guid legId, bool landed = false)
    {
        // Looks again only when the service is on, for the current leg while it is loaded.
        if (_stands is not { On: true }
            || StandLegOf(_trip) is not { } leg || leg.Id != legId || leg.Status != LegStatus.Dispatched)
            return Task.CompletedTask;
        // Before a landing, a stand already stored for the leg is kept and no look runs.
        if (!landed && leg.ArrivalStandJson is not null) return Task.CompletedTask;
        return LookOnceAsync(leg.Id, again: true, sayLooking: false);
    }

    // The length of this leg's aircraft: its type above all, then its class; null
    // when neither is known (the picker's default).
    double? LegAircraftLength(Guid legId)
    {
        // The recorded type counts only for this leg and when it isn't empty.
        var typed = _standType is { LegId: var onLeg, Icao: { Length: > 0 } icao } && onLeg == legId
            ? icao : null;
        if (typed is null && _standClass is null) return null;
        return AircraftDrawings.For(typed, _standClass).Metres;
    }

    /// <summary>
    /// Names where the length came from, such as "the X class", or null when nothing is known.
    /// </summary>
    string? LengthFrom(Guid legId)
        => _standType is { LegId: var onLeg, Icao: { Length: > 0 } icao } && onLeg == legId ? icao
            : _standClass is { } heard ? $"the {heard} class" : null;

    /// <summary>
    /// Every other stand in the survey, with taken ones marked, for drawing around the chosen
    /// stand.
    /// </summary>
    List<StandNeighbour> NeighboursOf(ChosenStand stand) =>
        [.. _standAll.Where(r => !StandService.Same(r, stand))
            .Select(r => new StandNeighbour(r.Stand.Latitude, r.Stand.Longitude, r.Stand.RadiusM, !r.Free))];

    // When tracking stops, tell the marshaller: parked when the flight awaits
    // completion, else gone.
    void WatchTheMarshaller()
    {
        _flight.PropertyChanged += (_, e) =>
        {
            // Acts only when tracking turns off, and only while a marshaller is present.
            if (e.PropertyName != nameof(_flight.IsTracking)
                || _flight.IsTracking || _marshaller is not { } marshaller) return;
            _standUi.BeginInvoke(() =>
            {
                if (marshaller.LegId is not { } legId) return;
                if (_flight.AwaitingCompletion)
                    marshaller.Parked(legId, null, null);
                else
                    marshaller.Gone();
            });
        };
    }

    // Where the flight ended up against the leg's stand.
    internal void ShowParked(Guid legId, string icao, double lat, double lon)
    {
        // The marshaller is told even when the stand service is off.
        _marshaller?.Parked(legId, lat, lon);
        if (_stands is not { On: true }) return;
        // Without a stored stand for the leg, there is nothing to measure the position against.
        if (_trip?.Legs.FirstOrDefault(l => l.Id == legId) is not { } leg
            || ChosenStand.FromJson(leg.ArrivalStandJson) is not { } stand) return;
        var text = StandPicker.ParkedText(stand, lat, lon);
        StandLine = text + ".";
        Message = $"{icao}: {text}.";
    }

    internal async Task<(bool Ok, string Message)> FetchPlanFromTabletAsync()
    {
        // Reloaded first, so CanPlan reflects the current trip.
        await LoadAsync(false);
        if (!CanPlan)
            return (false, "No leg to plan: accept a job on the charter board, or this leg's plan is final.");
        if (AccountSettings.Load().SimBriefIdentity.Length == 0)
            return (false, "Set your SimBrief username in Charter Inc's Settings first.");
        // The fetch command fills OfpText, OfpProblems, OfpWarnings and OfpOk, which are read
        // below.
        await FetchOfpCommand.ExecuteAsync(null);
        var firstLine = OfpText.Split('\n')[0];
        // Problems come first, then a failed check with its warnings, then success with any notes.
        if (OfpProblems.Length > 0)
            return (false, OfpProblems.Replace('\n', ' '));
        if (!OfpOk)
            return (false, OfpWarnings.Length > 0 ? OfpWarnings.Replace('\n', ' ') : "The plan didn't pass the check.");
        return (true, "Plan checked: " + firstLine + "."
            + (OfpWarnings.Length > 0 ? " Note: " + OfpWarnings.Replace('\n', ' ') : " Dispatch it when you're ready."));
    }

    internal async Task<(bool Ok, string Message)> DispatchFromTabletAsync()
    {
        if (!OfpOk || !DispatchLegCommand.CanExecute(null))
            return (false, "Fetch a plan that passes the check first.");
        // Cleared so that a result left from an earlier dispatch is never returned; if the command
        // sets nothing, the fallback message is used.
        _dispatched = null;
        await DispatchLegCommand.ExecuteAsync(null);
        return _dispatched ?? (false, "The leg wasn't dispatched: fetch the plan again.");
    }

    /// <summary>
    /// A snapshot of the plan state for the tablet, holding only the first line of the plan text.
    /// </summary>
    internal (bool CanPlan, bool Ok, string FirstLine, string Problems, string Warnings) PlanForTablet
        => (CanPlan, OfpOk, OfpText.Split('\n')[0], OfpProblems, OfpWarnings);
}
