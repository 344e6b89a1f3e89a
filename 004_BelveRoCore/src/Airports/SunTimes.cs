/*
 * Computes sunrise and sunset in UTC for a position from the fractional year. The local day sets
 * the day of year. The equation of time and the solar declination come from short trigonometric
 * series, and the hour angle at the civil zenith sets how far each event lies from solar noon.
 * When both times are null, the out flag tells polar day from polar night.
 */
namespace BelveRo.Core.Airports;

/// <summary>Civil sunrise and sunset from the position and the date.</summary>
public static class SunTimes
{
    private const double Zenith = 90.833; // civil, with refraction

    /// <summary>The sun, worked out the long way so this library needs no reference beyond the
    /// framework. Null when the sun never rises or never sets on that day.</summary>
    public static (DateTime? Sunrise, DateTime? Sunset) Of(DateTime utc, double latitude, double longitude, out bool allDay)
    {
        // NOAA's algorithm, times rounded to the minute. The day used is the local day at the position.
        var day = utc.AddHours(longitude / 15).Date;
        int doy = day.DayOfYear, days = DateTime.IsLeapYear(day.Year) ? 366 : 365;
        double offsetHours = 12 - longitude / 15;
        // gamma is the fractional year in radians, taken at the position's solar noon.
        double gamma = 2 * Math.PI / days * (doy - 1 + (offsetHours - 12) / 24);

        double equationOfTime = 229.18 * (0.000075 + 0.001868 * Math.Cos(gamma)
            - 0.032077 * Math.Sin(gamma) - 0.014615 * Math.Cos(2 * gamma) - 0.040849 * Math.Sin(2 * gamma));
        double declination = 0.006918 - 0.399912 * Math.Cos(gamma) + 0.070257 * Math.Sin(gamma)
            - 0.006758 * Math.Cos(2 * gamma) + 0.000907 * Math.Sin(2 * gamma)
            - 0.002697 * Math.Cos(3 * gamma) + 0.00148 * Math.Sin(3 * gamma);

        double latRad = latitude * Math.PI / 180;
        double ha = (Math.Cos(Zenith * Math.PI / 180) / (Math.Cos(latRad) * Math.Cos(declination)))
            - Math.Tan(latRad) * Math.Tan(declination);
        allDay = ha < -1; // the sun never sets today
        if (ha < -1 || ha > 1) return (null, null); // it never rises or never sets

        double hourAngle = Math.Acos(ha) * 180 / Math.PI;
        var basis = DateTime.SpecifyKind(day, DateTimeKind.Utc);
        // 720 minutes is noon at Greenwich, and each degree of longitude shifts it by 4 minutes.
        // At 0° with a 90° hour angle and no equation of time, sunrise is 06:00 and sunset 18:00.
        var sunrise = basis.AddMinutes(720 - 4 * (longitude + hourAngle) - equationOfTime);
        var sunset = basis.AddMinutes(720 - 4 * (longitude - hourAngle) - equationOfTime);
        return (Minute(sunrise), Minute(sunset));
    }

    // rounded to the nearest minute
    private static DateTime Minute(DateTime t) { var r = t.AddSeconds(30); return new DateTime(r.Year, r.Month, r.Day, r.Hour, r.Minute, 0, DateTimeKind.Utc); }
}
