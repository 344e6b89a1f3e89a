/*
 * Piece ties one glass-marked Border to overlay visuals on two shared canvases: a blurred crop of
 * a baked image on the blurs canvas and, for kinds other than Chrome, a shadow box on the shadows
 * canvas. Its constructor swaps the border's background for a tint-and-sheen drawing. Place
 * measures the border in the frame's coordinates, maps that rectangle onto the baked image, and
 * sizes and clips the overlays. Slide re-aims the crop from the last placed bounds. Dispose
 * removes the overlays and gives the border a solid background.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using System.Windows.Threading;
using BelveRo.App.Controls.Gpu;
using Animation = System.Windows.Media.Animation;

namespace BelveRo.App.Controls;

public sealed partial class GlassFrame : FrameworkElement
{
    private sealed partial class Piece
    {
        public Piece(Border border, FrameworkElement frame, Canvas shadows, Canvas blurs)
        {
            _border = border;
            _kind = Glass.GetKind(border);

            // Lead and Chrome get their own tint keys, and every other kind, None included, uses
            // the panel brush.
            string tintKey = _kind switch
            {
                GlassKind.Lead => "GlassLeadBrush",
                GlassKind.Chrome => "GlassChromeBrush",
                _ => "GlassPanelBrush",
            };
            // If a resource is missing, the brush falls back to transparent, so the panel shows
            // only the blur.
            Brush tint = frame.TryFindResource(tintKey) as Brush ?? Brushes.Transparent;
            Brush shine = frame.TryFindResource("GlassShineBrush") as Brush ?? Brushes.Transparent;

            var drawing = new DrawingGroup();
            drawing.Children.Add(new GeometryDrawing(tint, null, _tintRect));
            if (_kind != GlassKind.Chrome)
                drawing.Children.Add(new GeometryDrawing(shine, null, _shine));

            // Absolute units and no stretch map the drawing one to one onto the border's pixels,
            // because Place sets Viewbox and Viewport to the border's local rectangle.
            _border.Background = new DrawingBrush(drawing)
            {
                Stretch = Stretch.None,
                AlignmentX = AlignmentX.Left,
                AlignmentY = AlignmentY.Top,
                ViewboxUnits = BrushMappingMode.Absolute,
                ViewportUnits = BrushMappingMode.Absolute,
            };

            RenderOptions.SetBitmapScalingMode(_blur, BitmapScalingMode.Linear);
            _blurRect = new Rectangle { Fill = _blur, Tag = PieceTag };
            _blurBox.Children.Add(_blurRect);

            if (_kind != GlassKind.Chrome)
            {
                // When the resources are absent, the shadow defaults to black at alpha 64 with a
                // blur radius of 34.
                Color shadowColor = frame.TryFindResource("Glass.Shadow") is Color color
                    ? color
                    : Color.FromArgb(64, 0, 0, 0);
                double shadowBlur = frame.TryFindResource("Glass.ShadowBlur") is double blur
                    ? blur
                    : 34d;

                // BitmapCache at scale 1 renders the blurred shadow into a cached bitmap instead
                // of reapplying the effect on every frame.
                _shadowBox = new Canvas
                {
                    IsHitTestVisible = false,
                    CacheMode = new BitmapCache { RenderAtScale = 1d },
                };
                _shadow = new Rectangle
                {
                    Tag = PieceTag,
                    Fill = new SolidColorBrush(shadowColor),
                    Effect = new BlurEffect { Radius = shadowBlur, KernelType = KernelType.Gaussian },
                };
                _shadowBox.Children.Add(_shadow);

                // The glow exists only for Lead panels, and only when AccentColor resolves to a
                // Color; it keeps the accent hue at alpha 38.
                if (_kind == GlassKind.Lead && frame.TryFindResource("AccentColor") is Color accent)
                {
                    _glow = new Rectangle
                    {
                        Tag = PieceTag,
                        Fill = new SolidColorBrush(Color.FromArgb(38, accent.R, accent.G, accent.B)),
                        Effect = new BlurEffect { Radius = 80d, KernelType = KernelType.Gaussian },
                    };
                    // Inserting at index 0 draws the glow beneath the shadow.
                    _shadowBox.Children.Insert(0, _glow);
                }

                shadows.Children.Add(_shadowBox);
            }

            blurs.Children.Add(_blurBox);
        }

        public void Source(ImageSource source)
        {
            _source = source;
            _blur.ImageSource = source;
        }

        public Rect Viewbox => _blur.Viewbox;

        /// <summary>
        /// Returns null while the blur is hidden or before any successful placement; otherwise it
        /// returns the blur rectangle's canvas bounds.
        /// </summary>
        public Rect? Drawn =>
            _blurBox.Visibility != Visibility.Visible || _at.IsEmpty
                ? null
                : new Rect(Canvas.GetLeft(_blurRect), Canvas.GetTop(_blurRect), _blurRect.Width, _blurRect.Height);

        public void Slide(ImageSource baked, Size bakedFor, Vector shift)
        {
            // Slide reuses the last placed _at, so it does nothing until Place has set non-empty
            // bounds.
            if (_at.IsEmpty || _blurBox.Visibility != Visibility.Visible)
                return;
            if (_source == baked && shift == _shift && bakedFor == _bakedFor)
                return;

            (_shift, _bakedFor) = (shift, bakedFor);
            Source(baked);
            // The crop is given as fractions of the baked size: with _at.X 200, shift.X 50 and a
            // width of 1000, X is 0.15, and a panel width of 300 gives 0.3.
            _blur.Viewbox = new Rect(
                (_at.X - shift.X) / bakedFor.Width,
                (_at.Y - shift.Y) / bakedFor.Height,
                _at.Width / bakedFor.Width,
                _at.Height / bakedFor.Height);
        }

        public bool PlacedOnce { get; private set; }

        public void Place(GlassFrame frame, ImageSource baked, Size bakedFor, Vector shift, bool force)
        {
            // This is set even when the panel turns out hidden and the method returns early.
            PlacedOnce = true;
            Size size = _border.RenderSize;
            bool shown = size.Width > 0d && size.Height > 0d
                && _border.Visibility == Visibility.Visible
                && Shown(_border, frame);

            if (_shadowBox != null)
                _shadowBox.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            _blurBox.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
            // A hidden panel keeps its old _at, so Drawn and Slide tell it apart only by the
            // collapsed blur box.
            if (!shown)
                return;

            Rect at;
            try
            {
                // TransformToAncestor throws when the border is not under frame, and then the
                // previous placement stays.
                at = _border.TransformToAncestor(frame).TransformBounds(new Rect(size));
            }
            catch (InvalidOperationException)
            {
                return;
            }

            // The force argument skips this unchanged check so the overlays are rewritten anyway.
            if (!force && at == _at && _source == baked && shift == _shift && bakedFor == _bakedFor)
                return;

            (_at, _shift, _bakedFor) = (at, shift, bakedFor);
            Source(baked);
            _blur.Viewbox = new Rect(
                (at.X - shift.X) / bakedFor.Width,
                (at.Y - shift.Y) / bakedFor.Height,
                at.Width / bakedFor.Width,
                at.Height / bakedFor.Height);

            // Only the top-left corner radius is read, and it is applied to every corner of the
            // overlays.
            double radius = _border.CornerRadius.TopLeft;
            (_blurRect.Width, _blurRect.Height, _blurRect.RadiusX, _blurRect.RadiusY) = (at.Width, at.Height, radius, radius);
            Canvas.SetLeft(_blurRect, at.X);
            Canvas.SetTop(_blurRect, at.Y);

            var local = new Rect(size);
            _tintRect.Rect = local;
            // The sheen is a line one pixel high across the top edge.
            _shine.Rect = new Rect(0d, 0d, size.Width, 1d);
            if (_border.Background is DrawingBrush tile)
                (tile.Viewbox, tile.Viewport) = (local, local);

            Rect view = Viewport(_border, frame);
            if (view != _view)
            {
                _view = view;
                // The blur clip is rebuilt only when the clipping bounds change; an empty view
                // removes the clip.
                _blurBox.Clip = view.IsEmpty ? null : new RectangleGeometry(view);
            }

            if (_shadowBox != null)
            {
                Canvas.SetLeft(_shadowBox, at.X);
                Canvas.SetTop(_shadowBox, at.Y);
                // The shadow box is positioned at at, so its clip is shifted into local
                // coordinates: a view at X 0 with the panel at X 40 gives a clip at X -40.
                _shadowBox.Clip = view.IsEmpty
                    ? null
                    : new RectangleGeometry(new Rect(view.X - at.X, view.Y - at.Y, view.Width, view.Height));
            }

            if (_shadowBox == null || _shadow == null)
                return;

            // The shadow drops down by the depth, 14 by default, while the glow stays level with
            // the panel.
            double depth = frame.TryFindResource("Glass.ShadowDepth") is double d ? d : 14d;
            // OfType filters out a null _glow.
            foreach (Rectangle rect in new[] { _shadow, _glow }.OfType<Rectangle>())
            {
                (rect.Width, rect.Height, rect.RadiusX, rect.RadiusY) = (at.Width, at.Height, radius, radius);
                Canvas.SetLeft(rect, 0d);
                Canvas.SetTop(rect, rect == _shadow ? depth : 0d);
            }
        }

        /// <summary>
        /// Returns false if any element from the panel up to the frame is not Visible, or if the
        /// parent chain ends without reaching the frame.
        /// </summary>
        private static bool Shown(DependencyObject panel, Visual frame)
        {
            for (DependencyObject node = panel; node != null; node = VisualTreeHelper.GetParent(node))
            {
                if (node == frame)
                    return true;
                if (node is UIElement element && element.Visibility != Visibility.Visible)
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Finds the nearest ancestor below the frame that is a scroller or clips to its bounds,
        /// and returns its bounds in frame coordinates. Rect.Empty means there is no clip,
        /// including when the transform fails.
        /// </summary>
        private static Rect Viewport(DependencyObject panel, Visual frame)
        {
            for (DependencyObject node = VisualTreeHelper.GetParent(panel);
                 node != null && node != frame;
                 node = VisualTreeHelper.GetParent(node))
            {
                bool scroller = node is ScrollContentPresenter || node is ScrollViewer;
                if (!scroller && !(node is FrameworkElement { ClipToBounds: true }))
                    continue;

                var clipper = (FrameworkElement)node;
                try
                {
                    return clipper.TransformToAncestor(frame).TransformBounds(new Rect(clipper.RenderSize));
                }
                catch (InvalidOperationException)
                {
                    return Rect.Empty;
                }
            }
            return Rect.Empty;
        }

        public void Dispose(Canvas shadows, Canvas blurs)
        {
            if (_shadowBox != null)
                shadows.Children.Remove(_shadowBox);
            blurs.Children.Remove(_blurBox);

            // The kind is read again here rather than taken from _kind, so a border whose kind is
            // now None loses its local background, while other kinds get a solid brush by resource
            // reference.
            GlassKind kind = Glass.GetKind(_border);
            if (kind == GlassKind.None)
            {
                _border.ClearValue(Border.BackgroundProperty);
                return;
            }
            _border.SetResourceReference(
                Border.BackgroundProperty,
                kind == GlassKind.Chrome ? "GlassChromeSolidBrush" : "GlassSolidBrush");
        }
    }

    /// <summary>
    /// Explicit values fix the members' numbers at 0 to 2.
    /// </summary>
    private enum PaintFor
    {
        Page = 0,
        Turn = 1,
        Again = 2,
    }
}
