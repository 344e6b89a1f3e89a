/*
 * Maps a tone string to a theme brush looked up through LiveBrushes: Warn and Bad get their own
 * brushes, and any other value, including null or a non-string, gets the muted text brush.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BelveRo.App.Controls;

/// <summary>
/// Converts a note's tone to its foreground brush.
/// </summary>
public sealed class NoteToneConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        LiveBrushes.Resource((value as string) switch
        {
            "Warn" => "WarnBrush",
            "Bad" => "DangerBrush",
            _ => "TextMutedBrush"
        });

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
