/*
 * Works out FBO sites at an airport from map features and directory records, and builds a
 * map-query name filter. Names become word lists through Words, and Lead keeps the first words
 * that pick out an FBO. Of uses each lead to match map features, keeps up to three areas at least
 * 250 m apart, then fills any remaining slots with directory places standing clear of them. Parse
 * reads the directory's location rows into the records Of takes, and NameFilter turns FBO names
 * into one regular expression over feature names.
 */
using System.Globalization;
using System.Text;
using BelveRo.Core.Seed;

namespace BelveRo.Core.Airports;

/// <summary>
/// A site of an FBO at an airport: its kind, its centre, the source it was
/// taken from and, where known, its outline.
/// </summary>
public sealed record FboPlace(
    string FboId,
    string Name,
    string Kind,
    double Latitude,
    double Longitude,
    string Source,
    IReadOnlyList<double[]>? Outline = null);

/// <summary>
/// A place recorded for an FBO in the contributed directory: a
/// <c>building</c> or a <c>ramp</c>, with its centre and an outline that may
/// be empty.
/// </summary>
public sealed record KnownFboPlace(
    string FboId,
    string Kind,
    double Latitude,
    double Longitude,
    IReadOnlyList<double[]> Outline);

/// <summary>
/// FBO place data from two collections: OpenStreetMap buildings and areas
/// matched to an FBO by name, and places recorded in the directory. Sites of
/// one FBO stand at least 250 m apart, and an FBO has at most three.
/// </summary>
public static class FboPlaces
{
    /// <summary>Source of places taken from OpenStreetMap features.</summary>
    public const string OpenStreetMap = "OpenStreetMap";

    /// <summary>Source of places taken from the directory.</summary>
    public const string Aviowiki = "aviowiki";

    /// <summary>Places closer than this, in metres, count as one site.</summary>
    private const double SameSiteM = 250;

    /// <summary>An FBO is given at most this many sites.</summary>
    private const int MaxSitesPerFbo = 3;

    /// <summary>The lower-case words of a name, with accents and punctuation dropped and <c>the</c> left out.</summary>
    public static IReadOnlyList<string> Words(string? name)
    {
        // Null, empty and blank names give no words, so they never match anything.
        if (string.IsNullOrWhiteSpace(name)) return [];
        var key = new StringBuilder(name.Length);
        // Decomposing splits an accented letter into its base letter and a non-spacing mark, so
        // "Café" becomes "cafe".
        var decomposition = name.Normalize(NormalizationForm.FormD);
        for (var i = 0; i < decomposition.Length; i++)
        {
            var c = decomposition[i];
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            // Every other character becomes a space, so "Jet-Aviation, Inc." splits into jet,
            // aviation, inc.
            key.Append(char.IsLetterOrDigit(c) ? char.ToLowerInvariant(c) : ' ');
        }
        // "the" is dropped wherever it stands, not only at the start.
        return key.ToString().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Where(w => w != "the").ToList();
    }

    /// <summary>Words naming a company's trade or legal form; a lead ends at one.</summary>
    private static readonly HashSet<string> TradeWords = new(["aviation", "flight", "flights", "support", "services", "service", "fbo", "inc", "llc", "ltd", "corp", "group", "company", "hangar", "terminal"]);

    /// <summary>Words too common to tell FBOs apart.</summary>
    private static readonly HashSet<string> WeakWords = new(["jet", "jets", "air", "aero", "west", "western", "east", "eastern", "north", "northern", "south", "southern", "executive", "international", "global", "general", "national", "city", "airport", "airways", "regional", "county", "private", "premier", "first", "star"]);

    /// <summary>
    /// The first words of a name that identify an FBO: up to and including a
    /// trade word (none if the name starts with one), a word of four letters
    /// or more that is not weak, or a second word once any word is not weak;
    /// otherwise all the words.
    /// </summary>
    public static IReadOnlyList<string> Lead(string? name)
    {
        // "Signature Flight Support" gives [signature], since signature is not weak and has at
        // least four letters.
        var words = Words(name);
        if (words.Count == 0) return [];
        var lead = new List<string>();
        foreach (var w in words)
        {
            lead.Add(w);
            // "Jet Aviation" stops at the trade word with [jet, aviation], while "Aviation
            // Services" starts with one and gives no lead.
            if (TradeWords.Contains(w)) return lead.Count == 1 ? [] : lead;
            if (!WeakWords.Contains(w) && w.Length >= 4) return lead;
            // "TAC Air": tac is too short to stop alone, but at the second word tac is not weak,
            // so the lead is [tac, air].
            if (lead.Count >= 2 && lead.Any(x => !WeakWords.Contains(x))) return lead;
        }
        // Reached only when every word is weak and under four letters, as in "Air Jet", which
        // keeps both words.
        return lead;
    }

