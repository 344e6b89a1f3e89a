/*
 * The company's own colour as an accent palette. The primary (#RRGGBB) is the fill, brought within
 * reach of both looks first: a colour too dark to show on Midnight's ground is lightened, one too
 * light to show on Soft's is darkened, by the least step that does it. The text, ground and chart
 * colours are mixed from that fill towards black or white, and the ink on the fill is whichever of
 * near-black or white reads better on it.
 */
using System.Globalization;
using System.Windows.Media;

namespace BelveRo.App.Themes;

/// <summary>Builds the "Company" palette from the company's primary colour.</summary>
public static class CompanyPalette
{
    /// <summary>The relative luminance a fill is kept between.</summary>
    private const double Darkest = 0.10, Lightest = 0.70;

    private static readonly Color Ink = Color.FromRgb(20, 18, 16);

    /// <summary>The palette for the primary; null when it isn't a #RRGGBB colour.</summary>
    public static Palette? From(string? primaryHex)
    {
        if (Parse(primaryHex) is not { } primary) return null;
        var fill = Within(primary);
        var onFill = Luminance(fill) > 0.35 ? Ink : Colors.White;
        return new Palette("Company", "Your company", "Your company's own colour",
            fill, ThemePalette.Mix(fill, Colors.Black, 0.45), onFill, ThemePalette.Mix(fill, Colors.White, 0.8),
            fill, ThemePalette.Mix(fill, Colors.White, 0.35), onFill, ThemePalette.Mix(fill, Colors.Black, 0.45), fill);
    }

    /// <summary>What was done to the primary so it shows on both looks; empty when nothing was (or it isn't a colour).</summary>
    public static string Adjusted(string? primaryHex)
    {
        if (Parse(primaryHex) is not { } primary) return "";
        var fill = Within(primary);
        if (fill == primary) return "";
        var way = Luminance(fill) > Luminance(primary) ? "lighter" : "darker";
        return $"Shown a little {way} (#{fill.R:X2}{fill.G:X2}{fill.B:X2}) so it reads in both the light and the dark look.";
    }

    private static Color? Parse(string? hex) =>
        hex?.Trim() is { Length: 7 } h && h[0] == '#'
        && uint.TryParse(h.AsSpan(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var rgb)
            ? Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb)
            : null;

    /// <summary>The colour moved towards white or black in steps of 5% until its luminance is in range.</summary>
    private static Color Within(Color c)
    {
        var moved = c;
        for (double t = 0.05; Luminance(moved) < Darkest && t <= 1; t += 0.05) moved = ThemePalette.Mix(c, Colors.White, t);
        for (double t = 0.05; Luminance(moved) > Lightest && t <= 1; t += 0.05) moved = ThemePalette.Mix(c, Colors.Black, t);
        return moved;
    }

    /// <summary>The sRGB relative luminance, 0 (black) to 1 (white).</summary>
    private static double Luminance(Color c)
    {
        static double L(byte v) { var s = v / 255.0; return s <= 0.03928 ? s / 12.92 : Math.Pow((s + 0.055) / 1.055, 2.4); }
        return 0.2126 * L(c.R) + 0.7152 * L(c.G) + 0.0722 * L(c.B);
    }
}
