/*
 * Builds the globe view of the open bookings. View groups every booking's stops into one pin per
 * airport and draws the other trips' tracks once per stretch. It then adds the chosen trip's gold
 * route, its empty repositioning leg and its labels, keeps or frames the camera, and gives pins
 * their codes where there is room. Key and KeepsCamera let the caller decide whether a refresh may
 * reuse the camera, Next cycles the pick at one airport, and Line with OutOfView writes the
 * readout. Stops defines a trip's airports for all of them, and Same and Stretch make every
 * airport comparison case-insensitive.
 */
using System.Windows;
using BelveRo.App.Controls;
using BelveRo.App.Shell;
using BelveRo.Core.Trips;
using BelveRo.Data;
using static BelveRo.App.Controls.EarthPinKind;

namespace BelveRo.App.Pages;

/// <summary>The Globe tab: the open bookings laid over the earth.</summary>
/// <remarks>
/// It answers the one question the list cannot: <i>where are these trips?</i> Two trips bound for
/// the same airport sit apart in the list; on the earth they are one mark.
///
/// What it does not show is every airport. A charter names only what it flies between, so the
/// globe is empty where bookings are not.
/// </remarks>
public static class BookedEarth
{
    /// <summary>A select pin's id. The part after it is the ICAO the click means.</summary>
    public const string Pick = "booked:";

    /// <summary>Enough tooltip lines to read the trip without the terrain behind it.</summary>
    private const int TipBookings = 6;

