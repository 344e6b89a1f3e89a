/*
 * Builds the charter board's globe scene and turns clicks on it into job, airport or region picks.
 * It also converts the size and ready-day filter choices between their display text and values.
 * ShowEarth reads the listed jobs, the kept airport filter, the hovered and selected job, the
 * found airport and the aircraft position, then assigns Earth, or null when nothing can be framed.
 * Day choices are held as text such as "Today", so RefreshDays must rename them when the UTC date
 * changes. Size choices are held as category names.
 */
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using CommunityToolkit.Mvvm.Input;
using BelveRo.App.Controls;
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;

namespace BelveRo.App.Pages;

/// <summary>
/// The charter board page's state: its jobs, filters and Earth view.
/// </summary>
public sealed partial class CharterBoardPageViewModel : PageViewModel
{
    /// <summary>The job's runways on the Earth view, and the routes the jobs fly.</summary>
    private void ShowEarth()
    {
        if (IsBookedMode) { ShowBookedEarth(); return; }
        List<EarthLeg>   legs  = [];
        List<EarthPin>   pins  = [];
        List<EarthLabel> names = [];

        // Grouping keeps the first trip for each id, so a duplicated id in _all cannot make
        // ToDictionary throw.
        var byId = _all.GroupBy(x => x.Job.Id).ToDictionary(g => g.Key, g => g.First().Job);
        // Where an airport lies and its short name, from what the board has read.
        var map = new BoardMapScope { owner = this, byId = byId, kept = AirportFilter! };
        GeoPoint? Geo(string icao) => map.PositionOf(icao);
        string Short(string icao) => map.ShortName(icao);

        // Holds only the selected job's origin, compared case-insensitively; it is null when
        // nothing is selected or the selected id is not in _all.
        var ask = SelectedJobId is { } id && byId.GetValueOrDefault(id) is { } pick
                        ? new HashSet<string>(new[] { pick.OriginIcao }, StringComparer.OrdinalIgnoreCase)
                        : null;
        var pins0 = BoardEarth.Dots(Jobs.Select(r => byId.GetValueOrDefault(r.Id)).OfType<Trip>(), Geo, Short, ask, AirportFilter);

        //  A kept list's airport always stands on the Earth, even when it has no jobs.
        var kept = AirportFilter;
        // Airport pins use the id "airport:" plus the ICAO code; the kept airport's pin is taken
        // out here and added back last when Earth is built.
        var marked = kept is null ? null : pins0.FirstOrDefault(p => p.Id == "airport:" + kept);
        if (marked is not null) pins0.Remove(marked);
        if (kept is not null)
        {
            // Its position comes from the first source that has one: the existing pin, Geo, the
            // remembered _keptAt for the same ICAO, then _found for the same ICAO.
            var at = marked?.At
                ?? Geo(kept)
                ?? (_keptAt is { } names0 && string.Equals(names0.Icao, kept, StringComparison.OrdinalIgnoreCase)
                        ? names0.At
                        : _found is { } f && string.Equals(f.Icao, kept, StringComparison.OrdinalIgnoreCase)
                            ? (GeoPoint?)f.At : null);
            // Remembering the position lets the pin still be drawn later, when the airport has no
            // listed jobs and Geo cannot place it.
            if (at is { } where)
                _keptAt = (kept, where);
            if (marked is null && at is { } spot)
                marked = new EarthPin(spot, EarthPinKind.Found, "airport:" + kept, kept + " " + Short(kept) + "\nThe list is kept here\nClick to show every job");
        }

        //  The listed jobs' routes at a glance, up to EarthJobs of them.
        HashSet<(string, string)>? lanes = null;
        if (ShowAllRoutes)
        {
            lanes = [];
            foreach (var row in Jobs.Take(EarthJobs))
            {
                if (byId.GetValueOrDefault(row.Id) is not { } each) continue;
                var stops = BoardEarth.Airports(each).ToList();
                for (var i = 1; i < stops.Count; i++)
                {
                    // The pair is put in ordinal order so A to B and B to A share one lane; for
                    // stops "KJFK" then "EGLL" the key is ("EGLL","KJFK") either way, and that
                    // lane is drawn once.
                    var lane = string.CompareOrdinal(stops[i - 1], stops[i]) < 0 ? (stops[i - 1], stops[i]) : (stops[i], stops[i - 1]);
                    if (!lanes.Add(lane)) continue;
                    var a = Geo(stops[i - 1]); var b = Geo(stops[i]);
                    // A leg is drawn only when both ends have coordinates.
                    if (a is not null && b is not null) legs.Add(new EarthLeg(a.Value, b.Value, EarthLegKind.Ahead));
                }
            }
        }
        // The hovered job is drawn as a Pick route, except when it is the selected job, which gets
        // the gold route below.
        if (_hovered is { } hot && hot != SelectedJobId
            && byId.GetValueOrDefault(hot) is { } hovered)
            BoardEarth.Route(hovered, Geo, EarthLegKind.Pick, legs);
        EarthView view;
        if (SelectedJob is { } picked
            && byId.GetValueOrDefault(picked.Id) is { } trip
            && Geo(trip.OriginIcao) is { } from && Geo(trip.DestinationIcao) is { } to)
        {
            // An Empty leg runs from the aircraft to the job's origin when the aircraft stands at
            // a different airport.
            if (_jetAt is { } before && !string.Equals(before.Icao, trip.OriginIcao, StringComparison.OrdinalIgnoreCase))
                legs.Add(new EarthLeg(new GeoPoint(before.Lat, before.Lon), from, EarthLegKind.Empty));
            BoardEarth.Route(trip, Geo, EarthLegKind.Gold, legs, pins, Short);
            pins.Add(new EarthPin(from, EarthPinKind.JobOn, $"job:{picked.Id}", $"{picked.Route}  {picked.Price}\n{picked.CardLine}"));
            pins.Add(new EarthPin(to, EarthPinKind.End));
            names.Add(new EarthLabel(from, trip.OriginIcao, Short(trip.OriginIcao), picked.Departs));
            names.Add(new EarthLabel(to, trip.DestinationIcao, Short(trip.DestinationIcao)));
            var turn = BoardEarth.Turn(trip, Geo);
            // The view is framed from the origin toward the turn airport when Geo can place it,
            // else toward the destination.
            var toward = turn is not null && Geo(turn) is { } swing ? swing : to;
            view = EarthView.OfLeg(from, toward);
        }
        else if (_found is { } found)
            view = EarthView.Around(found.At);
        else if (_earthPicks.FirstOrDefault(r => r.Id == AirportFilter) is { } chosen)
            //  A region: leave the whole region in view rather than start close-up.
            view = EarthView.Around(new GeoPoint(chosen.Lat, chosen.Lon), 0.5, 0.42, 3);
        else if (_jetAt is { } at2)
            view = EarthView.Around(new GeoPoint(at2.Lat, at2.Lon), 0.5, 0.42, 3);
        else { Earth = null; return; }                                          //  nothing to look at

        if (_jetAt is { } jet)
        {
            // The aircraft pin is added only while the Fleet layer is off.
            if (!LayersShown.HasFlag(Controls.EarthLayer.Fleet))
                pins.Add(new EarthPin(new GeoPoint(jet.Lat, jet.Lon), EarthPinKind.Aircraft, null, "Your aircraft at " + jet.Icao));
        }
        // A found pin is skipped when it is the same airport as the kept marker; with no marker
        // the comparison is with null, so the pin is added.
        if (_found is { } kept2    && kept2.Icao != marked?.Id["airport:".Length..])
            pins.Add(new EarthPin(kept2.At, EarthPinKind.Found, "airport:" + kept2.Icao, kept2.Icao + " " + Short(kept2.Icao) + "\nClick for its departures and arrivals"));
        if (_found is { } known)
            names.Add(new EarthLabel(known.At, known.Icao, Short(known.Icao)));
        // Pin order is job dots, layer pins, this page's pins, then the kept marker last.
        Earth = view.With(legs, marked is not null ? [.. pins0, .. _earthLayer.Pins, .. pins, marked] : [.. pins0, .. _earthLayer.Pins, .. pins], names)
                    .WithAreas(_earthLayer.Areas);
    }

