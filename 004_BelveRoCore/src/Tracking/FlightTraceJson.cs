/*
 * Converts simulator sample traces to and from gzipped, newline-delimited JSON with one sample per
 * line. Write turns each SimSample into a compact Line object with short property names. It rounds
 * every double, packs the boolean states into one bit mask through Flags, and writes the aircraft
 * title and ATC model only when they change from the previous sample. Read takes lines from
 * BoundedText under the UploadLimits caps and deserializes each into a Line. It carries the last
 * named title and model forward, then rebuilds flags, headings and cabin fields, clamping values
 * it does not recognise. ToBytes and FromBytes wrap these calls around a MemoryStream, and
 * AtThousandths separately checks whether sim time or height above ground is finer than hundredths
 * or tenths.
 */
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Serialization;
using BelveRo.Core.Inflight;

namespace BelveRo.Core.Tracking;

/// <summary>
/// The flight trace in its gzipped form: one sample per line, newline-delimited
/// JSON, gzipped, decimals rounded to the precision the recorder trusts the source to.
/// The trace is read in order.
/// </summary>
/// <remarks>
/// Reading is <em>bounded</em>: <see cref="Read(Stream,UploadLimits)" />
/// takes <see cref="UploadLimits" />, so the file's own byte length, each decompressed
/// line and the sample count are all capped.
/// </remarks>
public static class FlightTraceJson
{
    /// <summary>
    /// Null properties are left out, which is how the optional heading, cabin, title and model
    /// fields disappear from a line. Output is not indented, so each serialized sample stays on the
    /// single line that Read expects.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        WriteIndented = false,
    };

    /// <summary>
    /// Writes the whole trace. Rounds each field to the precision the recorder trusts
    /// the source to.
    /// </summary>
    public static void Write(Stream output, IEnumerable<SimSample> trace)
    {
        // leaveOpen keeps the caller's stream usable afterwards. The writer is disposed before the
        // gzip stream, so its buffered text is flushed before the gzip trailer is written.
        using var gzip = new GZipStream(output, CompressionLevel.SmallestSize, leaveOpen: true);
        using var writer = new StreamWriter(gzip);

        // These hold the last title and model written, starting at null. For example, titles A, A,
        // B produce lines carrying A, then nothing, then B.
        string? title = null;
        string? atc = null;
        foreach (var s in trace)
        {
            // Flags packs the nine booleans into F, so a sample with the aircraft on the ground
            // and the engine running writes f = 3.
            var line = new Line
            {
                T = s.WallUtc,
                St = R(s.SimTimeSeconds, 3),
                La = R(s.Latitude, 6),
                Lo = R(s.Longitude, 6),
                Al = R(s.AltitudeFt, 1),
                Ag = R(s.AltitudeAglFt, 3),
                Gs = R(s.GroundSpeedKt, 2),
                Vs = R(s.VerticalSpeedFpm, 0),
                Fu = R(s.FuelLb, 1),
                Ga = R(s.FuelTotalGal, 2),
                G = R(s.GForce, 3),
                Tn = R(s.TouchdownNormalVelocityFps, 3),
                Fl = R(s.FlapsHandle, 2),
                Rt = s.SimRate,
                Ss = s.SimSession,
                F = Flags(s),
                // A zero heading is omitted; a trace written before the true field
                // existed carries neither.
                Hm = s.HeadingMagneticDeg == 0 ? null : R(s.HeadingMagneticDeg, 1),
                Ht = s.HeadingTrueDeg == 0 ? null : R(s.HeadingTrueDeg, 1),
                // Omitted at rest: an unserved, un-called flight writes the same lines as
                // a trace that meets the fields for the first time.
                Sv = s.CabinServing == 0 ? null : (int)s.CabinServing,
                Ca = s.CabinCalls == 0 ? null : s.CabinCalls,
                Ti = s.AircraftTitle == title ? null : s.AircraftTitle,
                Am = s.AtcModel == atc ? null : s.AtcModel,
            };
            // These are updated only after the line is built, so each comparison above is against
            // the previous sample and not the current one.
            title = s.AircraftTitle;
            atc = s.AtcModel;

            // Each call produces a single JSON object with no newlines, and WriteLine ends it,
            // giving exactly one line per sample.
            writer.WriteLine(JsonSerializer.Serialize(line, Options));
        }
    }

    /// <summary>Writes the trace to an in-memory buffer. Convenient up to a few megabytes.</summary>
    public static byte[] ToBytes(IEnumerable<SimSample> trace)
    {
        // The whole compressed trace is held in memory. Write has returned before ToArray runs, so
        // its streams are already disposed and flushed.
        using var buffer = new MemoryStream();
        Write(buffer, trace);
        return buffer.ToArray();
    }

    /// <summary>Reads the trace back in order.</summary>
    public static List<SimSample> Read(Stream input, int maxSamples = int.MaxValue) =>
        Read(input, UploadLimits.None with { MaxSamples = maxSamples });

    /// <summary>
    /// Reads at most <paramref name="limits" />.MaxSamples samples, in order.
    /// </summary>
    public static List<SimSample> Read(Stream input, UploadLimits limits)
    {
        // The reader is given the byte cap, and limits.MaxLineChars caps each line in the loop
        // below.
        using var reader = BoundedText.OpenGzip(input, limits.MaxBytes);
        var result = new List<SimSample>();

        // The aircraft title and model carry over from the last line that named them.
        string? title = "";
        // These start empty rather than null, so samples that come before any line naming a title
        // or model read back with empty strings.
        string? atc = "";

        // n counts every line, blank ones included, so the numbers in error messages match
        // positions in the decompressed text.
        var n = 0;
        foreach (var raw in BoundedText.Lines(reader, limits.MaxLineChars))
        {
            n++;
            // Blank lines are skipped before the sample cap is checked, so they never count toward
            // MaxSamples.
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            // Enforced as a stop, not a length: "the file is over the cap" is all the
            // caller needs to know.
            if (result.Count >= limits.MaxSamples)
                throw new FormatException($"The trace has more than {limits.MaxSamples} samples.");
            Line line;
            try
            {
                // A line holding the JSON literal null deserializes to null and is reported as
                // empty.
                line = JsonSerializer.Deserialize<Line>(raw, Options)
                    ?? throw new FormatException($"Trace line {n} is empty.");
            }
            catch (JsonException ex)
            {
                // Malformed JSON is reported as a FormatException that names the line, and the
                // parser's error is kept as the inner exception.
                throw new FormatException($"Trace line {n} is not a sample: {ex.Message}", ex);
            }

            // A line without ti or am keeps the previous value, which mirrors how Write leaves out
            // repeated names.
            title = line.Ti ?? title;
            atc = line.Am ?? atc;

            // For WallUtc, a Local time is converted to UTC and an Unspecified time is relabelled
            // as UTC without being shifted. A line with no rt reads as a sim rate of 1 because of
            // the default on Line.Rt.
            result.Add(new SimSample
            {
                WallUtc = DateTime.SpecifyKind(line.T.Kind == DateTimeKind.Unspecified ? line.T : line.T.ToUniversalTime(), DateTimeKind.Utc),
                SimTimeSeconds = line.St,
                Latitude = line.La,
                Longitude = line.Lo,
                AltitudeFt = line.Al,
                AltitudeAglFt = line.Ag,
                GroundSpeedKt = line.Gs,
                VerticalSpeedFpm = line.Vs,
                FuelLb = line.Fu,
                FuelTotalGal = line.Ga,
                GForce = line.G,
                TouchdownNormalVelocityFps = line.Tn,
                FlapsHandle = line.Fl,
                SimRate = line.Rt,
                SimSession = line.Ss,
                AircraftTitle = title,
                AtcModel = atc,

                // An omitted heading reads as zero.
                HeadingMagneticDeg = line.Hm ?? 0,
                HeadingTrueDeg = line.Ht ?? 0,

                OnGround = Has(line.F, Flag.OnGround),
                EngineRunning = Has(line.F, Flag.Engine),
                ParkingBrakeSet = Has(line.F, Flag.ParkingBrake),
                SlewActive = Has(line.F, Flag.Slew),
                Paused = Has(line.F, Flag.Paused),
                Crashed = Has(line.F, Flag.Crashed),
                // Cabin service. A file written before these last flags existed
                // carries none of them.
                CabinSignOff = Has(line.F, Flag.CabinSignOff),
                DescentCalled = Has(line.F, Flag.DescentCalled),
                Recovered = Has(line.F, Flag.Recovered),
                // Clamped, not cast: a line that was edited or damaged could name
                // a tier this build does not have.
                CabinServing = Enum.IsDefined((InflightServing)(line.Sv ?? 0))
                    ? (InflightServing)(line.Sv ?? 0) : InflightServing.None,
                CabinCalls = Math.Max(0, line.Ca ?? 0),
            });
        }
        // The samples come back in file order, and an input with no non-blank lines yields an
        // empty list.
        return result;
    }

    /// <summary>Reads a trace from an in-memory buffer.</summary>
    public static List<SimSample> FromBytes(byte[] data, int maxSamples = int.MaxValue) =>
        FromBytes(data, UploadLimits.None with { MaxSamples = maxSamples });

    /// <summary>
    /// Whether any sample carries sim time finer than hundredths of a second or height
    /// above ground finer than tenths of a foot.
    /// </summary>
    public static bool AtThousandths(IReadOnlyList<SimSample> trace)
    {
        // A tolerance in fixed-point units rather than an exact comparison, so that
        // binary rounding does not count as extra precision.
        bool Off(double value, double units) => Math.Abs(value * units - Math.Round(value * units)) > 1e-6;
        // The loop returns on the first sample that is off. For example, 12.345 s gives 1234.5
        // hundredths, which is off, while 12.34 s stays within 1e-6 of 1234. An empty trace
        // returns false.
        foreach (var sample in trace)
        {
            if (Off(sample.SimTimeSeconds, 100) || Off(sample.AltitudeAglFt, 10))
                return true;
        }
        return false;
    }

    /// <summary>Reads a trace from an in-memory buffer within the given limits.</summary>
    public static List<SimSample> FromBytes(byte[] data, UploadLimits limits)
    {
        // The array is wrapped rather than written to, and it is handed to the same bounded Read
        // as a file stream.
        using var buffer = new MemoryStream(data, writable: false);
        return Read(buffer, limits);
    }

    // ------------------------------------------------------------------ private

    private static int Flags(SimSample s) =>
        (s.OnGround ? Flag.OnGround : 0) |
        (s.EngineRunning ? Flag.Engine : 0) |
        (s.ParkingBrakeSet ? Flag.ParkingBrake : 0) |
        (s.SlewActive ? Flag.Slew : 0) |
        (s.Paused ? Flag.Paused : 0) |
        (s.Crashed ? Flag.Crashed : 0) |
        (s.CabinSignOff ? Flag.CabinSignOff : 0) |
        (s.DescentCalled ? Flag.DescentCalled : 0) |
        (s.Recovered ? Flag.Recovered : 0);

    /// <summary>
    /// Returns true if the bit is set, whatever the other bits are, so unknown higher bits in F are
    /// ignored.
    /// </summary>
    private static bool Has(int flags, int bit) => (flags & bit) != 0;

    /// <summary>
    /// Math.Round defaults to rounding half to even, so a vertical speed of 2.5 at 0 digits becomes
    /// 2 and 3.5 becomes 4.
    /// </summary>
    private static double R(double value, int digits) => Math.Round(value, digits);

    /// <summary>
    /// Each flag is a distinct power of two, and all nine together make 511. These values are the
    /// file format, so renumbering one would misread existing traces.
    /// </summary>
    private static class Flag
    {
        public const int OnGround = 1;
        public const int Engine = 2;
        public const int ParkingBrake = 4;
        public const int Slew = 8;
        public const int Paused = 16;
        public const int Crashed = 32;
        public const int CabinSignOff = 64;
        public const int DescentCalled = 128;
        public const int Recovered = 256;
    }

    /// <summary>
    /// Line defines the on-disk shape of one sample. Its one- and two-letter names keep each line
    /// short, and its nullable properties are the fields Write may omit.
    /// </summary>
    private sealed class Line
    {
        [JsonPropertyName("t")] public DateTime T { get; set; }
        [JsonPropertyName("st")] public double St { get; set; }
        [JsonPropertyName("la")] public double La { get; set; }
        [JsonPropertyName("lo")] public double Lo { get; set; }
        [JsonPropertyName("al")] public double Al { get; set; }
        [JsonPropertyName("ag")] public double Ag { get; set; }
        [JsonPropertyName("gs")] public double Gs { get; set; }
        [JsonPropertyName("vs")] public double Vs { get; set; }
        [JsonPropertyName("fu")] public double Fu { get; set; }
        [JsonPropertyName("ga")] public double Ga { get; set; }
        [JsonPropertyName("g")] public double G { get; set; }
        [JsonPropertyName("tn")] public double Tn { get; set; }
        [JsonPropertyName("fl")] public double Fl { get; set; }
        /// <summary>
        /// A default of 1 means a line with no rt reads as a sim rate of 1 instead of 0.
        /// </summary>
        [JsonPropertyName("rt")] public double Rt { get; set; } = 1;
        [JsonPropertyName("ss")] public int Ss { get; set; }
        [JsonPropertyName("f")] public int F { get; set; }
        [JsonPropertyName("hm")] public double? Hm { get; set; }
        [JsonPropertyName("ht")] public double? Ht { get; set; }
        [JsonPropertyName("sv")] public int? Sv { get; set; }
        [JsonPropertyName("ca")] public int? Ca { get; set; }
        [JsonPropertyName("ti")] public string? Ti { get; set; }
        [JsonPropertyName("am")] public string? Am { get; set; }
    }
}