    /// <summary>The Earth view of the open bookings, or null when the read has none it can place.</summary>
    /// <param name="views">The open bookings.</param>
    /// <param name="picked">The booking the sheet is showing, or null for the whole set.</param>
    /// <param name="at">Every bound airport the read names, by ICAO.</param>
    /// <param name="names">Every name the read learned, by ICAO.</param>
    /// <param name="open">Where the shell's rail ends now, around which the camera is centred.</param>
    /// <param name="now">Today, named so the tooltips are dated against it.</param>
    /// <param name="ground">The earth to draw on; today's when null.</param>
    /// <param name="keep">
    /// The view already on screen. It is handed back as it is, so a refresh cannot move the earth
    /// under the planner.
    /// </param>
    public static EarthView? View(IReadOnlyList<BookingView> views, Guid? picked,
        IReadOnlyDictionary<string, (double Lat, double Lon)> at,
        IReadOnlyDictionary<string, string> names, Rect open, DateTime now,
        EarthGround? ground = null, EarthView? keep = null)
    {
        ground ??= EarthGround.Now;
        // Sorting by departure fixes both the order in which airports are first met, and so the
        // pin order, and the order of bookings in each tooltip; nothing is filtered out here.
        var placed = views.OrderBy(v => v.DepartsUtc).ToList();
        // A null picked never matches the pattern, so chosen stays null; an id not among the views
        // also leaves it null and the whole set is shown plainly.
        var chosen = placed.FirstOrDefault(v => picked is { } id && v.Trip.Id == id);
        var chosenStops = chosen is null ? [] : Stops(chosen.Trip);

        // One mark per airport, however many trips stop there.
        var marks = new Dictionary<string, Mark>(StringComparer.OrdinalIgnoreCase);
        // Records airports in the order first met, so pins follow the earliest booking that stops
        // at each, rather than the dictionary's enumeration order.
        var order = new List<string>();
        foreach (var booking in placed)
            foreach (var icao in Stops(booking.Trip))
            {
                if (!marks.TryGetValue(icao, out var mark))
                {
                    marks[icao] = mark = new Mark();
                    order.Add(icao);
                }
                // A trip that visits an airport twice, such as A→B→A, is listed once in that
                // airport's mark.
                if (!mark.Bookings.Contains(booking)) mark.Bookings.Add(booking);
            }

        // Every other trip's track is drawn once per stretch: bookings sharing a stretch would
        // otherwise stack into one fatter line than their count suggests. A stretch the chosen
        // trip flies is left to its own track, and a return leg that retraces the outbound adds
        // nothing.
        var legs = new List<EarthLeg>();
        // The chosen trip's stretches come from the same BoardEarth.Airports list used for the
        // other trips below, so their keys match when one trip retraces another.
        IReadOnlyList<string> chosenLegStops = chosen is null ? [] : [.. BoardEarth.Airports(chosen.Trip)];
        var along = Stretches(chosenLegStops).ToHashSet();
        var drawn = new HashSet<(string, string)>();
        foreach (var booking in placed.Where(v => v != chosen))
        {
            var icaos = BoardEarth.Airports(booking.Trip).ToList();
            for (var i = 1; i < icaos.Count; i++)
            {
                if (Stretch(icaos[i - 1], icaos[i]) is not { } track) continue;
                // The along test comes first, so a stretch the chosen trip flies is never put in
                // drawn. A→B followed by B→A both give one key, so the second adds nothing.
                if (along.Contains(track) || !drawn.Add(track)) continue;
                // A stretch with an unplaced end is skipped, but it has already been counted as
                // drawn.
                if (At(icaos[i - 1]) is not { } a || At(icaos[i]) is not { } b) continue;
                legs.Add(new EarthLeg(a, b, EarthLegKind.Ahead));
            }
        }

        // Where the aircraft is, flown empty to the chosen trip's origin. An empty leg from the
        // trip's own origin is already part of its track, so it is never drawn twice.
        string? jetFrom = null;
        string? jet = null;
        // The empty leg is shown only when it starts somewhere other than the chosen trip's first
        // stop; Same is false on null, so a missing FromIcao never matches.
        if (chosen is { EmptyLeg: { } empty } && chosenStops.Count > 0 &&
            !Same(empty.FromIcao, chosenStops[0]))
        {
            jetFrom = empty.FromIcao;
            jet = JetLine(chosen, empty);
        }
        // The leg needs both positions, but jetFrom stays set without them, so the tooltip and
        // Fleet pin still report where the aircraft is.
        if (jetFrom is not null && At(jetFrom) is { } from && At(chosenStops[0]) is { } to)
            legs.Add(new EarthLeg(from, to, EarthLegKind.Empty));

        // The chosen trip's route, in gold.
        var pins = new List<EarthPin>();
        // BoardEarth.Route appends the gold legs and pins to these lists, with At and Name as its
        // lookups.
        if (chosen is not null)
            BoardEarth.Route(chosen.Trip, At, EarthLegKind.Gold, legs, pins, c => Name(c));

        var bound = new List<EarthPin>();
        var chosenBound = new List<EarthPin>();
        foreach (var icao in order)
        {
            if (At(icao) is not { } p) continue;
            var mark = marks[icao];
            // Roles for a chosen A→B→C: A is Origin, while B and C are both End; airports the
            // chosen trip does not touch are Open.
            var isChosen = chosenStops.Any(s => Same(s, icao));
            var role = !isChosen ? EarthPinKind.Far
                : Same(chosenStops[0], icao) ? EarthPinKind.Main : EarthPinKind.End;
            // The aircraft line goes only into the tooltip of the airport it is flown empty from.
            var tip = Tip(icao, Name(icao), mark.Bookings, now,
                Same(icao, jetFrom) ? jet : null);
            (isChosen ? chosenBound : bound).Add(new EarthPin(p, role, Pick + icao, tip));
        }

        // If the aircraft's airport is no booking's stop, it gets its own Fleet pin at the front
        // of the chosen pins. Its id carries the registration, or is null so it cannot be clicked
        // as a select pin.
        if (jetFrom is not null && !marks.ContainsKey(jetFrom) && At(jetFrom) is { } fromAt)
            chosenBound.Insert(0, new EarthPin(fromAt, EarthPinKind.Aircraft,
                chosen?.AircraftRegistration is { Length: > 0 } t ? "aircraft:" + t : null,
                $"{jetFrom} {Name(jetFrom)}\n{jet}"));

        bound.AddRange(pins);
        // Open pins come first, then the route pins, then the chosen trip's stop pins, and Named
        // keeps this order.
        bound.AddRange(chosenBound);
        // Nothing placeable at all, so there is no view to return.
        if (bound.Count == 0) return null;

        // The chosen trip's departure is labelled with when it leaves, and one stop beyond it
        // with its name.
        var labels = new List<EarthLabel>();
        if (chosen is not null && chosenStops.Count > 0 && At(chosenStops[0]) is { } first)
        {
            labels.Add(new EarthLabel(first, chosenStops[0], Name(chosenStops[0]),
                (chosen.Trip.IsDeadlineJob ? "Leave by" : "Departs") + " " + Dates.DayTime(chosen.DepartsUtc, now)));

            // The far end: the last stop, or, for a trip that comes home, the stop farthest from
            // where it left.
            var nextTo = chosenStops.LastOrDefault(s => !Same(s, chosenStops[0]));
            // For a trip that returns home, such as A→B→C→A, the stop with the greatest angular
            // distance from A wins. A stop without a position scores -1, so it can only be chosen
            // when none has a position.
            if (Same(chosenStops[^1], chosenStops[0]))
                nextTo = chosenStops.Where(s => !Same(s, chosenStops[0]))
                    .OrderByDescending(s => At(s) is { } there ? Earth.Degrees(first, there) : -1).FirstOrDefault();
            if (nextTo is not null && At(nextTo) is { } next)
                labels.Add(new EarthLabel(next, nextTo, Name(nextTo), ""));
        }

        // A view already on screen is kept, so a refresh does not move the earth under the
        // planner. A fresh one that leaves the chosen trip's marks outside is framed on them.
        var view = keep ?? EarthLayers.Frame(bound.Select(p => p.At).ToList(), open, ground, labels);
        if (view is null) return null;
        var stops = chosenBound.Select(p => p.At).ToList();
        // A fresh frame that leaves any chosen stop outside the open area is reframed on those
        // stops alone; if that frame fails, the wider one stays.
        if (keep is null && stops.Count > 0 && EarthLayers.Outside(view, stops, open, ground) > 0)
            if (EarthLayers.Frame(stops, open, ground, labels) is { } tight) view = tight;

        return view.With(legs, Named(view, bound, labels, placed, chosenStops, ground), labels);

        // Null for an airport with no position; every drawing step above skips such airports.
        GeoPoint? At(string code) =>
            at.TryGetValue(code, out var spot) ? new GeoPoint(spot.Lat, spot.Lon) : null;

        // Falls back to the bare code when no name was read or the name is empty, which Tip later
        // recognises by name == icao.
        string Name(string code) =>
            names.TryGetValue(code, out var name) && name.Length > 0 ? ShellViewModel.Short(name) : code;
    }

