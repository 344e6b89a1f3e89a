/*
 * Turns a byte array into a card face: each of the first five bytes, taken modulo a table's
 * length, picks a palette, a type pair, a mark, a layout and a brand treatment. ForPrint starts
 * from a hex print and For from a client's cached print; both fall back to the 16 bytes of a Guid,
 * of which only the first five are read. The same bytes always yield the same face. Brushes and
 * mark geometries are built once per distinct string, frozen and cached under a lock, so every
 * card with the same colour or mark shares one instance.
 */
using System.Windows;
using System.Windows.Media;
using BelveRo.Core;

namespace BelveRo.App.Pages;

/// <summary>The client cards' faces: 10 palettes, 11 type pairs and 12 marks (one of
/// them the monogram), each picked by a byte of the card's print.
/// Pure data; the view decides nothing.</summary>
public static class CardDesigns
{
    /// <summary>(stock, ink, accent, muted) hex.</summary>
    internal static readonly (string Stock, string Ink, string Accent, string Muted)[] Papers =
    [
        ("#F4F1EA", "#1F2328", "#8C6D3A", "#5E6168"), // ivory + bronze
        ("#FAFAF7", "#14243B", "#1F5AA6", "#5D6775"), // white + corporate blue
        ("#D8C3A0", "#33281C", "#7A4E2D", "#5C4C38"), // brown kraft + chestnut
        ("#1C2A44", "#F2EFE6", "#D2B06A", "#A9B3C6"), // navy + gold
        ("#26272B", "#EDEDED", "#E06A4E", "#A3A6AB"), // graphite + coral
        ("#1F3A30", "#F1EEE4", "#C9B37E", "#AEBFB4"), // hunter green + ivory
        ("#4A1C26", "#F5EDE6", "#E2C08D", "#CDB4AE"), // burgundy + cream
        ("#E8EDF3", "#1B2B3A", "#2E7D6F", "#56677A"), // light grey + teal
        ("#FFFFFF", "#111111", "#C8102E", "#5A5A5A"), // white + black + red
        ("#EFE8DD", "#2B2B2B", "#3D5A80", "#666059"), // ivory + lake blue
    ];

    /// <summary>(body, branded) family names.</summary>
    private static readonly (string Body, string Branded)[] Fonts =
    [
        ("Georgia", "Georgia"),
        ("Palatino Linotype", "Palatino Linotype"),
        ("Cambria", "Cambria"),
        ("Segoe UI", "Segoe UI"),
        ("Bahnschrift", "Bahnschrift"),
        ("Trebuchet MS", "Trebuchet MS"),
        ("Constantia", "Constantia"),
        ("Corbel", "Corbel"),
        ("Franklin Gothic Medium", "Franklin Gothic Medium"),
        ("Georgia", "Franklin Gothic Medium"), // serif body over a block logo
        ("Segoe UI", "Georgia"), // block body over a serif logo
    ];

    /// <summary>Vector marks — path data for a 0–24 viewbox, even-odd filled. Null is the
    /// monogram: the company's initials in type.</summary>
    private static readonly string?[] Marks =
    [
        // concentric rings
        "M12,1 A11,11 0 1 1 11.99,1 Z M12,5 A7,7 0 1 0 12.01,5 Z M12,9.5 A2.5,2.5 0 1 1 11.99,9.5 Z",
        // diamond (concentric)
        "M12,1 L23,12 L12,23 L1,12 Z M12,6 L18,12 L12,18 L6,12 Z",
        // overlapping circles
        "M8,4 A8,8 0 1 1 7.99,4 Z M16,4 A8,8 0 1 1 15.99,4 Z",
        // peaks
        "M1,21 L9,5 L13,13 L16,8 L23,21 Z",
        // steps — three varied columns
        "M2,14 H7 V22 H2 Z M9.5,9 H14.5 V22 H9.5 Z M17,3 H22 V22 H17 Z",
        // chevron
        "M1,7 L12,15 L23,7 V12.5 L12,20.5 L1,12.5 Z",
        // folded page (concentric)
        "M2,2 H16 L22,8 V22 H2 Z M7,7 H14 L17,10 V17 H7 Z",
        // hexagon (concentric)
        "M12,1 L21.5,6.5 V17.5 L12,23 L2.5,17.5 V6.5 Z M12,6 L17,9 V15 L12,18 L7,15 V9 Z",
        // half-sun
        "M2,15 A10,10 0 0 1 22,15 Z M1,18 H23 V20 H1 Z",
        null, // no mark of its own — monogram
        // four squares
        "M3,3 H11 V11 H3 Z M13,3 H21 V11 H13 Z M3,13 H11 V21 H3 Z M13,13 H21 V21 H13 Z",
        // triangle (concentric)
        "M12,2 L22,21 H2 Z M12,9 L17,18.5 H7 Z",
    ];

    /// <summary>Where the brand sits on the card.</summary>
    private static readonly string[] Layouts = ["Top", "Centre", "Band"];

