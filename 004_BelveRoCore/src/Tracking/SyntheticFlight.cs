/*
 * Builds a second-by-second recorded flight from a plan, without any simulator. FromOfp turns a
 * dispatched OFP into that plan. Generate walks a Path along the route, and its local Emit closure
 * adds each sample from the running sample s and the fuel total. Phase changes such as brake,
 * flaps or engine state are written into s between loops, so every later sample carries them.
 * EndingAt moves a finished flight in time, and SimSessionJoin gives the shift for a continuing
 * session's flight numbers, e.g. sameFlightAs 7 with first number 1 gives +6, and recordedLast 4
 * with first 1 gives +4.
 */
namespace BelveRo.Core.Tracking;

using BelveRo.Core.Dispatch;

/// <summary>Numbering for a session that continues an existing recording.</summary>
public static class SimSessionJoin
{
    /// <summary>
    ///     The shift to add to a session's flight numbers, whose first is <paramref name="firstNumber"/>.
    ///     With <paramref name="sameFlightAs"/> the first flight takes that number; otherwise, with
    ///     <paramref name="recordedLast"/>, it follows just after it; with neither there is no shift.
    /// </summary>
    public static int Shift(int? sameFlightAs, int? recordedLast, int firstNumber) =>
        sameFlightAs.HasValue ? sameFlightAs.Value - firstNumber
        : recordedLast.HasValue ? recordedLast.Value + 1 - firstNumber
        : 0;
}

/// <summary>What a synthetic flight flies. See SyntheticFlight.</summary>
public sealed record SyntheticFlightPlan(
    /// <summary>Lat/Lon points from the origin to the destination.</summary>
    IReadOnlyList<(double Lat, double Lon)> Route,
    double OriginElevationFt,
    double DestinationElevationFt,
    double CruiseAltitudeFt,
    double CruiseTasKt,
    double BlockFuelLb,
    double ZeroFuelWeightLb,
    double BurnLbPerHour,
    string AircraftTitle,
    string AtcModel,
    double TouchdownFpm = -180,
    double TurbulenceG = 0,
    /// <summary>Seeds the turbulence, so the same plan gives the same flight.</summary>
    int Seed = 0,
    /// <summary>Flap handle positions (0–1, a fraction of the handle's travel), not degrees.</summary>
    double TakeoffFlaps = 0.25,
    double LandingFlaps = 1.0,
    /// <summary>Begin with the engines off and start them at the gate before taxiing.</summary>
    bool ColdStart = false)
{
    /// <summary>A plan from a dispatched OFP: the origin, the navlog's fixes other than airports, the
    /// destination, and the OFP's altitude, TAS, fuel, weight and burn, with defaults where it has none.</summary>
    public static SyntheticFlightPlan FromOfp(
        OfpDetails ofp,
        (double Lat, double Lon) origin,
        (double Lat, double Lon) destination,
        double originElevationFt,
        double destinationElevationFt,
        string aircraftTitle,
        string atcModel,
        double touchdownFpm = -180)
    {
        // Only navlog fixes whose type is not "apt" sit between the origin and destination, so
        // airports in the navlog are not flown twice.
        var route = new List<(double, double)> { origin };
        route.AddRange(ofp.Navlog.Where(f => f.Type != "apt").Select(f => (f.Lat, f.Lon)));
        route.Add(destination);

        // Each missing or non-positive OFP value falls back to a fixed default: 430 kt here, then
        // 10000 lb block, 35000 ft cruise, 30000 lb ZFW and 1800 lb/h burn.
        var cruiseTas = ofp.CruiseTasKt is > 0 ? ofp.CruiseTasKt.Value : 430;
        var block = (ofp.PlannedTakeoffFuelLb ?? 0) + (ofp.TaxiFuelLb ?? 0);
        // Burn per hour is enroute burn over enroute hours, e.g. 5400 lb over 180 min gives 1800
        // lb/h.
        var burn = ofp.EnrouteBurnLb is > 0 and > 0 && ofp.EnrouteMinutes is > 0
            ? ofp.EnrouteBurnLb.Value / (ofp.EnrouteMinutes.Value / 60.0)
            : 1800.0;

        return new SyntheticFlightPlan(
            route,
            originElevationFt, destinationElevationFt,
            CruiseAltitudeFt: ofp.InitialAltitudeFt is > 0 ? ofp.InitialAltitudeFt.Value : 35000,
            cruiseTas,
            BlockFuelLb: block > 0 ? block : 10000,
            ZeroFuelWeightLb: ofp.ZeroFuelWeightLb ?? 30000,
            BurnLbPerHour: burn,
            aircraftTitle, atcModel, touchdownFpm);
    }
}

