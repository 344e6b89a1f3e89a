/*
 * The globe on screen, for those that read its size and turn (EarthGround): the first glass frame
 * in the window's visual tree, whatever page holds it; null while no page shows one.
 */
using System.Windows;
using System.Windows.Media;
using BelveRo.App.Controls;

namespace BelveRo.App;

public partial class MainWindow
{
    /// <summary>The glass frame the window shows now, found by walking its visual tree.</summary>
    internal GlassFrame? Ground => First(this);

    private static GlassFrame? First(DependencyObject node)
    {
        if (node is GlassFrame glass) return glass;
        for (int i = 0, n = VisualTreeHelper.GetChildrenCount(node); i < n; i++)
            if (First(VisualTreeHelper.GetChild(node, i)) is { } found) return found;
        return null;
    }
}
