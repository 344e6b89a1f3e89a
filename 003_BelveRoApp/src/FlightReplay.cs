/*
 * Feeds a flight's recorded samples back into a FlightTracker, optionally mirroring each into a
 * FlightSessionClient, and weaves in the flight's stored interruptions by time. Each interruption,
 * sorted by AfterUtc, goes in just before the first sample whose WallUtc is later. Any left over
 * go in after the last sample, which is all of them when the recording is missing or unreadable,
 * and a recorded stop is then applied as an abandonment. The last sample read is returned, or null
 * when none was.
 */
using System.IO;

using BelveRo.Core.Tracking;
using BelveRo.Online;

namespace BelveRo.App;

/// <summary>Replays a flight's recording through its tracker, the way it was first seen.</summary>
/// <remarks>The interruptions that belong to it go through at their moments, so they land where they would have.</remarks>
internal static class FlightReplay
{
    /// <summary>Replays the flight through the given tracker and, optionally, a session whose handoff should ride along.</summary>
    public static SimSample? Replay(ActiveFlight flight, FlightTracker tracker, FlightSessionClient? session = null,
        Action<string>? unreadable = null, string? recording = null)
    {
        // Every interruption the flight keeps, each handed to the tracker at its time; those after the last sample follow it.
        var interrupts = (flight.Interrupts ?? []).OrderBy(i => i.AfterUtc).ToList();
        // Index of the first interruption not yet placed, advanced by both loops so each is placed
        // once.
        var next = 0;

        void Place(FlightInterrupt interrupt)
        {
            // With a session, the interruption goes through it, with its Id, instead of straight
            // to the tracker.
            if (session is null)
                tracker.Interrupt(interrupt.WallUtc, interrupt.Reason);
            else
                session.Interrupt(tracker, interrupt.Id, interrupt.WallUtc, interrupt.Reason);
        }

        SimSample? last = null;

        // The given recording, or else the flight's own file in the recordings folder.
        var bound = recording ?? Path.Combine(AppPaths.RecordingsDirectory, flight.RecordingFile);
        if (File.Exists(bound))
            try
            {
                // Opened with ReadWrite sharing, so a recording another handle still writes to can
                // be read.
                using var reader = new StreamReader(new FileStream(bound, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
                foreach (var sample in SampleJson.Read(reader))
                {
                    // Example: interruptions after 10:00 and 10:05 with samples at 10:00, 10:03
                    // and 10:06 are placed before 10:03 and 10:06; a sample exactly at AfterUtc
                    // comes first.
                    while (next < interrupts.Count && sample.WallUtc > interrupts[next].AfterUtc)
                        Place(interrupts[next++]);

                    tracker.Process(sample);
                    session?.Replay(sample, tracker);
                    last = sample;
                }
            }
            catch (FormatException e)
            {
                // A format error ends the reading at the bad sample; samples already processed
                // stand, and the remaining interruptions still go in below.
                unreadable?.Invoke(e.Message);
            }

        while (next < interrupts.Count)
            Place(interrupts[next++]);

        if (flight.Stopped is { } stopped)
            tracker.Abandon(stopped.WallUtc, stopped.Reason);

        return last;
    }
}