    /// <summary>What the open bookings are, for telling two refreshes apart.</summary>
    /// <remarks>
    /// A stop with no position counts apart from one whose position arrived: a position landing
    /// later is the same data put right, and the view is re-made for it.
    /// </remarks>
    public static string Key(IReadOnlyList<BookingView> views,
        IReadOnlyDictionary<string, (double Lat, double Lon)> at, IReadOnlyDictionary<string, string> names)
    {
        // One airport with markers for what is known: "+" for a position and "*" for a name, so a
        // position or name arriving later changes the key.
        string Tag(string icao) => icao + (at.ContainsKey(icao) ? "+" : "") + (names.ContainsKey(icao) ? "*" : "");
        return string.Join(",", views.Select(v =>
        {
            // Trip id followed by its stops, for example "<id>:AAA+*-BBB+"; the order of views
            // also matters, so a reordered list gives a different key.
            var key = $"{v.Trip.Id:N}:{string.Join("-", Stops(v.Trip).Select(Tag))}";
            var alt = v.EmptyLeg?.FromIcao;
            // The empty leg's origin is appended after "<" only when it is non-empty, so a booking
            // gaining or losing one changes the key.
            return key + (alt is { Length: > 0 } ? "<" + Tag(alt) : "");
        }));
    }

    /// <summary>Whether a new frame keeps the view the earth is already flying at.</summary>
    public static bool KeepsCamera(string lastBookings, string lastTab,
        string bookings, string tab, bool moved) =>
        lastBookings == bookings && (lastTab == tab || moved);

    /// <summary>The booking at <paramref name="icao"/> after the picked one, wrapping round.</summary>
    /// <remarks>
    /// The bookings at the airport are taken in order of departure. Nothing when no trip stands
    /// at the airport any more.
    /// </remarks>
    public static Guid? Next(IReadOnlyList<BookingView> views, Guid? picked, string icao)
    {
        // Bookings that stop at this airport, earliest departure first, matching the order of the
        // airport's tooltip.
        var here = views.Where(v => Stops(v.Trip).Any(s => Same(s, icao)))
            .OrderBy(v => v.DepartsUtc).ToList();
        if (here.Count == 0) return null;
        // FindIndex gives -1 when nothing is picked or the pick is elsewhere, so (−1+1) % n
        // selects the earliest. With three bookings and the third picked, (2+1) % 3 wraps to the
        // first.
        var at = here.FindIndex(v => v.Trip.Id == picked);
        return here[(at + 1) % here.Count].Trip.Id;
    }

