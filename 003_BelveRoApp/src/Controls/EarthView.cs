/*
 * Describes a globe view as an immutable record and derives each new view from an existing one.
 * Around turns a place, reach and tilt into camera, altitude and aim. Moved, Tilted and OfLeg all
 * go through Around. Moved and Tilted copy over the drawn content and the turn that Around would
 * otherwise reset. Key flattens every field into one string so two views can be compared.
 */
using System.Globalization;
using System.Windows;

namespace BelveRo.App.Controls;

/// Where the camera stands over the ground, and what is drawn under it. A pure value: the caller
/// feeds it a place and a reach, the renderer draws it.
public sealed partial record EarthView(
    GeoPoint Camera,
    double Altitude,
    GeoPoint Target,
    double AtX,
    double AtY,
    IReadOnlyList<EarthLeg> Legs,
    IReadOnlyList<EarthPin> Pins,
    IReadOnlyList<EarthLabel> Labels,
    // How far the view is pulled out: the Earth seen from nearby, a flown leg, or a wider span.
    // Around keeps it between MinReach and MaxReach.
    double Reach = 1,
    IReadOnlyList<EarthArea>? Areas = null,
    // Another point to hold the view on, carried over by Moved and Tilted. Null where there is
    // nothing to follow.
    GeoPoint? Follow = null,
    // Where the camera looks at the Earth from: 0 is from above, the top-down map; 1 is from the
    // side. Between the two the camera swings down around the point it is looking at.
    double Tilt = 0,
    // The way the view is turned: degrees it has turned, folded into ±180 on its way in, and
    // degrees it leans, held within ±MaxBank. Zero is head-on, the north-up map.
    double Heading = 0,
    double Bank = 0)
{
    /// <summary>
    /// Oriented clamps the lean to this limit on either side.
    /// </summary>
    public const double MaxBank = 60;

    /// Least and most the view can be pulled out by.
    public const double MinReach = 0.35, MaxReach = 14;

    /// <summary>
    /// For example, Oriented(270, 75) gives a Heading of -90 and a Bank of 60, and Oriented(-190,
    /// 0) gives a Heading of 170.
    /// </summary>
    public EarthView Oriented(double heading, double bank) =>
        this with { Heading = Turned(heading), Bank = Math.Clamp(bank, -MaxBank, MaxBank) };

    /// A heading folded into (-180, 180], so the view turns the short way round.
    public static double Turned(double heading) =>
        heading % 360 is var a ? a > 180 ? a - 360 : a <= -180 ? a + 360 : a : a;

    /// <summary>
    /// This replaces any earlier areas rather than adding to them.
    /// </summary>
    public EarthView WithAreas(IEnumerable<EarthArea> areas) =>
        this with { Areas = new FrozenAtlas<EarthArea>(new(areas)) };

    /// Every area the place is inside, the smallest first.
    public IEnumerable<EarthArea> AreasAt(GeoPoint at) =>
        (Areas ?? []).Where(a => EarthAreas.Contains(a, at)).OrderBy(a => a.RadiusNm);

    /// A view of the place, with no legs, pins or labels yet, at the given reach and tilt.
    public static EarthView Around(GeoPoint place, double atX = .5, double atY = .42,
                                   double reach = 1, double tilt = 0)
    {
        // Reach and tilt are clamped before anything else, so the stored Reach and Tilt are always
        // within range and Subject can recover the place from them.
        reach = Math.Clamp(reach, MinReach, MaxReach);
        tilt = Math.Clamp(tilt, 0, 1);
        // At tilt 0, eye is 1 and the camera offsets are at full size. At tilt 1, eye is 0 and the
        // camera and aim sit over the place itself.
        var eye = 1 - tilt;
        // Past a reach of 1 the span grows more slowly than the reach does.
        var zoom = reach <= 1 ? reach : Math.Pow(reach, .6);
        // Worked example: at reach 8, zoom is 8^0.6, about 3.48. That gives halfLat 41.1, capped
        // to 40, and halfLon 20.9, capped to 20.
        var halfLat = Math.Min(11.8 * zoom, 40);
        var halfLon = Math.Min(6 * zoom, 20);
        // The camera sits south of the place by halfLat·eye and east of it by halfLon·eye. At
        // reach 1, tilt 0 and latitude 0, that puts it at latitude -11.8, longitude +6.
        var lat = Math.Clamp(place.Lat - halfLat * eye, -82, 82);
        // The floor grows in step with reach. At reach 1 it is 0.105, which is the altitude when
        // viewed from directly above.
        var floor = 0.105 * reach;
        // Adds the squares of both half-spans in radians and of the floor, then takes the root.
        // The longitude span is narrowed by the cosine of the place's latitude.
        var halfKm = Math.Sqrt(Math.Pow(halfLat * Math.PI / 180, 2)
                             + Math.Pow(halfLon * Math.PI / 180 * Math.Cos(place.Lat * Math.PI / 180), 2)
                             + floor * floor);
        // From above the camera stays at the floor; tilting it to the side lifts it to the full span.
        var altitude = floor + (halfKm - floor) * tilt;
        // The aim sits north and west of the place by a share of the reach, less as the tilt grows.
        var target = new GeoPoint(place.Lat + .6 * Math.Min(reach, 3) * eye,
                                  place.Lon - .4 * Math.Min(reach, 3) * eye);
        // A fresh view has no areas or follow point and has Heading and Bank at zero. Callers that
        // must keep those copy them back in, as Moved and Tilted do.
        return new EarthView(
            Camera: new GeoPoint(lat, place.Lon + halfLon * eye),
            Altitude: altitude,
            Target: target,
            AtX: atX, AtY: atY,
            Legs: Array.Empty<EarthLeg>(), Pins: Array.Empty<EarthPin>(), Labels: Array.Empty<EarthLabel>(),
            Reach: reach, Tilt: tilt);
    }

    /// The view from a new place with a new reach, or from here with a new tilt; the legs, pins,
    /// labels, areas, follow and the way the view is turned come along.
    public EarthView Moved(GeoPoint place, double reach) =>
        Around(place, AtX, AtY, reach, Tilt) with
        {
            Legs = Legs,
            Pins = Pins,
            Labels = Labels,
            Areas = Areas,
            Follow = Follow,
            // Moving changes the scale, not the way the view is turned.
            Heading = Heading,
            Bank = Bank,
        };

    /// <summary>
    /// Rebuilds around Subject at the current Reach, so the aim offsets in Around and in Subject
    /// must stay the same, or each tilt will drift the place.
    /// </summary>
    public EarthView Tilted(double tilt) =>
        Around(Subject, AtX, AtY, Reach, tilt) with
        {
            Legs = Legs,
            Pins = Pins,
            Labels = Labels,
            Areas = Areas,
            Follow = Follow,
            Heading = Heading,
            Bank = Bank,
        };

    // The place the view was built around, recovered from the aim by the same offsets Around used.
    public GeoPoint Subject => new(
        Target.Lat - .6 * Math.Min(Reach, 3) * (1 - Tilt),
        Target.Lon + .4 * Math.Min(Reach, 3) * (1 - Tilt));

    /// A view of a whole leg, centred between its ends and pulled out with the leg's length.
    public static EarthView OfLeg(GeoPoint from, GeoPoint to, double atX = .5, double atY = .42)
    {
        // Earth.Degrees returns the leg's size in degrees, and it sets how far the view pulls out.
        var degrees = Earth.Degrees(from, to);
        // Legs under 4.4 degrees stay at reach 1. A 44-degree leg gives reach 10. Past about 61.6
        // degrees, Around caps the reach at 14.
        return Around(Earth.Middle(from, to), atX, atY,
                      Math.Max(1, degrees / 4.4));
    }

    /// <summary>
    /// A null argument keeps the current list. Any sequence you pass is copied into a new list, so
    /// an empty one clears that list.
    /// </summary>
    public EarthView With(
        IEnumerable<EarthLeg>? legs = null,
        IEnumerable<EarthPin>? pins = null,
        IEnumerable<EarthLabel>? labels = null) =>
        this with
        {
            Legs = legs?.ToList() ?? Legs,
            Pins = pins?.ToList() ?? Pins,
            Labels = labels?.ToList() ?? Labels,
        };

    /// <summary>
    /// New pins are added after the existing ones, in order. Concat does not remove duplicates.
    /// </summary>
    public EarthView Plus(IEnumerable<EarthPin> pins) =>
        this with { Pins = new FrozenAtlas<EarthPin>(new(Pins.Concat(pins))) };

    /// What decides whether two views differ, written out so the change can say what changed.
    public string Key =>
        string.Create(CultureInfo.InvariantCulture,
            $"{Camera}|{Altitude:0.####}|{Target}|{AtX:0.###}|{AtY:0.###}|{Tilt:0.###}|{Heading:0.##}|{Bank:0.##}|{string.Join(";", Legs)}|{string.Join(";", Pins)}|{string.Join(";", Labels)}|")
        + (Areas is null ? "" : string.Join(";", Areas.Select(a => $"{a.Kind}{a.Centre}{a.RadiusNm}{a.Outlines?.Count}{a.Id}")));
}
