/*
 * Brushes by their resource key, read from the application's resources when asked, so a converter
 * that asks on each conversion follows a change of look. A key the resources lack gives a gray
 * brush rather than nothing.
 */
using System.Windows;
using System.Windows.Media;

namespace BelveRo.App.Controls;

/// <summary>The look's brushes, for code that can't use a DynamicResource.</summary>
public static class LiveBrushes
{
    public static Brush Resource(string key) =>
        Application.Current?.TryFindResource(key) as Brush ?? Brushes.Gray;
}
