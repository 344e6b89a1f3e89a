using System.Globalization;

namespace BelveRo.App.Pages
{
    /// <summary>
    /// Tiny projection record for the charter's recency-histogram
    /// XAML rendering. Hours drive the text label and the
    /// BarHeight sizes the bar.
    /// </summary>
    public sealed record MonthHours(string Month, double Hours, double BarHeight)
    {
        /// <summary>
        /// Pre-formatted "X.X" string for the bar's text label, or
        /// empty when the month has no hours.
        /// </summary>
        public string HoursText => Hours > 0
            ? Hours.ToString("0.#", CultureInfo.InvariantCulture)
            : "";
    }
}