/// <summary>
/// A flight recorded without a sim, one sample a second: taxi out, take off, climb along the route at the plan's
/// altitude and TAS, cruise, descend to a touchdown at the destination, roll out, taxi in and shut down. Fuel and
/// weight fall at the plan's burn.
/// </summary>
public static class SyntheticFlight
{
    /// <summary>
    /// Climb gains 600 ft per nm flown after takeoff and descent keeps 320 ft per nm of remaining
    /// distance, so 35000 ft above the field takes about 58 nm to climb and about 109 nm to lose.
    /// </summary>
    private const double ClimbFtPerNm = 600;
    private const double DescentFtPerNm = 320;
    private const double TouchdownShortNm = 1;
    /// <summary>
    /// RotateKt is both the takeoff roll's target and the lowest speed the approach cap slows to.
    /// </summary>
    private const double RotateKt = 140;
    private const double TaxiKt = 12;
    private const double GroundBurnLbPerHour = 300;

    public static IReadOnlyList<SimSample> Generate(SyntheticFlightPlan plan, DateTime startUtc, double startSimSeconds = 36000)
    {
        // Path also throws when the points collapse to one place after near-duplicates are
        // dropped.
        if (plan.Route.Count < 2) throw new ArgumentException("A route needs an origin and a destination.", nameof(plan));

        var path = new Path(plan.Route);
        var samples = new List<SimSample>();
        // The closure Emit updates fuel and s on each call, so the phases below must run in order
        // and must not reuse stale copies.
        var fuel = plan.BlockFuelLb;  // departure fuel

        SimSample s = new()
        {
            WallUtc = startUtc,
            SimTimeSeconds = startSimSeconds,
            Latitude = plan.Route[0].Lat, Longitude = plan.Route[0].Lon,
            AltitudeFt = plan.OriginElevationFt, OnGround = true, ParkingBrakeSet = true,
            EngineRunning = !plan.ColdStart, GForce = 1, FuelLb = fuel,
            TotalWeightLb = plan.ZeroFuelWeightLb + fuel,
            AircraftTitle = plan.AircraftTitle, AtcModel = plan.AtcModel,
            GearDown = true, HeadingTrueDeg = path.Course,
        };
        // A fixed seed makes the same plan give the same turbulence values.
        var chop = new Random(plan.Seed);  // turbulence

        // The value is spread evenly within ±1.73 × TurbulenceG, which gives it a standard
        // deviation of about TurbulenceG.
        double Turbulence() => plan.TurbulenceG > 0 ? (chop.NextDouble() * 2 - 1) * plan.TurbulenceG * 1.73 : 0;

        void Emit(double gsKt, bool onGround, double altitudeFt, double fieldFt, Func<SimSample, SimSample>? extra = null)
        {
            // Every sample is one second, so groundspeed/3600 is the nm moved. Taxiing therefore
            // also moves the aircraft along the route, e.g. 180 s at 12 kt is 0.6 nm.
            var (lat, lon) = path.Advance(gsKt / 3600.0);
            // Engines off burn nothing. Otherwise a second costs ground or airborne burn/3600,
            // e.g. 0.5 lb at 1800 lb/h, and fuel never drops below zero.
            fuel = Math.Max(0, fuel - (s.EngineRunning
                ? (onGround
                    ? GroundBurnLbPerHour
                    : plan.BurnLbPerHour) / 3600.0
                : 0));
            SimSample next = s with
            {
                WallUtc = s.WallUtc.AddSeconds(1),
                SimTimeSeconds = s.SimTimeSeconds + 1,
                Latitude = lat, Longitude = lon, HeadingTrueDeg = path.Course,
                OnGround = onGround, GroundSpeedKt = gsKt, TrueAirspeedKt = gsKt,
                IndicatedAirspeedKt = Math.Round(gsKt / (1 + altitudeFt / 1000.0 * 0.02)),
                VerticalSpeedFpm = onGround ? 0 : (altitudeFt - s.AltitudeFt) * 60,
                AltitudeFt = altitudeFt, AltitudeAglFt = Math.Max(0, altitudeFt - fieldFt),
                FuelLb = fuel, TotalWeightLb = plan.ZeroFuelWeightLb + fuel,
                GearDown = onGround || altitudeFt - fieldFt < 2000,
                TouchdownNormalVelocityFps = 0,
                GForce = onGround ? 1 : 1 + Turbulence(),
                LateralG = onGround ? 0 : Turbulence() * 0.5,
            };
            // The extra step runs after the base fields are set, so its values win over them.
            s = extra?.Invoke(next) ?? next;
            samples.Add(s);
        }

        if (plan.ColdStart)
        {
            for (var i = 0; i < 60; i++) Emit(0, true, plan.OriginElevationFt, plan.OriginElevationFt);  // engines off at the gate
            // The change is made after the engines-off loop, so those 60 samples burn no fuel.
            s = s with { EngineRunning = true };
        }
        for (var i = 0; i < 60; i++) Emit(0, true, plan.OriginElevationFt, plan.OriginElevationFt);  // parked, brake set

        s = s with { ParkingBrakeSet = false, FlapsHandle = plan.TakeoffFlaps };
        // The flaps and brake release set on s just above carry into every taxi sample.
        for (var i = 0; i < 180; i++) Emit(TaxiKt, true, plan.OriginElevationFt, plan.OriginElevationFt);  // push back and taxi out (~3 min)
        var speed = TaxiKt;
        // The takeoff roll gains 4 kt a second, so from 12 kt it takes 32 samples to reach 140.
        while (speed < RotateKt)
        {
            speed = Math.Min(RotateKt, speed + 4);
            Emit(speed, true, plan.OriginElevationFt, plan.OriginElevationFt);
        }

        // climb, cruise and descend, never lower than 1500 ft above the higher field
        var cruiseAlt = Math.Max(plan.CruiseAltitudeFt, Math.Max(plan.OriginElevationFt, plan.DestinationElevationFt) + 1500);
        // The climb is measured from the distance already covered on the ground, so taxi and the
        // takeoff roll don't count toward altitude.
        var takeoffLine = path.Flown;
        while (true)
        {
            // The airborne loop stops 1 nm short of the route's end, so touchdown lands near the
            // destination rather than past it.
            var remaining = path.Remaining - TouchdownShortNm;
            if (remaining <= 0) break;
            // The 35 ft puts the first airborne sample just above the field.
            var climb = plan.OriginElevationFt + (path.Flown - takeoffLine) * ClimbFtPerNm + 35;
            var descend = plan.DestinationElevationFt + remaining * DescentFtPerNm;
            // The lowest of the climb line, the descent line and cruise gives the altitude profile
            // as a single expression.
            var altitudeFt = Math.Min(cruiseAlt, Math.Min(climb, descend));
            // The field used for AGL, flaps and gear is whichever end is closer by distance flown
            // versus distance remaining.
            var nearOrigin = path.Flown - takeoffLine < remaining;
            var fieldFt = nearOrigin ? plan.OriginElevationFt : plan.DestinationElevationFt;
            var cap = altitudeFt < 10000 ? Math.Min(250, plan.CruiseTasKt) : plan.CruiseTasKt;
            // Within 30 nm the cap falls linearly to 140 kt at 5 nm, e.g. at 17 nm with a 430 kt
            // TAS it is 140 + 110 × 12/25 ≈ 193 kt.
            if (remaining < 30) cap = Math.Min(cap, RotateKt + (Math.Min(250, plan.CruiseTasKt) - RotateKt) * Math.Max(0, remaining - 5) / 25);
            // Slew toward the cap rather than step to it.
            speed = speed < cap ? Math.Min(cap, speed + 2) : Math.Max(cap, speed - 2);
            // Takeoff flaps stay set below 1000 ft AGL near the origin, and landing flaps are set
            // below 2000 ft AGL near the destination.
            var flaps = nearOrigin
                ? altitudeFt - fieldFt < 1000 ? plan.TakeoffFlaps : 0d
                : altitudeFt - fieldFt < 2000 ? plan.LandingFlaps : 0d;
            Emit(speed, false, altitudeFt, fieldFt, x => x with { FlapsHandle = flaps });
        }

        // touchdown at the plan's descent rate
        var fpm = -Math.Abs(plan.TouchdownFpm);
        // A -180 fpm touchdown gives 3 ft/s normal velocity and 1.18 g.
        var g = 1 + Math.Abs(fpm) / 1000.0;
        Emit(speed, true, plan.DestinationElevationFt, plan.DestinationElevationFt, x => x with
        {
            VerticalSpeedFpm = fpm, TouchdownNormalVelocityFps = -fpm / 60.0, GForce = g,
        });
        // roll out to 20 kt
        while (speed > 20)
        {
            // The rollout loses 3 kt a second, e.g. about 40 samples from 140 kt.
            speed = Math.Max(20, speed - 3);
            Emit(speed, true, plan.DestinationElevationFt, plan.DestinationElevationFt);
        }
        // Flaps are retracted once, on s, so every taxi-in sample carries zero.
        s = s with { FlapsHandle = 0 };
        for (var i = 0; i < 90; i++) Emit(TaxiKt, true, plan.DestinationElevationFt, plan.DestinationElevationFt);  // taxi in
        for (var i = 0; i < 5; i++) Emit(0, true, plan.DestinationElevationFt, plan.DestinationElevationFt,
            // stop, brake set
            x => x with { ParkingBrakeSet = true });
        // The last five samples keep the brake set and burn nothing, which marks shutdown.
        s = s with { EngineRunning = false };
        for (var i = 0; i < 5; i++) Emit(0, true, plan.DestinationElevationFt, plan.DestinationElevationFt,
            x => x with { ParkingBrakeSet = true });

        return samples;
    }

