/*
 * Turns a tone name (Tones: "Good", "Warn", "Accent", a job type …) into the brush it is painted
 * with: the "Tone.<name>" colour of the application's resources, else the secondary text brush.
 * Brushes are made once per tone and kept; Reset forgets them when the palette or the look
 * changes a tone's colour.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace BelveRo.App.Themes;

/// <summary>A tone's brush, for bindings.</summary>
public sealed class ToneBrushConverter : IValueConverter
{
    private static readonly ConcurrentDictionary<string, Brush> Made = new();

    /// <summary>Forgets the brushes made, so the next ones take the resources as they are now.</summary>
    public static void Reset() => Made.Clear();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string { Length: > 0 } tone ? Made.GetOrAdd(tone, Make) : Brushes.Transparent;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException("A brush doesn't name its tone.");

    private static Brush Make(string tone)
    {
        var resources = Application.Current?.Resources;
        if (resources?["Tone." + tone] is Color color)
        {
            var brush = new SolidColorBrush(color);
            brush.Freeze();
            return brush;
        }
        return resources?["TextSecondaryBrush"] as Brush ?? Brushes.Gray;
    }
}
