/*
 * Encode writes each sample as one JSON line through gzip into a byte array. Decode reverses this
 * under the caller's upload limits and turns read failures into FormatException. Feed replays
 * samples in order and fires each tracker event right after the sample its AfterIndex names.
 * TrackerEvent carries one such event, and its Apply passes only interruptions to the tracker.
 */
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace BelveRo.Core.Tracking;

/// <summary>
/// A batch of samples, compressed: the unit the agent posts to the server while a flight is
/// being tracked, and that the server keeps while the crew fills in its notes. Newline-delimited
/// JSON under gzip is what the recorder writes, so one format serves the file and the wire.
/// </summary>
public static class SampleBatches
{
    /// <summary>
    /// Emits no byte-order mark, so the first line of the decompressed text starts directly with
    /// JSON.
    /// </summary>
    private static readonly UTF8Encoding Utf8 = new(encoderShouldEmitUTF8Identifier: false);

    public static byte[] Encode(IEnumerable<SimSample> samples)
    {
        using var content = new MemoryStream();
        // leaveOpen keeps the memory stream alive after gzip is disposed. The inner using block
        // must close before ToArray so gzip writes its final block and footer; reading earlier
        // would give a truncated stream.
        using (var gzip = new GZipStream(content, CompressionLevel.Optimal, leaveOpen: true))
        using (var writer = new StreamWriter(gzip, Utf8))
        {
            // Uses "\n" on every platform, so encoded bytes don't depend on the host's line
            // ending.
            writer.NewLine = "\n";
            foreach (var sample in samples)
            {
                SampleJson.Write(writer, sample);
            }
        }

        return content.ToArray();
    }

    /// <summary>
    /// The bytes were uploaded by an agent the server does not control — in a process that holds
    /// no tokens — so they are bounded on the way out as well as in: the limits a line and a file
    /// may carry are the limits the server reads them with. <paramref name="names"/> shares the
    /// repeated aircraft name of a decoded file; posted samples have no batch to share within.
    /// </summary>
    /// <exception cref="FormatException">The payload is not a bounded recording.</exception>
    public static List<SimSample> Decode(byte[] batch, UploadLimits limits, Dictionary<string, string>? names = null)
    {
        // A read-only view over the caller's array, with no copy.
        using var compressed = new MemoryStream(batch, writable: false);
        try
        {
            using var content = BoundedText.OpenGzip(compressed, limits.MaxBytes);
            // ToList runs the lazy reader inside the try, so read errors that occur during
            // enumeration are caught here and not later by the caller. A FormatException raised by
            // the reader passes through unchanged.
            return SampleJson.Read(content, limits, names).ToList();
        }
        catch (Exception ex) when (ex is InvalidDataException or IOException)
        {
            // Only InvalidDataException and IOException are wrapped. Anything else propagates as
            // it is.
            throw new FormatException($"The batch can't be read: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Replays samples through a tracker with whatever it had missed: every event posted after
    /// this one ran puts itself back where it happened, so a flight tracked entirely across a
    /// server restart comes back exact, gaps included, instead of as one solid leg.
    /// </summary>
    public static void Feed(
        IReadOnlyList<SimSample> samples,
        IReadOnlyList<TrackerEvent> events,
        Action<SimSample> sample,
        Action<TrackerEvent> @event)
    {
        // Every index below -1 is sorted as -1. OrderBy is stable, so events with equal keys keep
        // their posted order. For example, indices 5, -3, 2 play as -3, 2, 5.
        var ordered = events.Count == 0
            ? new List<TrackerEvent>()
            : events.OrderBy(e => Math.Max(-1, e.AfterIndex)).ToList();
        var next = 0;

        // Events with a negative index fire before any sample.
        while (next < ordered.Count && ordered[next].AfterIndex < 0)
        {
            @event(ordered[next++]);
        }

        for (var i = 0; i < samples.Count; i++)
        {
            sample(samples[i]);
            // After samples[i], every event with AfterIndex up to i fires. An event at index 2
            // therefore comes right after the third sample.
            while (next < ordered.Count && ordered[next].AfterIndex <= i)
            {
                @event(ordered[next++]);
            }
        }

        // Events pointing past the last sample still fire, at the end. For example, index 10 with
        // only 4 samples.
        while (next < ordered.Count)
        {
            @event(ordered[next++]);
        }
    }
}

/// <summary>
/// Something the tracker was told, kept so a flight tracked across a server restart comes back
/// the way it went: the crew confirmed an interruption, or declined one. Samples carry the
/// rest by their own fields (crash, pause) — only a verdict reached without one of those has
/// to be remembered on its own.
/// </summary>
public sealed record TrackerEvent(Guid Id, string Kind, int AfterIndex, DateTime WallUtc, string? Reason)
{
    /// <summary>
    /// Both constants hold their own names, "Interrupt" and "Refused".
    /// </summary>
    public const string Interrupt = nameof(Interrupt);
    public const string Refused = nameof(Refused);

    /// <summary>
    /// Refused is not Known, and only Interrupt is.
    /// </summary>
    public static bool Known(string kind) => kind == Interrupt;

    /// <summary>What it tells the tracker.</summary>
    public void Apply(FlightTracker tracker)
    {
        // Any other kind, including Refused, changes nothing in the tracker.
        if (Kind == Interrupt)
        {
            tracker.Interrupt(WallUtc, Reason);
        }
    }
}