    /// <summary>This flight shifted in time so it ends at <paramref name="endUtc"/>.</summary>
    public static IReadOnlyList<SimSample> EndingAt(IReadOnlyList<SimSample> samples, DateTime endUtc)
    {
        if (samples.Count == 0) return samples;
        // Every sample moves by the same amount, e.g. if the last sample is 90 min before endUtc,
        // all of them move 90 min later.
        var shift = endUtc - samples[^1].WallUtc;
        return samples.Select(x => x with { WallUtc = x.WallUtc + shift }).ToList();
    }

    /// <summary>
    /// The route, walked along by distance.
    /// </summary>
    private sealed class Path
    {
        /// <summary>
        /// The kept route points, with near-duplicates within 0.01 nm removed.
        /// </summary>
        private readonly IReadOnlyList<(double Lat, double Lon)> _points;
        private readonly double _total;
        /// <summary>
        /// _segment and _at are where the walk currently is, so each Advance call continues from
        /// the previous one.
        /// </summary>
        private int _segment;
        private (double Lat, double Lon) _at;

        public Path(IReadOnlyList<(double Lat, double Lon)> points)
        {
            var pts = new List<(double, double)> { points[0] };
            foreach (var p in points.Skip(1))  // drop zero-length pieces, or a course between them is mush
                if (GeoMath.DistanceNm(pts[^1].Item1, pts[^1].Item2, p.Lat, p.Lon) > 0.01) pts.Add(p);
            if (pts.Count < 2) throw new ArgumentException("The origin and destination are the same place.");
            _points = pts;
            _at = pts[0];
            for (var i = 1; i < pts.Count; i++)
                _total += GeoMath.DistanceNm(pts[i - 1].Item1, pts[i - 1].Item2, pts[i].Item1, pts[i].Item2);
            Course = CourseOf(0);
        }

