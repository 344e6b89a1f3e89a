/*
 * Defines the records the map view reads (points, areas, pins, legs and airport labels) and the
 * helpers that work on them. Contains checks a point against an area's circle or outlines. Circle
 * turns a centre and radius into a closed ring, using CircleOf once to get radians and an angular
 * distance, then CirclePoint for each bearing. Plain strips tooltip HTML down to text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Windows;
using CommunityToolkit.Mvvm.Messaging;
using BelveRo.Core;

namespace BelveRo.App.Controls;

#region The contract the view reads, and the little helpers around it

/// <summary>A point over the globe, in decimal degrees. North and east are positive.</summary>
public readonly record struct GeoPoint(double Lat, double Lon);

/// <summary>A closed polygon on the globe, or a circle given by a centre and a radius in nautical miles.</summary>
public sealed record EarthArea(string Kind, IReadOnlyList<GeoPoint[]>? Outlines, GeoPoint? Centre, double RadiusNm, string? Tip = null, string? Id = null);

/// <summary>A pin on the globe, with its kind, an optional id, tooltip, heading and label.</summary>
public sealed record EarthPin(GeoPoint At, EarthPinKind Kind, string? Id = null, string? Tip = null, double Heading = 0, string? Label = null);

/// <summary>A leg from one point to another.</summary>
public sealed record EarthLeg(GeoPoint From, GeoPoint To, EarthLegKind Kind);

/// <summary>An airport's dot and its label.</summary>
public sealed record EarthLabel(GeoPoint At, string Code, string Name, string Line = "")
{
    /// <summary>The airport key the label picks, when its code (or else its name) is 3 to 8 capitals, digits or dashes.</summary>
    public string? Pick => (Code.Length > 0 ? Code : Name) is { Length: >= 3 and <= 8 } c && c.All(ch => char.IsAsciiLetterUpper(ch) || char.IsAsciiDigit(ch) || ch == '-') ? $"airport:{c}" : null;
}

/// <summary>
/// Extension and helper methods for areas; Circle and CirclePoint are built on the spherical
/// destination-point formula.
/// </summary>
public static class EarthAreas
{
    /// <summary>How many facets a centre-and-radius circle is drawn with.</summary>
    internal const int CircleSteps = 96;

    /// <summary>Degrees to radians.</summary>
    private const double Deg = Math.PI / 180;

    /// <summary>The Earth's radius in nautical miles.</summary>
    private const double RadiusNm = 3440.065;

    /// <summary>Whether a point falls inside an area: in the radius of a centre-and-radius circle, or within any of its outlines (ray casting).</summary>
    public static bool Contains(this EarthArea area, GeoPoint at)
    {
        // A centre with a positive radius wins; the outlines are then ignored.
        if (area.Centre is { } centre && area.RadiusNm > 0)
        {
            // The result of Earth.Degrees, times 60, is compared with the radius in nautical
            // miles, so points on the edge count as inside.
            return Earth.Degrees(centre, at) * 60 <= area.RadiusNm;
        }

        // A point inside any one ring is inside the area, so an inner ring does not cut a hole.
        // Null outlines give false.
        return (area.Outlines ?? []).Any(ring =>
        {
            bool inside = false;

            // j trails i, so each pass tests the edge from ring[j] to ring[i], and the first pass
            // takes the closing edge from the last point to the first.
            for (int i = 0, j = ring.Length - 1; i < ring.Length; j = i++)
            {
                // The edge must straddle the point's latitude, which also keeps the divisor
                // non-zero. The crossing's longitude is then found, and it toggles only when it
                // lies east of the point. For a 0–10° square and point (5,5), only the edge at
                // longitude 10 toggles, so the point is inside.
                if ((ring[i].Lat > at.Lat) != (ring[j].Lat > at.Lat) && at.Lon < (ring[j].Lon - ring[i].Lon) * (at.Lat - ring[i].Lat) / (ring[j].Lat - ring[i].Lat) + ring[i].Lon)
                {
                    inside = !inside;
                }
            }

            return inside;
        });
    }

    /// <summary>A closed ring of points around a centre, at the given radius in nautical miles.</summary>
    public static GeoPoint[] Circle(GeoPoint c, double radiusNm, int n = CircleSteps)
    {
        (double lat1, double lon1, double d) = CircleOf(c, radiusNm);
        // There are n + 1 slots because i = n gives θ = 2π, which repeats the first point and
        // closes the ring.
        var ring = new GeoPoint[n + 1];

        for (int i = 0; i <= n; i++)
        {
            ring[i] = CirclePoint(lat1, lon1, d, i, n);
        }

        return ring;
    }

    /// <summary>`c` turned into radians, and the radius into an angular distance.</summary>
    internal static (double Lat1, double Lon1, double Distance) CircleOf(GeoPoint c, double radiusNm)
        => (c.Lat * Deg, c.Lon * Deg, radiusNm / RadiusNm);

    /// <summary>A point a bearing out from the centre, same angular distance all the way round.</summary>
    internal static GeoPoint CirclePoint(double lat1, double lon1, double d, int i, int n)
    {
        // For example, n = 96 gives bearings 3.75° apart.
        double θ = 2 * Math.PI * i / n;
        double lat2 = Math.Asin(Math.Sin(lat1) * Math.Cos(d) + Math.Cos(lat1) * Math.Sin(d) * Math.Cos(θ));
        // The longitude is not wrapped back into ±180°.
        double lon2 = lon1 + Math.Atan2(Math.Sin(θ) * Math.Sin(d) * Math.Cos(lat1), Math.Cos(d) - Math.Sin(lat1) * Math.Sin(lat2));
        return new GeoPoint(lat2 / Deg, lon2 / Deg);
    }

    /// <summary>HTML turned into plain text: line breaks kept, tags dropped, entities decoded.</summary>
    public static string Plain(string? html)
    {
        if (string.IsNullOrEmpty(html))
        {
            return "";
        }

        // Breaks are turned into newlines before the general tag strip, which would otherwise
        // remove them.
        string breaks = Regex.Replace(html, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        // Decoding comes after stripping, so an encoded "&lt;b&gt;" stays as text rather than
        // being removed as a tag.
        return WebUtility.HtmlDecode(Regex.Replace(breaks, "<[^>]+>", "")).Trim();
    }
}

#endregion
