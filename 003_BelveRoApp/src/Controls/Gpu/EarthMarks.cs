/*
 * Draws pins and labels as one DrawingVisual per mark, pooled and reused across calls to Set. Set
 * matches the view's pins and labels to kept marks by look, id and nearest position, puts the kept
 * visuals in order and queues every mark whose picture is missing or out of date. Place projects
 * each drawn mark through a camera basis and writes only its offset and, for turning pins, its
 * rotation. Queued marks are drawn a budget at a time on CompositionTarget.Rendering until none
 * remain, and their blurred glows are cached by GlowKey and pruned by last use. Removing the
 * element from its parent clears all of this state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace BelveRo.App.Controls.Gpu;

/// <summary>
/// Draws the globe's PLACES - the airports, fixes and traffic that overlay the terrain, and
/// their labels.
///
/// Each place is a MARK: its picture is made once, rendered into a `DrawingVisual` kept as a
/// visual, and its place is recomputed with the earth's projection and the visual MOVED to
/// where it belongs.  Moving a visual child is a single property write, so a mark costs
/// nothing until it moves.
/// </summary>
internal sealed class EarthMarks : FrameworkElement
{
    /// <summary>
    /// At most 48 pictures per frame, and drawing stops once 4 ms have passed; because the time
    /// check waits for one draw, every frame drawing anything draws at least one.
    /// </summary>
    private const int DrawsPerFrame = 48;
    private const double DrawMsPerFrame = 4;
    /// <summary>
    /// Blur radius of a glow; GlowRoom is the margin added around the bloom so the blur is not
    /// clipped, and also the off-screen margin that still counts as seen.
    /// </summary>
    private const double GlowRadius = 10;
    private const double GlowRoom = 12;
    /// <summary>
    /// Glow widths and heights are rounded to steps of this many DIPs so that nearly equal pins
    /// share one bitmap.
    /// </summary>
    private const double GlowStep = 4;
    private const double Rad = Math.PI / 180;

    /// <summary>
    /// Holds only the stacked marks, in the order of _items, which is the order they are drawn in.
    /// </summary>
    private readonly VisualCollection _marks;

    public EarthMarks()
    {
        _marks = new VisualCollection(this);
        IsHitTestVisible = false;
    }

    /// <summary>
    /// These two overrides expose _marks to WPF as this element's children, which is how the marks
    /// get rendered at all.
    /// </summary>
    protected override int VisualChildrenCount => _marks.Count;

    protected override Visual GetVisualChild(int index) => _marks[index];

    /// <summary>
    /// True when the marks are already set for `view` with this night and emphasis: the same
    /// pins and labels, and a heading, bank and tilt within the tolerance the marks are drawn
    /// at.  Lets a controller skip asking for marks it already has.
    /// </summary>
    public bool IsSetFor(EarthView view, bool night, bool strong = false) =>
        night == _night && strong == _strong &&
        Math.Abs(EarthView.Turned(view.Heading - _heading)) < 5 &&
        Math.Abs(view.Bank - _bank) < 5 &&
        Math.Abs(view.Tilt - _tilt) < 0.05 &&
        (ReferenceEquals(_pins, view.Pins) || _pins.SequenceEqual(view.Pins)) &&
        (ReferenceEquals(_labels, view.Labels) || _labels.SequenceEqual(view.Labels));

    /// <summary>
    /// Current marks, pins first and then labels; replaced as a whole by each Set.
    /// </summary>
    private List<Item> _items = [];
    /// <summary>
    /// Marks waiting for a picture; DrawSome nulls entries as it draws them and then compacts the
    /// list.
    /// </summary>
    private readonly List<Item> _pending = [];

    // What a mark's picture depends on: two marks with the same look draw the same picture.
    private readonly record struct Look(bool IsLabel, EarthPinKind Kind, string? Code, string? Name, string? Line, double Heading);

    /// <summary>The drawn heading's step, in degrees.</summary>
    private const double NamedStep = 5;

    /// <summary>
    /// Each cached glow with the room size it was blurred for and a stamp from _glowUses, whose
    /// order decides which spares are dropped.
    /// </summary>
    private readonly Dictionary<GlowKey, (BitmapSource Image, Size Size, long Used)> _glows = [];
    private long _glowUses;
    private const int SpareGlows = 32;

    private double _dpi = 1;
    private bool _night;
    private bool _strong;
    /// <summary>
    /// Size pictures are drawn at; Draw falls back to a fixed size when either side is under 1.
    /// </summary>
    private Size _drawSize;
    private IReadOnlyList<EarthPin> _pins = [];
    private IReadOnlyList<EarthLabel> _labels = [];
    /// <summary>
    /// The last view and size, replayed by OnRendering so pending marks keep being drawn.
    /// </summary>
    private EarthView? _lastView;
    private Size _lastSize;
    /// <summary>
    /// Tracks the Rendering subscription so the handler is attached at most once.
    /// </summary>
    private bool _drawingOn;
    /// <summary>
    /// Kept only so IsSetFor can compare the next view against them.
    /// </summary>
    private double _heading;
    private double _bank;
    private double _tilt;

    /// <summary>0 until the first <see cref="Set"/> has run.</summary>
    public int Count => _items.Count;
    /// <summary>How many mark pictures have been drawn.</summary>
    public int Made { get; private set; }
    public int Waiting => _pending.Count;
    /// <summary>How many glows have been blurred.</summary>
    public int GlowsBlurred { get; private set; }
    public int GlowsKept => _glows.Count;

    /// <summary>
    /// When detached, every mark, glow and queue is dropped so a later Set starts from nothing, and
    /// the static Rendering event stops holding and calling this element.
    /// </summary>
    protected override void OnVisualParentChanged(DependencyObject oldParent)
    {
        base.OnVisualParentChanged(oldParent);
        if (VisualParent is not null) return;
        _marks.Clear();
        _items = [];
        _pins = [];
        _labels = [];
        _lastView = null;
        _pending.Clear();
        _glows.Clear();
        if (!_drawingOn) return;
        _drawingOn = false;
        CompositionTarget.Rendering -= OnRendering;
    }

    /// <summary>
    /// Sets the earth to be seen through `view`, at `size`, the night it stands for, by `dpi` (the
    /// display's dots per DIP), whether the chrono's numbers are `strong` (wider outline in a
    /// stronger colour).
    /// Each drawn mark is kept while its place, its face and its style hold, and is moved to where
    /// it belongs; what is not drawn yet waits for budget steps, closest to the sight first.
    /// </summary>
    public void Set(EarthView view, Size size, bool night, double dpi, bool strong = false)
    {
        // A change of night, emphasis or dpi restyles every picture; dpi is compared with a
        // tolerance so a recomputed equal value such as 1.25 does not force a redraw.
        var deeper = night != _night || strong != _strong || Math.Abs(dpi - _dpi) > 0.000001;
        _night = night; _strong = strong; _dpi = dpi; _drawSize = size;
        _pins = view.Pins;
        _labels = view.Labels;
        _heading = view.Heading;
        _bank = view.Bank;
        _tilt = view.Tilt;
        // Used only for the screen headings in LookOf.
        var cam = new Earth.Camera(view, size);

        // The pool of kept marks, by look and id, by look alone, and by id alone.
        var byLookAndId = new Dictionary<(Look, string?), List<Item>>();
        var byLook = new Dictionary<Look, List<Item>>();
        var byId = new Dictionary<(bool IsLabel, string Id), List<Item>>();
        // An item can sit in up to three pools, so the Taken flag is what stops Nearest from
        // handing it out twice.
        foreach (var item in _items)
        {
            item.Taken = false;
            Pool(byLookAndId, (item.Look, item.Id), item);
            Pool(byLook, item.Look, item);
            if (item.Id is { } id) Pool(byId, (item.Look.IsLabel, id), item);
        }

        // Pins are added before labels, so labels stack above pins.
        var next = new List<Item>(view.Pins.Count + view.Labels.Count);
        foreach (var pin in view.Pins)
            if (!LeaveTrafficToCard || !OnCard(pin))
                next.Add(Take(LookOf(pin, cam), pin.Id, pin.At, byLookAndId, byLook, byId, pin: pin));
        // Labels use Pick as their id, so they can be matched to their old marks by it.
        foreach (var label in view.Labels)
            next.Add(Take(LookOf(label), label.Pick, label.At, byLookAndId, byLook, byId, label: label));

        // A mark no longer taken leaves the tree.
        foreach (var item in _items)
            if (!item.Taken && item.Stacked) { _marks.Remove(item.Visual); item.Stacked = false; }
        // The untaken visuals were removed just above, so Stack sees only marks that are still
        // kept.
        _items = next;
        Stack();

        // The marks to draw: new ones, and the ones whose picture changed.  A change of night,
        // emphasis or dpi restyles every drawn one.
        _pending.Clear();
        foreach (var item in _items)
        {
            if (deeper && item.Drawn) item.Stale = true;
            if (!item.Drawn || item.Stale)
                _pending.Add(item);
        }

        // Places at once, which also draws the first budget of the queue.
        Place(view, size);
    }

    /// <summary>Puts the stacked visuals in the order of the marks.</summary>
    private void Stack()
    {
        // Counts stacked marks only, since _marks holds exactly those. For example, with children
        // [B, A] and items A, B: slot 0 holds B, so A is moved to 0, giving [A, B], and slot 1
        // then already matches.
        var slot = 0;
        foreach (var item in _items)
        {
            if (!item.Stacked) continue;
            if (!ReferenceEquals(_marks[slot], item.Visual))
            {
                _marks.Remove(item.Visual);
                _marks.Insert(slot, item.Visual);
            }
            slot++;
        }
    }

    private static void Pool<TKey>(Dictionary<TKey, List<Item>> pool, TKey key, Item item)
    {
        if (!pool.TryGetValue(key, out var bucket)) pool[key] = bucket = [];
        bucket.Add(item);
    }

    /// <summary>
    /// Prefers a kept mark with the same look and id, then any with the same look, since its
    /// picture is identical; failing both, it takes one with the same id and a different look,
    /// which is given the new look and marked stale; otherwise it makes a new mark. Each tier picks
    /// the candidate nearest to `at`.
    /// </summary>
    private static Item Take(Look look, string? id, GeoPoint at,
        Dictionary<(Look, string?), List<Item>> byLookAndId,
        Dictionary<Look, List<Item>> byLook,
        Dictionary<(bool IsLabel, string Id), List<Item>> byId,
        EarthPin? pin = null, EarthLabel? label = null)
    {
        var reused = Nearest(byLookAndId.GetValueOrDefault((look, id)), at) ??
                     Nearest(byLook.GetValueOrDefault(look), at);
        if (reused is null && id is not null &&
            Nearest(byId.GetValueOrDefault((look.IsLabel, id)), at) is { } sameId)
        {
            reused = sameId;
            reused.Look = look;
            if (reused.Drawn) reused.Stale = true;
        }
        reused ??= new Item(look);
        reused.Taken = true;
        reused.Id = id;
        reused.Pin = pin;
        reused.Label = label;
        // The unit vector is recomputed only for new or moved marks; for example latitude 0 and
        // longitude 90 give (0, 1, 0).
        if (!reused.Drawn || reused.At != at)
        {
            reused.At = at;
            reused.X = Math.Cos(at.Lat * Rad) * Math.Cos(at.Lon * Rad);
            reused.Y = Math.Cos(at.Lat * Rad) * Math.Sin(at.Lon * Rad);
            reused.Z = Math.Sin(at.Lat * Rad);
        }

        // A turning pin gets a tip point 0.05 degrees along its heading, with the longitude step
        // divided by cos(lat), floored at 0.05 near the poles. At latitude 60 with heading 90 the
        // tip lies 0.1 degrees east; Move projects it to find the screen angle.
        if (pin is not null && Turns(pin))
        {
            var heading = pin.Heading * Rad;
            var step = 0.05;
            var cos = Math.Cos(at.Lat * Rad);
            var tip = new GeoPoint(at.Lat + step * Math.Cos(heading),
                at.Lon + step * Math.Sin(heading) / Math.Max(0.05, cos));
            reused.Ax = Math.Cos(tip.Lat * Rad) * Math.Cos(tip.Lon * Rad);
            reused.Ay = Math.Cos(tip.Lat * Rad) * Math.Sin(tip.Lon * Rad);
            reused.Az = Math.Sin(tip.Lat * Rad);
            reused.Aircraft = true;
        }
        else if (reused.Aircraft)
        {
            reused.Aircraft = false;
            reused.Turn = 0;
            if (reused.Drawn) reused.Visual.Transform = null;
        }

        return reused;
    }

    /// <summary>
    /// The untaken mark in `pool` nearest `at`, by squared distance between unit vectors.
    /// </summary>
    private static Item? Nearest(List<Item>? pool, GeoPoint at)
    {
        // Squared chord length orders points the same way as the angle between them; on a tie the
        // first candidate wins, and the result is null when every candidate is taken.
        if (pool is null) return null;
        var ax = Math.Cos(at.Lat * Rad) * Math.Cos(at.Lon * Rad);
        var ay = Math.Cos(at.Lat * Rad) * Math.Sin(at.Lon * Rad);
        var az = Math.Sin(at.Lat * Rad);
        Item? best = null;
        var distance = double.MaxValue;
        foreach (var item in pool)
        {
            if (item.Taken) continue;
            var d = (item.X - ax) * (item.X - ax) + (item.Y - ay) * (item.Y - ay) +
                    (item.Z - az) * (item.Z - az);
            if (d < distance) { distance = d; best = item; }
        }

        return best;
    }

    internal static bool Turns(EarthPin pin) => pin.Kind is EarthPinKind.Airport or EarthPinKind.Aircraft
        or EarthPinKind.TrafficCoupled && string.IsNullOrEmpty(pin.Label);

    /// <summary>A point the card turns about - Earth.OnCard holds the same rule.</summary>
    internal static bool OnCard(EarthPin pin) =>
        Turns(pin) && pin.Kind is not EarthPinKind.TrafficYours;

    /// <summary>
    /// True when the traffic the card draws is left out of the marks, so the same point is not
    /// drawn twice.
    /// </summary>
    public bool LeaveTrafficToCard { get; init; }

    /// <summary>
    /// Pins that turn share one unturned picture, since Move rotates them. The other listed kinds
    /// bake in their screen heading rounded to 5 degrees: 47.3 gives 45. Crossing a step changes
    /// the look, so Take marks the picture stale. An empty label becomes null, so "" and null share
    /// a look.
    /// </summary>
    private static Look LookOf(EarthPin pin, Earth.Camera cam)
    {
        // A pin with a heading that does not turn with the view is drawn at its screen
        // heading, rounded to the named step; pins that turn are drawn unturned.
        var heading = pin.Kind is EarthPinKind.Airport or EarthPinKind.Aircraft or EarthPinKind.TrafficCoupled
                          or EarthPinKind.Ownship
                      && !Turns(pin)
            ? Math.Round((cam.ScreenHeading(pin.At, pin.Heading) ?? pin.Heading) / NamedStep) * NamedStep
            : 0;
        return new(false, pin.Kind, string.IsNullOrEmpty(pin.Label) ? null : pin.Label, null, null, heading);
    }

    /// <summary>
    /// A label's look is its text alone; the kind is always Main and the heading 0.
    /// </summary>
    private static Look LookOf(EarthLabel label) => new(true, EarthPinKind.Main, label.Code, label.Name, label.Line, 0);

    /// <summary>
    /// Turns a mark about its own dot, writing the kept transform rather than a new one
    /// whenever the visual still holds it.
    /// </summary>
    private static void Spin(Item item)
    {
        // A new transform is made only when the visual no longer holds the kept one, as after Draw
        // or Take replaced it; otherwise the kept transform is changed in place. The centre is
        // DrawnAt because the dot sits there in the picture.
        if (item.Spin is null || !ReferenceEquals(item.Visual.Transform, item.Spin))
        {
            item.Spin = new RotateTransform();
            item.Visual.Transform = item.Spin;
        }

        item.Spin.Angle = item.Turn;
        item.Spin.CenterX = item.DrawnAt.X;
        item.Spin.CenterY = item.DrawnAt.Y;
    }

    private static Transform? Turned(double heading, Point about)
    {
        // A zero turn gives no transform; any other is frozen, as it is never changed afterwards.
        if (heading == 0) return null;
        var spin = new RotateTransform(heading, about.X, about.Y);
        spin.Freeze();
        return spin;
    }

    /// <summary>Places the drawn earth through `view`, at `size` - re-run whenever the view or the size changes.</summary>
    public void Place(EarthView view, Size size) => Place(view, size, new(view, size));

    /// <summary>
    /// Places the marks through `camera`: draws a budget of pending marks, moves every drawn
    /// one, and keeps drawing on later frames while marks are still pending.
    /// </summary>
    public void Place(EarthView view, Size size, Earth.Camera camera)
    {
        _lastView = view;
        _lastSize = size;
        // The camera axes are copied into a flat Basis that is passed by reference to every
        // projection.
        var (c, f, r, u, focal, px, py, _) = camera.Axes;
        var basis = new Basis(c.X, c.Y, c.Z, f.X, f.Y, f.Z, r.X, r.Y, r.Z, u.X, u.Y, u.Z, focal, px, py);

        // Drawing comes before moving so that marks drawn now are placed in this same call.
        if (_pending.Count > 0) DrawSome(in basis, size);
        foreach (var item in _items)
            if (item.Drawn) Move(item, in basis);

        if (_pending.Count > 0 && !_drawingOn)
        {
            _drawingOn = true;
            CompositionTarget.Rendering += OnRendering;
        }
    }

    /// <summary>The screen point of the unit vector (x, y, z), or null when it is behind the planet or the camera.</summary>
    private static Point? AtPoint(double x, double y, double z, in Basis b)
    {
        var dx = x - b.Cx;
        var dy = y - b.Cy;
        var dz = z - b.Cz;
        // A surface point faces the camera only when (p − c)·p < 0; written as a negated test,
        // this also rejects NaN. Then a depth along forward that is 0 or less means behind the
        // camera.
        if (!(dx * x + dy * y + dz * z < 0)) return null;

        var toward = dx * b.Fx + dy * b.Fy + dz * b.Fz;
        if (toward <= 0) return null;

        // Perspective divide by depth; screen y grows downward, hence the minus. A point straight
        // ahead maps to (Px, Py).
        return new Point(b.Px + b.F * (dx * b.Rx + dy * b.Ry + dz * b.Rz) / toward,
                         b.Py - b.F * (dx * b.Ux + dy * b.Uy + dz * b.Uz) / toward);
    }

    /// <summary>The screen point of the mark's dot.</summary>
    private static Point? At(Item item, in Basis camera)
    {
        // The same projection as AtPoint, applied to the mark's kept vector.
        var dx = item.X - camera.Cx;
        var dy = item.Y - camera.Cy;
        var dz = item.Z - camera.Cz;
        if (!(dx * item.X + dy * item.Y + dz * item.Z < 0)) return null;

        var toward = dx * camera.Fx + dy * camera.Fy + dz * camera.Fz;
        if (toward <= 0) return null;

        return new Point(camera.Px + camera.F * (dx * camera.Rx + dy * camera.Ry + dz * camera.Rz) / toward,
                         camera.Py - camera.F * (dx * camera.Ux + dy * camera.Uy + dz * camera.Uz) / toward);
    }

    /// <summary>Places the drawn mark where it goes - one transform write when its aircraft turns.</summary>
    private static void Move(Item item, in Basis camera)
    {
        // A mark behind the planet or camera stays in the tree and is only hidden.
        if (At(item, camera) is not { } value) { Show(item, false); return; }

        if (item.Aircraft && AtPoint(item.Ax, item.Ay, item.Az, camera) is { } tip && (tip - value).Length > 1e-9)
        {
            // Angle from screen up, clockwise, because screen y points down: a tip straight to the
            // right of the dot gives atan2(1, 0) = 90 degrees.
            var degrees = Math.Atan2(tip.X - value.X, -(tip.Y - value.Y)) / Rad;
            // Turns of half a degree or less are not redrawn.
            if (Math.Abs(EarthView.Turned(degrees - item.Turn)) > 0.5)
            {
                item.Turn = degrees;
                if (item.Drawn) Spin(item);
            }
        }

        // The picture has its dot at DrawnAt, so the offset is the screen point minus DrawnAt;
        // after a redraw the NaN offset never compares equal, so it is always written.
        var moved = new Vector(value.X - item.DrawnAt.X, value.Y - item.DrawnAt.Y);
        if (moved != item.Offset)
        {
            item.Offset = moved;
            item.Visual.Offset = moved;
        }

        Show(item, true);
    }

    private static void Show(Item item, bool shown)
    {
        // Opacity is used instead of removal so the stacking order holds; it is written only on a
        // change.
        if (item.Shown == shown) return;
        item.Shown = shown;
        item.Visual.Opacity = shown ? 1 : 0;
    }

    /// <summary>
    /// Draws pending marks into their visuals: first those on screen, then the rest, until
    /// the per-frame count or time budget is spent.  What is left waits for the next frame.
    /// </summary>
    private void DrawSome(in Basis camera, Size size)
    {
        // Entries are nulled rather than removed so indices stay valid across both passes. For
        // example, with 100 pending and 30 on screen, pass 0 draws 30, pass 1 draws 18 more, and
        // 52 wait.
        var started = Stopwatch.GetTimestamp();
        var drawn = 0;

        // Seen marks first, then the rest - so the per-frame budget, when it runs out, has
        // spent itself on what is on screen rather than on the far side.
        for (var pass = 0; pass < 2 && drawn < DrawsPerFrame; pass++)
        {
            for (var i = 0; i < _pending.Count && drawn < DrawsPerFrame; i++)
            {
                if (drawn > 0 && Stopwatch.GetElapsedTime(started).TotalMilliseconds > DrawMsPerFrame)
                { pass = 2; break; }
                var item = _pending[i];
                if (item is null) continue;
                // On the first pass, a mark off screen or behind the planet waits.
                if (pass == 0 && (At(item, camera) is not { } place ||
                    !(place.X > -GlowRoom && place.Y > -GlowRoom &&
                      place.X < size.Width + GlowRoom && place.Y < size.Height + GlowRoom)))
                    continue;
                Draw(item);
                _pending[i] = null!;
                drawn++;
            }
        }

        _pending.RemoveAll(static item => item is null);

        // Glows are pruned once the queue is empty, or earlier when more than 256 are cached.
        if (_pending.Count == 0 || _glows.Count > 256) KeepLiveGlows();
        if (drawn == 0) return;

        // Newly drawn marks join the tree in the marks' order.
        var slot = 0;
        foreach (var item in _items)
        {
            if (!item.Drawn) continue;
            if (!item.Stacked)
            {
                _marks.Insert(slot, item.Visual);
                item.Stacked = true;
            }
            slot++;
        }
    }

    /// <summary>Keeps pending marks appearing while the earth is on screen.</summary>
    private void OnRendering(object? sender, EventArgs e)
    {
        // Stops drawing when nothing waits, no view has been placed, or the element has left the
        // tree.
        if (_pending.Count == 0 || _lastView is null || VisualTreeHelper.GetParent(this) is null)
        { _drawingOn = false; CompositionTarget.Rendering -= OnRendering; return; }
        Place(_lastView, _lastSize);
    }

    private void Draw(Item item)
    {
        // A mark is drawn with the view centred on its own place, so its picture is not cut off.
        var usable = _drawSize.Width >= 1 && _drawSize.Height >= 1 ? _drawSize : new Size(1536, 960);
        // The pin is drawn with the look's heading, so its picture is exactly what the look
        // promises.
        var centre = EarthView.Around(item.At, 0.5, 0.5, 1, 0);
        var cam = new Earth.Camera(centre, usable);
        item.DrawnAt = cam.At(item.At) ?? new(usable.Width / 2, usable.Height / 2);
        var bloom = new DrawingGroup();
        var drawing = new DrawingGroup();
        using (var dc = drawing.Open())
            if (item.Label is { } label)
                Earth.Labels(dc, bloom, cam, [ label ], _night, _dpi, _strong);
            else if (item.Pin is { } pin)
                Earth.Pins(dc, bloom, cam, [ pin with { Heading = item.Look.Heading } ], _night, true, _strong);
        if (drawing.CanFreeze) drawing.Freeze();
        item.Glow = null;
        using (var dc = item.Visual.RenderOpen())
        {
            if (bloom.Children.Count > 0 && bloom.Bounds is { IsEmpty: false } bed)
            {
                // Room is the bloom's bounds relative to the dot, inflated by 12 on each side.
                var room = bed; room.Offset(-item.DrawnAt.X, -item.DrawnAt.Y); room.Inflate(GlowRoom, GlowRoom);
                // A label's glow is keyed by its text; a pin's by its kind and its room,
                // rounded so that nearly equal rooms share one glow.
                var key = item.Label is { } mark
                ? new GlowKey(true, EarthPinKind.Main, mark.Code, mark.Name, mark.Line, 0, 0, 0, 0, _night, _dpi, _strong)
                : new GlowKey(false, item.Look.Kind, null, null, null, (long)Math.Round(room.X * 2),
                (long)Math.Round(room.Y * 2), (long)Math.Round(room.Width / GlowStep), (long)Math.Round(room.Height / GlowStep), _night, _dpi, _strong);
                var (glow, glowsz) = Glow(key, bloom, item.DrawnAt, room);
                // The cached bitmap is stretched to this mark's room plus whatever its whole-pixel
                // size adds over the room it was blurred for; each side is at least 1.
                dc.DrawImage(glow, new Rect(item.DrawnAt.X + room.X, item.DrawnAt.Y + room.Y,
                    Math.Max(1, room.Width + glow.Width - glowsz.Width), Math.Max(1, room.Height + glow.Height - glowsz.Height)));
                // Recorded so KeepLiveGlows knows this glow is in use.
                item.Glow = key;
            }

            dc.DrawDrawing(drawing);
        }

        // Turning pins get the mutable rotation Move keeps updating; others get a frozen one, or
        // none.
        if (item.Aircraft) Spin(item);
        else item.Visual.Transform = Turned(item.Turn, item.DrawnAt);
        item.Drawn = true;
        item.Stale = false;
        // The new picture has not been placed yet: force the next move to write its offset.
        item.Offset = new(double.NaN, double.NaN);
        Made++;
    }

    /// <summary>
    /// The blurred glow for `key`, kept and reused while it is in use; a new one is the bloom
    /// rendered through a Gaussian blur into a bitmap the size of `room`.
    /// </summary>
    private (BitmapSource Image, Size Size) Glow(GlowKey key, DrawingGroup bloom, Point place, Rect room)
    {
        // A cache hit only refreshes its use stamp.
        if (_glows.TryGetValue(key, out var glow))
        { _glows[key] = glow with { Used = ++_glowUses }; return (glow.Image, glow.Size); }
        var backdrop = new DrawingVisual();
        backdrop.Effect = new BlurEffect { Radius = GlowRadius, KernelType = KernelType.Gaussian };
        using (var dc = backdrop.RenderOpen())
        { dc.PushTransform(new TranslateTransform(-(place.X + room.X), -(place.Y + room.Y))); dc.DrawDrawing(bloom); }
        // Pixel size is the room times dpi, rounded up; with 96·dpi as the bitmap's dpi its DIP
        // size roughly equals the room, so 40×20 at 1.5 makes 60×30 pixels.
        var width = Math.Max(1, (int)Math.Ceiling(room.Width * _dpi));
        var height = Math.Max(1, (int)Math.Ceiling(room.Height * _dpi));
        var image = new RenderTargetBitmap(width, height, 96 * _dpi, 96 * _dpi, PixelFormats.Pbgra32);
        // Frozen so one bitmap can be drawn by many visuals.
        image.Render(backdrop); image.Freeze();
        GlowsBlurred++;
        _glows[key] = new(image, room.Size, ++_glowUses);
        return (image, room.Size);
    }

    /// <summary>
    /// Drops the glows no drawn mark uses any more, keeping the most recently used spares.
    /// </summary>
    private void KeepLiveGlows()
    {
        var live = new HashSet<GlowKey>();
        foreach (var item in _items)
            if (item.Drawn && item.Glow is { } glow) live.Add(glow);
        // Nothing is dropped while unused glows number 32 or fewer. With 300 glows of which 200
        // are live, the 32 most recently used unused ones stay and 68 go.
        if (_glows.Count <= live.Count + SpareGlows) return;
        foreach (var key in _glows.Where(glow => !live.Contains(glow.Key))
                     .OrderByDescending(glow => glow.Value.Used).Skip(SpareGlows).Select(glow => glow.Key).ToList())
            _glows.Remove(key);
    }

    /// <summary>The drawn angle of a pin mark by its id, or null when there is none.</summary>
    internal double? AircraftAngle(string id) => _items.FirstOrDefault(i => i.Id == id && i.Pin is not null && !i.Look.IsLabel) is
        { } item ? (item.Aircraft ? item.Turn : item.Look.Heading) : null;

    /// <summary>The place of a mark by its id, or null when there is none.</summary>
    internal GeoPoint? MarkAt(string id) => _items.FirstOrDefault(i => i.Id == id) is { } item ? item.At : null;

    /// <summary>A drawn mark kept across refreshes: its look, its selection id, its place, its picture and its state.</summary>
    private sealed class Item(Look look)
    {
        public Look Look = look;
        public string? Id;
        /// <summary>Its underlying pin, when it is not a label.</summary>
        public EarthPin? Pin;
        /// <summary>Its underlying label, when it is one.</summary>
        public EarthLabel? Label;
        public GeoPoint At;
        /// <summary>The mark's own dot's unit vector - no trig on the move.</summary>
        public double X, Y, Z;
        /// <summary>The mark's current turn, in degrees.</summary>
        public double Turn;
        public bool Aircraft;
        /// <summary>
        /// Unit vector of the heading tip, projected by Move to find the screen angle.
        /// </summary>
        public double Ax, Ay, Az;
        public RotateTransform? Spin;
        public readonly DrawingVisual Visual = new();
        /// <summary>
        /// Where the dot falls in the picture; offsets and rotations are measured from it.
        /// </summary>
        public Point DrawnAt;
        /// <summary>
        /// Taken lasts through one Set; Stacked means the visual is in _marks; Stale means drawn
        /// but out of date.
        /// </summary>
        public bool Drawn, Stale, Shown = true, Taken, Stacked;
        /// <summary>
        /// NaN until the first move, so the first offset is always written.
        /// </summary>
        public Vector Offset = new(double.NaN, double.NaN);
        /// <summary>The glow the drawn picture stands on, if any.</summary>
        public GlowKey? Glow;
    }

    /// <summary>What a glow bitmap depends on.</summary>
    private readonly record struct GlowKey(bool IsLabel, EarthPinKind Kind, string? Code, string? Name, string? Line,
        long Left, long Top, long Width, long Height, bool Night, double Dpi, bool Strong);

    /// <summary>
    /// The camera's position, forward, right and up vectors, focal length and screen centre.
    /// </summary>
    private readonly record struct Basis(double Cx, double Cy, double Cz,
        double Fx, double Fy, double Fz, double Rx, double Ry, double Rz, double Ux, double Uy, double Uz,
        double F, double Px, double Py);
}
