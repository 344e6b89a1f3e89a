/*
 * Reads uploaded text in two guarded layers. OpenGzip wraps a gzip stream in a byte counter that
 * throws once decompressed output passes a ceiling. Lines splits any reader into lines and throws
 * when one line passes a character limit. UploadLimits carries both ceilings plus a sample cap.
 */
using System.IO.Compression;
using System.Text;

namespace BelveRo.Core.Tracking;

/// <summary>
/// Reading untrusted text with a ceiling, both on how much a compressed stream may expand to and on
/// how long a single line may grow.
/// </summary>
public static class BoundedText
{
    /// <summary>A gzip stream that yields at most <paramref name="maxBytes"/> bytes of text, and fails past
    /// that rather than quietly stopping. The ceiling counts decompressed bytes.</summary>
    public static TextReader OpenGzip(Stream compressed, long maxBytes)
        => new StreamReader(new LimitedStream(new GZipStream(compressed, CompressionMode.Decompress, leaveOpen: true), maxBytes), Encoding.UTF8);

    /// <summary>Lines of at most <paramref name="maxLineChars"/> characters, without their terminator. A line
    /// that runs longer fails rather than growing without bound.</summary>
    public static IEnumerable<string> Lines(TextReader reader, int maxLineChars = int.MaxValue)
    {
        // Lines is an iterator, so nothing is read and no limit is checked until the caller
        // enumerates; the exceptions surface from MoveNext.
        var line = new StringBuilder();
        var buffer = new char[8192];
        // number counts completed lines and names the offending line in the error.
        for (var number = 1; ;)
        {
            var read = reader.Read(buffer, 0, buffer.Length);
            if (read == 0) break;
            var start = 0;
            for (var i = 0; i < read; i++)
            {
                if (buffer[i] != '\n') continue;
                // The check comes before the append and counts a trailing '\r', so with a limit of
                // 5 the input "abcde\r\n" throws.
                Append(line, buffer, start, i - start, maxLineChars, number++);
                yield return Take(line);
                start = i + 1;
            }

            // Text after the last newline in this buffer carries over to the next read, and the
            // check uses the running length, so a line split across reads stays bounded.
            Append(line, buffer, start, read - start, maxLineChars, number);
        }

        // A final line with no terminator is still returned, while a file ending in '\n' yields no
        // trailing empty line.
        if (line.Length > 0) yield return Take(line);
    }

    private static void Append(StringBuilder line, char[] buffer, int start, int count, int maxLineChars, int number)
    {
        if (line.Length + count > maxLineChars)
            throw new FormatException($"Line {number} is longer than {maxLineChars:N0} characters.");
        line.Append(buffer, start, count);
    }

    private static string Take(StringBuilder line)
    {
        // Removes one trailing carriage return, so CRLF and LF files give the same lines.
        var trim = line.Length > 0 && line[^1] == '\r' ? line.Length - 1 : line.Length;
        var text = line.ToString(0, trim);
        line.Clear();
        return text;
    }

    private sealed class LimitedStream(Stream inner, long maxBytes) : Stream
    {
        private long _read;
        /// <summary>
        /// Every read override passes its byte count through Count, so both sync and async reads
        /// are counted.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count) => Count(inner.Read(buffer, offset, count));
        public override int Read(Span<byte> buffer) => Count(inner.Read(buffer));
        public override async ValueTask<int> ReadAsync(Memory<byte> buffer, CancellationToken ct = default)
            => Count(await inner.ReadAsync(buffer, ct));
        public override Task<int> ReadAsync(byte[] buffer, int offset, int count, CancellationToken ct)
            => ReadAsync(buffer.AsMemory(offset, count), ct).AsTask();

        private int Count(int read)
        {
            _read += read;
            // A total of exactly maxBytes is allowed, and the read that takes it past that throws:
            // with 100, reads of 60 then 50 fail on the second.
            if (_read > maxBytes) throw new FormatException($"It decompresses to more than {maxBytes:N0} bytes.");
            return read;
        }

        /// <summary>
        /// Disposing this also disposes the GZipStream, but leaveOpen keeps the compressed source
        /// open, so its owner must close it.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => _read; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}

/// <summary>How much of a recording a decoder will read, and how many records it will turn into.
/// <see cref="None"/> sets no limit at all.</summary>
public sealed record UploadLimits(long MaxBytes, int MaxLineChars, int MaxSamples)
{
    public static readonly UploadLimits None = new(long.MaxValue, int.MaxValue, int.MaxValue);
}

/// <summary>One received position, with its wall time and the time it was received.</summary>
public sealed record LivePoint(DateTime WallUtc, DateTime ReceivedUtc, double Latitude, double Longitude);