    /// <summary>
    /// What the globe's readout says: how many bookings are placed, the picked one's route, and
    /// how many are out of view or not placed.
    /// </summary>
    /// <param name="views">The open bookings, placed and unplaced.</param>
    /// <param name="picked">The picked booking's trip, or null for the set.</param>
    /// <param name="at">Where each airport lies, by ICAO.</param>
    /// <param name="outOfView">How many of the bookings lie outside the view.</param>
    public static string Line(IReadOnlyList<BookingView> views, Guid? picked,
        IReadOnlyDictionary<string, (double Lat, double Lon)> at, int outOfView = 0)
    {
        // With no bookings there is no readout at all, not even the click hint.
        if (views.Count == 0) return "";
        // A booking counts as placed only when every one of its stops has a position.
        var mapped = views.Count(v => Placed(v, at));
        var parts = new List<string>
        {
            PageSky.Count(mapped, "booking") + " on the earth"
        };
        // The picked booking is looked up among all views, so its route is named even when it
        // could not be placed.
        if (views.FirstOrDefault(v => picked is { } id && v.Trip.Id == id) is { } chosen)
            parts.Add(Itinerary.Route(chosen.Trip, " → ") + ", the one picked, in gold");
        if (outOfView > 0)
            parts.Add($"{outOfView} out of view: drag the earth to see {(outOfView == 1 ? "it" : "them")}");
        if (mapped < views.Count)
            parts.Add($"{views.Count - mapped} not placed: an airport's position wasn't read");
        parts.Add("click an airport for its bookings");
        return string.Join("  ·  ", parts);
    }

    /// <summary>How many placed bookings have an airport outside <paramref name="view"/>.</summary>
    /// <remarks>
    /// Such a booking is still placed and still picked in the list; the planner turns the earth
    /// to it.
    /// </remarks>
    public static int OutOfView(IReadOnlyList<BookingView> views,
        IReadOnlyDictionary<string, (double Lat, double Lon)> at, EarthView view, Rect open,
        EarthGround? ground = null)
    {
        var seen = ground ?? EarthGround.Now;
        // at[s] is read only after Placed has confirmed every stop is present; the && stops the
        // lookup from ever seeing a missing airport.
        return views.Count(v => Placed(v, at)
            && EarthLayers.Outside(view, Stops(v.Trip).Select(s => new GeoPoint(at[s].Lat, at[s].Lon)),
                open, seen) > 0);
    }

    /// <summary>Every airport the trip stops at, origin first.</summary>
    /// <remarks>
    /// Each leg's departure airport in the order the trip flies them, then the destination.
    /// </remarks>
    public static IReadOnlyList<string> Stops(Core.Domain.Trip trip) =>
        [.. Itinerary.Of(trip).Select(l => l.FromIcao).Append(trip.DestinationIcao)];

    /// <summary>Whether every airport of the booking has a position to put it at.</summary>
    private static bool Placed(BookingView v, IReadOnlyDictionary<string, (double Lat, double Lon)> at) =>
        Stops(v.Trip).All(at.ContainsKey);

    /// <summary>The bookings at one airport.</summary>
    private sealed class Mark
    {
        /// <summary>
        /// Holds each booking once, in departure order, because View adds them while walking the
        /// sorted list.
        /// </summary>
        public List<BookingView> Bookings { get; } = [];
    }

    /// <summary>
    /// Builds the tooltip: a heading, the aircraft line when there is one, up to TipBookings
    /// bookings, a count of the rest, and the click hint.
    /// </summary>
    private static string Tip(string icao, string name, IReadOnlyList<BookingView> bookings,
        DateTime now, string? jet)
    {
        // When Name fell back to the code, the code is not printed twice.
        var lines = new List<string> { (name == icao ? icao : icao + " " + name) };
        if (jet is not null) lines.Add(jet);
        foreach (var booking in bookings.Take(TipBookings))
            lines.Add(Dates.DayTime(booking.DepartsUtc, now) + "  ·  " + Itinerary.Route(booking.Trip, " → ") +
                      (booking.Trip.ClientName.Length > 0 ? "  ·  " + booking.Trip.ClientName : ""));
        // With nine bookings, six are listed and this line reads "and 3 more".
        if (bookings.Count > TipBookings) lines.Add($"and {bookings.Count - TipBookings} more");
        // The hint matches Next: one booking is simply picked, and several are cycled.
        lines.Add(bookings.Count == 1 ? "Click to pick it" : "Click to pick the next of them");
        return string.Join("\n", lines);
    }

