/*
 * Immutable records that together describe one map frame. A MapScene gathers markers, plain lines,
 * optional per-aircraft routes, an optional ring overlay and an optional aircraft, plus flags for
 * fitting the view, using full world extents and holding a centre longitude. Only Points and Lines
 * are required, and every other part defaults to absent or off.
 */
namespace BelveRo.App.Controls;

/// <summary>The map's vocabulary: a scene is points, polylines, and the aircraft.</summary>
public sealed record MapScene(
    IReadOnlyList<MapPoint> Points,
    IReadOnlyList<MapLine> Lines,
    MapAircraft? Aircraft = null,
    bool Fit = true,
    // True global extents for a flat world map: Mercator can't fit the poles.
    bool World = false,
    // A range-ring overlay drawn around one point (an aircraft's current position), T-614.
    MapRings? Rings = null,
    // Route polylines drawn as one same-coloured line per aircraft (T-820).
    IReadOnlyList<MapRoute>? Routes = null,
    // Shift the world projection so this longitude sits at the centre, held fixed (a 3D-style hold).
    double? CenterLon = null);

/// <summary>A route with its ordered legs. Colour is derived from the id, so each aircraft's line
/// is distinct from every other and from the lanes and hazard bands around it.</summary>
public sealed record MapRoute(string? Id, IReadOnlyList<string> Stops, IReadOnlyList<double[]> Path);

/// <summary>Concentric range rings centred on a point, labelled in nautical miles.</summary>
public sealed record MapRings(double Lat, double Lon, IReadOnlyList<double> Nm);

/// <summary>
/// Count defaults to 0, so a lone marker draws no badge unless a caller sets it to 2 or more.
/// </summary>
public sealed record MapPoint(
    double Lat, double Lon, string Label, string Kind, string? Detail = null, string? Id = null,
    /// <summary>Number of co-located things collapsed into this marker; ≥2 draws a count badge.</summary>
    int Count = 0);

/// <summary>
/// Like MapRoute.Path, the geometry is a list of raw double arrays, so nothing in the type checks
/// their length.
/// </summary>
public sealed record MapLine(IReadOnlyList<double[]> Path, string Kind, string? Id = null, string? Label = null);

/// <summary>
/// HeadingDeg is stored exactly as given, since the record places no range on it.
/// </summary>
public sealed record MapAircraft(double Lat, double Lon, double HeadingDeg, string Label);
