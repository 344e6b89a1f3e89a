/*
 * Immutable records that together describe one snapshot of what the chart draws. MapOverlay
 * gathers them into a single value, with lists of areas, traffic, region picks, owned airports,
 * crew spots and client spots. Being records, they compare by value. List members compare by
 * reference, though, so two overlays built from separate but identical lists are not equal.
 */
namespace BelveRo.App.Controls;

/// <summary>An overlay circle: a lat/lon, a radius in nm, a colour, a title (and optional detail) shown in a tooltip, and (when Id
/// is set) a key the chart's selection band matches to drum the circle. Used for the airport catchment.</summary>
public sealed record MapArea(string Kind, System.Collections.Generic.IReadOnlyList<System.Collections.Generic.List<double[]>> Rings,
    double? Lat, double? Lon, double RadiusNm, string Label, string Detail, string? Id = null);

/// <summary>A traffic position on the chart. <paramref name="Dim"/> draws it muted (the matching flight isn't selected);
/// <paramref name="Link"/> makes the tooltip clickable, opening that URL (a tracker page for the flight), so one tap on a traffic
/// point follows it; <paramref name="Pick"/> names the airport to jump to when <paramref name="Link"/> is absent (a home-base
/// marker in the region planner), turning the same one-tap reveal into a navigation.</summary>
public sealed record MapTraffic(double Lat, double Lon, double HeadingDeg, string Label, string Detail, string Kind, bool Dim = false, string? Link = null, string? Pick = null);

/// <summary>A reach circle for the region planner (selected ones filled and caption always shown, others muted); <paramref name="Airports"/>
/// are the region's airports in range as lat/lon/label drawn inside it.</summary>
public sealed record MapRegionPick(string Id, string Name, string Detail, double Lat, double Lon, double RadiusNm, System.Collections.Generic.IReadOnlyList<double[]> Airports);

/// <summary>
/// Only Areas and Traffic are required. The other layers default to null rather than to empty
/// lists, so a consumer must treat null as "nothing to draw". RegionReachNm defaults to 0 when no
/// reach is given.
/// </summary>
public sealed record MapOverlay(System.Collections.Generic.IReadOnlyList<MapArea> Areas,
    System.Collections.Generic.IReadOnlyList<MapTraffic> Traffic,
    System.Collections.Generic.IReadOnlyList<MapRegionPick>? Regions = null,
    System.Collections.Generic.IReadOnlyList<string>? Chosen = null,
    double RegionReachNm = 0,
    System.Collections.Generic.IReadOnlyList<MapOwn>? Fleet = null,
    System.Collections.Generic.IReadOnlyList<MapCrewSpot>? Crew = null,
    System.Collections.Generic.IReadOnlyList<MapClientSpot>? Clients = null);