    /// <summary>A click on the Earth view: a pin picks its job or airport, open ground the nearest region.</summary>
    public override bool EarthClicked(GlassFrame.EarthClick click)
    {
        // Clicks on scheduled-stop pins are taken but do nothing.
        if (click.PinId?.StartsWith("stop:", StringComparison.Ordinal) == true)
            return true;   //  a scheduled stop
        if (IsBookedMode) return BookedEarthClicked(click);
        //  A pin: a job pin selects that job, any other is picked as an airport or region.
        if (click.PinId is { } id)
        {
            // The clicked airport's position is taken from the last pin with that id in the
            // current Earth, so the kept marker can be placed later.
            if (PickedAirport(id) is { } shown
                && Earth?.Pins.LastOrDefault(p => p.Id == id) is { } seen)
                _keptAt = (shown, seen.At);
            // Only a "job:" id followed by a valid Guid selects a job; any other pin id, including
            // a job id that fails to parse, goes to PickRegion.
            if (id.StartsWith("job:", StringComparison.Ordinal) && Guid.TryParse(id[4..], out var jobId))
                SelectedJobId = jobId;
            else
                PickOnMap(id);
            return true;
        }
        //  Open ground picks the nearest region; an adding click adds it to those chosen.
        var region = RegionAt(_earthPicks, click.At.Lat, click.At.Lon, _options.NearbyOriginMaxNm);
        // Open ground with no region in reach changes nothing, but the click still counts as
        // handled.
        if (region is not null) PickOnMap(click.Add ? AddRegionPrefix + region.Id : region.Id);
        return true;
    }

