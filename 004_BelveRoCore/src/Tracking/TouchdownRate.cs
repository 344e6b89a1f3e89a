/*
 * Works out and reports a landing's sink rate. HeightRate derives feet per minute from two
 * height-above-ground samples and rejects spans that are empty, too wide or climbing. Fpm converts
 * the sim's own reading. Words and ShortWords name a TouchdownSource for reports and lists, and
 * Line joins these figures from a TouchdownDetail into the receipt sentence.
 */
using System.Globalization;

namespace BelveRo.Core.Tracking;

/// <summary>
/// The rate of an arrival, worked out from the change in height above the ground between two samples
/// rather than only from the sim's report (see <see cref="TouchdownDetail"/>).
/// </summary>
public static class TouchdownRate
{
    /// <summary>
    /// The widest gap between the two samples the height is taken across, and between them and the
    /// contact — across a long gap (a pause, a replay scrub) the rate between them means nothing.
    /// </summary>
    public const double MostSpanSeconds = 2.5;

    /// <summary>
    /// The height rate across the final approach in feet per minute, or null when what the recording holds
    /// will not carry one — a rate that comes out climbing, a gap between the samples that is empty or too
    /// wide, or a contact that comes before the second sample or too long after it.
    /// </summary>
    public static double? HeightRate(SimSample before, SimSample last, SimSample? contact = null)
    {
        // Times are rounded to the millisecond before subtracting, so tiny float noise cannot turn
        // an equal pair into a positive span.
        var span = Math.Round(last.SimTimeSeconds, 3) - Math.Round(before.SimTimeSeconds, 3);
        if (span <= 0 || span > MostSpanSeconds)
        {
            return null;
        }

        // The contact must fall at or after the last sample and within MostSpanSeconds of it; a
        // zero tail passes.
        if (contact is not null)
        {
            var tail = Math.Round(contact.SimTimeSeconds, 3) - Math.Round(last.SimTimeSeconds, 3);
            if (tail < 0 || tail > MostSpanSeconds)
            {
                return null;
            }
        }

        // Example: before at 100.0 s and 12.0 ft, last at 100.5 s and 9.5 ft, gives span 0.5 and
        // (9.5 − 12.0) / 0.5 × 60 = −300 fpm, so a descent comes out negative.
        var rate = Math.Round((Math.Round(last.AltitudeAglFt, 3) - Math.Round(before.AltitudeAglFt, 3))
            / span * 60);
        // Only a positive, climbing result is dropped; a level reading of 0 is returned.
        return rate > 0 ? null : rate;
    }

    /// <summary>
    /// The rate the sim reported in feet per second, turned into feet per minute with its sign reversed
    /// and rounded to the whole foot.
    /// </summary>
    public static double Fpm(double readingFps)
    {
        // The reading is rounded to three places before scaling; −5.0 fps becomes 300 fpm and 2.5
        // fps becomes −150 fpm.
        return Math.Round(-Math.Round(readingFps, 3) * 60);
    }

    /// <summary>
    /// The rate's source in the words a report uses.
    /// </summary>
    public static string Words(TouchdownSource source)
    {
        // Any source other than the two named ones, including an undefined enum value, reads as
        // the vertical speed.
        return source switch
        {
            TouchdownSource.SimReading => "the sim's touchdown reading",
            TouchdownSource.Height => "the height above the ground",
            _ => "the vertical speed"
        };
    }

    /// <summary>
    /// The rate's source in the couple of words a pilot sees in a list — <c>vertical speed</c>,
    /// <c>sim reading</c> and <c>height</c>.
    /// </summary>
    public static string ShortWords(TouchdownSource source)
    {
        return source switch
        {
            TouchdownSource.SimReading => "sim reading",
            TouchdownSource.Height => "height",
            _ => "vertical speed"
        };
    }

    /// <summary>
    /// The line the pilot reads, with the receipt spelled out: the rate taken and its source, the sim's
    /// reading, the height rate and the vertical speed in whole feet per minute, and the G load. A figure
    /// that is not there reads <c>none</c>.
    /// </summary>
    public static string Line(TouchdownDetail d, double? g)
    {
        static string Of(double? fpm)
        {
            // Rounded to the whole foot with the invariant culture, so the number never picks up a
            // local decimal or group separator.
            return fpm is double f ? f.ToString("0", CultureInfo.InvariantCulture) + " fpm" : "none";
        }

        // The invariant culture keeps the G value's decimal point a dot whatever the machine's
        // culture.
        return string.Create(CultureInfo.InvariantCulture, $"Touchdown {d.Fpm:0} fpm, from {Words(d.Source)}. "
            + $"The sim's reading {Of(d.SimReadingFpm)}; the height above the ground {Of(d.HeightFpm)}; "
            + $"the vertical speed {d.VerticalSpeedFpm:0} fpm; {g:0.00} G.");
    }
}