    /// <summary>A place's name begins with its lead: the same words, in the same order.</summary>
    public static bool Matches(IReadOnlyList<string> lead, string? mapName)
    {
        // An empty lead matches no place, so an FBO without a lead gets no map match.
        if (lead.Count == 0) return false;
        var words = Words(mapName);
        // A map name shorter than the lead cannot begin with it; longer names still match, as
        // "Signature Hangar 2" does for [signature].
        if (words.Count < lead.Count) return false;
        for (var i = 0; i < lead.Count; i++)
            if (words[i] != lead[i]) return false;
        return true;
    }

    /// <summary>
    /// A regular expression over an airport's feature names that selects the
    /// names beginning with one of the FBOs' leads, its words separated by
    /// punctuation or spaces, optionally after a leading <c>the</c>.
    /// Null where no lead is taken.
    /// </summary>
    public static string? NameFilter(IEnumerable<string> fboNames)
    {
        // For "Signature Flight Support" and "Jet Aviation" the result is
        // "^(the[^a-z0-9]+)?(jet[^a-z0-9]+aviation|signature)". Distinct and ordinal order make
        // the pattern the same whatever the input order or repeats.
        var leads = fboNames.Select(Lead).Where(l => l.Count > 0)
            .Select(l => string.Join("[^a-z0-9]+", l.Select(EscapeRegex))).Distinct(StringComparer.Ordinal)
            .Order(StringComparer.Ordinal).ToList();
        return leads.Count == 0 ? null : "^(the[^a-z0-9]+)?(" + string.Join("|", leads) + ")";
    }

    /// <summary>
    /// Backslash-escapes any character that is not a letter or digit.
    /// </summary>
    private static string EscapeRegex(string word) => string.Concat(word.Select(c => char.IsLetterOrDigit(c) ? c.ToString() : "\\" + c));

    /// <summary>
    /// The places of an airport's FBOs. Per FBO the map areas its lead
    /// matches, preferring those that are not aprons, give up to three sites,
    /// completed by directory places standing apart from them. Without a
    /// matched area the directory places serve as the sites; without those, a
    /// matched map point.
    /// </summary>
    public static IReadOnlyList<FboPlace> Of(IEnumerable<(string FboId, string Name)> fbos, AirportLayout? layout, IReadOnlyList<KnownFboPlace> known)
    {
        // Places come out in FBO order: map sites largest first, then directory places.
        var places = new List<FboPlace>();
        var features = layout?.Features ?? [];
        foreach (var (id, name) in fbos)
        {
            var lead = Lead(name);
            // All features are tested, points and areas alike; points are used only in the last
            // fallback.
            var placed = lead.Count == 0 ? new List<AirportFeature>() : features.Where(f => Matches(lead, f.Name)).ToList();
            var areas = placed.Where(f => f.Area && f.Kind != "apron").ToList();
            // Aprons are used only when every matched area is an apron.
            if (areas.Count == 0) areas = placed.Where(f => f.Area).ToList();
            var buildings = known.Where(k => k.FboId == id).ToList();
            var apart = Apart(buildings.Where(k => k.Kind == "building"));
            // Directory ramps are used only when the FBO has no directory building.
            if (apart.Count == 0) apart = Apart(buildings.Where(k => k.Kind == "ramp"));
            if (areas.Count > 0)
            {
                // Sites is materialised once, so the places added and the centres below come from
                // the same areas.
                var sites = Sites(areas).ToList();
                foreach (var site in sites)
                {
                    var (lat, lon) = Centre(site.Points);
                    // A matched apron becomes a ramp; any other area kind becomes a building.
                    places.Add(new FboPlace(id, name, site.Kind == "apron" ? "ramp" : "building", lat, lon, OpenStreetMap, site.Points));
                }
                // Directory places away from every map site fill the remaining sites.
                var centres = sites.Select(f => Centre(f.Points)).ToList();
                // With three map sites Take gets zero and no directory place is added. A directory
                // outline is kept only with more than two points, else null.
                foreach (var k in apart
                    .Where(k => centres.All(c => Metres(c.lat, c.lon, k.Latitude, k.Longitude) >= SameSiteM))
                    .Take(MaxSitesPerFbo - sites.Count))
                    places.Add(new FboPlace(id, name, k.Kind, k.Latitude, k.Longitude, Aviowiki, k.Outline.Count > 2 ? k.Outline : null));
                continue;
            }
            // Without a matched area the directory places are the sites; without
            // those, a matched map point.
            foreach (var k in apart.Take(MaxSitesPerFbo))
                places.Add(new FboPlace(id, name, k.Kind, k.Latitude, k.Longitude, Aviowiki, k.Outline.Count > 2 ? k.Outline : null));
            // The map point is a last resort, used only when there is no matched area and no
            // directory place.
            if (apart.Count == 0 && placed.FirstOrDefault(f => f.Points.Count == 1) is { } point)
                places.Add(new FboPlace(id, name, "building", point.Points[0][0], point.Points[0][1], OpenStreetMap));
        }
        return places;
    }