    public static IReadOnlyList<string> SizeChoices { get; } = [AnySize, .. Enum.GetValues<AircraftClass>().Select(CategoryName)];

    /// <summary>A size category's name: the class's display name.</summary>
    private static string CategoryName(AircraftClass cls) => ClassProfiles.DisplayName(cls);

    /// <summary>The airport code of an airport pin's id ("airport:" and the code), else null.</summary>
    private static string? PickedAirport(string id) => id.StartsWith("airport:", StringComparison.Ordinal) ? id["airport:".Length..] : null;

    /// <summary>
    /// A name that matches no category gives null, which InSizes treats as an open bound.
    /// </summary>
    private static AircraftClass? SizeOf(string choice)
        => Enum.GetValues<AircraftClass>().Cast<AircraftClass?>().FirstOrDefault(c => CategoryName(c!.Value) == choice);

    internal static bool InSizes(AircraftClass cls, string min, string max)
    {
        var lo = SizeOf(min); var hi = SizeOf(max);
        // A range given high-to-low is swapped, so a minimum above the maximum still gives the
        // same fit as the ordered pair.
        if (lo is not null && hi is not null && lo > hi) (lo, hi) = (hi, lo);   //  either way round is a fit
        return (lo is null || cls >= lo) && (hi is null || cls <= hi);
    }

    private void RefreshDays(DateTime nowUtc)
    {
        // Runs once per UTC date: the old choices are read against the old date in _daysFor before
        // it moves on.
        if (nowUtc.Date == _daysFor) return;
        var timing = DayOf(ReadyFrom, _daysFor);
        var ground = DayOf(ReadyTo,   _daysFor);
        _daysFor = nowUtc.Date;
        DayChoices = Days(nowUtc);
        // A day picked as "Tomorrow" yesterday is renamed "Today"; a day now in the past resets to
        // any day.
        ReadyFrom = timing is { } ti && ti >= nowUtc.Date ? DayName(ti, nowUtc) : AnyDay;
        ReadyTo   = ground is { } gr && gr >= nowUtc.Date ? DayName(gr, nowUtc) : AnyDay;
    }

