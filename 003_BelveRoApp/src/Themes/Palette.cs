/*
 * One accent palette: its key, name and note for the Appearance picker, and its colours for each
 * look. Soft (light grounds) has a fill, a darker text colour, the ink that stands on the fill and
 * a light ground; Midnight (dark grounds) has its own fill, a lighter text colour, its ink, a dark
 * ground and the colour its charts are drawn in. Soft's charts take the fill. Every look other than
 * Midnight reads Soft's colours.
 */
using System.Windows.Media;

namespace BelveRo.App.Themes;

/// <summary>An accent, as each look wears it.</summary>
public sealed record Palette(
    string Key, string Name, string Note,
    Color SoftFill, Color SoftText, Color SoftOnFill, Color SoftGround,
    Color MidnightFill, Color MidnightText, Color MidnightOnFill, Color MidnightGround, Color MidnightChart)
{
    public Color Fill(string theme) => theme == ThemeLook.Midnight ? MidnightFill : SoftFill;

    public Color Text(string theme) => theme == ThemeLook.Midnight ? MidnightText : SoftText;

    public Color OnFill(string theme) => theme == ThemeLook.Midnight ? MidnightOnFill : SoftOnFill;

    public Color Ground(string theme) => theme == ThemeLook.Midnight ? MidnightGround : SoftGround;

    public Color Chart(string theme) => theme == ThemeLook.Midnight ? MidnightChart : SoftFill;
}
