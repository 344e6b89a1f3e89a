/*
 * Builds the map picture of one carrier. Grounded aircraft are grouped by airport into pins, the
 * home base gets a label, and each flight in the air becomes a leg from its departure to its
 * arrival. That leg is split at the aircraft's live position when one is known, and the arrival
 * airport and the aircraft get pins of their own. Airport coordinates and names come from the
 * given lookups, and any airport missing from the coordinate lookup is skipped. Every placed
 * airport point is collected so a frame can be fitted around them, unless a frame already on
 * screen is passed in to keep.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BelveRo.App.Controls;
using BelveRo.App.Shell;
using BelveRo.Core.Operators;
using BelveRo.Data;
using BelveRo.Data.Views;

namespace BelveRo.App.Pages;

/// <summary>The company, on the earth: where it is right now.</summary>
/// <remarks>
/// Base and grounded airports as points, flights in the air as legs. Which is the whole of every
/// carrier in the game, and which a spreadsheet could not say.
/// </remarks>
public static class OperatorEarth
{
    /// <summary>How many aircraft to fit under a called base before they are counted instead.</summary>
    private const int TipAircraft = 6;

    /// <summary>Is this aircraft on its ground, and not in the air and not for rent off another carrier's hangar.</summary>
    public static bool OnTheGround(OperatorAircraftLine a) => a.LocationIcao.Length > 0 &&
        (a.Grounded ?? (!a.Status.StartsWith("Flying", StringComparison.Ordinal) && !a.Status.StartsWith("Rented", StringComparison.Ordinal)));

    /// <summary>Where this carrier is based, grounded, departing or landing: its home first, then the rest, each once; codes shorter than three letters dropped.</summary>
    public static IReadOnlyList<string> Airports(OperatorProfile p) =>
    [
        .. new[] { p.HomeIcao }.Concat(p.Fleet.Where(OnTheGround).Select(a => a.LocationIcao))
            .Concat(p.Flying.SelectMany(f => new[] { f.FromIcao, f.ToIcao }))
            .Where(i => i.Length >= 3).Select(i => i.ToUpperInvariant()).Distinct(),
    ];

    /// <summary>The company on the picture. <paramref name="ground"/> is where to look on the first open; <paramref name="keep"/> is the picture already on screen, kept as it stands when given.</summary>
    public static EarthView? View(OperatorProfile p, IReadOnlyList<AirborneFlight> live,
        IReadOnlyDictionary<string, (double Lat, double Lon)> at, IReadOnlyDictionary<string, string> names,
        DateTime now, Rect open, EarthGround? ground = null, EarthView? keep = null)
    {
        // Without a given ground, the current one is used both to fit the frame and to space the
        // pins.
        var world = ground ?? EarthGround.Now;
        var pins = new List<EarthPin>();
        var legs = new List<EarthLeg>();
        var labels = new List<EarthLabel>();
        var points = new List<GeoPoint>();
        // Airport codes already pinned, compared without case, so that the home base and arrival
        // airports never get a second pin over a base.
        var named = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Null when the code is not in the coordinate lookup, and each caller then skips that
        // airport rather than place it.
        GeoPoint? Where(string icao) => at.TryGetValue(icao, out var w) ? new GeoPoint(w.Lat, w.Lon) : null;
        // Falls back to the bare code when no name, or an empty one, is known.
        string Named(string icao) => names.TryGetValue(icao, out var n) && n.Length > 0 ? ShellViewModel.Short(n) : icao;

        // Every base, under one line of who is on it.
        foreach (var by in p.Fleet.Where(OnTheGround).GroupBy(a => a.LocationIcao.ToUpperInvariant()).OrderByDescending(x => x.Count()).ThenBy(x => x.Key, StringComparer.Ordinal))
        {
            // Groups arrive largest first, with ties broken by code, so a base with 4 aircraft
            // comes before one with 2.
            if (Where(by.Key) is not { } where) continue;
            var mine = string.Equals(by.Key, p.HomeIcao, StringComparison.OrdinalIgnoreCase);
            var each = by.OrderBy(a => a.Registration, StringComparer.Ordinal).ToList();
            // The same text is given for one and many so that the count never reads "aircrafts".
            // With 9 aircraft and TipAircraft at 6, the tip lists six of them and ends "and 3
            // more".
            var text = $"{by.Key} {Named(by.Key)}\n" + Count(each.Count, "aircraft on the ground", "aircraft on the ground") +
                string.Concat(each.Take(TipAircraft).Select(a => $"\n{a.Registration} · {AircraftLabels.Name(a.TypeName)} · {a.Status}")) +
                (each.Count > TipAircraft ? $"\nand {each.Count - TipAircraft} more" : "");
            // The home base becomes a Main pin with no short caption, while every other base
            // carries a caption of its code and count, such as "code · 4".
            pins.Add(new EarthPin(where, mine ? EarthPinKind.Main : EarthPinKind.Airport, "airport:" + by.Key, text, 0, mine ? null : $"{by.Key} · {each.Count}"));
            named.Add(by.Key);
            points.Add(where);
        }

        // And the home base: always labelled, pinned when it has no aircraft on it.
        var owned = p.Fleet.Where(OnTheGround).Count(a => string.Equals(a.LocationIcao, p.HomeIcao, StringComparison.OrdinalIgnoreCase));
        if (Where(p.HomeIcao) is { } home)
        {
            // An open base with 3 grounded aircraft reads "Their base · 3 on the ground", and a
            // closed base with none reads "Their base, closed".
            var said = (p.ClosedUtc.HasValue ? "Their base, closed" : "Their base") + (owned > 0 ? $" · {owned} on the ground" : "");
            labels.Add(new EarthLabel(home, p.HomeIcao, Named(p.HomeIcao), said));
            // Add returns false when a base pin already stands on the home code, so the home base
            // is pinned here only when no grounded aircraft put a pin there.
            if (named.Add(p.HomeIcao))
                pins.Add(new EarthPin(home, EarthPinKind.Main, "airport:" + p.HomeIcao, $"{p.HomeIcao} {Named(p.HomeIcao)}\n{said}", 0));
            points.Add(home);
        }

        // In the air: the plane now, the filed run, and where it lands.
        foreach (var f in p.Flying)
        {
            // The live position is matched by trip id and is null when the flight is not in the
            // live list.
            var now2 = live.FirstOrDefault(l => l.TripId == f.TripId) is { } l ? new GeoPoint(l.Lat, l.Lon) : (GeoPoint?)null;
            if (Where(f.FromIcao) is { } dep && Where(f.ToIcao) is { } arr)
            {
                if (now2 is { } cur)
                {
                    // With a live position the leg is split: the part already flown, up to the
                    // aircraft, is Pick, and the rest, on to the arrival, is Ahead.
                    legs.Add(new EarthLeg(dep, cur, EarthLegKind.Pick));
                    legs.Add(new EarthLeg(cur, arr, EarthLegKind.Ahead));
                }
                else legs.Add(new EarthLeg(dep, arr, EarthLegKind.Ahead));
                points.Add(dep);
                points.Add(arr);
                // The arrival is pinned only when nothing stands there yet, and the departure adds
                // its point but gets no pin of its own.
                if (named.Add(f.ToIcao))
                    pins.Add(new EarthPin(arr, EarthPinKind.Far, "airport:" + f.ToIcao.ToUpperInvariant(),
                        $"{f.ToIcao} {Named(f.ToIcao)}\nLands here {Dates.ShortTime(f.LandsUtc, now)}", 0));
            }
            // The aircraft pin is placed even when an airport lacks coordinates, but its position
            // is never added to points, so aircraft alone cannot make a frame.
            if (now2 is { } pick)
                pins.Add(new EarthPin(pick, EarthPinKind.Aircraft, null,
                    $"{p.Name}\n{f.FromIcao} → {f.ToIcao}, lands {Dates.ShortTime(f.LandsUtc, now)}" +
                    (f.Pax > 0 ? "\n" + Count(f.Pax, "passenger") + " aboard" : "") +
                    (live.FirstOrDefault(l => l.TripId == f.TripId)?.Story is { Length: > 0 } st ? "\n" + st : ""),
                    live.First(l => l.TripId == f.TripId).HeadingDeg));
        }

        // Null when nothing could be placed, for example a carrier whose airports are all missing
        // from the lookup.
        if (points.Count == 0) return null;
        // A kept frame is reused as it stands; otherwise a frame is fitted to the distinct points
        // and the home label.
        var frame = keep ?? EarthLayers.Frame([.. points.Distinct()], open, world, labels);
        if (frame is null) return null;
        // Pins are spaced against the frame and the labels before being set on it together with
        // the legs.
        return frame.With(legs, EarthLayers.KeepApart(frame, pins, labels, world), labels);
    }

    private static readonly System.Globalization.CultureInfo Us = System.Globalization.CultureInfo.InvariantCulture;

    /// <summary>
    /// Formats with the invariant culture and thousands grouping, so 1200 reads "1,200 passengers"
    /// and 1 reads "1 passenger".
    /// </summary>
    private static string Count(int n, string one, string? many = null) => string.Create(Us, $"{n:N0} {(n == 1 ? one : many ?? one + "s")}");
}

/// <summary>One company, for the list.</summary>
public sealed record OperatorListRow(string Id, string Name, string Base, string Fleet, string Jobs, IReadOnlyList<Chip> Tags);

/// <summary>One model of aircraft the company flies.</summary>
public sealed record OperatorTypeRow(string Model, string SimModel, string Count, string Registrations);

/// <summary>One aircraft the company owns.</summary>
public sealed record OperatorAircraftRow(string Registration, string Model, string Where, string Status, string Tone);
