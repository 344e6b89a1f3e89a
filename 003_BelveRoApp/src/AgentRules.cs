/*
 * Static decision helpers. TakeUpOf chooses how a flight in hand is taken up from its rebuilt
 * tracker, and SameSimFlight decides whether a seen sim session continues the recorded samples.
 * The mark-file helpers tell a recent update by another writer apart from this app's own:
 * SaveOwnMark stores this app's stamp as UTC ticks in a side file, which OwnMark reads back and
 * UpdateUnderWay compares against.
 */
using System.IO;
using System.Globalization;
using BelveRo.Contracts;
using BelveRo.Core.Tracking;
using BelveRo.Data;

namespace BelveRo.App;

/// <summary>
/// Pure decisions behind the flight agent, kept out of the controls and the service
/// so they stay testable on their own.
/// </summary>
internal static class AgentRules
{
    /// <summary>
    /// Which take-up a flight in hand calls for: sent once the rebuilt tracking is
    /// complete; while it isn't, tracked on if the flight isn't stopped, otherwise
    /// sent when it has a block-out time and discarded when it hasn't.
    /// </summary>
    public static TakeUpKind TakeUpOf(ActiveFlight flight, FlightTracker rebuilt)
    {
        if (rebuilt.IsComplete)
        {
            return TakeUpKind.Send;
        }
        // Example: a stopped flight whose rebuild has a block-out time is sent as it stands, while
        // one stopped without a block-out time is discarded.
        return flight.Stopped is null
            ? TakeUpKind.Track
            : rebuilt.Result.BlockOutUtc is not null ? TakeUpKind.Send : TakeUpKind.Discard;
    }

    /// <summary>
    /// True when a sim session was seen and the instant it was seen from is no later
    /// than the last recorded sample.
    /// </summary>
    public static bool SameSimFlight(SimSample? recordedLast, int? seenSession,
                                     DateTime seenSinceUtc) =>
        recordedLast is not null && seenSession is not null &&
        seenSinceUtc <= recordedLast.WallUtc;

    /// <summary>
    /// True when the mark file was written within <paramref name="window"/> and its
    /// stamp is neither this app's own given mark nor the one it saved beside the file.
    /// </summary>
    public static bool UpdateUnderWay(string markFile, DateTime nowUtc, DateTime ownMarkUtc,
                                      TimeSpan window)
    {
        if (!File.Exists(markFile))
        {
            return false;
        }
        var written = File.GetLastWriteTimeUtc(markFile);
        // Both own stamps are matched within two seconds either way: a file written 1.5 seconds
        // after the app's own mark counts as the app's own and gives false.
        return nowUtc - written < window &&
            !Same(written, ownMarkUtc) &&
            !Same(written, OwnMark(markFile));

        static bool Same(DateTime a, DateTime b) => Math.Abs((a - b).TotalSeconds) <= 2;
    }

    /// <summary>
    /// The file beside the mark that holds this app's own mark.
    /// </summary>
    public static string OwnMarkFile(string markFile) => markFile + ".agent";

    /// <summary>
    /// Ticks in invariant culture let OwnMark read the exact stamp back, whatever the machine's
    /// locale.
    /// </summary>
    public static void SaveOwnMark(string markFile, DateTime writtenUtc) =>
        File.WriteAllText(OwnMarkFile(markFile),
            writtenUtc.Ticks.ToString(CultureInfo.InvariantCulture));

    public static DateTime OwnMark(string markFile)
    {
        try
        {
            // Only plain digits parse under NumberStyles.None; anything else, or ticks past
            // DateTime.MaxValue, gives MinValue, which a recent write time never matches within
            // two seconds.
            return long.TryParse(File.ReadAllText(OwnMarkFile(markFile)).Trim(),
                    NumberStyles.None, CultureInfo.InvariantCulture, out var ticks) &&
                ticks <= DateTime.MaxValue.Ticks
                    ? new DateTime(ticks, DateTimeKind.Utc)
                    : DateTime.MinValue;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // A missing or unreadable side file counts as having no own mark.
            return DateTime.MinValue;
        }
    }
}
