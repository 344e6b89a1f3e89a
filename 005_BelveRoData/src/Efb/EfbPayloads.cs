/*
 * Turns the app's trip, cabin, comfort, weather, job, news and traffic state into the records the
 * tablet panel paints, using the same wording and tones as the desktop views. The trip frame comes
 * from Flight, which calls the small builders for header, verdict, phase steps, times, remaining
 * cells, event and stand guidance; Fit then trims it. The weather, operations, news and around-you
 * builders each trim their own frame in place, by dropping trailing items until Fits reports the
 * serialized bytes within 8000. GroundOf keeps one static cached picture that every trip frame
 * shares, so repeated frames at the same stand skip rebuilding the ground shapes. All clock text
 * is zulu in four digits, and all numbers are formatted with the Us culture so the panel's text
 * does not depend on the machine's locale.
 */
using System.Text.RegularExpressions;
using BelveRo.Core.Airports;
using BelveRo.Core.Charters;
using BelveRo.Core.Companies;
using BelveRo.Core.Dispatch;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Inflight;
using BelveRo.Core.Market;
using BelveRo.Core.News;
using BelveRo.Core.Operators;
using BelveRo.Core.Pilot;
using BelveRo.Core.Reputation;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;
using BelveRo.Core.Weather;
using BelveRo.Data.Views;
using TafRow = BelveRo.Data.Views.TafRow;

namespace BelveRo.Data.Efb;

/// <summary>
/// Builds the frames the EFB paints from what the app already holds, worded the way the
/// Views word them, and trims them to fit the 8000-byte cap.
/// </summary>
public static class EfbPayloads
{
    /// <summary>
    /// Within this many metres of its stand the aircraft gets the stand's picture.
    /// </summary>
    public const double StandMapWithinM = 400;

    /// <summary>
    /// A ground shape farther than this many metres from the stand is left off its picture.
    /// </summary>
    public const double StandGroundWithinM = 350;

    /// <summary>
    /// The most points the ground shapes under one stand's picture may carry together.
    /// </summary>
    public const int StandGroundMostPoints = 120;

    /// <summary>
    /// The last ground picture built, reused while the layout and the stand stay the same.
    /// </summary>
    private static GroundKept? _ground;

    /// <summary>
    /// Holds the layout by reference and the stand's exact coordinates, which GroundOf compares
    /// before it reuses Shapes.
    /// </summary>
    private record GroundKept(AirportLayout Layout, double Latitude, double Longitude,
        IReadOnlyList<EfbGroundShape> Shapes);

    // Runway lengths are shown in feet.
    const double FeetPerNm = 6076.12;

    /// <summary>How many news lines the frame carries.</summary>
    public const int NewsShown = 5;

    /// <summary>
    /// A single formatting culture, so thousands separators and decimals read the same on every
    /// machine.
    /// </summary>
    static System.Globalization.CultureInfo Us => ViewText.Usd;

    // ------------------------------------------------------------------ trip panel

    public static IReadOnlyList<FlightPhase> Phases { get; } =
    [
        FlightPhase.TaxiOut, FlightPhase.Takeoff, FlightPhase.Climb, FlightPhase.Cruise,
        FlightPhase.Descent, FlightPhase.Approach, FlightPhase.Landed, FlightPhase.TaxiIn, FlightPhase.Parked,
    ];

    /// <summary>
    /// Only the two taxi phases get spaced names; every other phase shows its enum name as it
    /// stands, so renaming an enum member changes the panel text.
    /// </summary>
    public static string PhaseName(FlightPhase phase) => phase switch
    {
        FlightPhase.TaxiOut => "Taxi out",
        FlightPhase.TaxiIn => "Taxi in",
        _ => phase.ToString(),
    };

    /// <summary>
    /// Returns null without a chosen stand, a close-in guidance card once the landed aircraft is
    /// within GuideWithinM, and otherwise a muted advisory card with empty distance and bearing.
    /// </summary>
    public static EfbStand? StandOf(EfbFlightState s, StandOptions? o = null)
    {
        // The leg and its stand are read once here; the later s.Leg! dereferences rely on this
        // null check having passed.
        var s0 = s.Leg?.Stand;
        // A trip that chose no stand gets no stand frame.
        if (s0 is null || s.State == "none") return null;
        // Without caller options the defaults of a fresh StandOptions set the guidance radius.
        var o0 = o ?? new StandOptions();
        var label = $"{s.Leg!.ToIcao}, {s0.Label}";
        // The latest sim sample; a null sample falls through to the advisory card below.
        var now = s.Sample;
        // On the ground after landing: guide the aircraft onto its stand.
        if (now is { OnGround: true } && s.Phase is FlightPhase.Landed or FlightPhase.TaxiIn or FlightPhase.Parked)
        {
            // Guide yields the distance in metres, the bearing and whether the aircraft counts as
            // on the stand under the given options.
            var (dist, brg, ok) = StandPicker.Guide(s0, now.Latitude, now.Longitude, now.HeadingTrueDeg, o0);
            // Beyond the guidance radius, a landed aircraft still gets the advisory card rather
            // than a distance it cannot use.
            if (dist <= o0.GuideWithinM)
            {
                var onStand = ok;
                // The distance uses thousands separators and the bearing is padded to three
                // digits, so a bearing of 5 degrees reads "005°".
                return new EfbStand(label, s0.Kind, dist.ToString("N0", Us) + " m", brg.ToString("000", Us) + "°",
                    onStand,
                    s.Phase == FlightPhase.Parked
                        ? StandPicker.ParkedText(s0, now.Latitude, now.Longitude) + "."
                        : onStand
                            ? "Stop: on your stand. Set the brake and shut down."
                            : "Taxi to your stand: its distance and the bearing to it, true.",
                    onStand ? "Good" : "Accent",
                    // the stand's picture close in, with the airport's ground shapes under it
                    Map: dist <= StandMapWithinM ? MapOf(s0, now) with { Ground = GroundOf(s.Leg!.Ground, s0) } : null);
            }
        }
        // The fallback card for the air, for taxi out, or for a landed aircraft still too far
        // away: no distance, no bearing, never on stand.
        return new EfbStand(label, s0.Kind, "", "",
            false,
            "Ask ATC for it on the taxi in, or set it as your world map arrival. The sim's marshaller waits at ATC's stand.",
            "Muted");
    }

    /// <summary>
    /// The airport's runways, taxiways, aprons and buildings near the stand, in metres east
    /// and north of it, nearest first up to the point cap.
    /// </summary>
    public static IReadOnlyList<EfbGroundShape>? GroundOf(AirportLayout? layout, ChosenStand stand)
    {
        // With no airport layout, the stand's picture carries no ground at all, and the cache is
        // left as it was.
        if (layout is null) return null;
        // Called on every frame: reuse the last picture while layout and stand are the same.
        if (_ground is { Layout: var l, Latitude: var lat, Longitude: var lon }
            && ReferenceEquals(l, layout) && lat == stand.Latitude && lon == stand.Longitude)
            return _ground.Shapes;
        // The cosine of the stand's latitude narrows east-west degree offsets, so that east and
        // north come out on the same metre scale near the stand.
        var cos = Math.Cos(stand.Latitude * Math.PI / 180);
        // Each kept shape is paired with its distance to the stand, so the point cap can favour
        // the nearest ones later.
        var kept = new List<(double Distance, EfbGroundShape Shape)>();
        // Features keep the layout's own order here; only the later sort by distance decides what
        // survives the cap.
        foreach (var feat in layout.Features)
        {
            // aprons and buildings are areas, taxiways and runways are lines; a feature whose
            // area flag doesn't match its kind is skipped
            string? kind = feat.Kind switch
            {
                "apron" => "apron",
                "terminal" or "building" or "hangar" => "building",
                "taxilane" or "taxiway" => "taxiway",
                "runway" => "runway",
                _ => null,
            };
            // An apron or building must be flagged as an area, and a taxiway or runway must not
            // be, or the shape is dropped.
            if (kind is null || feat.Area != (kind == "apron" || kind == "building")) continue;
            // Each point becomes a pair of whole metres, east first and then north, relative to
            // the stand.
            var pts = new List<int[]>();
            // Point arrays shorter than two cannot carry both coordinates and are skipped; the
            // layout stores latitude first and longitude second.
            foreach (var p in feat.Points.Where(p => p.Length >= 2))
            {
                // Rounding to whole metres keeps the serialized frame small; for example, an
                // offset of 0.0001 degrees north becomes about 11 m.
                var q = new[]
                {
                    (int)Math.Round((p[1] - stand.Longitude) * 111320 * cos),
                    (int)Math.Round((p[0] - stand.Latitude) * 110574),
                };
                // points closer than four metres to the previous one are dropped
                if (pts.Count == 0 || Math.Abs(q[0] - pts[^1][0]) + Math.Abs(q[1] - pts[^1][1]) >= 4) pts.Add(q);
            }
            // A shape thinned to one point has no edge to draw or measure, so it is left out.
            if (pts.Count < 2) continue;
            // Areas are measured as closed rings and lines as open polylines, and a stand inside
            // an area measures zero.
            var distance = Nearest(pts, feat.Area);
            // Anything more than 350 m away never reaches the cap, however few points it has.
            if (distance > StandGroundWithinM) continue;
            // the layout's own width, else a default per kind
            var width = feat.WidthM > 0
                ? Math.Round(feat.WidthM)
                : kind == "runway" ? 45 : feat.Kind == "taxilane" ? 10 : kind == "taxiway" ? 18 : 0;
            // Areas keep width 0 unless the layout gives one; a taxilane is checked before the
            // general taxiway default, so it gets 10 rather than 18.
            kept.Add((distance, new EfbGroundShape(kind, width, pts)));
        }
        // nearest first, as long as the points fit under the cap
        var shapes = new List<EfbGroundShape>();
        // A running total of points already placed under the cap.
        var points = 0;
        // OrderBy is a stable sort, so shapes at equal distance keep the layout's order.
        foreach (var (_, shape) in kept.OrderBy(n => n.Distance))
            if (points + shape.Points.Count <= StandGroundMostPoints)
            {
                // A shape too large for the remaining room is skipped, but smaller farther ones
                // may still fit: with 100 points used, a 30-point shape is passed over while a
                // 15-point one is added.
                shapes.Add(shape);
                // The running total never exceeds StandGroundMostPoints, because a shape is only
                // added when it fits.
                points += shape.Points.Count;
            }
        // The cache is replaced on every rebuild, so it only remembers the last stand and layout
        // seen.
        _ground = new(layout, stand.Latitude, stand.Longitude, shapes);
        // The returned list is the same instance the cache hands out on later calls, so callers
        // must not change it.
        return shapes;
    }

