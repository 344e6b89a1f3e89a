/*
 * Writes each sample as compact camelCase JSON, one per line. Reads lines from a bounded reader,
 * skips blank ones, and caps the sample count. A bad line becomes a FormatException that carries
 * its line number. Each sample read has its wall time marked as UTC and its aircraft strings
 * shared through an optional dictionary. Read is an iterator, so nothing is parsed and nothing
 * throws until the caller enumerates it.
 */
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace BelveRo.Core.Tracking;

/// <summary>
/// One <see cref="SimSample"/> as one JSON line, in the shape olympus records in. Reading is
/// lenient about gaps — a line that isn't JSON is reported, not skipped — because a malformed
/// recording is one to fix, not to guess about.
/// </summary>
public static class SampleJson
{
    /// <summary>
    /// Writing and reading use the same options, so property names round-trip. Non-indented output
    /// keeps each sample on a single line.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
    };

    public static string Serialize(SimSample sample) => JsonSerializer.Serialize(sample, Options);

    public static void Write(TextWriter writer, SimSample sample) => writer.WriteLine(Serialize(sample));

    /// <summary>Blank lines are skipped; anything else of the wrong shape throws.</summary>
    public static IEnumerable<SimSample> Read(TextReader reader) => Read(reader, UploadLimits.None);

    /// <summary>
    /// Passing null names means strings are not shared.
    /// </summary>
    public static IEnumerable<SimSample> Read(TextReader reader, UploadLimits limits) => Read(reader, limits, null);

    /// <summary>
    /// <paramref name="names"/> shares the one aircraft name a recording repeats on every sample:
    /// a batch of these lives in memory for the whole flight, and a field ref does not copy a
    /// string. Files are read throwaway (null); the server's dictionary persists across batches.
    /// </summary>
    public static IEnumerable<SimSample> Read(TextReader reader, UploadLimits limits, Dictionary<string, string>? names)
    {
        var lineNumber = 0;
        var count = 0;
        foreach (var raw in BoundedText.Lines(reader, limits.MaxLineChars))
        {
            // Blank lines still advance lineNumber, so messages point at the physical line. Only
            // count tracks samples.
            lineNumber++;
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }

            // With a MaxSamples of 1000, the 1001st non-blank line throws before it is parsed.
            if (++count > limits.MaxSamples)
            {
                throw new FormatException($"The recording has more than {limits.MaxSamples} samples.");
            }

            SimSample? sample;
            try
            {
                sample = JsonSerializer.Deserialize<SimSample>(raw, Options);
            }
            catch (JsonException ex)
            {
                throw new FormatException($"Recording line {lineNumber} is not a valid sample: {ex.Message}", ex);
            }

            // A line holding the JSON literal null deserializes to null.
            if (sample is null)
            {
                throw new FormatException($"Recording line {lineNumber} is empty.");
            }

            // A Local or Utc time is converted to UTC. An Unspecified time keeps its clock value
            // and is then labelled UTC, so an unlabelled 12:00 is read as 12:00 UTC.
            var wallUtc = sample.WallUtc.Kind == DateTimeKind.Unspecified ? sample.WallUtc : sample.WallUtc.ToUniversalTime();
            yield return sample with
            {
                WallUtc = DateTime.SpecifyKind(wallUtc, DateTimeKind.Utc),
                AircraftTitle = Shared(sample.AircraftTitle, names),
                AtcModel = Shared(sample.AtcModel, names),
            };
        }
    }

    private static string Shared(string? text, Dictionary<string, string>? names)
    {
        // A null title becomes an empty string, so the dictionary key is never null.
        text ??= "";
        if (names is null)
        {
            return text;
        }

        // The first occurrence of a string is stored and returned. Later equal strings return that
        // stored instance instead of their own.
        return names.TryGetValue(text, out var existing) ? existing : names[text] = text;
    }
}
