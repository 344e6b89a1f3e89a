/*
 * Turns the simulator's raw stand list into parking choices. Usable filters by stand type, and
 * Rank scores each usable stand for fit, occupancy and distance to the FBO, then sorts them. Pick
 * takes the first acceptable row, keeping an earlier ChosenStand when IsStand still matches it to
 * a fit, free row. SpanFor supplies the wingspan that Rank tests fit against. Guide and ParkedText
 * measure the aircraft against the chosen stand with the haversine Metres, while MarshallerSpot
 * and MarshallerTitle decide where the marshaller figure stands and which one it is. Every member
 * is static and keeps no state, so calls can come in any order.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Airports;

/// <summary>Parking for a flight: which stands a client could be handed and in what order, the guide onto the
/// chosen one, and where the marshaller stands. The marshaller is not random: the same stand always gets the
/// same figure.</summary>
public static class StandPicker
{
    /// <summary>
    /// Tolerance SpanFor allows on either side of a class's wingspan range before it swaps the
    /// simulator's value for the top of the range. With a range of 10 to 12 m, a reported 12.8 m is
    /// kept, because 12.8 is within 12 + 1, while 13.5 m becomes 12.
    /// </summary>
    public const double SpanGiveM = 1;
    public const double MarshallerClearM = 1;
    public const string MarshallerFallbackTitle = "Marshaller_Male_Summer_Caucasian";

    /// <summary>The eight marshaller titles, male and female for each of four, in the sim's own order.</summary>
    public static readonly string[] MarshallerTitles =
    [
        "Marshaller_Male_Summer_African", "Marshaller_Female_Summer_African",
        "Marshaller_Male_Summer_Arab", "Marshaller_Female_Summer_Arab",
        "Marshaller_Male_Summer_Asian", "Marshaller_Female_Summer_Asian",
        "Marshaller_Male_Summer_Caucasian", "Marshaller_Female_Summer_Caucasian",
    ];

    /// <summary>Stands the client could be handed. GA ramps (1-4, 14) always, airline gates (8-10, 15) only
    /// for an airliner. Everything else is never parking.</summary>
    public static bool Usable(SimStand s, bool airliner)
    {
        bool ramp = s.Type is 1 or 2 or 3 or 4 or 14;
        // The pattern after is binds as one unit, so airliner guards the whole gate list (8, 9, 10
        // and 15), not just type 8.
        bool gate = airliner && s.Type is 8 or 9 or 10 or 15;
        return ramp || gate;
    }

    /// <summary>What the simulator calls it: the name, the number and the letter group.</summary>
    public static string Label(SimStand s)
    {
        // An unknown name code gives an empty word; Trim then removes the leading space, so Name 0
        // with Number 12 reads "12".
        string name = NameWord(s.Name);
        // The group is left out when the suffix is zero or repeats the name code. Name 10, Number
        // 4, Suffix 13 gives "GATE 4 GATE B".
        string group = s.Suffix > 0 && s.Suffix != s.Name ? " " + NameWord(s.Suffix) : "";
        return $"{name} {s.Number}{group}".Trim();
    }

    /// <summary>
    /// Codes 12 to 37 become lettered gate groups by their offset from 12, so 12 is GATE A and 14
    /// is GATE C; any unmapped code gives an empty word.
    /// </summary>
    private static string NameWord(int code) => code switch
    {
        1 => "PARKING", 2 => "N PARKING", 3 => "NE PARKING", 4 => "E PARKING", 5 => "SE PARKING",
        6 => "S PARKING", 7 => "SW PARKING", 8 => "W PARKING", 9 => "NW PARKING",
        10 => "GATE", 11 => "DOCK",
        >= 12 and <= 37 => "GATE " + (char)('A' + code - 12),
        _ => "",
    };

    /// <summary>What the sim says the stand is built for, as plain words.</summary>
    public static string Kind(int type) => type switch
    {
        1 => "GA ramp",
        2 => "GA ramp, small",
        3 => "GA ramp, medium",
        4 => "GA ramp, large",
        14 => "GA ramp, extra large",
        8 => "Gate, small",
        9 => "Gate, medium",
        10 => "Gate, heavy",
        15 => "Gate, extra large",
        5 => "Cargo ramp",
        11 => "Dock",
        12 => "Fuel",
        _ => "Parking",
    };

    /// <summary>A spot from the airport's own coordinates and an offset in metres, east (x) and north (z).</summary>
    public static (double Lat, double Lon) Place(double airportLat, double airportLon, double biasX, double biasZ)
    {
        // Longitude degrees shrink with the cosine of latitude, and the 0.01 floor keeps the
        // divisor nonzero at the poles. At 60° north, a 100 m east bias moves 100 / 55660, about
        // 0.0018° of longitude.
        double mPerLon = 111320 * Math.Max(0.01, Math.Cos(airportLat * Math.PI / 180));
        return (airportLat + biasZ / 111320, airportLon + biasX / mPerLon);
    }

    /// <summary>
    /// Haversine distance is 2R·asin(√a), so keeping the diameter saves a doubling in Metres.
    /// </summary>
    private const double EarthM = 12742000; // 2 x mean radius

    /// <summary>Distance between two places, in metres.</summary>
    public static double Metres(double lat1, double lon1, double lat2, double lon2)
    {
        double dLat = (lat2 - lat1) * Math.PI / 180;
        double dLon = (lon2 - lon1) * Math.PI / 180;
        double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                 + Math.Cos(lat1 * Math.PI / 180) * Math.Cos(lat2 * Math.PI / 180)
                 * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
        // Math.Min caps √a at 1, so rounding near antipodal points cannot push Asin outside its
        // domain and give NaN.
        return EarthM * Math.Asin(Math.Min(1, Math.Sqrt(a)));
    }

    /// <summary>Do these two stands share the same spot? Same label, and within five metres or the stand's
    /// radius of centre, whichever is larger.</summary>
    public static bool IsStand(StandRow r, ChosenStand s) =>
        r.Label == s.Label && Metres(r.Stand.Latitude, r.Stand.Longitude, s.Latitude, s.Longitude) <= Math.Max(5, r.Stand.RadiusM);

    /// <summary>Whether any free stand here fits the aircraft.</summary>
    public static bool AnyFits(IReadOnlyList<StandRow> ranked) => ranked.Any(r => r.Fits && r.Free);

    /// <summary>Stands that fit, in an order a client would be shown them: fitting and free first,
    /// then a stand at the FBO, then the nearest of those, then the smaller stand (parking the
    /// biggest usable one while a smaller one is free is waste), then the stand number.</summary>
    public static IReadOnlyList<StandRow> Rank(IReadOnlyList<SimStand> stands, double? wingspanM, (double Lat, double Lon)? fboPlace,
        IReadOnlyList<(double Lat, double Lon)> traffic, bool airliner, StandOptions o)
    {
        var rows = new List<StandRow>();
        foreach (var s in stands.Where(s => Usable(s, airliner)))
        {
            // A missing wingspan counts as fitting every stand. Otherwise the radius must cover
            // half the span plus the margin: a 20 m span with a 2 m margin needs a radius of at
            // least 12 m.
            bool fits = wingspanM is not { } span || s.RadiusM >= span / 2 + o.FitMarginM;
            // nobody parked within a stand's size of its centre
            bool free = !traffic.Any(t => Metres(t.Lat, t.Lon, s.Latitude, s.Longitude) < Math.Max(3, s.RadiusM));
            // NaN marks an unknown FBO position, which also makes AtFbo false for every row.
            double toFbo = fboPlace is { } f ? Metres(f.Lat, f.Lon, s.Latitude, s.Longitude) : double.NaN;
            rows.Add(new StandRow(s, Label(s), Kind(s.Type), fits, free, toFbo, !double.IsNaN(toFbo) && toFbo <= o.AtFboWithinM));
        }
        // Every usable stand is kept, including taken or non-fitting ones. They sort after the
        // fit-and-free rows, and Pick's fallback relies on that.
        var ordered = new List<StandRow>();
        // Rows at the FBO and rows with no distance share a distance key of 0, so radius and then
        // number decide among them. For example, two free, fitting stands 80 m and 300 m from the
        // FBO, neither within AtFboWithinM, come out 80 m first.
        ordered.AddRange(rows
            .OrderBy(r => r.Fits && r.Free ? 0 : 1).ThenBy(r => r.AtFbo ? 0 : 1)
            .ThenBy(r => r.AtFbo || double.IsNaN(r.MetresToFbo) ? 0 : r.MetresToFbo)
            .ThenBy(r => r.Stand.RadiusM)
            .ThenBy(r => r.Stand.Number)
            // last, so two stands that are otherwise tied keep a stable order
            .ThenBy(r => r.Stand.Index));
        return ordered.AsReadOnly();
    }

    /// <summary>What to park the aircraft on: the kept stand if it still fits and is free;
    /// otherwise the best stand that fits and is free; otherwise the largest stand that is free.</summary>
    public static StandRow? Pick(IReadOnlyList<StandRow> ranked, ChosenStand? kept = null)
    {
        // A kept stand is honoured only while a row matching it by label and position is still fit
        // and free; otherwise the choice falls through as if nothing was kept.
        StandRow? direct = kept is { } k ? ranked.FirstOrDefault(r => r.Fits && r.Free && IsStand(r, k)) : null;
        if (direct is not null) return direct;
        // Taking the first fit-and-free row depends on Rank having sorted the list. The fallback
        // re-sorts the free rows by largest radius, so it can return a stand too small for the
        // span. When nothing is free at all, the result is null.
        return ranked.FirstOrDefault(r => r.Fits && r.Free)
               // nothing free and fitting: the largest free one, at the FBO and nearest first
               ?? ranked.Where(r => r.Free).OrderByDescending(r => r.Stand.RadiusM)
                   .ThenBy(r => r.AtFbo ? 0 : 1).ThenBy(r => double.IsNaN(r.MetresToFbo) ? 0 : r.MetresToFbo)
                   .ThenBy(r => r.Stand.Number).FirstOrDefault();
    }

    /// <summary>Wingspan in metres. The simulator's own value counts only between 0 and 120 m. With a class
    /// profile, that value is kept while it lies within the class's range (give or take <see cref="SpanGiveM"/>),
    /// otherwise the top of the range is used. Without a profile, the simulator's value or null.</summary>
    public static double? SpanFor(double? simSpanM, AircraftClass? cls, StandOptions o)
    {
        // Null, zero, negative and 120-or-more readings all count as no reading.
        var simReal = simSpanM is > 0 and < 120 ? simSpanM : null;
        // The class entry must hold exactly two numbers, low and high. A missing class, a missing
        // key, or a list of any other length falls back to the raw reading.
        if (cls is not { } k || !o.WingspanMByClass.TryGetValue(Charters.ClassProfiles.RateKey(k), out var v)
            || v is not [var lo, var hi])
            return simReal;
        // A null or out-of-range reading also yields hi, so a matched class profile always
        // produces a span.
        return simReal is { } s && s >= lo - SpanGiveM && s <= hi + SpanGiveM ? s : hi;
    }

    /// <summary>The parking guide, from where the aircraft is and the way it is pointed. Returns
    /// distance to centre, the compass bearing to steer, and whether to stop.</summary>
    public static (double Metres, double BearingTo, bool Stop) Guide(ChosenStand stand, double lat, double lon, double headingTrue, StandOptions o)
    {
        double d = Metres(lat, lon, stand.Latitude, stand.Longitude);
        double toRad = Math.PI / 180, toDeg = 180 / Math.PI;
        double dLon = (stand.Longitude - lon) * toRad;
        // These y and x terms give the initial great-circle bearing. Atan2 returns -180 to 180,
        // and adding 360 before the remainder maps -90 to 270.
        double y = Math.Sin(dLon) * Math.Cos(stand.Latitude * toRad);
        double x = Math.Cos(lat * toRad) * Math.Sin(stand.Latitude * toRad)
                 - Math.Sin(lat * toRad) * Math.Cos(stand.Latitude * toRad) * Math.Cos(dLon);
        double bearing = (Math.Atan2(y, x) * toDeg + 360) % 360;
        // C# remainder keeps the sign, so adding 540 keeps the operand positive, and the result is
        // the smallest angle between the headings, 0 to 180. A heading of 350 against a stand
        // heading of 10 gives 880 % 360 = 160, minus 180 gives -20, absolute 20.
        double dHeading = Math.Abs((((headingTrue - stand.HeadingTrue) % 360) + 540) % 360 - 180);
        // Stopping needs both position and heading. The 1.5 m floor keeps a stand with a small or
        // zero radius reachable.
        bool stop = d <= Math.Max(1.5, stand.RadiusM * o.StopWithinRadiusFraction) && dHeading <= o.StopHeadingDeg;
        return (d, bearing, stop);
    }

    /// <summary>Room, in metres, between a place and the edge of the nearest neighbouring stand; the largest
    /// value when there are no neighbours.</summary>
    public static double RoomAround(double latitude, double longitude, IReadOnlyList<StandNeighbour>? neighbours) =>
        neighbours is null ? double.MaxValue
        : neighbours.Select(o => Metres(latitude, longitude, o.Latitude, o.Longitude) - o.RadiusM).DefaultIfEmpty(double.MaxValue).Min();

    /// <summary>What to say once the aircraft has parked: at the stand when within five metres or the stand's
    /// radius of its centre, otherwise how far from it.</summary>
    public static string ParkedText(ChosenStand stand, double lat, double lon)
    {
        double d = Metres(lat, lon, stand.Latitude, stand.Longitude);
        // Only the far text pins InvariantCulture, so N0 always groups with commas: 1234.6 m reads
        // "Parked 1,235 m from" the label.
        return !(d <= Math.Max(5, stand.RadiusM))
            ? string.Create(System.Globalization.CultureInfo.InvariantCulture, $"Parked {d:N0} m from {stand.Label}")
            : $"Parked at {stand.Label}";
    }

    /// <summary>Where the marshaller stands: beside the stand on either side, facing it. Returns null when
    /// neither side has a metre of room from every neighbouring stand.
    /// <paramref name="neighbours"/> are the stands around this one; without them every spot counts as clear.
    /// Of two clear sides, the one with more room from taken stands wins, then the one with more room from any.</summary>
    public static (double Lat, double Lon, double HeadingTrue)? MarshallerSpot(ChosenStand stand,
        IReadOnlyList<StandNeighbour>? neighbours = null, double? halfSpanM = null)
    {
        // out far enough to clear the stand or the wing, clamped between 6 and 60 metres
        double Out(ChosenStand s, double? span) => Math.Clamp(Math.Max(s.RadiusM, span is > 0 ? span.Value : 0) + 4, 6, 60);
        // Normalises any angle into 0 up to 360, negatives included: -30 becomes 330.
        double Round(double degrees) => ((degrees % 360) + 360) % 360;

        // Both sides square to the stand heading are tried; a heading of 0 gives bearings 270 and
        // 90. A 10 m radius with a 15 m half span puts the figure 19 m out, and a 1 m stand still
        // gets the 6 m minimum.
        var lateral = new[] { Round(stand.HeadingTrue - 90), Round(stand.HeadingTrue + 90) }
            .Select(bearing =>
            {
                var at = Out(stand, halfSpanM);
                var rad = bearing * Math.PI / 180;
                // Flat offset: the cosine of the bearing moves north and the sine moves east, with
                // metres per degree taken at the stand's latitude.
                var place = (stand.Latitude + Math.Cos(rad) * at / metresPerDegreeLat,
                             stand.Longitude + Math.Sin(rad) * at / metresPerDegreeLon(stand.Latitude));
                // Gap measures from the candidate to the edge of each selected neighbour. With no
                // neighbours, or none selected, it is double.MaxValue, so the side counts as
                // clear.
                double Gap(Func<StandNeighbour, bool> which) => neighbours is null ? double.MaxValue
                    : neighbours.Where(which).Select(o => Metres(place.Item1, place.Item2, o.Latitude, o.Longitude) - o.RadiusM).DefaultIfEmpty(double.MaxValue).Min();
                // a metre of room from every neighbour, or the side is not used
                return (bearing, place, clear: Gap(_ => true) >= 1, clearOfTaken: Gap(o => o.Taken), clearOfAll: Gap(_ => true));
            })
            .Where(s => s.clear)
            .OrderByDescending(s => s.clearOfTaken).ThenByDescending(s => s.clearOfAll).ToList();
        // An empty list means neither side had a metre of room, such as both sides landing half a
        // metre from a neighbour's edge.
        if (lateral is not [{ } best, ..]) return null;
        // The figure faces back toward the stand, so its heading is the side's bearing turned
        // 180°.
        return (best.place.Item1, best.place.Item2, Round(best.bearing + 180));
    }

    /// <summary>The marshaller figure for a stand, always the same one for the same stand label.</summary>
    public static string MarshallerTitle(ChosenStand stand)
    {
        // FNV-1a over the label's characters gives the same index for the same label. unchecked
        // lets the multiply wrap in 32 bits rather than throw in a checked build.
        uint hash = 2166136261;
        foreach (char c in stand.Label)
            hash = unchecked((hash ^ c) * 16777619);
        // The unsigned remainder by the title count always gives a valid index, 0 to 7.
        return MarshallerTitles[(int)(hash % (uint)MarshallerTitles.Length)];
    }

    private const double metresPerDegreeLat = 110574;
    /// <summary>
    /// The 0.05 floor on the cosine keeps the divisor nonzero near the poles.
    /// </summary>
    private static double metresPerDegreeLon(double atLatitude) => 111320 * Math.Max(0.05, Math.Cos(atLatitude * Math.PI / 180));
}
