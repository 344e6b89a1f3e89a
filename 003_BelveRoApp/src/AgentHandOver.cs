/*
 * Leaves one handover mark on disk, holding a recording file, its last recorded time and whether
 * the flight was suspended. The next run can then decide whether to carry that flight on. Save
 * overwrites the mark, and Waiting only checks that the file exists. Take reads the mark, always
 * deletes it, and then lets Holds judge it against the flight being archived.
 */
using System.IO;
using System.Text.Json;

namespace BelveRo.App;

/// <summary>
/// The last moment the helper recorded for a flight, left on disk so that the next run can tell whether
/// it still bounds the flight being archived. <see cref="Holds"/> decides whether the mark can be used.
/// </summary>
public static class AgentHandOver
{
    /// <summary>Past a minute a mark is too old to use.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(60);

    /// <param name="Suspended">
    /// The mark was saved while the flight was suspended; such a mark is never taken over.
    /// </param>
    public sealed record Mark(string RecordingFile, DateTime LastUtc, bool Suspended = false);

    private static string PathName => Path.Combine(AppPaths.AccountDirectory, "agent-handover.json");

    /// <summary>True while a mark is on disk waiting to be taken.</summary>
    public static bool Waiting => File.Exists(PathName);

    /// <param name="suspended">
    /// True when the flight is suspended; the mark is then kept but never taken over.
    /// </param>
    public static void Save(string recordingFile, DateTime lastUtc, bool suspended = false) =>
        SafeFile.Write(PathName, JsonSerializer.Serialize(new Mark(recordingFile, lastUtc, suspended)));

    /// <summary>
    /// Reads and deletes the mark in one, so a stale file never waits around to be mistaken for a fresh
    /// one, and reports whether it still bounds the moment being archived. A file that cannot be read
    /// counts as no mark.
    /// </summary>
    public static bool Take(string recordingFile, DateTime lastUtc, DateTime nowUtc, DateTime? simFlightSinceUtc)
    {
        Mark? mark;
        // Literal null JSON also yields no mark. Read and parse errors are treated the same way
        // instead of failing the take.
        try { mark = File.Exists(PathName) ? JsonSerializer.Deserialize<Mark>(File.ReadAllText(PathName)) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { mark = null; }
        // The file is deleted whether or not the mark holds, so any mark is judged at most once.
        Clear();
        return mark is not null && Holds(mark, recordingFile, lastUtc, nowUtc, simFlightSinceUtc);
    }

    internal static bool Holds(Mark mark, string recordingFile, DateTime lastUtc,
        DateTime nowUtc, DateTime? simFlightSinceUtc)
    {
        // Every condition must pass. Say the mark's time is 12:00:00.4 and lastUtc is 12:00:00:
        // the 0.4 s difference is under a second. At 12:00:50 the mark is 50 s old, within MaxAge,
        // and a clock up to a second behind the mark is tolerated. A null simFlightSinceUtc fails
        // the check, and so does a sim flight starting at 12:00:01, after the mark.
        return !mark.Suspended
            && mark.RecordingFile == recordingFile
            && Math.Abs((mark.LastUtc - lastUtc).TotalSeconds) < 1
            && nowUtc - mark.LastUtc <= MaxAge
            && nowUtc >= mark.LastUtc - TimeSpan.FromSeconds(1)
            && simFlightSinceUtc is { } since
            && since <= mark.LastUtc;
    }

    public static void Clear() => SafeFile.Delete(PathName);
}
