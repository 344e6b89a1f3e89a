using System.Collections.Generic;

namespace BelveRo.Data.Efb;

/// <summary>
/// The parking stand shaped for the tablet: its label and kind, the distance
/// and bearing from the aircraft as display text, and whether the crew should
/// call the stop.
///
/// When a map is available the stand carries it — EfbStandMap — so the tablet
/// can draw the scenery around the aircraft with the stand on it. Null where
/// no map is available, and the figures stay as they are.
/// </summary>
public sealed record EfbStand(
    string Label,
    string Kind,
    string Distance,
    string Bearing,
    bool Stop,
    string Note,
    string Tone,
    EfbStandMap? Map = null);

/// <summary>
/// Everything the tablet needs to draw the stand's map: the ring around it in
/// ground metres, the headings, the aircraft's position in ground metres, and
/// the scenery ground shapes, named by kind so the tablet can colour runway,
/// taxiway, building and ramp apart.
///
/// <c>Ground</c> is null where no scenery is available.
/// </summary>
public sealed record EfbStandMap(
    double RadiusM,
    double HeadingTrue,
    double AircraftEastM,
    double AircraftNorthM,
    double AircraftHeadingTrue,
    IReadOnlyList<EfbGroundShape>? Ground = null);

/// <summary>
/// One piece of scenery in the stand map: its <c>kind</c> tag, its width in
/// metres, and its geometry as points in ground metres.
/// </summary>
public sealed record EfbGroundShape(
    string Kind,
    double WidthM,
    IReadOnlyList<int[]> Points);
