/*
 * Places a perspective camera above a globe of radius 1 and converts between geographic positions
 * and screen pixels. The constructor builds an eye frame of forward, right and up vectors. It can
 * lean up toward a tangent direction at the subject for tilt, spins everything about the subject
 * axis for heading, then rolls for bank. Projection and horizon clamping read that frame, and
 * Unproject and UnderOrNearest cast rays back through it onto the sphere. All fields are readonly,
 * so any change of view or size needs a new Camera.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace BelveRo.App.Controls;

public static partial class Earth {

    internal readonly record struct BorderLine( GeoPoint[] Points, bool Disputed );

    internal readonly record struct City( GeoPoint At, double Zoom, string Name );

    internal sealed record CityMark( GeoPoint At, Drawing Mark, Rect Box );

    /// <summary>
    /// Immutable vector; ToArray feeds Basis for callers that take arrays.
    /// </summary>
    internal readonly struct V3 {
        public readonly double X;
        public readonly double Y;
        public readonly double Z;

        public V3( double x, double y, double z ) {
            X = x;
            Y = y;
            Z = z;
        }

        public double[] ToArray() => [X, Y, Z];
    }

    public sealed partial class Camera {
        readonly V3 _c;
        readonly V3 _fwd;
        readonly V3 _right;
        readonly V3 _up;
        readonly V3 _nadir;
        /// <summary>
        /// Focal length in pixels, with _px and _py as the pixel where the forward axis lands.
        /// </summary>
        readonly double _f;
        readonly double _px;
        readonly double _py;
        /// <summary>
        /// Angular radius of the visible cap around the nadir; Altitude 1 gives acos(0.5), which is
        /// 60 degrees.
        /// </summary>
        readonly double _rho;

        /// <summary>
        /// Pixel distance used by OnOrBeforeOrFar to cap projections and to stand in for points it
        /// cannot project.
        /// </summary>
        internal const double Far = 100000;

        public Size Size { get; }

        public Camera( EarthView v, Size size, Vector offset = default ) {
            Size = size;
            var eye = Mul( Vec( v.Camera ), 1 + v.Altitude );
            var target = Vec( v.Target );
            var sky = Norm( Vec( v.Camera ) );
            V3? lean = null;
            if ( v.Tilt > 0 ) {
                double lat = v.Subject.Lat * Rad, lon = v.Subject.Lon * Rad;
                var north = new V3( -Math.Sin( lat ) * Math.Cos( lon ), -Math.Sin( lat ) * Math.Sin( lon ), Math.Cos( lat ) );
                var east = new V3( -Math.Sin( lon ), Math.Cos( lon ), 0 );
                // Tangent direction weighted 11.8 north to 6 west, about 27 degrees west of north.
                lean = Norm( Sub( Mul( north, 11.8 ), Mul( east, 6 ) ) );
            }
            // Eye, target, sky and lean turn together by the negative heading about the subject
            // axis, so the frame stays consistent.
            if ( v.Heading != 0 ) {
                var axis = Vec( v.Subject );
                double cos = Math.Cos( -v.Heading * Rad ), sin = Math.Sin( -v.Heading * Rad );
                eye = Spin( eye, axis, cos, sin );
                target = Spin( target, axis, cos, sin );
                sky = Spin( sky, axis, cos, sin );
                if ( lean is { } turned ) lean = Spin( turned, axis, cos, sin );
            }
            _c = eye;
            _fwd = Norm( Sub( target, _c ) );
            // Tilt blends linearly: 0 keeps sky, 1 uses lean alone; lean exists only when Tilt >
            // 0.
            var upward = lean is { } tilt ? Norm( Add( Mul( sky, 1 - v.Tilt ), Mul( tilt, v.Tilt ) ) ) : sky;
            var right = Norm( Cross( _fwd, upward ) );
            // Rebuilt as right × fwd so the three axes are orthogonal even when upward was not
            // perpendicular to fwd.
            var up = Cross( right, _fwd );
            if ( v.Bank != 0 ) {
                double cos = Math.Cos( v.Bank * Rad ), sin = Math.Sin( v.Bank * Rad );
                // banked is taken from the old right before up is overwritten; assigning right
                // first would corrupt up.
                var banked = Add( Mul( right, cos ), Mul( up, -sin ) );
                up = Add( Mul( up, cos ), Mul( right, sin ) );
                right = banked;
            }
            _right = right;
            _up = up;
            // Vertical field of view is 2·atan(0.5/1.71875), about 32.4 degrees.
            _f = 1.71875 * size.Height;
            _px = offset.X + size.Width * v.AtX;
            _py = offset.Y + size.Height * v.AtY;
            _nadir = Norm( _c );
            _rho = Math.Acos( 1 / ( 1 + v.Altitude ) );
        }

        /// <summary>
        /// Rodrigues' rotation, which expects k of unit length.
        /// </summary>
        static V3 Spin( V3 v, V3 k, double cos, double sin )
            => Add( Add( Mul( v, cos ), Mul( Cross( k, v ), sin ) ), Mul( k, Dot( k, v ) * ( 1 - cos ) ) );

        /// <summary>
        /// Steps 0.05 degrees along the heading, with the longitude step widened by 1/cos(lat) but
        /// at most 20 times. It returns the screen angle clockwise from screen-up in degrees, so
        /// moving right on screen gives 90. It returns null when either point is hidden or both
        /// land on the same pixel.
        /// </summary>
        public double? ScreenHeading( GeoPoint at, double headingDeg ) {
            if ( At( at ) is not { } here ) return null;
            double h = headingDeg * Rad, lat = at.Lat * Rad;
            var ahead = new GeoPoint( at.Lat + 0.05 * Math.Cos( h )
                , at.Lon + 0.05 * Math.Sin( h ) / Math.Max( 0.05, Math.Cos( lat ) ) );
            if ( At( ahead ) is not { } there || ( there - here ).Length < 1e-9 ) return null;
            return Math.Atan2( there.X - here.X, -( there.Y - here.Y ) ) / Rad;
        }

        public Point? Project( double[] p ) => Project( new V3( p[0], p[1], p[2] ) );

        /// <summary>
        /// Pinhole projection; points at or behind the eye plane give null, and Y flips because
        /// pixel rows grow downward.
        /// </summary>
        internal Point? Project( V3 p ) {
            var d = Sub( p, _c );
            var depth = Dot( d, _fwd );
            if ( depth <= 0 ) return null;
            return new Point( _px + _f * Dot( d, _right ) / depth, _py - _f * Dot( d, _up ) / depth );
        }

        public bool Visible( double[] p ) => Visible( new V3( p[0], p[1], p[2] ) );

        /// <summary>
        /// A point on the sphere faces the eye when the eye lies on the outward side of its surface
        /// normal.
        /// </summary>
        internal bool Visible( V3 p ) => Dot( Sub( p, _c ), p ) < 0;

        internal V3 Nadir => _nadir;

        internal double Rho => _rho;

        internal (double[], double[], double[], double[], double, double, double, double) Basis
            => (_c.ToArray(), _fwd.ToArray(), _right.ToArray(), _up.ToArray(), _f, _px, _py, _rho);

        internal (V3, V3, V3, V3, double, double, double, double) Axes
            => (_c, _fwd, _right, _up, _f, _px, _py, _rho);

        /// <summary>
        /// The near ray hit is preferred; on a miss, t = max(0, -b) is the closest approach,
        /// normalised onto the sphere, so a unit vector is always returned.
        /// </summary>
        internal V3 UnderOrNearest( Point s ) {
            var ray = Norm( Add( Add( Mul( _fwd, _f ), Mul( _right, s.X - _px ) ), Mul( _up, _py - s.Y ) ) );
            double b = Dot( _c, ray ), disc = b * b - ( Dot( _c, _c ) - 1 );
            var t = disc >= 0 && -b - Math.Sqrt( disc ) > 0 ? -b - Math.Sqrt( disc ) : Math.Max( 0, -b );
            return Norm( Add( _c, Mul( ray, t ) ) );
        }

        public GeoPoint? Unproject( Point s ) {
            var ray = Norm( Add( Add( Mul( _fwd, _f ), Mul( _right, s.X - _px ) ), Mul( _up, _py - s.Y ) ) );
            double b = Dot( _c, ray ), disc = b * b - ( Dot( _c, _c ) - 1 );
            if ( disc < 0 ) return null;
            var t = -b - Math.Sqrt( disc );
            if ( t <= 0 ) return null;
            var hit = Add( _c, Mul( ray, t ) );
            // Clamp keeps rounding above 1 from making Asin return NaN.
            return new GeoPoint( Math.Asin( Math.Clamp( hit.Z, -1, 1 ) ) / Rad, Math.Atan2( hit.Y, hit.X ) / Rad );
        }

        public Point? At( GeoPoint g ) {
            var v = Vec( g );
            return Visible( v ) ? Project( v ) : null;
        }

        /// <summary>
        /// Scale falls with depth along fwd and is capped at 1.8; with height 960, _f is 1650 and
        /// depth 0.21 gives exactly 1.
        /// </summary>
        public double Nearness( GeoPoint g )
            => Math.Min( 1.8, 0.21 / Math.Max( 1e-6, Dot( Sub( Vec( g ), _c ), _fwd ) ) * _f / 1650 );

        public Point? OnOrBefore( GeoPoint g ) {
            var v = Vec( g );
            // Beyond the horizon, the point is moved along its bearing from the nadir to
            // 0.9995·rho, just inside the rim; only the exact antipode has no bearing and returns
            // null.
            if ( Math.Acos( Math.Min( 1, Dot( v, _nadir ) ) ) > _rho ) {
                var side = Sub( v, Mul( _nadir, Dot( v, _nadir ) ) );
                var len = Math.Sqrt( Dot( side, side ) );
                if ( len < 1e-9 ) return null;
                var edge = _rho * 0.9995;
                v = Add( Mul( _nadir, Math.Cos( edge ) ), Mul( side, Math.Sin( edge ) / len ) );
            }
            return Project( v );
        }

        internal Point OnOrBeforeOrFar( GeoPoint g ) => OnOrBeforeOrFar( Vec( g ) );

        /// <summary>
        /// Never returns null. A degenerate bearing keeps the point, and a point behind the eye or
        /// over Far pixels out is pushed Far pixels along its (x, y) direction; x=3, y=4 gives an
        /// offset of (60000, 80000).
        /// </summary>
        internal Point OnOrBeforeOrFar( V3 v ) {
            if ( Math.Acos( Math.Min( 1, Dot( v, _nadir ) ) ) > _rho ) {
                var side = Sub( v, Mul( _nadir, Dot( v, _nadir ) ) );
                var len = Math.Sqrt( Dot( side, side ) );
                if ( len >= 1e-9 ) {
                    var edge = _rho * 0.9995;
                    v = Add( Mul( _nadir, Math.Cos( edge ) ), Mul( side, Math.Sin( edge ) / len ) );
                }
            }
            var d = Sub( v, _c );
            double x = Dot( d, _right ), y = -Dot( d, _up ), z = Dot( d, _fwd );
            if ( z > 0 ) {
                var s = new Vector( _f * x / z, _f * y / z );
                if ( s.Length <= Far ) return new Point( _px + s.X, _py + s.Y );
            }
            var r = Math.Sqrt( x * x + y * y );
            return r < 1e-12 ? new Point( _px, _py + Far ) : new Point( _px + x / r * Far, _py + y / r * Far );
        }

        public List<Point> Horizon() => Outline().Item1;

        /// <summary>
        /// Even-odd ray cast: each edge crossing p's row to its right toggles the result, and the Y
        /// test guarantees the division is nonzero.
        /// </summary>
        static bool Inside( List<Point> ring, Point p ) {
            var inside = false;
            for ( int i = 0, j = ring.Count - 1; i < ring.Count; j = i++ ) {
                if ( ring[i].Y > p.Y != ring[j].Y > p.Y
                    && p.X < ( ring[j].X - ring[i].X ) * ( p.Y - ring[i].Y ) / ( ring[j].Y - ring[i].Y ) + ring[i].X )
                    inside = !inside;
            }
            return inside;
        }

        /// <summary>
        /// Capacity n+1 for n segments; the overload fills the list.
        /// </summary>
        public List<Point> Arc( GeoPoint a, GeoPoint b, int n = 80, double lift = 0 ) {
            var line = new List<Point>( n + 1 );
            Arc( line, a, b, n, lift );
            return line;
        }
    }
}
