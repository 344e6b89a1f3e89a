/*
 * The small text helpers every view and EFB panel writes with: the culture amounts and times are
 * printed in, time left ("2d 5h", "1h 30m", "12m"), a countdown to an instant, its urgency tone,
 * a day and time in UTC, hours and minutes, a vertical speed as a gauge shows it, and enum names
 * split into words. Nothing here reads the clock: the caller passes "now".
 */
using System.Globalization;
using System.Text;

namespace BelveRo.Data.Views;

/// <summary>Text helpers shared by the data views, the EFB and the desktop pages.</summary>
public static class ViewText
{
    /// <summary>The culture amounts, dates and times are written in, whatever the machine's.</summary>
    public static readonly CultureInfo Usd = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// The time left: two days or more gives "2d 5h", from an hour "1h 30m", below that minutes
    /// only ("12m"), never fewer than <paramref name="minMinutes"/>.
    /// </summary>
    public static string TimeLeft(TimeSpan t, int minMinutes = 0)
    {
        if (t.TotalDays >= 2) return $"{(int)t.TotalDays}d {t.Hours}h";
        if (t.TotalHours >= 1) return $"{(int)t.TotalHours}h {t.Minutes:00}m";
        return $"{Math.Max(minMinutes, (int)Math.Max(0, t.TotalMinutes))}m";
    }

    /// <summary>How long until an instant: "in 3h 20m", or "now" once it has come.</summary>
    public static string Countdown(DateTime atUtc, DateTime nowUtc) =>
        atUtc <= nowUtc ? "now" : "in " + TimeLeft(atUtc - nowUtc, 1);

    /// <summary>The tone a deadline reads in: under an hour urgent, under six soon, else later.</summary>
    public static string Urgency(TimeSpan left) =>
        left.TotalHours < 1 ? "Urgent" : left.TotalHours < 6 ? "Soon" : "Later";

    /// <summary>
    /// The day and time of a UTC instant, "Mon 12 Jan 14:05Z"; the year goes on only when it is
    /// not the year of <paramref name="nowUtc"/>.
    /// </summary>
    public static string DayTime(DateTime utc, DateTime nowUtc) =>
        utc.ToString(utc.Year == nowUtc.Year ? "ddd d MMM HH:mm" : "ddd d MMM yyyy HH:mm", Usd) + "Z";

    /// <summary>Minutes as hours and minutes: 125 gives "2:05".</summary>
    public static string HoursMinutes(double minutes)
    {
        var whole = (int)Math.Round(Math.Max(0, minutes));
        return $"{whole / 60}:{whole % 60:00}";
    }

    /// <summary>A vertical speed as the gauge shows it, to the nearest 10 fpm.</summary>
    public static double Fpm(double fpm) => Math.Round(fpm / 10) * 10;

    /// <summary>CamelCase or snake_case split into spaced words: "MaintenanceCheck A2" gives "Maintenance Check A2".</summary>
    public static string Words(string value)
    {
        var text = new StringBuilder(value.Length + 8);
        for (var i = 0; i < value.Length; i++)
        {
            var c = value[i];
            if (c == '_') { if (text.Length > 0 && text[^1] != ' ') text.Append(' '); continue; }
            // A capital starts a word after a lower-case letter or digit, or before a lower-case
            // letter at the end of a run of capitals ("ABCDef" gives "ABC Def").
            if (char.IsUpper(c) && i > 0 && text.Length > 0 && text[^1] != ' '
                && (char.IsLower(value[i - 1]) || char.IsDigit(value[i - 1])
                    || (char.IsUpper(value[i - 1]) && i + 1 < value.Length && char.IsLower(value[i + 1]))))
                text.Append(' ');
            text.Append(c);
        }
        return text.ToString();
    }
}
