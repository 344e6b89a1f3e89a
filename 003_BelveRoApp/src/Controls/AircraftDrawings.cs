/*
 * Loads the aircraft side-view drawings and the type and class tables once from a bundled JSON
 * resource, and answers which drawing, length in metres and ICAO designator belong to an aircraft.
 * Load hands the resource stream to Parse, and the Lazy keeps the result for every later call. For
 * tries the type name first, then the class key from ClassKey, and finally a fixed light-jet
 * default.
 */
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using BelveRo.Core.Domain;

namespace BelveRo.App.Controls;

/// <summary>
/// The aircraft side views, kept as data.
/// </summary>
public static class AircraftDrawings
{
    /// <summary>
    /// Drawing units: the box is 76 units tall (-12 to 64) against 200 long, a ratio of 0.38 that
    /// the control uses when no silhouette applies.
    /// </summary>
    public const double BoxTop = -12d;
    public const double BoxBottom = 64d;
    public const double BoxLength = 200d;

    /// <summary>
    /// Lazy's default mode runs Load at most once across threads; an exception thrown by Load is
    /// cached and rethrown on every later access.
    /// </summary>
    private static readonly Lazy<Data> Loaded = new(Load);

    /// <summary>Every drawing, keyed by its file key.</summary>
    public static IReadOnlyDictionary<string, AircraftArt> Art => Loaded.Value.Art;

    /// <summary>Every type the model names, in file order.</summary>
    public static IEnumerable<string> TypeNames => Loaded.Value.Types.Keys;

    /// <summary>
    /// The drawing, overall length and ICAO designator for one owned type.
    /// </summary>
    /// <remarks>
    /// The type is resolved against the file by name, exact and case sensitive.
    /// When nothing matches, the class card is looked up instead, and failing
    /// that the light jet is drawn.
    /// </remarks>
    public static (AircraftArt Drawing, double Metres, string? Icao) For(
        string? typeName, AircraftClass? cls = null)
    {
        Data d = Loaded.Value;
        // Lookup is ordinal, so names differing only in case miss. A matched entry whose drawing
        // key is absent from Art makes the indexer throw KeyNotFoundException.
        if (typeName is not null && d.Types.TryGetValue(typeName, out (string Art, double Metres, string? Icao) t))
        {
            return (d.Art[t.Art], t.Metres, t.Icao);
        }
        // The class entry's own designator is dropped, so a class fallback never supplies a
        // silhouette code.
        if (cls is { } c && d.Classes.TryGetValue(ClassKey(c), out (string Art, double Metres, string? Icao) k))
        {
            return (d.Art[k.Art], k.Metres, null);
        }
        // At the control's default 4.7 px/m, this 15.5 m default draws 72.85 px long; it throws if
        // the file has no lightJet drawing.
        return (d.Art["lightJet"], 15.5, null);
    }

    /// <summary>
    /// Any enum value not listed maps to the regional/group charter card.
    /// </summary>
    internal static string ClassKey(AircraftClass c) => c switch
    {
        AircraftClass.PistonSingle => "Piston Single",
        AircraftClass.PistonTwin => "Piston Twin",
        AircraftClass.Turboprop => "Turboprop",
        AircraftClass.VeryLightJet => "Very Light Jet",
        AircraftClass.LightJet => "Light Jet",
        AircraftClass.MidsizeJet => "Midsize Jet",
        AircraftClass.SuperMidsizeJet => "Super Midsize Jet",
        AircraftClass.LargeJet => "Large Jet",
        AircraftClass.UltraLongRangeJet => "Ultra Long Range Jet",
        AircraftClass.Vvip => "VVIP / ACJ / BBJ",
        _ => "Regional / Group Charter",
    };

    /// <devdoc>Testable without WPF.</devdoc>
    internal static Dictionary<string, (string Art, double Metres, string? Icao)> ReadEntries(JsonElement e) =>
        e.EnumerateObject().ToDictionary(
            p => p.Name,
            p => (DrawingKey(p.Value), p.Value.GetProperty("metres").GetDouble(),
                p.Value.TryGetProperty("icao", out JsonElement icao) ? icao.GetString() : null),
            StringComparer.Ordinal);

    /// <summary>A single drawing, or an engine-count map whose last entry is taken.</summary>
    internal static string DrawingKey(JsonElement v) => v.TryGetProperty("drawing", out JsonElement e)
        ? e.GetString()!
        : v.TryGetProperty("drawingByEngines", out JsonElement m)
            ? m.EnumerateObject().Last().Value.GetString()!
            : "lightJet";

    internal static Data Parse(Stream stream)
    {
        using JsonDocument doc = JsonDocument.Parse(stream);
        JsonElement root = doc.RootElement;
        var art = new Dictionary<string, AircraftArt>(StringComparer.Ordinal);
        foreach (JsonProperty p in root.GetProperty("drawings").EnumerateObject())
        {
            var parts = new List<DrawingPart>();
            foreach (JsonElement part in p.Value.GetProperty("parts").EnumerateArray())
            {
                var g = Geometry.Parse(part.GetProperty("d").GetString()!);
                g.Freeze();
                // Only the role's first character is kept, and an empty role string throws. The
                // geometry is frozen, so one instance can be shared by every control and render.
                parts.Add(new DrawingPart(g, part.GetProperty("role").GetString()![0],
                    part.TryGetProperty("gear", out JsonElement gear) && gear.GetBoolean()));
            }
            // A repeated drawing key overwrites the earlier one, whereas ReadEntries' ToDictionary
            // throws on a repeated type or class name.
            art[p.Name] = new AircraftArt(p.Name, p.Value.GetProperty("name").GetString()!,
                p.Value.GetProperty("top").GetDouble(),
                p.Value.TryGetProperty("fixedGear", out JsonElement fixedGear) && fixedGear.GetBoolean(),
                parts);
        }
        return new Data(art, ReadEntries(root.GetProperty("types")), ReadEntries(root.GetProperty("classes")));
    }

    private static Data Load()
    {
        using Stream stream = Application.GetResourceStream(new Uri(
            "pack://application:,,,/BelveRo;component/Assets/AircraftDrawings.json")!)!.Stream;
        return Parse(stream);
    }

    /// <summary>Parsed once, because both lookups are on the drawing's render path.</summary>
    internal sealed record Data(
        IReadOnlyDictionary<string, AircraftArt> Art,
        IReadOnlyDictionary<string, (string Art, double Metres, string? Icao)> Types,
        IReadOnlyDictionary<string, (string Art, double Metres, string? Icao)> Classes);
}
