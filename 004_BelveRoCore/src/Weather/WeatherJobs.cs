/*
 * Turns airport reports and storms into posted charters. HubDisrupted and IsThreat decide which
 * weather counts. Cone draws a storm's forward threat zone as circles along its track, and InCone
 * tests a point against those circles or, when Cone returns null, against a plain radius round the
 * centre. Make filters and prices one charter, Cause and Disruption word its text, and Between
 * draws counts and hours from configured ranges.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Weather;

/// <summary>
/// Storm evacuation and fuel recovery: which weather calls for which charter, and the
/// trip each one becomes.
/// </summary>
public static class WeatherJobs
{
    // --- thresholds ------------------------------------------------------------------

    /// <summary>
    /// A hub is closed when it is below working weather or running convective cloud.
    /// </summary>
    public static bool HubDisrupted(Metar m) =>
        m.Category == FlightCategory.Lifr || m.Convective;

    /// <summary>
    /// Whether a storm's classification puts it on the tracking's threat list.
    /// </summary>
    public static bool IsThreat(Storm s, WeatherJobOptions o) =>
        o.StormClassifications.Contains(s.Classification);

    /// <summary>
    /// A storm's distance to an airport, in nautical miles.
    /// </summary>
    public static double StormDistanceNm(Storm s, DestinationAirport a) =>
        GeoMath.DistanceNm(s.Latitude, s.Longitude, a.Latitude, a.Longitude);

    /// <summary>
    /// The forward threat zone: circles along the storm's movement from now through
    /// the end of its outlook.
    /// </summary>
    /// <remarks>
    /// Each circle's radius is read from the cone table at its offset, held at least
    /// at the 12 h radius, and widened by the reach. A storm with no movement gets a
    /// single circle where it stands, with the table's last radius.
    /// </remarks>
    /// <returns>
    /// Null when the cone table is missing or its radii do not match its hours, so
    /// the tracking falls back to a straight reach.
    /// </returns>
    public static IReadOnlyList<(double Lat, double Lon, double Radius)>? Cone(Storm s, WeatherJobOptions o)
    {
        // Interpolation needs at least two offsets and one radius per offset; anything less
        // returns null, which sends InCone to StormRadiusNm.
        var hours = o.ConeHours;
        if (hours is null || hours.Length <= 1 || o.ConeRadiiNm.Length != hours.Length)
            return null;

        // Speed is in knots: MovementSpeed scaled by StormSpeedKnotsPerUnit and clamped at zero.
        // It is zero whenever no direction is given, so a positive speed always comes with a
        // heading.
        var speed = s.MovementDir is null
            ? 0
            : Math.Max(0, (s.MovementSpeed ?? 0) * o.StormSpeedKnotsPerUnit);

        // A stationary or directionless storm still gets one circle at its centre, rather than a
        // null that would fall back to StormRadiusNm.
        if (speed <= 0)
            return [(s.Latitude, s.Longitude, o.ConeRadiiNm[^1] + o.ConeReachNm)];

        // The 12 h radius is the smallest circle drawn.
        var floor = Radius(12, hours, o.ConeRadiiNm);

        // The step comes down with the speed, so consecutive circles stay within
        // half a reach of each other.
        var step = Math.Min(
            Math.Max(0.25, o.ConeStepHours),
            Math.Max(0.25, o.ConeReachNm / 2 / speed));

        var circles = new List<(double Lat, double Lon, double Radius)>();

        // Each centre sits speed × h nautical miles along the heading. Its radius is interpolated
        // at h, lifted to the 12 h floor, then widened by the reach.
        void Circle(double h)
        {
            var (lat, lon) = GeoMath.Offset(
                s.Latitude, s.Longitude,
                s.MovementDir!.Value, speed * h);

            circles.Add((lat, lon, Math.Max(floor, Radius(h, hours, o.ConeRadiiNm)) + o.ConeReachNm));
        }

        // Records the last offset drawn: a 1.3 h step over a 120 h outlook stops at 119.6, so one
        // more circle is added at 120.
        var last = 0d;
        // Step example: a 50 nm reach at 20 kt gives 50 / 2 / 20 = 1.25 h, which is below a 3 h
        // ConeStepHours, so centres land 25 nm apart. At 400 kt the quotient of 0.0625 h is lifted
        // to 0.25 h. The 1e-9 slack keeps the final offset despite summing error.
        for (double h = 0; h <= hours[^1] + 1e-9; h += step)
            Circle(last = h);

        // The outlook's own end, when the step did not land on it.
        if (last < hours[^1] - 1e-9)
            Circle(hours[^1]);

        return circles;
    }

    /// <summary>
    /// Whether a point falls inside a storm’s threat zone, where one was drawn;
    /// without a cone, within the storm radius of its centre.
    /// The overload that takes no cone builds it.
    /// </summary>
    public static bool InCone(IReadOnlyList<(double Lat, double Lon, double Radius)>? cone, Storm s,
        double lat, double lon, WeatherJobOptions o) =>
        cone is null
            ? GeoMath.DistanceNm(s.Latitude, s.Longitude, lat, lon) <= o.StormRadiusNm
            : cone.Any(c => GeoMath.DistanceNm(c.Lat, c.Lon, lat, lon) <= c.Radius);

    /// <summary>
    /// Rebuilds the cone on every call; to test many points against one storm, build it once with
    /// Cone and pass it to the other overload.
    /// </summary>
    public static bool InCone(Storm s, double lat, double lon, WeatherJobOptions o)
        => InCone(Cone(s, o), s, lat, lon, o);

    /// <summary>
    /// Linear interpolation over hours read as ascending: before the first offset it gives the
    /// first radius, and past the last offset, the last radius. Hours [12, 24] with radii [30, 50]
    /// at h = 18 give t = 0.5 and 40 nm. The 1e-9 floor keeps a repeated hour from dividing by
    /// zero.
    /// </summary>
    private static double Radius(double h, int[] hours, double[] radii)
    {
        if (h <= hours[0]) return radii[0];
        for (var i = 1; i < hours.Length; i++)
        {
            if (h > hours[i]) continue;
            var t = (h - hours[i - 1]) / Math.Max(1e-9, hours[i] - hours[i - 1]);
            return radii[i - 1] + (radii[i] - radii[i - 1]) * t;
        }
        return radii[^1];
    }

    // --- the trip --------------------------------------------------------------------

    /// <summary>
    /// Builds the storm charter, or null when the pair is too short for a trip or
    /// beyond the class's range.
    /// </summary>
    public static Trip? Make(WeatherJobKind kind, DestinationAirport origin, DestinationAirport destination,
        DateTime departsUtc, AircraftClass minClass, int pax, ClassProfile profile, string cause,
        DateTime nowUtc, CharterOptions options, EconomyOptions economy, string? country = null,
        decimal? payoutPercent = null)
    {
        var o = options.WeatherJobs;
        var distanceNm = GeoMath.DistanceNm(origin.Latitude, origin.Longitude,
            destination.Latitude, destination.Longitude);

        // The distance is padded by RangeDistanceFactor before the range check: 400 nm at a factor
        // of 1.2 needs 480 nm of range.
        if (distanceNm < options.MinTripDistanceNm ||
            distanceNm * options.RangeDistanceFactor > profile.RangeNm)
            return null;

        // An explicit payout wins; storm evacuation, recovery and any other kind fall to the ferry
        // rate.
        var payout = payoutPercent ?? kind switch
        {
            WeatherJobKind.StrandedTravellers => o.StrandedPayoutPercent,
            WeatherJobKind.Diversion => o.DiversionPayoutPercent,
            _ => o.FerryPayoutPercent,
        };

        var evacuation = kind is WeatherJobKind.StormEvacuation or WeatherJobKind.Recovery;
        // Evacuation and recovery carry no passengers; other kinds carry at least one, and this
        // count is also the one quoted.
        var jobPax = evacuation ? 0 : Math.Max(1, pax);
        var quote = CharterPricing.WithPayout(
            CharterPricing.Quote(minClass, distanceNm, profile, departsUtc, economy, country, jobPax),
            payout, economy);

        // The window end and the expiry are both measured from this rounded-down start, not from
        // departsUtc.
        var windowStart = TimeRounding.Down(departsUtc, TimeRounding.Quarter);

        return new Trip
        {
            Type = TripType.Executive,
            Status = TripStatus.Open,
            OriginIcao = origin.Icao,
            DestinationIcao = destination.Icao,
            Pax = jobPax,
            DepartureWindowStartUtc = windowStart,
            DepartureWindowEndUtc = windowStart.AddHours(options.DepartureWindowHours),
            ExpiresUtc = windowStart.AddHours(-o.ExpiryBeforeDepartureHours),
            PostedUtc = nowUtc,
            MinClass = minClass,
            DistanceNm = Math.Round(distanceNm),
            EstimatedBlockHours = quote.EstimatedBlockHours,
            HourlyRate = quote.HourlyRate,
            BaseAmount = quote.BaseAmount,
            Fees = quote.Fees,
            PeakSurcharge = quote.PeakSurcharge,
            PeakName = quote.PeakName,
            LongRangeSurcharge = quote.LongRangeSurcharge,
            Price = quote.Total,
            PayoutPercent = payout,
            WeatherCause = cause,
            DatedBy = DateTie.Weather,
            ClientGroup = ClientGroup.Corporate,
            // The gate is the destination's longest hard runway.
            DestinationRunwayFt = destination.LongestHardRunwayFt
        };
    }

    /// <summary>
    /// The call-out text for an airport’s weather.
    /// </summary>
    public static string Cause(Metar m)
    {
        // Convective weather wins, and FZ is checked before SN so a group with both reads as
        // freezing. The fallback prints the category in capitals, such as IFR.
        if (m.Convective) return m.Icao + " thunderstorms";
        if (m.Weather?.Contains("FZ", StringComparison.Ordinal) == true) return m.Icao + " freezing precipitation";
        if (m.Weather?.Contains("SN", StringComparison.Ordinal) == true) return m.Icao + " snow";
        return m.Icao + " " + m.Category.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// The weather as the body reads it — capitalised words for what the airport is
    /// under rather than the report's category word.
    /// </summary>
    public static string Disruption(Metar m)
    {
        if (m.Convective) return "Thunderstorms";
        if (m.Weather?.Contains("FZ", StringComparison.Ordinal) == true) return "Freezing precipitation";
        if (m.Weather?.Contains("SN", StringComparison.Ordinal) == true) return "Snow";
        if (m.Weather?.Contains("FG", StringComparison.Ordinal) == true) return "Fog";
        return "Low cloud or poor visibility";
    }

    /// <summary>
    /// The call-out text for a storm.
    /// </summary>
    public static string Cause(Storm s) => s.Classification switch
    {
        "HU" => "Hurricane " + s.Name,
        "TS" or "STS" => "Tropical Storm " + s.Name,
        _ => "Storm " + s.Name,
    };

    /// <summary>
    /// A count in a configured <c>[minimum, maximum]</c> range, both inclusive; a
    /// missing or malformed range reads as one.
    /// </summary>
    public static int Between(int[] range, Random random) =>
        range is { Length: 2 } ? random.Next(range[0], range[1] + 1) : 1;

    /// <summary>Decimal hours in a configured <c>[minimum, maximum]</c> range; otherwise zero.</summary>
    public static double Between(double[] range, Random random) =>
        range is { Length: 2 } ? range[0] + random.NextDouble() * (range[1] - range[0]) : 0;
}