    /// <summary>
    /// The least distance from the stand (the origin, metres) to a shape's edges, or zero
    /// when the stand lies inside an area.
    /// </summary>
    private static double Nearest(List<int[]> points, bool area)
    {
        // Starts at the largest double so that the first edge always sets the distance.
        var best = double.MaxValue;
        // a ring's closing edge is walked too; a line's is not
        for (var i = 0; i < points.Count; i++)
        {
            // For a line, the last point has no following point, so there is one fewer edge than
            // there are points.
            if (!area && i + 1 == points.Count) break;
            double ax = points[i][0];
            double ay = points[i][1];
            // The modulo wraps the last index back to the first point, which closes an area's
            // ring.
            double bx = points[(i + 1) % points.Count][0];
            double by = points[(i + 1) % points.Count][1];
            var dx = bx - ax;
            var dy = by - ay;
            // t is the origin's projection onto the edge as a fraction of its length, clamped to
            // the segment's ends; a zero-length edge measures from its start point.
            var t = dx == 0 && dy == 0 ? 0 : Math.Clamp(-(ax * dx + ay * dy) / (dx * dx + dy * dy), 0, 1);
            // The distance from the origin to the nearest point on this edge; for example, an edge
            // from (3,4) to (3,-4) gives t = 0.5, the point (3,0) and a distance of 3.
            best = Math.Min(best, Math.Sqrt((ax + t * dx) * (ax + t * dx) + (ay + t * dy) * (ay + t * dy)));
        }
        // the even-odd crossing count tells whether the origin lies inside an area
        if (area)
        {
            // The ray runs from the origin toward positive east, and each edge that straddles the
            // north axis to the right of the origin flips the flag.
            var inside = false;
            // j trails i by one, so the pair first covers the closing edge from the last point
            // back to the first.
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
                if (points[i][1] > 0 != points[j][1] > 0 &&
                    0 < (double)(points[j][0] - points[i][0]) * (0 - points[i][1]) / (points[j][1] - points[i][1]) + points[i][0])
                    inside = !inside;
            // Inside an area the distance is zero, whatever the edges measure.
            if (inside) return 0;
        }
        // For a line, or for an area the stand is outside of, this is the least edge distance in
        // metres.
        return best;
    }

    /// <summary>
    /// The stand's radius and heading, and the aircraft's offset from the stand in metres
    /// east and north with its true heading.
    /// </summary>
    public static EfbStandMap MapOf(ChosenStand stand, SimSample now) => new(
        Math.Round(stand.RadiusM, 1), Math.Round(stand.HeadingTrue, 1),
        Math.Round((now.Longitude - stand.Longitude) * 111320 * Math.Cos(stand.Latitude * Math.PI / 180), 1),
        Math.Round((now.Latitude - stand.Latitude) * 110574, 1),
        Math.Round(now.HeadingTrueDeg, 1));