    /// <summary>The places, in order, that stand at least <see cref="SameSiteM"/> from each one kept before them.</summary>
    private static List<KnownFboPlace> Apart(IEnumerable<KnownFboPlace> places)
    {
        // Greedy in input order: places 0 m, 200 m and 400 m along a line keep the first and
        // third, because each new place is checked only against those already kept.
        var accepted = new List<KnownFboPlace>();
        foreach (var k in places)
            if (accepted.All(a => Metres(a.Latitude, a.Longitude, k.Latitude, k.Longitude) >= SameSiteM))
                accepted.Add(k);
        return accepted;
    }

    /// <summary>Up to three areas, largest first, each at least <see cref="SameSiteM"/> from those kept.</summary>
    private static IEnumerable<AirportFeature> Sites(List<AirportFeature> areas)
    {
        var sites = new List<(AirportFeature, double lat, double lon)>();
        // Largest first means a big terminal wins over a smaller building within 250 m of it.
        foreach (var f in areas.OrderByDescending(f => Size(f.Points)))
        {
            var (lat, lon) = Centre(f.Points);
            if (sites.Any(s => Metres(s.lat, s.lon, lat, lon) < SameSiteM)) continue;
            sites.Add((f, lat, lon));
            // Stops once three sites are kept, so smaller areas are not examined.
            if (sites.Count == MaxSitesPerFbo) break;
        }
        return sites.Select(s => s.Item1);
    }

    /// <summary>The middle of an outline, a closing point excepted.</summary>
    public static (double lat, double lon) Centre(IReadOnlyList<double[]> points)
    {
        // A closed ring repeats its first point at the end. A square given as five points is
        // averaged over four, so the repeat does not pull the centre toward that corner. A single
        // point is left as is.
        var ring = points.Count > 1 && points[0][0] == points[^1][0] && points[0][1] == points[^1][1]
            ? points.Count - 1 : points.Count;
        double lat = 0, lon = 0;
        for (var i = 0; i < ring; i++) { lat += points[i][0]; lon += points[i][1]; }
        // An empty outline gives (0, 0).
        return ring == 0 ? (0, 0) : (lat / ring, lon / ring);
    }

    /// <summary>
    /// The bounding box's width times height in square degrees; it serves only to order areas, not
    /// as a true area.
    /// </summary>
    private static double Size(IReadOnlyList<double[]> points)
        => points.Count == 0 ? 0 : (points.Max(p => p[0]) - points.Min(p => p[0])) * (points.Max(p => p[1]) - points.Min(p => p[1]));

    /// <summary>Approximate distance in metres between two points.</summary>
    private static double Metres(double lat1, double lon1, double lat2, double lon2)
    {
        // Degree differences are scaled to metres, and longitude is shrunk by the cosine of the
        // mean latitude. At the equator 0.001° of longitude is about 111 m.
        var lon = (lon2 - lon1) * Math.Cos((lat1 + lat2) / 2 * Math.PI / 180) * 111_320;
        var lat = (lat2 - lat1) * 110_574;
        return Math.Sqrt(lon * lon + lat * lat);
    }

    /// <summary>
    /// <c>fbo-places.csv</c>: rows with an FBO id, a kind of <c>building</c> or
    /// <c>ramp</c> and valid coordinates; the outline is a <c>;</c>-separated
    /// list of <c>lat lon</c> points, unreadable points skipped. Other rows are
    /// skipped.
    /// </summary>
    public static IReadOnlyList<KnownFboPlace> Parse(TextReader csv)
    {
        var places = new List<KnownFboPlace>();
        foreach (var row in CsvTable.Read(csv, "fbo-places.csv").Rows)
        {
            var id = row.Get("FboId");
            // Kinds are lower-cased first, so "Building" and "RAMP" are accepted.
            var kind = row.Get("Kind").ToLowerInvariant();
            if (id.Length == 0 || kind is not ("building" or "ramp")) continue;
            // A row whose centre does not parse, or is NaN or infinite, is skipped entirely.
            if (!Number(row.Get("Latitude"), out var lat) || !Number(row.Get("Longitude"), out var lon)) continue;
            var outline = new List<double[]>();
            // "51.1 -0.2; 51.2 -0.3; 51.3" gives two points; the last has one number and is
            // dropped, but the row is kept.
            foreach (var point in row.Get("Outline").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var v = point.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (v is [var latS, var lonS] && Number(latS, out var p1) && Number(lonS, out var p2))
                    outline.Add([p1, p2]);
            }
            places.Add(new KnownFboPlace(id, kind, lat, lon, outline));
        }
        return places;
    }

    /// <summary>
    /// The invariant culture reads "51.5" the same in every locale, and Float also allows a sign,
    /// an exponent and surrounding spaces.
    /// </summary>
    private static bool Number(string text, out double value)
        => double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) && double.IsFinite(value);
}
