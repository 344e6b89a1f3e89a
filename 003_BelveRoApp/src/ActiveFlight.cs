/*
 * Describes the flight in progress as an immutable record and keeps one of them as JSON in the
 * account directory. ActiveFlightFile's Read tells apart a missing file, a corrupt one and a
 * locked one. The static Lost flag is set by Read when a corrupt file cannot be recovered, and it
 * is reset by Save and Clear. ClearIf lets a caller remove the claim only when it belongs to that
 * caller's recording.
 */
using System.IO;
using System.Text.Json;
using BelveRo.Core.Domain;

namespace BelveRo.App;

/// <summary>
/// With treats missing Interrupts as empty and builds a new array. Appending a third break to a
/// flight with two gives a copy holding three, while the original still holds two.
/// </summary>
public record ActiveFlight(string RecordingFile, Guid AircraftId, DateTime StartedUtc,
    FlightPurpose Purpose = FlightPurpose.Company, bool Synthetic = false,
    // For game-booked flights: the booking session and the leg flown. Null for the player's own work and
    // for older files.
    Guid? SessionId = null, Guid? LegId = null,
    bool Streamed = false,
    // Set while the flight is stopped; null while it is flying.
    FlightStop? Stopped = null,
    // The breaks recorded during the flight, in order.
    IReadOnlyList<FlightInterrupt>? Interrupts = null)
{
    /// <summary>A copy of this flight with the interrupt appended.</summary>
    public ActiveFlight With(FlightInterrupt interrupt) =>
        this with
        {
            Interrupts = (Interrupts ?? Array.Empty<FlightInterrupt>())
                .Concat(new[] { interrupt }).ToArray()
        };
}

/// <summary>When the flight was stopped, and why.</summary>
public sealed record FlightStop(DateTime WallUtc, string Reason);

/// <summary>One break in a recording, with its times and reason.</summary>
public sealed record FlightInterrupt(Guid Id, DateTime AfterUtc, DateTime WallUtc, string Reason);

public static class ActiveFlightFile
{
    private static string PathName => Path.Combine(AppPaths.AccountDirectory, "active-flight.json");

    /// <summary>
    /// Only the corrupt-file path of Read sets this. A later corrupt read that recovers something
    /// sets it back to false, and a missing or locked file leaves it as it was.
    /// </summary>
    public static bool Lost { get; private set; }

    public static ActiveFlight? Load() => Read(out _);

    /// <summary>
    /// A missing file falls back on whatever SafeFile.Recover still holds. An unreadable file is handed to
    /// SafeFile.Recover too, and counts as lost only when nothing comes back. A locked file is reported
    /// through <paramref name="locked"/> rather than thrown, since a locked file is not a lost flight.
    /// </summary>
    public static ActiveFlight? Read(out bool locked)
    {
        locked = false;
        var path = PathName;
        try
        {
            // A missing file does not count as corrupt, so it leaves Lost unchanged even when
            // Recover returns nothing.
            if (!File.Exists(path)) return SafeFile.Recover<ActiveFlight>(path);
            // A file whose JSON is the literal null is thrown as a JsonException so that it takes
            // the same recovery path as malformed text.
            return JsonSerializer.Deserialize<ActiveFlight>(File.ReadAllText(path))
                   ?? throw new System.Text.Json.JsonException("active-flight.json holds null.");
        }
        catch (System.Text.Json.JsonException ex)
        {
            var saved = SafeFile.Recover<ActiveFlight>(path, ex);
            Lost = saved is null;
            return saved;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { locked = true; return null; }
    }

    public static void Save(ActiveFlight flight)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        SafeFile.Write(PathName, JsonSerializer.Serialize(flight));
        // A fresh save supersedes any earlier loss, so the flag is cleared.
        Lost = false;
    }

    public static void Clear()
    {
        SafeFile.Delete(PathName);
        Lost = false;
    }

    /// <summary>
    /// Clears the claim unless it names another recording or could not be read because the file was
    /// locked. With no claim at all, the clear goes ahead.
    /// </summary>
    public static bool ClearIf(string recordingFile)
    {
        var claim = Read(out var locked);
        // This reads as locked, or a claim that names a different recording. A claim for "a.rec"
        // with ClearIf("b.rec") returns false and keeps the file. A null claim, whether the file
        // is missing or nothing could be recovered, is cleared.
        if (locked || claim is not null && claim.RecordingFile != recordingFile) return false;
        Clear();
        return true;
    }
}
