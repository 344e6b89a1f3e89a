/*
 * Takes up, on a relaunch, the samples the cockpit tablet kept while the app was closed. It asks
 * the tablet from ten seconds before the recording's last sample and lets TabletRecord.After pick
 * what to accept. Each accepted sample gets the recording's aircraft and session, is stamped by
 * _cabin, and is run through the tracker and session client. It is then appended to the flight's
 * recording file. SavedText carries the message shown to the crew and is cleared on every path
 * that gives up. The LiveSamples opened before asking is disposed on each of those paths;
 * otherwise it goes out in the TakenUp.
 */
using System.Diagnostics;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Win32;
using BelveRo.App.Efb;
using BelveRo.Core;
using BelveRo.Online;
using BelveRo.Core.Tracking;
using BelveRo.Core.Weather;
using BelveRo.Data;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

public sealed partial class FlightPageViewModel
{
    /// <summary>How <see cref="ResumeActiveFlight"/> got the flight going again on a relaunch, for the crew's
    /// log: left to carry on by itself, opened onto the sim's own still-running replay, opened from the
    /// tablet's own copy of what happened while Charter Inc was closed, closed with what was kept
    /// before the sim replayed, or only now opened, with nothing from the seconds before Charter Inc
    /// closed.</summary>
    public enum ResumeKind { Waits, Joined, TabletRecord, Parked, Fresh, }

    /// <summary>Takes up the tablet's own copy of what happened while Charter Inc was closed: the samples
    /// <see cref="TabletRecord"/> accepts are appended to the flight's recording and run through the same
    /// tracker and session client as any other sample. Nothing to ask, nothing read, or nothing accepted,
    /// and the flight is taken up as before.</summary>
    private async Task<TakenUp?> ReadTabletRecordAsync(ActiveFlight flight, SimSample last,
        FlightTracker tracker, FlightSessionClient? session)
    {
        // Only with a tablet to ask, the sim not paused, and the recording at least ten seconds behind.
        var ask = AskTablet;
        if (ask is null || _sim.Paused || (AppClock.UtcNow - last.WallUtc).TotalSeconds < 10)
        {
            return null;
        }
        // Opened before the tablet is asked, together with since, so it is already running while
        // the ask is awaited.
        var live = new LiveSamples(_sim);
        var since = AppClock.UtcNow;
        SavedText = "Asking the tablet for what it kept while Charter Inc was closed…";
        IReadOnlyList<SimSample> record;
        try
        {
            // A last sample at 12:00:30 asks from 12:00:20, so the request overlaps the
            // recording's end. The same last sample is handed to TabletRecord.After below.
            record = await ask(last.WallUtc.AddSeconds(-10));
        }
        catch (Exception caught)
        {
            _logger.LogWarning(caught, "The tablet's record couldn't be read; the flight is taken up as before");
            live.Dispose();
            SavedText = "";
            return null;
        }
        // An empty record gives no log line; only a rejected non-empty record is worth explaining
        // with why.
        var taken = TabletRecord.After(record, last, since, _validation, out var why);
        if (taken is null)
        {
            if (record.Count > 0)
            {
                _logger.LogInformation("The tablet's record ({Count} samples) isn't taken up, as {Why}: the flight is taken up as before",
                    record.Count, why);
            }
            live.Dispose();
            SavedText = "";
            return null;
        }
        // An empty tablet title is not a mismatch. Either way the title is overwritten below, so
        // this only logs.
        if (taken[0].AircraftTitle.Length > 0 && taken[0].AircraftTitle != last.AircraftTitle)
        {
            // The recording's own aircraft title is the one kept for the taken up samples.
            _logger.LogInformation(
                "The tablet reads the aircraft as \"{Tablet}\", the recording as \"{Recording}\": the recording's is kept",
                taken[0].AircraftTitle, last.AircraftTitle);
        }
        // Appended to the samples already on disk, one at a time, with the recording's own aircraft and
        // session in place of the tablet's, until the tracker calls the flight complete.
        var path = Path.Combine(AppPaths.RecordingsDirectory, flight.RecordingFile);
        var when = last.WallUtc;
        int count = 0;
        // Opened in append mode, so the samples already on disk stay. Disposal flushes and closes
        // the file before the summary is logged.
        await using (var write = new StreamWriter(path, true))
        {
            foreach (var sample in taken)
            {
                var prepared = _cabin.Stamp(sample with
                {
                    AircraftTitle = last.AircraftTitle,
                    AtcModel = last.AtcModel,
                    SimSession = last.SimSession,
                });
                // The tracker sees each sample before the session replay, which is given that same
                // tracker. The sample that completes the flight is still replayed and written; any
                // later tablet samples are dropped.
                tracker.Process(prepared);
                session?.Replay(prepared, tracker);
                SampleJson.Write(write, prepared);
                // Ends as the time of the last sample written, which sets both the reported span
                // and the TakenUp time.
                when = prepared.WallUtc;
                count++;
                if (tracker.IsComplete)
                {
                    break;
                }
            }
        }
        _logger.LogInformation("Took up {Count} samples ({Minutes:F1} min, to {Last:HH:mm:ss}Z) the tablet kept while Charter Inc was down",
            count, (when - last.WallUtc).TotalMinutes, when);
        // Rounded minutes, never below one: 0.3 min shows 1 min, 12.6 shows 13. The invariant
        // culture keeps the number format fixed.
        SavedText = string.Create(CultureInfo.InvariantCulture,
            $"Charter Inc took up {Math.Max(1, Math.Round((when - last.WallUtc).TotalMinutes)):0} min the tablet kept while it was closed: no restore needed.");
        // Ownership of live passes to the caller here, which is why it is not disposed on this
        // path.
        return new TakenUp(when, last.SimSession, live);
    }
}