    /// <summary>A face from a print's five bytes, falling back to the firm's id where the
    /// print is missing or malformed.</summary>
    public static CardDesign ForPrint(string? print, Guid firmId, string company, string name)
    {
        // A missing or malformed print falls back to the firm id, so a firm without a print keeps
        // a stable face; the print "0A0B0C0D0E" becomes the bytes 10, 11, 12, 13, 14.
        return Printed(CardPrints.Bytes(print) ?? firmId.ToByteArray(), company, name);
    }

    public static CardDesign For(Guid clientId, string company, string name)
    {
        // The cache is filled only by CardPrints.Know, so until that runs every client gets the
        // face derived from its own id.
        return Printed(CardPrints.Of(clientId) ?? clientId.ToByteArray(), company, name);
    }

    private static CardDesign Printed(byte[] b, string company, string name)
    {
        // Tracing the bytes 10, 11, 12, 13, 14: 10 % 10 = 0 gives the ivory paper, 11 % 11 = 0
        // Georgia, 12 % 12 = 0 the rings, 13 % 3 = 1 Centre, and 14 % 3 = 2 the plain bold brand
        // at 14.5.
        var paper = Papers[b[0] % Papers.Length];
        var print = Fonts[b[1] % Fonts.Length];
        var mark = Marks[b[2] % Marks.Length];
        var layout = Layouts[b[3] % Layouts.Length];
        // The brand's type treatment: stamp, script or plain.
        var shape = b[4] % 3;
        // A null or blank company leaves the brand empty, which makes HasBrand false and sends the
        // monogram to the person's name instead.
        var ownName = (company?.Trim() ?? "");
        // The stamp spaces the name out, so "Sky Jet" becomes "SKY JET" with a hair space between
        // letters and an em space between words, which is why it uses the smallest size.
        var (brandWeight, brandStyle, brandSize, brand) = shape switch
        {
            0 => (FontWeights.SemiBold, FontStyles.Normal, 11.5, Spaced(ownName)),     // stamp
            1 => (FontWeights.Normal, FontStyles.Italic, 16.0, ownName),               // script
            _ => (FontWeights.Bold, FontStyles.Normal, 14.5, ownName),                 // plain
        };
        // BandInk reuses the stock colour, so text on a band drawn in the ink colour shows in the
        // paper's colour.
        return new CardDesign(
            Stock: Brush(paper.Stock),
            Ink: Brush(paper.Ink),
            Accent: Brush(paper.Accent),
            Muted: Brush(paper.Muted),
            BandInk: Brush(paper.Stock), // the invert: stock type on the ink band
            NameFont: new FontFamily(print.Body),
            BrandFont: new FontFamily(print.Branded),
            BrandWeight: brandWeight,
            BrandStyle: brandStyle,
            BrandSize: brandSize,
            Brand: brand,
            Logo: mark is null ? null : Geometry(mark),
            Monogram: Initials(ownName.Length > 0 ? ownName : name),
            Layout: layout);
    }

    /// <summary>The stamp's style: upper case, a hair space between letters and an em
    /// space between words.</summary>
    internal static string Spaced(string s)
        => string.Join("\u2003", s.ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries)
            .Select(w => string.Join("\u200A", w.ToCharArray())));

    /// <summary>The monogram: up to two words' leading letters.</summary>
    internal static string Initials(string s)
    {
        // Splitting on spaces, ampersands and hyphens with empty entries removed guarantees every
        // word has a first character; words starting with a digit or symbol are dropped, so
        // "Alpine & 3 Air" gives "AA" and "42 7" gives an empty monogram.
        var words = s.Split([' ', '&', '-'], StringSplitOptions.RemoveEmptyEntries)
            .Where(w => char.IsLetter(w[0])).ToList();
        return words.Count == 0 ? "" : string.Concat(words.Take(2).Select(w => char.ToUpperInvariant(w[0])));
    }

    /// <summary>
    /// Keys are the fixed hex and path strings from the tables above, so each cache holds at most
    /// one entry per palette colour or mark.
    /// </summary>
    private static readonly Dictionary<string, SolidColorBrush> Brushes = new();
    private static readonly Dictionary<string, Geometry> Geometries = new();

    private static SolidColorBrush Brush(string hex)
    {
        lock (Brushes)
        {
            // The lock makes the check-and-add atomic when cards are built from several threads;
            // without it two callers could each create and store a brush.
            if (Brushes.TryGetValue(hex, out var brush)) return brush;
            brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            // A frozen brush can no longer change, so one instance can be handed to every card and
            // read from any thread.
            brush.Freeze(); // shared across cards
            return Brushes[hex] = brush;
        }
    }

    private static Geometry Geometry(string data)
    {
        lock (Geometries)
        {
            if (Geometries.TryGetValue(data, out var geometry)) return geometry;
            // even-odd, so the inner subpaths punch holes in the outer ones
            var path = PathGeometry.CreateFromGeometry(System.Windows.Media.Geometry.Parse(data));
            path.FillRule = FillRule.EvenOdd;
            // Freezing after the fill rule is set fixes that rule for good on the shared geometry
            // that every card with this mark reuses.
            path.Freeze();
            return Geometries[data] = path;
        }
    }
}
