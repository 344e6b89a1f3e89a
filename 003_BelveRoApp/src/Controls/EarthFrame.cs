using System.Windows;
using System.Windows.Media;
using static BelveRo.App.Controls.Earth;
using BelveRo.Core;
using BelveRo.Core.Maps;

namespace BelveRo.App.Controls;

/// <summary>
///     One press of the earth, made: a world view and the size it is dressed for, its detail, the
///     hour, the layers painted apart as drawings - everything done before the lock.
/// </summary>
/// <remarks>
///     <see cref="Base"/> is the land with the day and its shadow; <see cref="Marks"/> is the
///     borders, the coast, the grid, the fleet and the aircraft; <see cref="Soft"/> is the soft
///     part - the fades, the halo and the glows. A drawing repaints rather than refetches, so the
///     lock holds where it was pressed while this builds.
/// </remarks>
public sealed record EarthFrame(EarthView View, Size Size, bool Night, double Dpi, bool Draft,
    Drawing Base, Drawing Marks, Drawing Soft)
{
    /// <summary>When the sun is set here and now, or null to let it run the clock.</summary>
    public DateTime? Sun { get; init; }

    /// <summary>Look out along the sun.</summary>
    public bool SunLook { get; init; }

    /// <summary>Whether the borders are dressed in.</summary>
    public bool Borders { get; init; }

    /// <summary>Whether the market's own marks and the company's own marks are dressed in.</summary>
    public (bool Market, bool Company) Ground { get; init; }

    /// <summary>Whether the marks are dressed for the night.</summary>
    public bool MarksNight { get; init; }

    /// <summary>Whether the fades are dressed for the night.</summary>
    public bool FadesNight { get; init; }

    /// <summary>The night's dimming over the ground.</summary>
    public double Veil { get; init; }

    /// <summary>Whether the marks sit over the fades - they no longer share one night.</summary>
    public bool MarksOverFades => MarksNight != FadesNight;

    /// <summary>The city lights held apart for the lazy paint; empty when none are held apart.</summary>
    internal IReadOnlyList<CityMark> Cities { get; init; } = Array.Empty<CityMark>();

    /// <summary>The land for this size, from the deepest ready stock the press pinned it over.</summary>
    public EarthDetail? Detail { get; init; }

    /// <summary>The field's bake for this width, when there is one.</summary>
    public System.Windows.Media.Imaging.BitmapSource? Baked { get; init; }
}