        public double Flown { get; private set; }
        public double Remaining => _total - Flown;
        public double Course { get; private set; }

        private double CourseOf(int segment) => GeoMath.CourseDeg(_points[segment].Lat, _points[segment].Lon,
            _points[segment + 1].Lat, _points[segment + 1].Lon);

        public (double Lat, double Lon) Advance(double nm)
        {
            // Flown counts the whole step before the walk, so Remaining keeps falling and goes
            // negative past the route's end.
            Flown += nm;
            while (nm > 0)
            {
                if (_segment >= _points.Count - 1)
                {
                    // Beyond the final point the aircraft keeps going on the last course, so
                    // rollout and taxi-in can run past the destination.
                    _at = GeoMath.Offset(_at.Lat, _at.Lon, Course, nm);  // past the last point, on the last course
                    return _at;
                }
                var (lat, lon) = _points[_segment + 1];
                var step = GeoMath.DistanceNm(_at.Lat, _at.Lon, lat, lon);
                // The course is taken from the current position to the next point, not from the
                // segment's start.
                Course = GeoMath.CourseDeg(_at.Lat, _at.Lon, lat, lon);
                if (nm < step)
                {
                    _at = GeoMath.Offset(_at.Lat, _at.Lon, Course, nm);
                    return _at;
                }
                nm -= step;
                _at = (lat, lon);
                _segment++;
                // On reaching the final point the course is left unchanged, so the overrun above
                // keeps the last leg's course.
                if (_segment < _points.Count - 1) Course = CourseOf(_segment);
            }
            return _at;
        }
    }
}