    /// <summary>
    /// The distance is rounded to whole miles with the current culture's group separators, so
    /// 1250.4 may read "1,250"; an empty registration reads "The aircraft".
    /// </summary>
    private static string JetLine(BookingView chosen, BookingEmptyLeg empty) =>
        $"{(chosen.AircraftRegistration is { Length: > 0 } r ? r : "The aircraft")} is here, " +
        $"and flies {empty.Nm:N0} nm empty to {chosen.Trip.OriginIcao} first";

    /// <summary>
    /// The pins, each select pin given its code as a label where that label has room.
    /// </summary>
    /// <remarks>
    /// A code that is already a label is not repeated, and one that would meet a label placed
    /// before it is left off.
    /// </remarks>
    private static List<EarthPin> Named(EarthView view, List<EarthPin> pins,
        IReadOnlyList<EarthLabel> labels, IReadOnlyList<BookingView> ordered,
        IReadOnlyList<string> chosenStops, EarthGround ground)
    {
        // camera.At projects a position on the earth to the screen; a null result, for a point it
        // cannot place, is skipped both here and below.
        var camera = ground.Camera(view);
        // Rectangles already taken start with the trip labels, so a code never overlaps them.
        var rooms = new List<Rect>();
        foreach (var label in labels)
            if (camera.At(label.At) is { } at) rooms.Add(EarthLayers.LabelRoom(label, at));

        var bookings = ordered.ToList();
        var named = pins.ToList();
        // The chosen trip's stops first, then the rest by the earliest booking that stops there.
        int Rank(EarthPin pin)
        {
            // Pins that are not select pins get an empty code and rank last, though the loop below
            // skips them anyway.
            var icao = pin.Id?.StartsWith(Pick, StringComparison.Ordinal) == true
                ? pin.Id[Pick.Length..] : "";
            // Chosen stops rank -1, ahead of every booking index, so they claim room first.
            if (chosenStops.Any(stop => Same(stop, icao))) return -1;
            var nearest = bookings.FindIndex(v => Stops(v.Trip).Any(stop => Same(stop, icao)));
            return nearest < 0 ? int.MaxValue : nearest;
        }
        // Ties keep the original pin order, which makes the result repeatable between refreshes.
        foreach (var i in Enumerable.Range(0, pins.Count).OrderBy(k => Rank(pins[k])).ThenBy(k => k))
        {
            if (pins[i].Id is not { } id || !id.StartsWith(Pick, StringComparison.Ordinal)) continue;
            if (camera.At(pins[i].At) is not { } at) continue;
            var code = id[Pick.Length..];
            if (labels.Any(l => Same(l.Code, code))) continue;
            var room = EarthLayers.CodeRoom(code, at);
            // A greedy rule: a code that meets any room already claimed is dropped, never moved.
            if (rooms.Any(t => t.IntersectsWith(room))) continue;
            rooms.Add(room);
            // Only the copy in named changes; pins stays as passed in, and the earlier loop reads
            // its ids.
            named[i] = named[i] with { Label = code };
        }
        return named;
    }

    /// <summary>The stretches between consecutive stops, written low-to-high.</summary>
    private static IEnumerable<(string, string)> Stretches(IReadOnlyList<string> stops)
    {
        // Consecutive repeats of the same airport yield no stretch, so A→A→B gives only the key
        // for A and B.
        for (var i = 1; i < stops.Count; i++)
            if (Stretch(stops[i - 1], stops[i]) is { } track) yield return track;
    }

    /// <summary>One stretch's key, so a stretch flown twice is drawn once.</summary>
    private static (string, string)? Stretch(string a, string b)
    {
        var x = a.ToUpperInvariant();
        var y = b.ToUpperInvariant();
        // Upper-cased and ordered low to high, so ("kjfk","EGLL") and ("EGLL","KJFK") both give
        // ("EGLL","KJFK"); two equal codes give null.
        return x == y ? null : string.CompareOrdinal(x, y) < 0 ? (x, y) : (y, x);
    }

    /// <summary>
    /// Null on either side is never the same, which keeps a missing empty leg or missing code from
    /// matching any airport.
    /// </summary>
    private static bool Same(string? a, string? b) =>
        a is not null && b is not null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}
