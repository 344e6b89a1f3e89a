using System.Globalization;

namespace BelveRo.App;

/// <summary>Small display formatters shared by the pages.</summary>
internal static class Formats
{
    /// <summary>The culture amounts are written in, shared with the data views.</summary>
    public static readonly CultureInfo Usd = BelveRo.Data.Views.ViewText.Usd;

    /// <summary>The remaining time, written the way the data views write it.</summary>
    public static string TimeLeft(TimeSpan t, int minMinutes = 0) => BelveRo.Data.Views.ViewText.TimeLeft(t, minMinutes);

    /// <summary>Splits CamelCase or snake_case into spaced words ("MaintenanceCheck A2" to "Maintenance Check A2").</summary>
    public static string Words(string value) => BelveRo.Data.Views.ViewText.Words(value);
}
