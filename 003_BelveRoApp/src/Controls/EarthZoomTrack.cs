/*
 * The zoom bar's track: a vertical slider from 0 (the whole earth) at the foot to 1 (nearest) at
 * the top, between the bar's + and − steps.
 */
using System.Windows.Controls;

namespace BelveRo.App.Controls;

/// <summary>The earth's zoom, as a vertical slider.</summary>
internal sealed class EarthZoomTrack : Slider
{
    public EarthZoomTrack()
    {
        Orientation = Orientation.Vertical;
        IsMoveToPointEnabled = true;
    }
}
