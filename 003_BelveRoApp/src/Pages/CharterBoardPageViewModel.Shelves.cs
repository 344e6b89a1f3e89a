/*
 * Sorts charter jobs onto board shelves by their first controlling time, which is a return trip's
 * window start or else the earliest departure, with deadline jobs counted as ready at once.
 * ReadyWithin holds the one shelf rule, and InWhen and InWhenOf feed it the board's current filter
 * and soon bar. DatedMark and DatedFact turn a job's date tie into a label and a fact, and
 * ShortReason folds blocker text into one word. PickedTownsAsync fills the picked route's towns,
 * and EarthLayer adds chosen regions to the map before showing it.
 */
using BelveRo.App.Controls;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Trips;
using BelveRo.Data;

namespace BelveRo.App.Pages;

public sealed partial class CharterBoardPageViewModel : PageViewModel
{
    /// <summary>How a job's luggage, fits-checked, reads for a pip's face.</summary>
    internal static string BagsTone(LuggageFit fit) => fit switch
    {
        LuggageFit.Fits => "Good",
        LuggageFit.Tight or LuggageFit.Tight => "Warn",
        LuggageFit.Over => "Bad",
        _ => "",
    };
    /// <summary>
    /// The formatter is fully qualified because, inside this class, the bare name Usd finds this
    /// method rather than the economy type.
    /// </summary>
    private static string Usd(decimal v) => BelveRo.Core.Economy.Usd.Text(v);
    private static string Ago(TimeSpan t) => Formats.TimeLeft(t, 0);
    /// <summary>A blocker's verbose text cut down to a single word, for the row's pill
    /// and cell, which have room for a word, not a sentence.</summary>
    internal static string ShortReason(string blocker)
    {
        // The tests run in this order and the first match wins, so a blocker mentioning both "nm
        // away" and "range" reads "Too far", not "Range". Matching is ordinal and so
        // case-sensitive, and "Client wants" counts only at the very start. For example, "Needs 8
        // passengers" gives "Seats", and text matching none of the tests falls through to "Can't
        // fly".
        return blocker.Contains("from your jet", StringComparison.Ordinal)
            || blocker.Contains("from you", StringComparison.Ordinal)
            || blocker.Contains("nm away", StringComparison.Ordinal)
            ? "Too far"
            : blocker.StartsWith("Client wants", StringComparison.Ordinal)
                ? "Too small"
                : blocker.Contains("passengers", StringComparison.Ordinal)
                    ? "Seats"
                    : blocker.Contains("range", StringComparison.Ordinal)
                        ? "Range"
                        : "Can't fly";
    }
    /// <summary>The board's soon bar, in days, from the options; 3 when unset.</summary>
    private double SoonDays => _options.BoardSoonDays > 0 ? _options.BoardSoonDays : 3;
    /// <summary>The soon shelf's tip.</summary>
    public string SoonTip => $"Flexible jobs, and dated ones leaving within {SoonDays:0.#} days";
    /// <summary>The Now shelf's tip.</summary>
    public string NowTip => "Jobs whose client is ready to leave now";
    /// <summary>Whether a job sits on the shelf the board is currently set to.</summary>
    private bool InWhen(Trip j, DateTime nowUtc) => InWhenOf(WhenFilter, j, nowUtc);
    /// <summary>Whether a job sits on the given shelf, under the board's soon bar.</summary>
    private bool InWhenOf(string when, Trip j, DateTime nowUtc) => ReadyWithin(when, j, nowUtc, SoonDays);
    /// <summary>Whether a job belongs on the given shelf at the given time: Now and Day by
    /// its leaves-from time (a job without one counts as ready), Waits for jobs leaving
    /// later than now, Later past the soon bar, Any for all, and anything else for all
    /// but Later.</summary>
    internal static bool ReadyWithin(string when, Trip j, DateTime nowUtc, double soonDays) => when switch
    {
        WhenNow => LeavesFromUtc(j) is not { } t || t <= nowUtc,
        WhenDay => LeavesFromUtc(j) is not { } t || t <= nowUtc.AddDays(1d),
        WhenLater => IsLater(j, nowUtc, soonDays),
        WhenWaits => LeavesFromUtc(j) is { } t && t > nowUtc,
        WhenAny => true,
        _ => !IsLater(j, nowUtc, soonDays),
    };
    /// <summary>The job's first controlling time: the departure window's start for the
    /// returns, the earliest departure for the rest, or null for a deadline job.</summary>
    internal static DateTime? LeavesFromUtc(Trip j) => j switch
    {
        { IsDeadlineJob: true } => null,
        { ReturnOfTripId: {} } => j.DepartureWindowStartUtc,
        _ => j.EarliestDepartureUtc,
    };
    /// <summary>Whether a dated job leaves past the soon bar.</summary>
    internal static bool IsLater(Trip j, DateTime nowUtc, double soonDays)
        => !j.IsFlexible && LeavesFromUtc(j) is { } t && t > nowUtc.AddDays(soonDays);
    /// <summary>The figure for the dated jobs that leave past the bar and sit under Later.</summary>
    private BoardFigure LaterFigure(int hidden) => new(
        $"{hidden}",
        $"dated job{(hidden == 1 ? "" : "s")} "
        + $"leave{(hidden == 1 ? "s" : "")} "
        + $"after {SoonDays:0.#} days: under Later");
    /// <summary>The label for what ties a job to its date, or null when nothing does.</summary>
    internal static string? DatedMark(Trip j) => j.DatedBy switch
    {
        DateTie.Event when j.ReturnOfTripId is not null => j.EventName is { } e ? $"Home from {e}" : "Home from an event",
        DateTie.Event => j.EventName is { } e ? $"For {e}" : "For an event",
        DateTie.Tender => j.EventName is { } e ? $"Tender: {e}" : "A tender",
        DateTie.Contract => "A contract's flight",
        DateTie.Weather => j.WeatherCause is { } w ? $"Weather: {w}" : $"Weather at {j.OriginIcao}",
        DateTie.ClientReturn => "The client's own date for the way back",
        DateTie.EmptyLeg => "An owner's empty leg, on their date",
        DateTie.Calendar => "A date in the client's own calendar",
        DateTie.Crew when j.ForOperatorName is { } o => $"Crew swap for {o}",
        DateTie.Crew => "An operator's crew swap",
        _ => null,
    };
    /// <summary>The Dated fact for a job: its mark, with its leaves-from time while that
    /// is still ahead; null where the job has no mark.</summary>
    internal static Fact? DatedFact(Trip j, DateTime nowUtc)
    {
        // The mark decides whether there is a fact at all, so a job with a leaves-from time but no
        // date tie gets null.
        var mark = DatedMark(j);
        // The time is shown only while it is strictly after now, and a past or missing time leaves
        // an empty string. It prints the day name, day, month and 24-hour time, with a Z suffix
        // because the value is UTC.
        return mark is null
            ? null
            : new Fact("Dated", mark,
                LeavesFromUtc(j) is { } leaves && leaves > nowUtc
                    ? "leaves from " + leaves.ToString("ddd dd MMM HH:mm", Formats.Usd) + "Z"
                    : "", "Warn", false);
    }
    /// <summary>
    /// Resolves the picked row back to its trip by id, then looks up the towns for every airport on
    /// that trip's route.
    /// </summary>
    private async Task PickedTownsAsync()
    {
        // The towns along the picked job's route, and the codes they came from.
        if (SelectedJob is not { } row
            || _all.FirstOrDefault(x => x.Job.Id == row.Id).Job is not { } job)
        {
            // With nothing picked, or no trip matching the picked id, both lists are emptied so
            // the previous job's towns do not linger.
            PickedTowns = PickedCodes = [];
            return;
        }
        // Each leg's origin is taken, then the final destination is appended, so a two-leg trip A
        // to B to C yields A, B, C.
        var codes = Itinerary.Of(job).Select(l => l.FromIcao)
            .Append(job.DestinationIcao).ToList();
        var towns = await AirportTowns.RouteAsync(_airports, codes);
        // The pick can change while the lookup is awaited. The result is applied only if the same
        // job is still picked, so a slow lookup for an earlier pick cannot overwrite a newer one.
        if (SelectedJob?.Id == row.Id)
        {
            PickedTowns = towns;
            PickedCodes = codes;
        }
    }
    /// <summary>Builds the map's pins and areas from the overlay, adding an area for each
    /// chosen region not already drawn, then shows the map.</summary>
    private void EarthLayer(MapOverlay overlay)
    {
        _earthLayer = EarthLayers.Of(overlay, overlay.Chosen);
        _earthPicks = overlay.Regions ?? [];
        // A null chosen list counts as empty, and the hash set makes each membership test cheap.
        var chosen = (overlay.Chosen ?? []).ToHashSet();
        // Where runs lazily as the loop pulls items, so a later pick with an id already added
        // during this loop sees that area and is skipped too.
        foreach (var pick in _earthPicks.Where(p => chosen.Contains(p.Id)
            && _earthLayer.Areas.All(a => a.Id != p.Id)))
        {
            // The area's text is the region's name, a line break, and its detail in plain form,
            // and it keeps the region's id so the loop's check can find it.
            _earthLayer.Areas.Add(new("chosen", null, new GeoPoint(pick.Lat, pick.Lon),
                pick.RadiusNm, pick.Name + "\n" + EarthAreas.Plain(pick.Detail), pick.Id));
        }
        // The map is shown only after every chosen area has been added.
        ShowEarth();
    }
    protected override void OnLayersShown() => ShowEarth();
}
