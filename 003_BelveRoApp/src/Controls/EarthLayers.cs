/*
 * Converts map scenes and overlays into globe pins, legs, labels and areas, and picks a globe view
 * that keeps a set of places inside a given part of the window. View builds the layers from a
 * scene and then widens the reach from a starting guess until every pin projects inside the box.
 * Frame fits bare places by trying small centre shifts at growing reach, first with labels and
 * then without, and falls back to the farthest view. KeepApart runs once a view exists and drops
 * pin codes that would collide with label rooms or with earlier codes. Tip builds tooltips and
 * Wrap folds longitudes for all of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using BelveRo.App.Shell;

namespace BelveRo.App.Controls
{
    /// <summary>Turns map.Scene into globe layers. The 2-D presentation is not part of it.</summary>
    public static class EarthLayers
    {
        /// <summary>
        /// Reach steps per pass in Frame; growing by 1.2 from 1, reach passes 14 after about 15
        /// steps, so 20 always reaches the cap.
        /// </summary>
        private const int MaxReaches = 20;

        /// <summary>
        /// Prepends the label unless the cleaned detail already starts with it, so label "KSGF" and
        /// detail "KSGF Springfield" give the detail alone; an empty label also gives the body
        /// alone.
        /// </summary>
        private static string Tip(string label, string detail)
        {
            string body = EarthAreas.Plain(detail);
            return string.IsNullOrEmpty(label) || body.StartsWith(label, StringComparison.Ordinal)
                ? body : $"{label}\n{body}";
        }

        /// <summary>
        /// Traffic falls back to its link as the pick id when it has no pick; any kind other than
        /// player or other becomes plain traffic.
        /// </summary>
        public static EarthPin Pin(MapTraffic traffic) => new(
            new GeoPoint(traffic.Lat, traffic.Lon),
            traffic.Kind switch { "player" => EarthPinKind.TrafficYours, "other" => EarthPinKind.TrafficOther, _ => EarthPinKind.Traffic },
            traffic.Pick ?? traffic.Link, Tip(traffic.Label, traffic.Detail), traffic.HeadingDeg);

        /// <summary>
        /// Flying kinds are drawn as arriving and others as ownship; the label is also passed as
        /// the printed code that KeepApart may drop.
        /// </summary>
        public static EarthPin Pin(MapOwn own) => new(
            new GeoPoint(own.Lat, own.Lon),
            own.Kind is "flying" or "crewFlying" ? EarthPinKind.Aircraft : EarthPinKind.Ownship,
            own.Pick, Tip(own.Label, own.Detail), own.HeadingDeg, own.Label);

        public static EarthPin Pin(MapCrewSpot crew) => new(new GeoPoint(crew.Lat, crew.Lon), EarthPinKind.Crew, crew.Pick, Tip(crew.Label, crew.Detail));

        public static EarthPin Pin(MapClientSpot client) => new(new GeoPoint(client.Lat, client.Lon), EarthPinKind.Client, client.Pick, Tip(client.Label, client.Detail));

        /// <summary>One area as the globe draws it; the one they chose is drawn as chosen.</summary>
        public static EarthArea Area(MapArea a, bool chosen = false) => new(
            chosen ? "chosen" : a.Kind.Replace("Major", "", StringComparison.Ordinal),
            a.Rings?.Select(r => r.Select(p => new GeoPoint(p[0], p[1])).ToArray()).ToList(),
            a.Lat is { } x && a.Lon is { } lon ? new GeoPoint(x, lon) : null,
            a.RadiusNm, Tip(a.Label, a.Detail), a.Id);

        /// <summary>One globe from one scene, stood further back until its places fit in the open part of the window. Null when the scene places nothing.</summary>
        public static EarthView View(MapScene scene, double atX = 0.5, double atY = 0.42,
                                     Rect? open = null)
        {
            var pins = new List<EarthPin>();
            var labels = new List<EarthLabel>();
            foreach (var p in scene.Points)
            {
                // Unknown kinds fall to Far, so new scene kinds still draw.
                var kind = p.Kind switch
                {
                    "origin" => EarthPinKind.Main,
                    "destination" => EarthPinKind.End,
                    "jobSelected" or "placeSelected" => EarthPinKind.JobOn,
                    "job" or "place" => EarthPinKind.Job,
                    "jet" or "you" => EarthPinKind.Aircraft,
                    "altfix" or "wpt" or "ltlg" or "sidstar" => EarthPinKind.Fix,
                    "vor" or "ndb" => EarthPinKind.Navaid,
                    "toc" => EarthPinKind.TopOfClimb,
                    "tod" => EarthPinKind.TopOfDescent,
                    _ => EarthPinKind.Far,
                };
                var spot = new GeoPoint(p.Lat, p.Lon);
                // Only navigable points carry their label as a printed code; every other pin has
                // none, so KeepApart passes it through unchanged.
                var navigable = p.Kind is "wpt" or "vor" or "ndb" or "toc" or "tod" or "alternate";
                // Without an id, places and airports get "airport:" plus the first word of the
                // label, so "KSGF Springfield" gives "airport:KSGF"; other kinds get null.
                var ident = p.Id ?? (p.Kind is "place" or "placeSelected" or "airport" ? $"airport:{p.Label.Split(' ')[0]}" : null);
                pins.Add(new EarthPin(spot, kind, ident, EarthAreas.Plain(p.Detail ?? p.Label), 0, navigable ? p.Label : null));
                if (kind is EarthPinKind.Main or EarthPinKind.End or EarthPinKind.JobOn)
                {
                    // Both of them: some scenes name a field 'Springfield KSGF', some only 'Springfield'.
                    var name = p.Label.Split(' ')[0];
                    var code = AirportShort(p);
                    // When the short code equals the first word or the whole label, one text is
                    // kept with an empty partner so it is not printed twice, e.g. "Springfield"
                    // with no detail.
                    labels.Add(code == name || code == p.Label ? new EarthLabel(spot, "", name) : new EarthLabel(spot, name, code));
                }
            }
            var legs = new List<EarthLeg>();
            foreach (var l in scene.Lines)
            {
                // The guarded planned arm must come first: a planned path of more than two points
                // is a Route, and a two-point planned path or a jobSelected one is Gold.
                var lk = l.Kind switch { "planned" when l.Path.Count > 2 => EarthLegKind.Route, "planned" or "jobSelected" => EarthLegKind.Gold, "flown" => EarthLegKind.Flown, "reposition" => EarthLegKind.Empty, _ => EarthLegKind.Ahead };
                // Each consecutive pair of [lat, lon] entries makes one leg, so n points give n-1
                // legs and a single point gives none.
                for (int i = 1; i < l.Path.Count; i++) legs.Add(new EarthLeg(new GeoPoint(l.Path[i - 1][0], l.Path[i - 1][1]), new GeoPoint(l.Path[i][0], l.Path[i][1]), lk));
            }
            // The aircraft pin is added before the fit, so it is kept in view too.
            if (scene.Aircraft is { } me) pins.Add(new EarthPin(new GeoPoint(me.Lat, me.Lon), EarthPinKind.Ownship, null, me.Label, me.HeadingDeg, me.Label));

            var at = pins.Select(p => p.At).ToList();
            if (at.Count == 0) return null;
            var south = at.Min(p => p.Lat); var north = at.Max(p => p.Lat);
            // Longitudes are taken as wrapped offsets from their mean round the circle, and the
            // centre sits midway between the extreme offsets.
            var mean = Math.Atan2(at.Sum(p => Math.Sin(p.Lon * Math.PI / 180)), at.Sum(p => Math.Cos(p.Lon * Math.PI / 180))) * 180 / Math.PI;
            var lons = at.Select(p => Wrap(p.Lon - mean)).ToList(); var west = Wrap(mean + (lons.Min() + lons.Max()) / 2);
            // Span is the larger of the latitude extent and the longitude extent scaled by the
            // cosine of the mid latitude: 30–40°N across 20° of longitude gives max(10, 20·cos 35°
            // ≈ 16.4), so the first reach is 16.4/4.4 ≈ 3.7.
            var span = Math.Max(north - south, (lons.Max() - lons.Min()) * Math.Cos((south + north) / 2 * Math.PI / 180));
            var view = EarthView.Around(new GeoPoint((south + north) / 2, west), atX, atY, Math.Max(1, span / 4.4));
            view = view.With(legs, pins, labels);
            var box = open ?? new Rect(0.03, 0.08, 0.94, 0.9);
            // Projection uses a fixed 1536 by 960 room, and each point is compared with the box as
            // a fraction of it.
            var room = new System.Windows.Size(1536, 960);
            // At most 16 tries, and none once reach is 14 or more.
            for (int i = 0; i < 16 && view.Reach < 14; i++)
            {
                var cam = new Earth.Camera(view, room, default);
                // Every place must project in front of the globe and land inside the box; the
                // first view that manages it is kept.
                if (at.All(p => cam.At(p) is { } q && box.Contains(new System.Windows.Point(q.X / room.Width, q.Y / room.Height)))) break;
                // Around builds a bare view, so the layers are attached again on each retry at 1.2
                // times the reach.
                view = EarthView.Around(new GeoPoint((south + north) / 2, west), atX, atY, view.Reach * 1.2).With(legs, pins, labels);
            }
            return view;
        }

        /// <summary>How much room a place is fitted with.</summary>
        private const double MarkRoom = 12;

        /// <summary>Turned through before the globe is stood further back.</summary>
        private static readonly double[] Along = { 0, 5, -5, 10, -10, 15, 20, 25 };

        /// <summary>The part of the window places are fitted into when the caller names none.</summary>
        public static readonly Rect WholeWindow = new(0.03, 0.12, 0.94, 0.84);

        /// <summary>The fit for a set of places where no scene is there to hand to <see cref="View"/>.
        /// Null when none of them is placed.</summary>
        public static EarthView Frame(System.Collections.Generic.IReadOnlyCollection<GeoPoint> places, Rect? open = null,
                                      EarthGround ground = null, IReadOnlyList<EarthLabel> labels = null)
        {
            // Places with non-finite coordinates are dropped before anything is measured.
            var at = places.Where(p => double.IsFinite(p.Lat) && double.IsFinite(p.Lon)).ToList();
            if (at.Count == 0) return null;
            var g = ground ?? EarthGround.Now;
            var south = at.Min(p => p.Lat); var north = at.Max(p => p.Lat);
            // Longitudes are averaged round the circle, so places either side of the date line sit together.
            var mean = System.Math.Atan2(at.Sum(p => System.Math.Sin(p.Lon * (System.Math.PI / 180))), at.Sum(p => System.Math.Cos(p.Lon * (System.Math.PI / 180)))) / (System.Math.PI / 180);
            // Offsets from the circular mean are wrapped, so with a mean of 179 places at 178 and
            // -178 give -1 and 3, and the centre becomes Wrap(179 + 1) = 180.
            var west = at.Min(p => Wrap(p.Lon - mean)); var east = at.Max(p => Wrap(p.Lon - mean));
            var span = System.Math.Max(north - south, (east - west) * System.Math.Cos((south + north) / 2 * (System.Math.PI / 180)));
            var centre = new GeoPoint((south + north) / 2, Wrap(mean + (west + east) / 2));
            // The bearing is the fixed angle atan2(-6, 11.8), about -27°, plus the ground's
            // heading; Moved shifts the centre along it.
            var bearing = System.Math.Atan2(-6, 11.8) / (System.Math.PI / 180) + g.Heading;
            Rect box;
            // A null or empty request falls back to the whole window.
            if (open is not { } aim || aim.IsEmpty) aim = WholeWindow;
            box = aim;
            // The starting reach is span/4.4 held to 1–14; non-finite values from the span or the
            // heading reset to reach 1 and bearing 0.
            var pull = System.Math.Clamp(span / 4.4, 1, 14);
            if (!double.IsFinite(pull) || !double.IsFinite(bearing)) { bearing = 0; pull = 1; }
            // With labels first, then without; in the room asked for first, then in the whole window.
            foreach (var (within, names) in box == WholeWindow ? new (Rect, IReadOnlyList<EarthLabel>)[] { (box, labels), (box, null) } : new (Rect, IReadOnlyList<EarthLabel>)[] { (box, labels), (box, null), (WholeWindow, labels), (WholeWindow, null) })
            {
                // Each pass starts again at the starting reach.
                var reach = pull;
                for (int turn = 0; turn < MaxReaches; turn++)
                {
                    // Shifts are tried in the order of Along, so the nearest reach and the
                    // smallest shift that fit win.
                    foreach (var tilt in Along)
                        if (Fitted(EarthView.Around(Moved(centre, bearing, tilt), 0.5, 0.5, reach), at, names, within, g) is { } ok) return ok;
                    // Widened until they all fit, up to the furthest the globe stands back.
                    if (reach >= 14) break;
                    // Growth is capped so the last try sits exactly at 14 before the break.
                    reach = System.Math.Min(reach * 1.2, 14);
                }
            }
            // When every pass fails, a whole-window fit at reach 14 accepts hidden or oversize
            // places, and the unshifted far view is returned when nothing projects at all.
            var far = EarthView.Around(centre, 0.5, 0.5, 14);
            return Fitted(far, at, labels, box, g, whole: true) ?? far;
        }

        /// <summary>
        /// A zero shift returns the point as is; otherwise latitude moves by cos(bearing) held to
        /// ±80, and longitude moves by sin(bearing) over cos(lat), with the cosine floored at 0.2
        /// so the east shift is never more than five times the degrees.
        /// </summary>
        private static GeoPoint Moved(GeoPoint p, double bearing, double degrees) => degrees == 0 ? p : new GeoPoint(
            System.Math.Clamp(p.Lat + degrees * System.Math.Cos(bearing * (System.Math.PI / 180)), -80, 80),
            Wrap(p.Lon + degrees * System.Math.Sin(bearing * (System.Math.PI / 180)) / System.Math.Max(0.2, System.Math.Cos(p.Lat * (System.Math.PI / 180)))));

        /// <summary>The fit itself, once a globe has been stood up for a bearing and tilt turn: where every one of them and as much of what was asked for falls, and how tightly.</summary>
        private static EarthView Fitted(EarthView view, IReadOnlyCollection<GeoPoint> places, IReadOnlyList<EarthLabel> labels, Rect room, EarthGround ground, bool whole = false)
        {
            var camera = ground.Camera(view);
            // Starts empty and grows by union; each place adds a 24-pixel square centred on it.
            var where = Rect.Empty;
            foreach (var p in places)
                if (camera.At(p) is { } q) where.Union(new Rect(q.X - MarkRoom, q.Y - MarkRoom, 2 * MarkRoom, 2 * MarkRoom));
                // A place behind the limb fails the fit, except on the whole-window pass, which takes what it can.
                else if (!whole) return null;
            // Each label counts with the room it is printed in.
            foreach (var label in labels ?? System.Array.Empty<EarthLabel>())
                if (camera.At(label.At) is { } s) where.Union(LabelRoom(label, s));
            // Empty when nothing projected, which also covers the whole-window pass.
            if (where.IsEmpty) return null;
            // The room as a pixel rectangle, to compare with the projected bounds.
            var on = ground.Pixels(room);
            // Too big for the room fails, except on the whole-window pass.
            if (!whole && (where.Width > on.Width || where.Height > on.Height)) return null;
            // Centred in the room.
            var dx = on.X + on.Width / 2 - (where.X + where.Width / 2);
            var dy = on.Y + on.Height / 2 - (where.Y + where.Height / 2);
            // The pixel offset between the two centres becomes a fraction of the ground size: room
            // centre 768, bounds centre 700 and width 1536 move AtX by 68/1536 ≈ 0.044.
            return view with { AtX = view.AtX + dx / ground.Size.Width, AtY = view.AtY + dy / ground.Size.Height };
        }

        /// <summary>How many of the places fall behind the globe or outside the open part of the window.</summary>
        public static int Outside(EarthView view, IEnumerable<GeoPoint> places, Rect open, EarthGround ground = null)
        {
            var g = ground ?? EarthGround.Now;
            var camera = g.Camera(view);
            var area = g.Pixels(open);
            // A one-pixel margin so places on the edge count as inside.
            area.Inflate(1, 1);
            return places.Count(p => camera.At(p) is not { } q || !area.Contains(q));
        }

        /// <summary>Where a label is printed: one band to the left of its spot, one line or two.</summary>
        public static Rect LabelRoom(EarthLabel label, System.Windows.Point s)
        {
            // Width is the widest of code at 8, name at 11.5 and line at 6.3 pixels a character,
            // plus 8: "Springfield" gives 126.5 + 8 = 134.5.
            var wide = System.Math.Max(System.Math.Max(label.Code.Length * 8d, label.Name.Length * 11.5), label.Line.Length * 6.3) + 8;
            // A third text line makes the band 64 tall instead of 48.
            var tall = label.Line.Length > 0 ? 64 : 48;
            // The band ends 20 pixels left of the spot and is centred on it vertically.
            return new Rect(s.X - 20 - wide, s.Y - tall / 2, wide + 20, tall);
        }

        /// <summary>Where a pin's code is printed: one line just right of its spot.</summary>
        public static Rect CodeRoom(string code, System.Windows.Point s)
            => new Rect(s.X + 10, s.Y - 9, 8 + 7.4 * code.Length, 18);

        /// <summary>Pins whose code would be printed over a label or over another pin's code lose the code; the rest keep it.</summary>
        public static List<EarthPin> KeepApart(EarthView view, IReadOnlyList<EarthPin> pins, IReadOnlyList<EarthLabel> labels, EarthGround ground = null)
        {
            var camera = (ground ?? EarthGround.Now).Camera(view);
            // Seeded with the rooms of the labels that are in view, so labels always beat codes.
            var taken = new List<Rect>();
            foreach (var label in labels)
                if (camera.At(label.At) is { } s) taken.Add(LabelRoom(label, s));
            var kept = new List<EarthPin>(pins.Count);
            // First come, first served: a pin keeps its code only if its room hits nothing already
            // taken, and then takes that room, so earlier pins win.
            foreach (var pin in pins)
            {
                // Pins with no code or behind the globe pass through unchanged.
                if (string.IsNullOrEmpty(pin.Label) || camera.At(pin.At) is not { } q) { kept.Add(pin); continue; }
                var room = CodeRoom(pin.Label, q);
                if (taken.Any(t => t.IntersectsWith(room))) kept.Add(pin with { Label = null });
                else { taken.Add(room); kept.Add(pin); }
            }
            return kept;
        }

        /// <summary>
        /// A single fold, so inputs from -540 to 540 land in -180 to 180.
        /// </summary>
        private static double Wrap(double d) => d > 180 ? d - 360 : d < -180 ? d + 360 : d;

        /// <summary>The short name of a field, from the first line of its detail; the label where there is no detail.</summary>
        private static string AirportShort(MapPoint p)
            => string.IsNullOrEmpty(p.Detail) ? p.Label : ShellViewModel.Short(EarthAreas.Plain(p.Detail).Split('\n')[0].Split(" · ")[0]);

        /// <summary>Every layer an overlay carries, in the order the layers make.</summary>
        public static (List<EarthPin> Pins, List<EarthArea> Areas) Of(MapOverlay overlay, System.Collections.Generic.IEnumerable<string> chosen = null)
        {
            // A null choice means no area is drawn as chosen.
            var picked = chosen != null ? chosen.ToHashSet() : new System.Collections.Generic.HashSet<string>();
            var pins = new List<EarthPin>();
            // Pins go in the order traffic, fleet, crew, clients, and a null fleet, crew or client
            // list counts as empty.
            pins.AddRange(overlay.Traffic.Select(Pin));
            pins.AddRange((overlay.Fleet ?? []).Select(Pin));
            pins.AddRange((overlay.Crew ?? []).Select(Pin));
            pins.AddRange((overlay.Clients ?? []).Select(Pin));
            // An area is chosen only when it has an id that is in the set.
            var areas = overlay.Areas.Select(a => Area(a, a.Id != null && picked.Contains(a.Id))).ToList();
            return (pins, areas);
        }
    }
}
