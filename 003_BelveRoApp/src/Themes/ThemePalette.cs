/*
 * Publishes the chosen accent palette into the application's resource dictionary, replacing accent
 * colours and frozen brushes under fixed keys for whatever theme ThemeLook.Current names. Apply is
 * the single path. It records the requested key in _wanted and resolves it through Find, which
 * falls back to Default. It then sets Current and writes every resource. SetCompany and ApplyAgain
 * both route back through Apply, so a company colour that arrives later, or a theme change,
 * re-publishes the same choice. PaletteChoice turns one palette into a picker row whose swatch
 * brushes come from the theme current at construction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace BelveRo.App.Themes;

/// <summary>
/// One of the alternative accents chosen in Settings ⇒ Appearance. They
/// recolour the accent of the *current* theme; the canvas, the surface and
/// the ink never change.
/// </summary>
public static class ThemePalette
{
    // Alpha of the selection tint: the accent in Graphite, white in Midnight.
    public const byte SoftPickedAlpha = 0x20;
    public const byte MidnightPickedAlpha = 0x0C;

    public static readonly Color MidnightGround = Color.FromRgb(26, 41, 65);

    private static readonly Color SoftInk = Color.FromRgb(34, 29, 23);
    private static readonly Color MidnightInk = Color.FromRgb(6, 17, 36);

    /// <summary>
    /// Holds the key as requested, which can differ from Current.Key: asking for "Company" before a
    /// company palette exists resolves to Default, yet _wanted keeps "Company" so a later
    /// SetCompany can apply it.
    /// </summary>
    private static String? _wanted;
    /// <summary>
    /// Unpacks a 0xRRGGBB literal; the byte casts keep only the low eight bits after each shift, so
    /// 0x123456 gives R 0x12, G 0x34, B 0x56, and bits above the 24th are dropped.
    /// </summary>
    private static Color C(uint rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    // The fixed set.
    public static IReadOnlyList<Palette> All { get; } = new Palette[]
    {
        new("Gold", "Brand gold", "The logo's gold", C(0xC9A35F), C(0x755411), SoftInk,
            C(0xECE1CC), C(0xD0A868), C(0xD8B576),
            MidnightInk, C(0x8F6705), C(0xB0842C)),
        new("SignalOrange", "Signal orange", "Graphite's own", C(0xFF7A1A), C(0x914000), SoftInk,
            C(0xF5DBC1), C(0xFF7A1A), C(0xF8A87E),
            MidnightInk, C(0x9C4709), C(0xCA713E)),
        new("Cobalt", "Cobalt", "A cool blue", C(0x4C9AFF), C(0x215AA2), SoftInk,
            C(0xD8E0E6), C(0x4C9AFF), C(0x92C1FF),
            MidnightInk, C(0x2A63AB), C(0x548DDA)),
        new("Jade", "Jade", "A clear green", C(0x3CCB7F), C(0x046D3D), SoftInk,
            C(0xD6E8D1), C(0x3CCB7F), C(0x81D39F),
            MidnightInk, C(0x097744), C(0x3BA369)),
        new("Amber", "Amber", "A warm yellow", C(0xF5B544), C(0x795300), SoftInk,
            C(0xF3E4C8), C(0xF5B544), C(0xE5B568),
            MidnightInk, C(0x8E6202), C(0xB48226)),
        new("Violet", "Violet", "A soft purple", C(0xB49BFF), C(0x60489B), SoftInk,
            C(0xE9E0E6), C(0xB49BFF), C(0xC2B0FE),
            MidnightInk, C(0x6951A5), C(0x917BD3)),
    };

    /// <summary>
    /// The first preset, and the fallback Find returns for any key it cannot match.
    /// </summary>
    public static Palette Default => All[0];
    public static Palette Current { get; private set; } = All[0];

    /// <summary>
    /// The tenant's own colour, when one is set and valid — listed after the
    /// presets. Null until <see cref="SetCompany"/> is called with a valid value.
    /// </summary>
    public static Palette? Company { get; private set; }

    /// <summary>
    /// The company palette is appended after the six presets only when one exists; otherwise All
    /// itself is returned without building a new list.
    /// </summary>
    public static IReadOnlyList<Palette> Choices => Company is { } c
        ? [.. All, c] : (IReadOnlyList<Palette>)All;

    public static void SetCompany(String? primaryHex)
    {
        Company = CompanyPalette.From(primaryHex);
        // Re-applies only when the user's wanted key is Company, so setting or clearing the
        // company colour shows at once; if Company is now null, Find falls back to Default while
        // _wanted still says Company.
        if (String.Equals(_wanted, "Company", StringComparison.OrdinalIgnoreCase)) Apply(_wanted);
    }

    /// <summary>
    /// Re-publishes the last key applied.
    /// </summary>
    public static void ApplyAgain() => Apply(_wanted ?? Current.Key);

    /// <summary>
    /// Matching is case-insensitive, and every path ends in a palette, since both the Company
    /// branch and the preset search fall back to Default.
    /// </summary>
    public static Palette Find(String key)
        => String.Equals(key, "Company", StringComparison.OrdinalIgnoreCase)
            ? Company ?? Default
            : All.FirstOrDefault(p => String.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase)) ?? Default;

    /// <summary>
    /// Publishes the palette's accent for the current theme.
    /// </summary>
    public static void Apply(String key)
    {
        // Stored before resolving, so the request survives even when Find falls back to Default.
        _wanted = key;
        var p = Find(key);
        Current = p;
        var r = Application.Current?.Resources;
        // Without a running WPF Application, Current still changes but nothing is published.
        if (r is null) return;
        var theme = ThemeLook.Current;
        var fill = p.Fill(theme);
        var text = p.Text(theme);
        var on = p.OnFill(theme);
        // Every theme name other than Midnight is treated as Graphite here.
        var graphite = theme != "Midnight";

        r["AccentColor"] = fill;
        r["AccentBrush"] = Frozen(fill);
        r["AccentGradientBrush"] = Frozen(fill);
        r["AccentLineBrush"] = Frozen(fill);
        r["OnAccentBrush"] = Frozen(on); // every ink standing on the fill
        r["AccentTextColor"] = text;
        r["AccentTextBrush"] = Frozen(text);
        r["Tone.Accent"] = text; // so a [Tone.Accent] glyph keeps up with the palette
        // Ruler marks: ink in Graphite, the accent itself in Midnight.
        r["AccentRuleBrush"] = Frozen(graphite ? SoftInk : fill);
        r["AccentSoftBrush"] = Frozen(p.Ground(theme));
        // In Graphite the tint is the fill's own RGB at alpha 0x20 (32 of 255, about 12.5%); in
        // Midnight it is white at 0x0C whatever the palette.
        var picked = graphite
            ? Color.FromArgb(SoftPickedAlpha, fill.R, fill.G, fill.B)
            : Color.FromArgb(MidnightPickedAlpha, 255, 255, 255);
        r["NavSelectedBrush"] = Frozen(picked);
        r["ListRowSelectedBrush"] = Frozen(picked);
        // Horizontal gradient (angle 0) fading the fill from alpha 0x4D to fully transparent at
        // 94% of the width; the last 6% stays transparent.
        r["AccentNavBrush"] = FrozenBrush(new LinearGradientBrush(new GradientStopCollection
        {
            new(Color.FromArgb(0x4D, fill.R, fill.G, fill.B), 0),
            new(Color.FromArgb(0x00, fill.R, fill.G, fill.B), 0.94),
        }, 0));
        // Vertical gradient (angle 90) from the fill lightened 38% toward white down to the fill
        // darkened 4% toward black; a channel of 100 becomes 100 + 155 × 0.38 ≈ 159 at the top and
        // 96 at the bottom.
        r["AccentButtonBrush"] = FrozenBrush(new LinearGradientBrush(
            Mix(fill, Colors.White, 0.38), Mix(fill, Colors.Black, 0.04), 90));

        // The button's raised glow and edge.
        r["AccentGlowColor"] = Color.FromArgb(0x5C, fill.R, fill.G, fill.B);
        r["AccentEdgeBrush"] = Frozen(Color.FromArgb(0xB8, fill.R, fill.G, fill.B));
        // The accent's own segment, used on segmented controls. Midnight's is
        // white at 17%; Graphite's is the accent at 34%.
        r["AccentSegmentBrush"] = Frozen(theme == "Midnight"
            ? Color.FromArgb(0x2B, 0xFF, 0xFF, 0xFF)
            : Color.FromArgb(0x57, fill.R, fill.G, fill.B));

        // The data series — legends, progress bars and chart fills.
        var chart = p.Chart(theme);
        r["AccentChartColor"] = chart;
        r["AccentChartBrush"] = Frozen(chart);
        r["AccentWashBrush"] = Frozen(Wash(chart)); // the wash behind a selected row

        ToneBrushConverter.Reset();
    }

    /// <summary>
    /// Published brushes are frozen, so they are immutable and shareable; a later Apply replaces
    /// them under the same keys instead of mutating them.
    /// </summary>
    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// 10% of a colour — the wash behind a selected row.
    /// </summary>
    public static Color Wash(Color c) => Color.FromArgb(0x1A, c.R, c.G, c.B);

    // Plain sRGB mixing for the gloss.
    public static Color Mix(Color a, Color b, Double t) => Color.FromRgb(
        (Byte)Math.Round(a.R + (b.R - a.R) * t),
        (Byte)Math.Round(a.G + (b.G - a.G) * t),
        (Byte)Math.Round(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Freezes in place and returns the same instance, so a gradient can be built, frozen and
    /// stored in one expression.
    /// </summary>
    private static Brush FrozenBrush(Brush b) { b.Freeze(); return b; }
}

/// <summary>One row of the Appearance picker.</summary>
public sealed partial class PaletteChoice(Palette palette) : ObservableObject
{
    public String Key { get; } = palette.Key;
    public String Name { get; } = palette.Name;
    public String Note { get; } = palette.Note;
    /// <summary>
    /// Swatch colours are fixed when the row is created; rows built before a theme switch keep the
    /// old theme's colours.
    /// </summary>
    public Brush Swatch { get; } = Frozen(palette.Fill(ThemeLook.Current));
    public Brush OnSwatch { get; } = Frozen(palette.OnFill(ThemeLook.Current));

    /// <summary>
    /// The toolkit generates a public IsSelected property with change notification from this field.
    /// </summary>
    [ObservableProperty] private Boolean _isSelected;

    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }
}