    /// <summary>The day choices: any day, then today and the next 30 days.</summary>
    internal static IReadOnlyList<string> Days(DateTime nowUtc)
        => [AnyDay, .. Enumerable.Range(0, 31).Select(d => DayName(nowUtc.Date.AddDays(d), nowUtc))];

    /// <summary>
    /// Days past tomorrow use invariant text such as "Mon 05 Jan", so a name is the same under
    /// every culture.
    /// </summary>
    private static string DayName(DateTime day, DateTime nowUtc)
        => day == nowUtc.Date               ? "Today"
         : day == nowUtc.Date.AddDays(1)    ? "Tomorrow"
         :                                    day.ToString("ddd dd MMM", System.Globalization.CultureInfo.InvariantCulture);

    public bool HasReadyDates => ReadyFrom != AnyDay || ReadyTo != AnyDay;

    /// <summary>
    /// Only today and the next 30 days are searched; a name not found among them gives null,
    /// meaning no bound.
    /// </summary>
    private static DateTime? DayOf(string choice, DateTime nowUtc)
        => choice == AnyDay ? null : Enumerable.Range(0, 31).Select(d => nowUtc.Date.AddDays(d)).Cast<DateTime?>()
                                               .FirstOrDefault(d => DayName(d!.Value, nowUtc) == choice);

    /// <summary>
    /// A job is ready when it may first leave, or now if that time has passed or is unknown.
    /// </summary>
    internal static DateTime ReadyUtc(Trip j, DateTime nowUtc)
        => LeavesFromUtc(j) is { } t && t > nowUtc ? t : nowUtc;

    internal static bool InReadyDays(Trip j, DateTime nowUtc, string from, string to)
    {
        var day = ReadyUtc(j, nowUtc).Date;
        // Both bounds compare calendar dates and are inclusive; a job ready on the From or To day
        // fits.
        return !(DayOf(from, nowUtc) is { } a && day < a) && !(DayOf(to, nowUtc) is { } b && day > b);
    }

    [RelayCommand] private void ClearReadyDays() { ReadyFrom = AnyDay; ReadyTo = AnyDay; }


    /// <summary>
    /// Entering shows every job at any time and, with no regions chosen, switches to the
    /// "anywhere" view; leaving brings back eligible jobs leaving soon.
    /// </summary>
    private void PastDefaults(bool entering)
    {
        if (entering)
        {
            OnlyEligible = false;
            WhenFilter   = WhenAny;
            // The view changes only when no regions are chosen, the "anywhere" choice exists and
            // it is not already shown.
            if (ChosenRegions.Count == 0
                && RegionChoices.FirstOrDefault(c => c.Id == "@past-anywhere") is { } home
                && View != home)
                View = home;
        }
        else { OnlyEligible = true; WhenFilter = WhenSoon; }
    }

    public ObservableCollection<BoardRegionChoice> ChosenRegions { get; } = [];
    public bool HasChosenRegions => ChosenRegions.Count > 0;

    public ObservableCollection<BoardRegionChoice> RegionList { get; } = [];

    /// <summary>A choice is a region unless its id starts with '@'.</summary>
    private static bool IsRegion(BoardRegionChoice? choice)
        => choice?.Id is { } id && !id.StartsWith('@');

    /// <summary>Picking a view chooses just that region, or none for the other views.</summary>
    private void ViewPicked(BoardRegionChoice? value)
    {
        // Returns while regions are being chosen, so setting the view from ChooseRegions does not
        // call back into it, and also for the several-regions entry.
        if (_choosingRegions || value == _several) return;
        // A view that is not a region clears the chosen regions.
        ChooseRegions(IsRegion(value) ? [value!] : []);
    }
}