    /// <summary>
    /// Assembles the whole trip frame from the flight state; it does no trimming, and callers pass
    /// the result through Fit before sending.
    /// </summary>
    public static EfbFlight Flight(EfbFlightState s, long seq, DateTime nowUtc,
        string look, string app, StandOptions? stands = null)
    {
        var l = s.Leg;
        // The title and subtitle come from Header, which prefers a checkride, then a trip leg,
        // then free flight or no flight.
        var (title, subtitle) = Header(s);
        var tags = new List<EfbTag>();
        // Tags appear only on a trip: the leg count, the alternate, and a warning when the leg was
        // never dispatched.
        if (l is not null)
        {
            // A single-leg trip shows just "Leg 1", without "of 1".
            tags.Add(l.Legs > 1
                ? new EfbTag($"Leg {l.Sequence} of {l.Legs}", "Accent")
                : new EfbTag($"Leg {l.Sequence}", "Accent"));
            tags.Add(new EfbTag("Alternate " + (l.AlternateIcao ?? "none"), "Muted"));
            if (!l.Dispatched) tags.Add(new EfbTag("Not dispatched", "Warn"));
        }
        // The verdict text and its tone come from Outcome.
        var (verdict, verdictTone) = Outcome(s);
        // Parked still counts as flying here, so a free flight that has landed keeps its note
        // about having no plan to compare.
        var flying = s.State is "flying" or "parked";
        // Empty action and mid-flight lists are sent as null, and the event line is left out
        // during a checkride.
        return new EfbFlight(
            V: 2,
            Seq: seq,
            SentUtc: nowUtc.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture),
            Look: look,
            App: app,
            State: s.State,
            Headline: title,
            Subtitle: subtitle,
            Tags: tags,
            Aircraft: l?.Aircraft ?? s.Sample?.AircraftTitle ?? "",
            Phase: s.Phase is { } p ? (s.Suspended ? "Interrupted (" + PhaseName(p) + ")" : PhaseName(p))
                : (s.State == "ready" ? "Ready" : "Not tracking"),
            Steps: Steps(s.Phase),
            Outcome: verdict,
            OutcomeTone: verdictTone,
            Warnings: s.Warnings,
            Times: Times(l, s.Flown, nowUtc),
            TimesNote: l is null ? s.Checkride is not null ? "The checkride's own times." : flying ? "Free flight: no plan to compare with." : ""
                : l.TimesFromOfp ? "From the OFP" : "Estimated: the OFP sets them at dispatch",
            Remaining: Remaining(s, nowUtc),
            Now: Now(s.Sample),
            Comfort: s.Comfort,
            Checkride: s.Checkride,
            Event: s.Checkride is null ? EventOf(l, Moments(s, nowUtc).Landing, nowUtc) : null,
            Landing: s.Landing,
            Debrief: s.Debrief,
            Actions: s.Actions.Count > 0 ? s.Actions : null,
            Reply: s.Reply,
            Cabin: s.Cabin,
            MidFlight: s.MidFlight.Count > 0 ? s.MidFlight : null,
            Stand: StandOf(s, stands));
    }

    /// <summary>
    /// The trip's mid-flight actions as rows, in the state's order: a row can be pressed
    /// while its action can be pressed and has a confirmation, and carries its choices
    /// while the offered action has some.
    /// </summary>
    public static IReadOnlyList<EfbMidFlight>? MidFlight(
        IReadOnlyList<ActionStatus> states, IReadOnlyList<EfbAction> offered)
    {
        // Rows follow the states list's order; offered entries only lend their confirmation,
        // choices and target.
        var rows = new List<EfbMidFlight>();
        rows.AddRange(states.Select(a =>
        {
            // An offered entry is only looked up while the action can be pressed, so choices and
            // target never come from an action that cannot be pressed.
            var row = a.CanPress ? offered.FirstOrDefault(o => o.Id == a.Id) : null;
            // The confirmation is read whether or not the action can be pressed, and an empty
            // string stands for no confirmation.
            var confirm = offered.FirstOrDefault(o => o.Id == a.Id)?.Confirm ?? "";
            // Choices are carried only when there are some and a confirmation exists; an empty
            // choice list counts as none.
            var choices = row?.Choices is { Count: > 0 } fields && confirm.Length > 0 ? fields : null;
            // The row can be pressed directly only without choices, and the choices path takes its
            // target from the offered entry found above.
            return new EfbMidFlight(
                a.Id, a.Label, StateName(a.State), a.Note, a.Tone,
                a.AtUtc is { } at ? MidFlightActions.Zulu(at) : "",
                a.CanPress && confirm.Length > 0 && choices is null, confirm,
                choices, choices is null ? null : row!.Target);
        }));
        // The result is never null, even though the signature allows it.
        return rows;
    }

    /// <summary>
    /// Any state not named here, including a value added to the enum later, reads "available".
    /// </summary>
    public static string StateName(ActionState state) => state switch
    {
        ActionState.Ongoing => "ongoing",
        ActionState.Concluded => "concluded",
        ActionState.Inactive => "inactive",
        _ => "available",
    };

    /// <summary>
    /// The cabin's panel: the seatbelt sign, the air, the service's progress and the card's
    /// rows with their tones.
    /// </summary>
    public static EfbCabin Cabin(CabinNow now, InflightOptions o)
    {
        // The card supplies the rows, the effect and the message; this method adds the sign, the
        // air and the service progress.
        var card = CabinCards.Of(now, o);
        // who is serving and how many of the needed minutes are done
        var progress = now.Serving == InflightServing.None ? ""
            : string.Format(Us, "{0}: {1:0} of {2:0} min", CabinController.Name(now.Serving),
                Math.Floor(now.ServedMinutes), now.NeededMinutes);
        // The share of the service done; for example, 12 of 20 minutes gives 60, a value above the
        // needed minutes caps at 100, and zero needed minutes gives 0.
        var percent = now.NeededMinutes > 0
            ? (int)Math.Round(Math.Clamp(now.ServedMinutes / now.NeededMinutes, 0, 1) * 100) : 0;
        // With the sign off, the tone turns Bad when the air is rough or the aircraft is taxiing,
        // and Muted otherwise; with the sign on it reads Good.
        return new EfbCabin(
            now.SignOff, now.SignOff ? "Off" : "On",
            now.SignOff ? now.AirTone == "Bad" || now.Taxiing ? "Bad" : "Muted" : "Good",
            now.Air, now.AirTone, progress, percent,
            card.Rows
                .Select(r => new EfbCabinRow(r.Name, r.Value, r.State.Text, r.State.Tone)).ToList(),
            card.Effect, card.EffectTone, card.Message);
    }

    /// <summary>
    /// The cabin's alerts: the seatbelt sign while it is off when taxiing or in rough air,
    /// and the service while it is under way.
    /// </summary>
    public static IReadOnlyList<EfbAlert> CabinAlerts(CabinNow now)
    {
        // The list holds at most one seatbelt alert and one service alert.
        var alerts = new List<EfbAlert>();
        // The value being true means the sign is off; an unknown sign state raises no seatbelt
        // alert.
        if (now.SignOff is { } on)
        {
            // The checks run in order, so taxiing outranks rough air and rough air outranks light
            // chop.
            if (on && now.Taxiing)
                alerts.Add(new EfbAlert("Taxiing: seatbelt sign on", "Bad"));
            else if (on && now.AirTone == "Bad")
                alerts.Add(new EfbAlert("Rough air: seatbelt sign on", "Bad"));
            else if (on && now.AirTone == "Warn")
                alerts.Add(new EfbAlert("Light chop: belts advised", "Warn"));
        }
        // The minutes left round up and never go below zero; for example, 20 needed with 17.4
        // served reads "3 min to go".
        if (now.Serving != InflightServing.None)
            alerts.Add(new EfbAlert(string.Format(Us, "{0} under way: {1:0} min to go", CabinController.Name(now.Serving),
                Math.Max(0, Math.Ceiling(now.NeededMinutes - now.ServedMinutes))), "Good"));
        // An empty list means there is nothing to alert.
        return alerts;
    }

    /// <summary>
    /// Copies the debrief sheet into the frame shape, capping each list so the frame stays small
    /// before Fit runs.
    /// </summary>
    public static EfbDebrief Debrief(DebriefSheet d) => new(
        d.Route, d.When, d.Aircraft,
        new EfbTag(d.Outcome.Text, d.Outcome.Tone),
        d.RowNet, d.RowNetTone,
        // up to eleven money lines and the total
        Money: d.Money.Where(m => !m.IsTotal).Take(11).Concat(d.Money.Where(m => m.IsTotal).Take(1))
            .Select(m => new EfbMoneyLine(m.Label, m.Detail, m.Amount, m.Tone, m.IsTotal)).ToList(),
        MoneyNote: d.MoneyNote,
        Checks: d.Checks.Take(10).Select(c => new EfbCheckLine(c.Name, c.Detail, c.Effect, c.Tone)).ToList(),
        ChecksNote: d.ChecksNote,
        Comfort: d.HasComfort ? d.ComfortValue : "",
        ComfortWords: d.HasComfort ? d.ComfortWords : "",
        ComfortTone: d.ComfortTone,
        ComfortReasons: d.ComfortReasons.Take(6).ToList(),
        Standing: d.Standing.Take(8).Select(s => new EfbStandingLine(s.Who, s.Note, s.Change.Text, s.Change.Tone, s.Now)).ToList(),
        StandingNote: d.StandingNote,
        ClientWords: d.CardWords,
        Welcome: d.FboWelcome, WelcomeDetail: d.FboWelcomeDetail,
        WelcomeTone: d.FboWelcome.Length > 0 ? d.FboWelcomeTone : "",
        WhileYouFlew: d.WhileYouFlew.Count > 0
            ? d.WhileYouFlew.Select(w => new EfbAlert(w.Text, w.Tone)).Cast<EfbAlert>().ToList() : null,
        WhileNote: d.WhileNote);

    /// <summary>The trip's touchdown card, or null while the touchdown is not final.</summary>
    public static EfbLanding? LandingOf(FlightTrackResult r, ReputationOptions reputation)
        => r.TouchdownFinal ? Landing(r.LandingUtc, r.TouchdownVerticalSpeedFpm, r.TouchdownG, reputation, r.Bounces, r.TouchdownSource) : null;

    /// <summary>
    /// Returns null without both a landing time and a touchdown rate; the rate is judged by its
    /// absolute value, so the sign of the vertical speed does not matter.
    /// </summary>
    public static EfbLanding? Landing(DateTime? landedUtc, double? touchdownFpm, double? touchdownG,
        ReputationOptions reputation, int bounces = 0, TouchdownSource? source = null)
    {
        // Both values are needed: the card shows the time and measures the passengers' feel
        // against the rate.
        if (landedUtc is not { } at || touchdownFpm is not { } fpm) return null;
        // Descent rates usually arrive negative, so the magnitude is what gets compared with the
        // comfort thresholds.
        var abs = Math.Abs(fpm);
        // The word for the landing also sets the card's tone below.
        var words = PassengerComfort.LandingWord(abs, bounces, reputation);
        // what the passengers made of it, against the comfort settings
        var c = reputation.Comfort;
        // A threshold of zero or less turns off the passengers' line altogether.
        var benefit = c.LandingFeltAboveFpm;
        // A bounce is reported first whatever the rate; then a rate past the threshold, then a
        // soft band with its own limit, then a rate plainly under the threshold.
        var feel = benefit <= 0 ? ""
            : bounces > 0 ? "It bounced: the passengers felt it, whatever the first contact's rate."
            : abs > benefit ? "The passengers felt it: past " + benefit.ToString("N0", Us) + " fpm."
            : PassengerComfort.SoftLanding(abs, bounces, c) is { } soft
                ? $"Under {(soft.Word == "very soft" ? c.VerySoftLandingBelowFpm : c.SoftLandingBelowFpm).ToString("N0", Us)} fpm: a {soft.Word} touchdown, which lifts the passengers' rating."
            : "Under " + benefit.ToString("N0", Us) + " fpm: the passengers didn't feel it.";
        // where the rate was measured comes first
        if (source is { } s)
            feel = "From " + TouchdownRate.Words(s) + "." + (feel.Length > 0 ? " " + feel : "");
        // The g value shows two decimals, or a dash when it was not measured.
        return new EfbLanding(
            abs.ToString("N0", Us) + " fpm",
            words,
            PassengerComfort.LandingTone(words),
            touchdownG is { } g ? g.ToString("0.00", Us) + " g" : "—",
            Z(at),
            feel);
    }

    // ------------------------------------------------------------------ the panel's words

    static (string Title, string Subtitle) Header(EfbFlightState s)
    {
        // A checkride replaces the trip header, even when a leg is also present.
        if (s.Checkride is { } cr) return ("Checkride", cr.Plan);
        // The subtitle joins the flight number and who is aboard, skipping any empty part; for
        // example, two parts become "X · Y".
        if (s.Leg is { } l)
            return ($"{l.FromIcao} → {l.ToIcao}",
                string.Join(" · ", new[] { l.FlightNumber, l.Aboard }.Where(x => !string.IsNullOrEmpty(x))));
        // Without a leg, only a flying or parked state counts as a free flight.
        return s.State is "flying" or "parked"
            ? ("Free flight", "No trip: tracking records a free flight.")
            : ("No flight", "Start tracking in Charter Inc to follow the flight here.");
    }

    /// <summary>The verdict line and its tone.</summary>
    public static (string Text, string Tone) Outcome(EfbFlightState s)
    {
        // a voided or aborted flight says so before anything else
        if (s is { Outcome: FlightOutcome.Voided })
            return ("Voided: " + s.VoidReason, "Bad");
        // Voided and aborted outcomes come before the suspended check, so they hold even for an
        // interrupted flight.
        if (s is { Outcome: FlightOutcome.Aborted })
            return ("Aborted: it counts as never having departed", "Bad");
        // The state only sets the verdict while the flight is not suspended; an unknown state
        // falls through to the last line.
        if (s is not { Suspended: true })
            switch (s?.State)
            {
                // Parked uses the Accent tone because the flight still waits to be completed.
                case "parked": return ("Parked: complete the flight in Charter Inc", "Accent");
                // Flying with no bad outcome reads as valid so far.
                case "flying": return ("Valid so far", "Good");
                // Ready points the pilot to start tracking while on the stand.
                case "ready": return ("Dispatched: start tracking in Charter Inc on the stand", "Info");
            }
        // Suspended flights are told where to restore: in the panel when a restore action is
        // offered, otherwise in the desktop app.
        return s is { Suspended: true }
            // point to the restore action where it is offered
            ? (s.Actions.Any(a => a.Id == "restore")
                ? "Interrupted: restore the aircraft below to continue"
                : "Interrupted: restore the aircraft in Charter Inc to continue", "Warn")
            : ("No flight is being tracked", "Muted");
    }

    /// <summary>
    /// Marks each phase as done, now or next against the current phase.
    /// </summary>
    public static IReadOnlyList<EfbStep> Steps(FlightPhase? now)
    {
        // A phase missing from Phases, or none at all, gives -1, which marks every step as next.
        var i = now is { } p ? Phases.ToList().IndexOf(p) : -1;
        // For example, at Cruise the first three phases are done, Cruise is now and the rest are
        // next; at Arrived all are done, since the last phase reads done rather than now.
        return Phases.Select((p, n) => new EfbStep(PhaseName(p),
            i < 0 || n > i ? "next" : n == i ? (p == FlightPhase.Parked ? "done" : "now") : "done")).ToList();
    }

    /// <summary>
    /// The plan's times with what actually happened beside each, or, without a plan, the
    /// flown times alone.
    /// </summary>
    public static IReadOnlyList<EfbTime> Times(EfbLeg? leg, FlightTimes? flown, DateTime nowUtc)
    {
        // A leg with a non-empty plan shows plan and actual side by side.
        if (leg is { Planned: { Count: > 0 } planned })
        {
            // Without flown times there are no actuals, and every planned line gets a muted row
            // with an empty actual.
            var actuals = flown is null ? [] : LegTimes.Actuals(planned, flown, nowUtc);
            // the lists line up by position, so a repeated label shows on every line
            return planned.Select((p, i) => actuals.ElementAtOrDefault(i) is { } a
                ? new EfbTime(a.Label, Z(p.Utc), a.Time, a.Note, a.Tone, a.IsEstimate)
                : new EfbTime(LegTimes.ActualLabel(p.Label), Z(p.Utc), "", "", "Muted")).ToList();
        }
        // A free flight without flown times has nothing to show.
        if (flown is null) return [];
        // Without a plan, the four flown times are listed with a dash for the plan, and an empty
        // time until each one happens.
        return new (string Label, DateTime? At)[]
            { ("Block out", flown.BlockOutUtc), ("Takeoff", flown.TakeoffUtc), ("Landing", flown.LandingUtc), ("Block in", flown.BlockInUtc) }
            .Select(t => new EfbTime(t.Label, "—", t.At is { } x ? Z(x) : "", Tone: "Muted")).ToList();
    }

    /// <summary>
    /// Builds the distance, time and fuel cells, fewer of them on a free flight.
    /// </summary>
    public static IReadOnlyList<EfbCell> Remaining(EfbFlightState s, DateTime nowUtc)
    {
        var cells = new List<EfbCell>();
        var l = s.Leg;
        var now = s.Sample;
        // From landing on, the remaining distance is shown as zero, whatever the position says.
        var done = s.Phase is FlightPhase.Landed or FlightPhase.TaxiIn or FlightPhase.Parked;
        // Only a sample that says it is airborne counts as in the air; a missing sample does not.
        var inAir = now is { OnGround: false };
        // A free flight has no destination, so fuel is the only cell it gets.
        if (l is null)
        { // a free flight only shows its fuel
            if (now is not null) cells.Add(new EfbCell("Fuel on board", Lb(now.FuelLb), "", ""));
            return cells;
        }
        // Along the planned route where possible, else a straight line; null until there is a
        // position.
        var left = DistanceLeft(s);
        // After landing the distance reads zero at the destination.
        if (done) cells.Add(new EfbCell("Distance to go", "0 nm", "at " + l.ToIcao, ""));
        else if (left is { } d) cells.Add(new EfbCell("Distance to go", $"{d.Nm:N0} nm", d.OnRoute ? "along the route" : "straight there", ""));
        else cells.Add(new EfbCell("Distance to go", "—", "no position yet", ""));
        // After landing the time to go is a dash, with a note for parked or taxiing in.
        if (done)
            cells.Add(new EfbCell("Time to go", "—", s.Phase == FlightPhase.Parked ? "parked" : "taxiing in", ""));
        else if (inAir && now!.GroundSpeedKt >= 60 && left is { } l2)
        {
            // Despite its name, this holds minutes: distance over ground speed in hours, times 60;
            // for example, 240 nm at 480 kt gives 30.
            var hours = l2.Nm / now.GroundSpeedKt * 60;
            // Below 60 kt, or on the ground, the live estimate is skipped because a slow ground
            // speed would give a wildly long time.
            cells.Add(new EfbCell("Time to go", ViewText.HoursMinutes(hours), $"at {now.GroundSpeedKt:N0} kt", ""));
            // The landing time is now plus those minutes, at the current ground speed.
            cells.Add(new EfbCell("Landing", Z(nowUtc.AddMinutes(hours)), "at this ground speed", ""));
        }
        else if (l.Plan?.EnrouteMinutes is { } eta)
            cells.Add(new EfbCell("Time to go", ViewText.HoursMinutes(eta), "the plan's, in the air", ""));
        // The planned landing fuel is a note beside the live fuel, and is left empty when the plan
        // has none.
        if (now is { })
            cells.Add(new EfbCell("Fuel on board", Lb(now.FuelLb),
                l.Plan?.PlannedLandingFuelLb is { } f ? $"the plan lands with {f:N0} lb" : "", ""));
        // The cells come in a fixed order: distance, time, landing when estimated live, then fuel.
        return cells;
    }

    /// <summary>
    /// The distance left along the planned route from the current segment on, else the
    /// great circle to the destination.
    /// </summary>
    public static (double Nm, bool OnRoute, int Segment)? DistanceLeft(EfbFlightState s)
    {
        // Needs both a position and a leg; otherwise there is no distance to give.
        if (s.Sample is not { } now || s.Leg is not { } l) return null;
        // The route needs at least two points, and Along needs to place the aircraft from the last
        // known segment; otherwise the great circle is used.
        if (l.Plan is { } plan && RouteLeft.Points(plan, l.Destination) is { Count: >= 2 } path
            && RouteLeft.Along(path, now.Latitude, now.Longitude, s.Segment) is { } along)
            return (along.Nm, true, along.Segment);
        // The great-circle fallback reports segment 0 and not on route, and null when the leg has
        // no known destination.
        return l.Destination is { } to ? (GeoMath.DistanceNm(now.Latitude, now.Longitude, to.Lat, to.Lon), false, 0) : null;
    }

    /// <summary>
    /// The live altitude, ground speed and vertical speed cells, or none without a sample.
    /// </summary>
    public static IReadOnlyList<EfbCell> Now(SimSample? s)
    {
        // No sample gives an empty list, so the panel shows no live cells.
        if (s is null) return [];
        // The vertical speed passes through ViewText.Fpm, and that result decides the "Level"
        // reading and the sign.
        var fpm = ViewText.Fpm(s.VerticalSpeedFpm);
        // Height above ground is only noted below 2,500 ft, and true airspeed only in the air.
        return new[]
        {
            new EfbCell("Altitude", $"{s.AltitudeFt:N0} ft", s.OnGround ? "on the ground" : s.AltitudeAglFt < 2500 ? $"{s.AltitudeAglFt:N0} ft above ground" : ""),
            new EfbCell("Ground speed", $"{s.GroundSpeedKt:N0} kt", s.OnGround ? "" : $"{s.TrueAirspeedKt:N0} kt true"),
            new EfbCell("Vertical speed", Math.Abs(fpm) < 100 ? "Level" : $"{(fpm > 0 ? "+" : "")}{fpm:N0} fpm", "",
                !s.OnGround && s.AltitudeAglFt < 1000 && s.VerticalSpeedFpm < -1000 ? "Bad" : ""),
        };
    }

    /// <summary>
    /// Takeoff, landing and the alternate's arrival: flown where they happened, otherwise
    /// estimated from the plan, or from the distance left at the current ground speed.
    /// </summary>
    public static (EfbMoment Takeoff, EfbMoment? Landing, EfbMoment? Fbo) Moments(EfbFlightState s, DateTime nowUtc)
    {
        // The takeoff time is flown, or else estimated from the plan; the landing is flown, from
        // live ground speed, or from the plan; the alternate's arrival builds on the landing.
        var l = s.Leg;
        // Without a leg the tuple's first item is null despite its type.
        if (l is null) return (null!, null, null);
        // The flown times may be null before tracking starts.
        var f = s.Flown;
        // A takeoff the plan does not list is estimated from Departure plus the taxi-out minutes.
        var t0 = f?.TakeoffUtc is { } a ? new EfbMoment(a, true)
            : Expected(l, f, nowUtc, "Takeoff", "Departure", l.Plan?.TaxiOutMinutes ?? 0) is { } e0 ? new EfbMoment(e0, false) : null;
        // Landing estimates prefer the live ground speed over the plan.
        EfbMoment? t1;
        // A flown landing time beats any estimate.
        if (f?.LandingUtc is { } b) t1 = new EfbMoment(b, true);
        else if (s.Sample is { OnGround: false, GroundSpeedKt: >= 60 } now && DistanceLeft(s) is { } d)
            t1 = new EfbMoment(nowUtc.AddMinutes(d.Nm / now.GroundSpeedKt * 60), false);
        else t1 = Expected(l, f, nowUtc, "Landing", "Arrival", -(l.Plan?.TaxiInMinutes ?? 0)) is { } e1 ? new EfbMoment(e1, false) : null;
        // The hold is the alternate navlog's last cumulative time, or zero without one.
        var hold = l.Plan?.AlternateNavlog.LastOrDefault()?.TimeTotalMinutes ?? 0;
        // The alternate's time exists only with both a landing time and a named alternate.
        var t2 = t1 is not null && l.AlternateIcao is not null ? new EfbMoment(t1.Utc.AddMinutes(hold), false) : null;
        // Any of the three may be null, including the takeoff despite its declared type.
        return (t0, t1, t2);
    }

    /// <summary>
    /// The expected time of a plan stop: each stop up to it is taken as flown, or as the
    /// previous stop's actual time plus the plan's gap, never earlier than now. Where the
    /// plan lacks the stop, the fallback stop is used with the given minutes added. Null
    /// where the plan has neither.
    /// </summary>
    static DateTime? Expected(EfbLeg leg, FlightTimes? flown, DateTime nowUtc, string stage, string fallback, double fallbackMinutes)
    {
        // The plan's stops in order, matched by label.
        var p = leg.Planned;
        // Looks for the stage's own label first.
        var i = IndexOf(p, stage);
        var offset = 0d;
        // When the stage is missing, the fallback stop stands in for it and the given minutes
        // shift the result.
        if (i < 0)
        {
            i = IndexOf(p, fallback);
            offset = fallbackMinutes;
        }
        // Neither label is in the plan, so there is no estimate.
        if (i < 0) return null;
        (DateTime Actual, DateTime Plan)? prior = null;
        // Walks every stop up to the target, carrying the actual-versus-plan pair forward.
        for (var n = 0; n <= i; n++)
        {
            // Report stops before the target are skipped, so they never set the prior.
            if (p[n].Label == "Report" && n < i) continue; // a planned report is no fix to read from
            // Each stop's time is the flown time when known, else projected from the prior stop.
            DateTime actual;
            // FlownAt maps the plan label to the matching flown time.
            if (FlownAt(p[n].Label, flown) is { } x) actual = x;
            else
            {
                // The plan's gap is added to the prior's actual time; for example, planned 1230
                // and 1240 with a flown 1245 gives 1255.
                actual = prior is { } pr ? pr.Actual + (p[n].Utc - pr.Plan) : p[n].Utc;
                // Unflown stops are never placed in the past; a late stop slides to now.
                if (actual < nowUtc) actual = nowUtc;
            }
            // The projection for the next stop reads from this pair.
            prior = (actual, p[n].Utc);
            // Only the target stop returns; earlier stops just feed the prior.
            if (n >= i)
            {
                // The fallback minutes apply here, and are zero when the stage itself was found.
                var at = actual.AddMinutes(offset);
                // A negative offset could land in the past, so the result is clamped to now.
                return at < nowUtc ? nowUtc : at;
            }
        }
        // Only reached when the loop ends without returning, which the index check above leaves no
        // room for.
        return null;
    }

    /// <summary>
    /// The first matching stop wins, so a repeated label always finds its first place.
    /// </summary>
    static int IndexOf(IReadOnlyList<PlannedStop> stops, string label)
    {
        for (var n = 0; n < stops.Count; n++)
            if (stops[n].Label == label) return n;
        // -1 signals that the label is absent.
        return -1;
    }

    /// <summary>
    /// Labels other than these five have no flown counterpart and give null.
    /// </summary>
    static DateTime? FlownAt(string planned, FlightTimes? f) => f is null ? null : planned switch
    {
        "Report" => f.StartedUtc,
        "Departure" => f.BlockOutUtc,
        "Takeoff" => f.TakeoffUtc,
        "Landing" => f.LandingUtc,
        "Arrival" => f.BlockInUtc,
        _ => null,
    };

    // -------------------------------------------------------------- the event line

    /// <summary>
    /// The trip's event: name, tier, place, start, and how the landing stands against the
    /// start where the leg lands at the event. Null when the leg has no event.
    /// </summary>
    public static EfbEvent? EventOf(EfbLeg? leg, EfbMoment? landing, DateTime nowUtc)
    {
        // Returns null when there is no leg or the leg has no event.
        if (leg?.Event is not { } e) return null;
        // "venue, city" where both are known, else the airport
        var place = string.Join(", ", new[] { e.Venue, e.City }.Where(x => !string.IsNullOrWhiteSpace(x)));
        // With neither venue nor city, the event's airport code names the place.
        if (place.Length == 0) place = e.AirportIcao;
        // The event's start as a weekday, day, month and zulu time.
        var startsAt = e.StartUtc.ToString("ddd d MMM, HHmm", Us) + "Z";
        // A leg that is not the last only counts as landing at the event when its destination
        // matches the event's airport, ignoring case.
        var lands = leg.Sequence >= leg.Legs // the trip's last leg lands at the destination
            || string.Equals(leg.ToIcao, e.AirportIcao, StringComparison.OrdinalIgnoreCase);
        // Both are set on every branch below.
        string words; string tone;
        // An event that has started outranks any landing comparison.
        if (e.StartUtc <= nowUtc)
        {
            // For example, an event started 85 minutes ago reads "It started 1 h 25 min ago."
            words = "It started " + Span(nowUtc - e.StartUtc) + " ago.";
            // Muted, since nothing can change now.
            tone = "Muted";
        }
        else if (lands && landing is not null)
            if (landing.Utc <= e.StartUtc) { words = $"You land {Span(e.StartUtc - landing.Utc)} before it starts{(landing.Flown ? "" : " (est.)")}."; tone = "Good"; }
            else { words = $"You land {Span(landing.Utc - e.StartUtc)} after it starts{(landing.Flown ? "" : " (est.)")}."; tone = "Bad"; }
        else { words = "It starts in " + Span(e.StartUtc - nowUtc) + "."; tone = "Info"; }
        // Name, tier, place, start time, the wording and its tone.
        return new EfbEvent(e.Name, e.Tier, place, startsAt, words, tone);
    }

    /// <summary>A span in minutes, hours and minutes, or days ("25 min", "1 h 25 min", "2 days").</summary>
    public static string Span(TimeSpan d)
    {
        // The sign is dropped, so callers choose "before" or "after" themselves; minutes round to
        // the nearest whole.
        var minutes = (int)Math.Round(Math.Abs(d.TotalMinutes));
        // Under an hour, just minutes, for example "25 min".
        if (minutes < 60) return $"{minutes} min";
        // Under two days, hours with any leftover minutes: 85 gives "1 h 25 min", 120 gives "2 h".
        if (minutes < 2880) return minutes % 60 == 0 ? $"{minutes / 60} h" : $"{minutes / 60} h {minutes % 60} min";
        // Days are whole and round down: 4,000 minutes gives "2 days".
        return $"{minutes / 1440} days";
    }

    /// <summary>
    /// The tuple overload lets callers build the panel without a card view.
    /// </summary>
    public static EfbCheckride Checkride(string planLine, string instruction, string count, IEnumerable<(string Name, string Note, string Tone, bool Current)> goals)
        => new(planLine, instruction, count,
            goals.Select(g => new EfbGoal(g.Name, g.Note, g.Tone, g.Current)).ToList());

    /// <summary>The checkride panel from the card the trip window shows.</summary>
    public static EfbCheckride Checkride(CheckrideCardView card)
        => Checkride(card.PlanLine, card.Instruction, card.Count,
            card.Goals.Select(g => (g.Name, g.Note, g.Tone, g.IsCurrent)));

    // ------------------------------------------------- the pattern sketch

    /// <summary>The names of the pattern's legs, in order.</summary>
    public static IReadOnlyList<string> SketchLegs { get; } =
        [.. new PatternLeg?[] { PatternLeg.UpwindExit, PatternLeg.Crosswind, PatternLeg.Downwind, PatternLeg.Base, PatternLeg.Final }
            .Select(leg => PatternRide.Names[leg!.Value])];

    /// <summary>
    /// A traffic pattern ride's sketch in the runway's own frame, in nautical miles: the
    /// pattern's corners, the current leg, the track flown so far and where the aircraft is now.
    /// </summary>
    public static EfbPatternSketch Sketch(PatternView view, CheckrideOptions o,
        IReadOnlyList<(double Latitude, double Longitude)> track, SimSample? now)
    {
        // The runway end that anchors the runway's own frame.
        var end = view.Plan.Runway;
        // The pattern's size, from the plan or else from the options.
        var sa = view.Plan.SizeOr(o);
        var scale = sa.Scale;
        // An intercept distance of zero falls back to the scale.
        var intercept = sa.InterceptAtNm > 0 ? sa.InterceptAtNm : scale;
        // Downwind sits half a scale beyond the intercept, and never closer than one scale.
        var downwind = Math.Max(intercept + 0.5 * scale, scale);
        // A positive maximum clamps downwind between the smaller of min and max and the max.
        if (sa.DownwindMaxNm > 0) downwind = Math.Clamp(downwind, Math.Min(sa.DownwindMinNm, sa.DownwindMaxNm), sa.DownwindMaxNm);
        var crosswind = intercept;
        // the intercept angle sets how far out the turn onto final starts
        var angle = o.InterceptAngleDeg is > 0 and < 90 ? o.InterceptAngleDeg : 30;
        // How far along the runway line the intercept reaches; for example, 1 nm across at 30
        // degrees gives about 1.73 nm.
        var offset = crosswind / Math.Tan(angle * Math.PI / 180);
        // Base sits at least 0.75 scale past the intercept and at least FinalNm past it; for
        // example, scale 1 with nothing else set gives downwind 1.5 and base about 2.48.
        var baseLeg = Math.Max(Math.Max(sa.BaseLatestNm > 0 ? Math.Min(downwind, sa.BaseLatestNm) : downwind, offset + 0.75 * scale),
            sa.FinalNm > 0 ? sa.FinalNm + offset : 0);
        // The upwind exit lies half a scale past the runway's far end.
        var halfLine = 0.5 * scale;
        // The corners run round the pattern and back to the threshold, with X across the runway
        // and Y along it.
        var legs = new (double X, double Y)[]
        {
            (0, 0),                       // the runway's starting end
            (0, end.LengthNm + halfLine), // the upwind exit
            (-downwind, end.LengthNm + halfLine),
            (-downwind, -baseLeg),
            (-crosswind, -baseLeg),
            (0, -baseLeg + offset),
            (0, 0),
        };
        // the current goal's leg, or -1 once the ride is done
        var current = -1;
        // A finished ride marks no leg as current.
        if (!view.Done)
        {
            // Goals are matched to legs by their position in the list.
            var at = view.Goals.ToList().FindIndex(g => g.State == PatternGoalState.Current);
            // A goal beyond the last leg is clamped to Final.
            current = at < 0 ? -1 : Math.Min(at, SketchLegs.Count - 1);
        }
        // the track flown so far, in the runway's frame
        var leaderPath = new List<double>(track.Count * 2);
        foreach (var (lat, lon) in track)
        {
            // Each fix becomes an east and north distance from the runway end.
            var (east, north) = PatternRide.From(end, lat, lon);
            // North comes first in each pair, then east, with two decimals.
            leaderPath.Add(Round2(north));
            leaderPath.Add(Round2(east));
        }
        // the aircraft now: its position and its heading relative to the runway's
        double[]? aircraft = null;
        if (now is not null)
        {
            // The aircraft's position uses the same frame as the track.
            var (east, north) = PatternRide.From(end, now.Latitude, now.Longitude);
            // A true heading of exactly zero is read as missing, and the magnetic heading is used
            // instead.
            var heading = now.HeadingTrueDeg != 0 ? now.HeadingTrueDeg : now.HeadingMagneticDeg;
            // The heading relative to the runway, normalized and rounded to whole degrees.
            aircraft = [Round2(north), Round2(east), Math.Round(PatternRide.Normalize(heading - end.HeadingTrue))];
        }
        // The corners are flattened into X,Y pairs.
        return new EfbPatternSketch(end.Ident, Round2(end.LengthNm),
            [.. legs.SelectMany(c => new[] { Round2(c.X), Round2(c.Y) })], SketchLegs, current,
            leaderPath, aircraft);
    }

    /// <summary>
    /// Two decimals, about 18 metres in nautical miles, keep the frame small.
    /// </summary>
    static double Round2(double v) => Math.Round(v, 2);

    // ------------------------------------------------------ the fit

    /// <summary>
    /// Trims the trip frame until it fits: first the ground under the stand's picture, then
    /// the sketch's track (thinned up to four times, then the sketch itself), then the
    /// debrief's while-you-flew lines, then the choices' effects, and last the choices.
    /// </summary>
    public static EfbFlight Fit(EfbFlight m)
    {
        // Dropping the ground shapes costs the least, so it goes first.
        if (!Fits(m) && m.Stand?.Map?.Ground is not null)
            m = m with { Stand = m.Stand with { Map = m.Stand.Map with { Ground = null } } };
        // Up to four halvings of the sketch's track, stopping once it fits or the track holds two
        // numbers or fewer.
        for (var cut = 0; cut < 4 && !Fits(m); cut++)
        {
            var path = m.Checkride?.Sketch;
            // The Count here counts numbers rather than points, so a single point stops the
            // thinning.
            if (path is not { Track: { Count: > 2 } }) break;
            // Each pass keeps every other point and both ends.
            m = m with { Checkride = m.Checkride! with { Sketch = path with { Track = Thin(path.Track!) } } };
        }
        // If thinning was not enough, the whole sketch goes.
        if (!Fits(m) && m.Checkride?.Sketch is not null)
            m = m with { Checkride = m.Checkride with { Sketch = null } };
        // While-you-flew lines drop from the end one at a time.
        while (!Fits(m) && m.Debrief?.WhileYouFlew is { Count: > 0 } w)
            m = m with
            {
                Debrief = m.Debrief with
                {
                    WhileYouFlew = w.Count <= 1 ? null
                        : [.. w.Take(w.Count - 1)],
                    WhileNote = w.Count > 1 ? m.Debrief.WhileNote : "",
                }
            };
        // The effects go before the choices, and only when some choice has an effect.
        if (!Fits(m) && m.MidFlight is { } sheet
            && sheet.Any(a => a.Choices?.Any(c => c.Effect is not null) == true))
            m = m with { MidFlight = [.. sheet.Select(a => a is { Choices: { } choices } ? a with
                {
                    Choices = [.. choices.Select(c => c with { Effect = null })],
                } : a)] };
        // the choices themselves go last; the note points to the trip page
        if (!Fits(m) && m.MidFlight is { } rows && rows.Any(a => a.Choices is not null))
            m = m with { MidFlight = [.. rows.Select(a => a.Choices is not null ? a with
            {
                Choices = null, Target = null, Confirm = "",
                Note = MidFlightActions.OnTripPage(a.Note),
            } : a)] };
        // The result may still be over the cap once every step has been taken.
        return m;
    }

    /// <summary>
    /// The target of the answer the fit left out: the first target in the sent frame that
    /// the fitted frame no longer carries, else null.
    /// </summary>
    public static string? AnswersLeftOut(EfbFlight sent, EfbFlight fitted)
        => sent.MidFlight?.FirstOrDefault(a => a.Target is not null)?.Target is { } target
            && fitted.MidFlight?.Any(a => a.Target == target) != true ? target : null;

    /// <summary>Every other point of the polyline, its ends kept.</summary>
    static List<double> Thin(IReadOnlyList<double> xy)
    {
        // The capacity covers half the numbers plus room for the kept end.
        var kept = new List<double>(xy.Count / 2 + 2);
        // Points, not numbers: two numbers per point.
        var n = xy.Count / 2;
        for (var i = 0; i < n; i++)
            if (i % 2 == 0 || i == n - 1) kept.AddRange([xy[2 * i], xy[2 * i + 1]]);
        // Any odd trailing number is dropped.
        return kept;
    }

    // ------------------------------------------- passenger comfort

    /// <summary>
    /// The comfort panel: the rating, the reasons, the gauges against their limits and the
    /// alerts. Null when there is nothing to show.
    /// </summary>
    public static EfbComfort? Comfort(ComfortNow? now, ComfortOptions options, Func<string, bool>? isNew = null)
    {
        // Returns null without a comfort reading.
        if (now is null) return null;
        // only new reasons carry the new mark
        var reasons = now.Reasons.Select(r => new EfbReason(Capital(r), ReasonTone(r), isNew?.Invoke(r) ?? false)).ToList();
        // The card rows and the reading's gauges are paired by position, so both must list the
        // gauges in the same order.
        var gauges = ComfortCards.Of(now, options).Rows
            .Select((row, i) => new EfbGauge(row.Name, row.Now, row.Reached, row.Limit,
                row.Past.Text, row.Past.Tone,
                now.Gauges[i].PastNow,
                Countdown(now.Gauges[i], options)))
            .ToList();
        // A rating of 5 shows 0 and a rating of 1 shows 100; for example, a rating of 3 shows 50,
        // and without a rating it shows 0.
        var percent = now.Rating is { } r0 ? (int)Math.Round(Math.Clamp((5 - r0) / 4 * 100, 0, 100)) : 0;
        // One decimal, or a dash before there is a rating.
        var shown = now.Shown is { } s ? s.ToString("0.0", Us) : "—";
        // The note tells whether the rating is live or still waiting for the aircraft to be
        // airborne.
        return new EfbComfort(
            shown, now.Words, now.Tone, percent,
            reasons, gauges,
            now.Rating is null ? "The passengers rate the ride once the aircraft is in the air." : "As the passengers would rate the flight if it ended now.",
            Alerts(now.Gauges, options), "");
    }

    /// <summary>One gauge's counter: nothing inside its limit, "noticed in 3 s" before the passengers notice, then "counting".</summary>
    public static string Countdown(ComfortGauge g, ComfortOptions o)
    {
        // A gauge within its limit, or one with no time past, shows nothing.
        if (!g.PastNow || g.SecondsPast is not { } past) return "";
        // Rounded up and at least 1; for example, a 10-second notice time with 7.4 seconds past
        // reads "noticed in 3 s".
        if (!g.Noticed) return $"noticed in {Math.Max(1, Math.Ceiling(o.MinSecondsNoticed - past)):0} s";
        // Once the passengers have noticed, the gauge counts against the ride.
        return "counting";
    }

    /// <summary>
    /// One alert per gauge past its limit, the ones about to be noticed first.
    /// </summary>
    public static IReadOnlyList<EfbAlert> Alerts(IReadOnlyList<ComfortGauge> gauges, ComfortOptions o) =>
        [.. gauges.Where(g => g.PastNow).OrderBy(g => g.SecondsPast is { } past && !g.Noticed ? o.MinSecondsNoticed - past : double.MaxValue)
            .Select(g => g.SecondsPast is not { } past ? new EfbAlert($"{g.Name} {g.Now}: past its limit, {g.Limit}", "Bad")
                : g.Noticed ? new EfbAlert($"{g.Name} {g.Now}: counting against the ride, {past:0} s so far", "Bad")
                : new EfbAlert($"{g.Name} {g.Now}: the passengers notice in {Math.Max(1, Math.Ceiling(o.MinSecondsNoticed - past)):0} s", "Warn"))];

    /// <summary>
    /// A reason's tone from its wording: the known good reasons read Good, all else Bad.
    /// </summary>
    static string ReasonTone(string reason) =>
        reason.Contains("low cabin", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("looked after them well", StringComparison.OrdinalIgnoreCase)
        || reason.Contains("told to expect the turbulence", StringComparison.OrdinalIgnoreCase)
            ? "Good" : "Bad";

    /// <summary>
    /// A reason with its numbers replaced, so a changing value doesn't make it read as new.
    /// </summary>
    public static string ReasonKind(string reason) => Regex.Replace(reason, @"[\d.,]+", "#");

    /// <summary>
    /// Only the first character is raised; the rest stays as it is.
    /// </summary>
    static string Capital(string s) => s.Length == 0 ? s : char.ToUpperInvariant(s[0]) + s[1..];

    // ------------------------------------------- weather

    /// <summary>
    /// The card's extra sections: the forecast at the given moment with the TAF rows it
    /// falls in, and the runway winds.
    /// </summary>
    public static EfbCardExtras Extras(Taf? taf, IReadOnlyList<TafRow> rows, Metar? metar,
        IReadOnlyList<RunwayEnd>? ends, EfbMoment? at, string label)
    {
        // The runway winds are computed first, since every return carries them.
        var winds = RunwayWinds(ends, metar);
        // Without a moment there is no forecast card, only the winds.
        if (at is null) return new(null, [], winds.Rows, winds.Note);
        var zulu = Z(at.Utc);
        // An estimated moment is marked as such.
        var time = label + ", " + zulu + (at.Flown ? "" : " (est.)");
        // No TAF, or one with no periods, gives a muted line.
        if (taf is null || taf.Periods.Count == 0)
            return new(new(time, zulu, "", "Muted", "No TAF for this airport."), [], winds.Rows, winds.Note);
        // Periods keep their index so they can be matched to the display rows.
        var periods = taf.Periods.Select((p, i) => (P: p, I: i))
            .Where(x => x.P.FromUtc <= at.Utc && at.Utc < x.P.ToUtc).ToList();
        // The moment falls outside every period: the text says whether it is before the first or
        // past the last.
        if (periods.Count == 0)
            return new(new(time, zulu, "", "Muted", at.Utc < taf.Periods.Min(p => p.FromUtc)
                ? "Before the TAF's first period." : "Past the TAF's last period."), [], winds.Rows, winds.Note);
        // With overlapping periods, the highest category wins.
        var category = periods.Max(x => x.P.Category);
        // The tag doubles as the tone, and is muted when the category is unknown.
        var tag = category == FlightCategory.Unknown ? "" : category.ToString().ToUpperInvariant();
        // the rows of the periods the moment falls in
        var at2 = string.Join("  ·  ", periods.Select(x =>
            rows.ElementAtOrDefault(x.I) is { } r ? (r.Title + (r.Category.Length > 0 ? " " + r.Category : "")).Trim() : ""));
        // The indexes let the weather frame flag the matching TAF rows.
        return new(
            new(time, zulu, tag, tag.Length > 0 ? tag : "Muted", at2),
            periods.Select(x => x.I).ToList(), winds.Rows, winds.Note);
    }

    /// <summary>
    /// The wind on each runway, hard runways where there are any, best headwind first; with
    /// no observation, calm or variable wind the rows go by length and the note says why.
    /// </summary>
    public static (IReadOnlyList<EfbRunwayWind> Rows, string Note) RunwayWinds(IReadOnlyList<RunwayEnd>? ends, Metar? m)
    {
        // No runways gives an empty list and a note.
        if (ends is null or { Count: 0 })
            return ([], "No runways on file for this airport.");
        // Only hard runways are listed wherever the airport has any.
        var usable = ends.Any(e => e.Hard) ? ends.Where(e => e.Hard).ToList() : ends.ToList();
        // With no observation, the six longest runways are listed without wind.
        if (m is null)
            return ((List<EfbRunwayWind>)[.. usable.OrderByDescending(e => e.LengthNm).Take(6)
                .Select(e => new EfbRunwayWind(e.Ident, Ft(e), "—", "—", ""))], "No current observation: no wind to read.");
        // No wind speed, or zero with no gust, counts as calm; the same longest-first list is
        // shown.
        if (m.WindKt is not { } kt || kt == 0 && m.GustKt is null or 0)
            return ((List<EfbRunwayWind>)[.. usable.OrderByDescending(e => e.LengthNm).Take(6)
                .Select(e => new EfbRunwayWind(e.Ident, Ft(e), "—", "—", ""))], "Calm: any runway.");
        // No wind direction: variable, with the speed in the note.
        if (m.WindDirection is not { } from)
            return ((List<EfbRunwayWind>)[.. usable.OrderByDescending(e => e.LengthNm).Take(6)
                .Select(e => new EfbRunwayWind(e.Ident, Ft(e), "—", "—", ""))], $"Variable at {kt} kt: no runway favoured.");
        var gust = m.GustKt;
        // The crosswind is speed times the sine of the angle; for example, wind from 270 at 10 kt
        // on a 240 heading gives 5 kt from the right.
        var rows = usable.Select(e => (End: e, Head: PatternRide.Headwind(e, from, kt), Cross: kt * Math.Sin((from - e.HeadingTrue) * Math.PI / 180)))
            .OrderByDescending(x => Math.Round(x.Head, 1)).ThenByDescending(x => x.End.LengthNm).Take(6)
            .Select(x =>
            {
                // The gust is resolved the same way as the steady wind.
                double? gustHead = gust is { } g ? PatternRide.Headwind(x.End, from, g) : null;
                double? gustCross = gust is { } g2 ? g2 * Math.Sin((from - x.End.HeadingTrue) * Math.PI / 180) : null;
                // Past half a knot of tailwind the row says tailwind; a gust is only added when it
                // is more than half a knot stronger.
                var head = x.Head < -0.5
                    ? $"{-x.Head:0} kt tailwind" + (gustHead is { } gt && -gt > -x.Head + 0.5 ? $", gusts {-gt:0}" : "")
                    : $"{Math.Max(0, x.Head):0} kt" + (gustHead is { } gh && gh > x.Head + 0.5 ? $", gusts {gh:0}" : "");
                // A crosswind under half a knot reads "none".
                var cross = Math.Abs(x.Cross) < 0.5 ? "none"
                    : $"{Math.Abs(x.Cross):0} kt from the {(x.Cross > 0 ? "right" : "left")}"
                        + (gustCross is { } gc && Math.Abs(gc) > Math.Abs(x.Cross) + 0.5 ? $", gusts {Math.Abs(gc):0}" : "");
                // A tailwind row is tinted Warn.
                return new EfbRunwayWind(x.End.Ident, Ft(x.End), head, cross, x.Head < -0.5 ? "Warn" : "");
            })
            .ToList();
        return (rows, "");
    }

    /// <summary>
    /// Runway lengths are held in nautical miles and shown in feet.
    /// </summary>
    static string Ft(RunwayEnd e) => $"{e.LengthNm * FeetPerNm:N0} ft";

    public static EfbWeather Weather(WeatherCard card, string name, string legKey, string read,
        IReadOnlyList<string> airports, int index, long seq, EfbCardExtras? extras = null)
    {
        // Without extras, the card has no forecast, no flagged rows and no runways.
        extras ??= EfbCardExtras.None;
        var cells = new List<EfbCell>
        {
            new("Ceiling", card.Ceiling, ""), new("Visibility", card.Visibility, ""),
            new("Wind", card.Wind, ""), new("Temperature", card.Temperature, ""),
            new("Altimeter", card.AltimeterInHg, card.AltimeterHpa),
        };
        // Each TAF row is flagged when the extras place the moment in it.
        var taf = (card.TafRows ?? []).Select((r, i) => new EfbTafRow(r.Title, r.When, r.Category, r.CategoryTone,
            r.Facts.Select(f => new EfbCell(f.Label, f.Value, "")).ToList(), extras.AtRows.Contains(i))).ToList();
        var frame = new EfbWeatherCard(card.Icao, card.Role, name, card.Category, card.CategoryTone, cells,
            card.Weather, card.Observed, card.Raw, card.TafIssued, card.Taf, taf, false,
            extras.Forecast, extras.Runways, extras.RunwaysNote);
        // Every try builds the full weather frame, so Fits measures exactly what will be sent.
        EfbWeather Make(EfbWeatherCard c) => new(2, seq, legKey, read, airports, index, c);
        var result = Make(frame);
        // An untrimmed frame that fits goes out as it is.
        if (Fits(result)) return result;
        // The first trim drops the raw TAF, marks the card as trimmed and keeps four runways.
        var cut = frame with { TafRaw = "", Trimmed = true, Runways = (List<EfbRunwayWind>?)[.. (frame.Runways ?? []).Take(4)] };
        result = Make(cut);
        // Then the TAF rows drop from the end until the frame fits or none are left.
        while (!Fits(result) && cut.TafRows.Count > 0)
        {
            cut = cut with { TafRows = cut.TafRows.Take(cut.TafRows.Count - 1).ToList() };
            result = Make(cut);
        }
        // The result may still be over the cap once the rows are gone.
        return result;
    }

    /// <summary>The weather frame with no card.</summary>
    public static EfbWeather NoWeather(long seq) =>
        new(2, seq, "", "", [], -1, null);

    // ------------------------------------------------------ jobs and operations

    /// <summary>
    /// One job on the board: its route, client, passengers, departure, pay, distance, and
    /// the accept and book questions or what blocks booking.
    /// </summary>
    public static EfbJob Job(BoardJob j, double maxWaitHours, DateTime nowUtc, EconomyOptions? economy = null,
        ReputationOptions? reputation = null, BookingOptions? bookings = null, AircraftType? jetType = null)
    {
        var trip = j.Job;
        var amount = BoardWords.AcceptAmount((trip, (CharterFit?)null));
        // Without economy options there is no reposition line.
        var reposition = economy is null ? "" : BoardWords.RepositionLine(trip, jetType, economy);
        string book, blocked;
        // The book question is only asked when both economy and booking options are given.
        if (economy is not null && bookings is not null)
        {
            // A non-null blocker explains why booking is not possible.
            var blocker = TripRules.BookBlocker(trip, nowUtc, bookings);
            if (blocker is null)
            {
                // With no blocker, the book question is worded with any clash and the reposition
                // line.
                book = BoardWords.BookQuestion(trip, amount, j.Clash, nowUtc, economy, reputation, reposition);
                blocked = "";
            }
            else
            {
                book = "";
                blocked = blocker;
            }
        }
        else
        {
            // Without the options, the card has neither a question nor a blocker.
            book = "";
            blocked = "";
        }
        // The departure window's start is shown in zulu, and an unknown distance is empty.
        return new EfbJob(
            trip.Id.ToString(),
            Itinerary.Route(trip, " → "),
            trip.ClientName,
            $"{trip.Pax} pax",
            trip.DepartureWindowStartUtc.ToString("ddd d MMM, HHmm", Us) + "Z",
            amount,
            j.AwayNm is { } away ? away.ToString("N0", Us) + " nm away" : "",
            j.Clash ?? "",
            BoardWords.AcceptQuestion(trip, amount, maxWaitHours, nowUtc, reposition),
            book,
            blocked,
            null);
    }

    /// <summary>
    /// Returns null without a company look.
    /// </summary>
    public static EfbLogo? Logo(CompanyLook? look) =>
        look is null ? null : new EfbLogo(CompanyLooks.PathOf(look.Mark), look.Initials, look.Primary, look.Secondary);

    /// <summary>
    /// The operations frame, trimmed to fit: messages down to three, then the board down
    /// to one job, then the bookings down to one.
    /// </summary>
    public static EfbOps Ops(long seq, EfbDispatch dispatch, IReadOnlyList<EfbJob> board, string boardNote,
        IReadOnlyList<EfbNotice> messages, IReadOnlyList<EfbBooking>? bookings = null, string bookingsNote = "",
        CompanyLook? look = null)
    {
        // Built untrimmed first, then cut in three stages.
        var ops = new EfbOps(2, seq, dispatch, board, boardNote, messages, bookings, bookingsNote, Logo(look));
        // Messages are kept down to three at the least.
        while (!Fits(ops) && ops.Messages.Count > 3)
            ops = ops with { Messages = ops.Messages.Take(ops.Messages.Count - 1).ToList() };
        // The board keeps at least one job.
        while (!Fits(ops) && ops.Board.Count > 1)
            ops = ops with { Board = ops.Board.Take(ops.Board.Count - 1).ToList() };
        // Bookings keep at least one; a null list is never touched.
        while (!Fits(ops) && ops.Bookings is { Count: > 1 } b)
            ops = ops with { Bookings = b.Take(b.Count - 1).ToList() };
        // The frame may still be over the cap.
        return ops;
    }

    /// <summary>Whether a frame's serialized bytes fit the 8000-byte cap.</summary>
    public static bool Fits<T>(T message) => EfbContract.Bytes(EfbContract.Serialize(message)) <= 8000;

    // ------------------------------------------------------ news

    /// <summary>
    /// The news lines that concern the trip: still current, and world-wide or at one of the
    /// airports or regions given; heaviest and newest first.
    /// </summary>
    public static IReadOnlyList<NewsLine> NewsNear(IEnumerable<NewsLine> feed, IReadOnlySet<string> airports,
        IReadOnlySet<string> regions, DateTime nowUtc, int most = NewsShown) =>
        [.. feed.Where(l => l.Scope != NewsScope.Company
                && (l.UntilUtc is null || l.UntilUtc > nowUtc)
                && (l.Scope == NewsScope.World
                    || l.Icao is { } icao && airports.Contains(icao)
                    || l.RegionId is { } region && regions.Contains(region)))
            .OrderByDescending(l => l.Weight).ThenByDescending(l => l.Id)
            .Take(most)];

    /// <summary>The news frame, dropping the last lines until it fits.</summary>
    public static EfbNews News(long seq, IReadOnlyList<NewsLine> lines, IReadOnlyDictionary<string, string> regionNames, string note)
    {
        // Region lines name their region, or the raw id without a name; airport lines show the
        // code; everything else reads "World".
        var news = new EfbNews(2, seq, [.. lines.Select(l => new EfbNewsLine(
            Z(DateTime.SpecifyKind(l.AtUtc, DateTimeKind.Utc)),
            l.Headline,
            l.Detail ?? "",
            string.IsNullOrWhiteSpace(l.Tone) ? "Info" : l.Tone,
            l.Scope switch
            {
                NewsScope.Region when l.RegionId is { } region => regionNames.GetValueOrDefault(region, region),
                NewsScope.Airport => l.Icao ?? "",
                _ => "World",
            },
            l.Why ?? ""))], note);
        // Lines drop from the end, and those are the lightest, as NewsNear ordered them.
        while (!Fits(news) && news.Lines.Count > 0)
            news = news with { Lines = [.. news.Lines.Take(news.Lines.Count - 1)] };
        return news;
    }

    /// <summary>
    /// Four-digit zulu, for example 0930Z; the value is not converted, so callers pass a UTC time.
    /// </summary>
    static string Z(DateTime utc) => utc.ToString("HHmm", Us) + "Z";

    static string Lb(double lb) => $"{lb:N0} lb";

    // ------------------------------------------------------ around you

    /// <summary>
    /// The next hour at both ends of the trip: the ramp movements, the closures and the FBO's
    /// line, trimmed to fit (closures first, then arrivals, then departures).
    /// </summary>
    public static EfbAround Around(AroundYou a, long seq)
    {
        // Shows the registration when there is one, else the type name.
        static EfbAroundMove Move(RampMovement m) => new(
            Z(DateTime.SpecifyKind(m.AtUtc, DateTimeKind.Utc)),
            m.Registration.Length > 0 ? m.Registration : m.TypeName,
            m.Owner,
            m.IsArrival ? "lands from " + m.OtherIcao : "leaves for " + m.OtherIcao);

        // An empty field says nothing is due in the next hour.
        static EfbAroundField Field(string icao, IReadOnlyList<RampMovement> moves) =>
            new(icao, [.. moves.Select(Move)], moves.Count == 0 ? "Nothing due in the next hour" : "");

        // An alternate's closure also names its distance from the destination; a closed field is
        // Bad, a limited one Warn.
        var closures = a.Closures.Select(c => new EfbAlert(
            c.Alternate ? $"{c.Icao}, {c.Nm:0} nm from {a.ToIcao}: {c.Headline}" : c.Headline,
            c.Closed ? "Bad" : "Warn")).ToList();
        var (fbo, fboTone) = FboLine(a);
        // A trip that starts and ends at one airport shows a single field.
        var around = new EfbAround(2, seq, "The next hour, read " + Z(DateTime.SpecifyKind(a.ReadUtc, DateTimeKind.Utc)),
            Field(a.FromIcao, a.Departure), a.ToIcao == a.FromIcao ? null : Field(a.ToIcao, a.Arrival),
            closures, fbo, fboTone, "", false);
        // Closures drop first, then arrivals, then departures, each from the end.
        while (!Fits(around) && around.Closures.Count > 0)
            around = around with { Closures = [.. around.Closures.Take(around.Closures.Count - 1)] };
        while (!Fits(around) && around.Arrival is { Moves: { Count: > 0 } arriving } arrival)
            around = around with { Arrival = arrival with { Moves = [.. arriving.Take(arriving.Count - 1)] } };
        while (!Fits(around) && around.Departure.Moves.Count > 0)
            around = around with
            {
                Departure = around.Departure with { Moves = [.. around.Departure.Moves.Take(around.Departure.Moves.Count - 1)] }
            };
        // The frame may still be over the cap.
        return around;
    }

    /// <summary>The FBO's line at the destination: arrivals ahead of yours and the slots left.</summary>
    public static (string Text, string Tone) FboLine(AroundYou a)
    {
        // No FBO gives an empty line and no tone.
        if (a.Fbo is not { } fbo) return ("", "");
        // Zero or fewer arrivals read "no arrivals".
        var before = fbo.ArrivalsBefore switch
        {
            <= 0 => "no arrivals before yours",
            1 => "1 arrival before yours",
            var n => $"{n} arrivals before yours",
        };
        // A held slot outranks a count of zero or less; an unknown count adds nothing.
        var (slots, tone) = fbo.SlotsLeft switch
        {
            null => ("", "Info"),
            _ when fbo.SlotHeld => (", your slot held", "Good"),
            <= 0 => (fbo.Crowd is { Length: > 0 } crowd ? ", full for " + crowd : ", full today", "Warn"),
            1 => (", 1 slot left", "Info"),
            var left => ($", {left} slots left", "Info"),
        };
        // For example, one arrival ahead and two slots left reads "name code: 1 arrival before
        // yours, 2 slots left".
        return ($"{fbo.Name} {a.ToIcao}: {before}{slots}", tone);
    }
}
