/*
 * Finds aircraft silhouette PNGs among the assembly's embedded resources, reads their sizes from
 * the header, and turns them into frozen, premultiplied, tinted bitmaps at a requested device
 * width. Ink does this work synchronously, while InkAsync runs it on the thread pool and shares
 * one in-flight job per type, width and colour. Finished bitmaps go into a least-recently-used
 * cache bounded by a byte budget and guarded by Gate. A type whose art fails to read is recorded
 * once in Failed, after which Has is false and every entry point returns null for it.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Serilog;

namespace BelveRo.App.Controls;

/// <summary>The flyable aircraft's silhouettes: grayscale PNGs embedded in the app's assembly, shrunk
/// to the asked width with an anti-aliased area filter and tinted with the asked colour.</summary>
public static class Silhouettes
{
    private const string Prefix = "Silhouettes.", Suffix = ".png";
    /// <summary>
    /// Each entry maps the part between the prefix and suffix to the full resource name, so
    /// "Silhouettes.ABCD.png" is found under "ABCD" in any case. The map is built once, on first
    /// use.
    /// </summary>
    private static readonly Lazy<IReadOnlyDictionary<string, string>> Names = new(() =>
        typeof(Silhouettes).Assembly.GetManifestResourceNames()
            .Where(n => n.StartsWith(Prefix, StringComparison.Ordinal) && n.EndsWith(Suffix, StringComparison.Ordinal))
            .ToDictionary(n => n[Prefix.Length..^Suffix.Length], n => n, StringComparer.OrdinalIgnoreCase));

    // Forgets every kept image, size and failure.
    internal static void Forget() { lock (Gate) { Kept.Clear(); _bytes = 0; } Sizes.Clear(); Failed.Clear(); }

    // How many images are kept.
    internal static int KeptCount { get { lock (Gate) return Kept.Count; } }

    /// <summary>Every type that has a picture.</summary>
    public static IEnumerable<string> Codes => Names.Value.Keys;

    /// <summary>Whether <paramref name="icao"/> has a picture to draw that hasn't failed to read.</summary>
    public static bool Has(string icao) => icao is not null && Names.Value.ContainsKey(icao) && !Failed.ContainsKey(icao);
    /// <summary>
    /// When set, Open asks this function for a stream first and uses the embedded resource only
    /// when it returns null.
    /// </summary>
    internal static Func<string, Stream?>? Opened { get; set; }
    private static readonly ConcurrentDictionary<string, Size> Sizes = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<string, byte> Failed = new(StringComparer.OrdinalIgnoreCase);
    private static readonly ConcurrentDictionary<(string, int, Color), Lazy<Task<BitmapSource>>> Making = new();
    private static readonly Dictionary<(string, int, Color), (BitmapSource Image, long Used)> Kept = [];
    private static readonly object Gate = new();
    private static long _bytes, _clock;
    // The byte budget for kept images; the least recently used ones go first once it's passed.
    internal static long MaxBytes { get; set; } = 24L << 20;

    /// <summary>How many of an icon's device pixels a screenful of airframe is drawn from. 1, by
    /// default.</summary>
    internal static double Oversample { get; set; } = 1.0;

    /// <summary>The pixel size of a flyable type's picture, kept, read from the PNG header alone. Null
    /// when there's no art for a type, or it can't be read.</summary>
    public static Size? SizeOf(string icao)
    {
        // A type that failed before returns null here without opening the stream again.
        if (!Has(icao) || !Names.Value.TryGetValue(icao, out var name)) return null;
        if (Sizes.TryGetValue(icao, out var known)) return known;
        // A stream shorter than 24 bytes makes ReadExactly throw EndOfStreamException, which is an
        // IOException, so it is recorded as a failure just like a bad signature.
        try
        {
            using var pixels = Open(name);
            Span<byte> head = stackalloc byte[24];
            // The PNG signature and the IHDR width and height.
            pixels.ReadExactly(head);
            // PNG integers are big-endian, and the 8-byte signature, 4-byte chunk length and
            // 4-byte "IHDR" type put the width at offset 16 and the height at 20.
            int w = BinaryPrimitives.ReadInt32BigEndian(head[16..]), h = BinaryPrimitives.ReadInt32BigEndian(head[20..]);
            if (!head[..8].SequenceEqual(stackalloc byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }) || w <= 0 || h <= 0)
                throw new InvalidDataException("not a PNG");
            return Sizes.GetOrAdd(icao, new Size(w, h));
        }
        catch (Exception e) when (e is IOException or InvalidDataException) { Fail(icao, e); return null; }
    }

    /// <summary>The silhouette shrunk to <paramref name="pixelWidth"/> device pixels and tinted, cached and
    /// shared. Null when there's no art for a flyable type or the art can't be read.</summary>
    public static BitmapSource? Ink(string icao, int pixelWidth, Color ink)
    {
        if (!Has(icao) || pixelWidth < 1 || !Names.Value.TryGetValue(icao, out var name)) return null;
        // Tuple keys compare strings ordinally, so the code is upper-cased to make "abcd" and
        // "ABCD" one cache entry.
        var key = (icao.ToUpperInvariant(), pixelWidth, ink);
        if (TryKept(key, out var kept)) return kept;
        try
        {
            var image = Make(name, pixelWidth, ink);
            Keep(key, image);
            return image;
        }
        catch (Exception e) when (e is not OutOfMemoryException) { Fail(icao, e); return null; }
    }

    /// <summary>The silhouette, made off the calling thread. Asks for the same type, width and tint
    /// while one is being made share it.</summary>
    public static Task<BitmapSource?>? InkAsync(string icao, int pixelWidth, Color ink)
    {
        // This returns null itself, not a task, when there's no art or the width is below 1.
        if (!Has(icao) || pixelWidth < 1) return null;
        var key = (icao.ToUpperInvariant(), pixelWidth, ink);
        if (TryKept(key, out var kept)) return Task.FromResult<BitmapSource?>(kept);
        // Lazy ensures that only the stored entry's job starts, even if GetOrAdd runs its factory
        // twice in a race. The finally removes the entry once the job ends, so later requests go
        // through TryKept.
        return Making.GetOrAdd(key, k => new Lazy<Task<BitmapSource?>>(
            () => Task.Run(() => { try { return Ink(k.Item1, k.Item2, k.Item3); }
                                   finally { Making.TryRemove(k, out _); } }))).Value;
    }

    /// <summary>Completes when every image being made right now is done.</summary>
    internal static Task Settled() => Task.WhenAll(Making.Values.Select(m => m.Value));

    private static bool TryKept((string, int, Color) key, out BitmapSource? image)
    {
        lock (Gate)
            if (Kept.TryGetValue(key, out var entry))
            {
                // A hit refreshes the entry's stamp from _clock, so it becomes the last candidate
                // for eviction.
                Kept[key] = (entry.Image, ++_clock); image = entry.Image; return true;
            }
        image = null; return false;
    }

    private static void Keep((string, int, Color) key, BitmapSource image)
    {
        lock (Gate)
        {
            // A key that is already kept is left alone and not counted again, so _bytes only ever
            // sums the images actually in Kept.
            if (!Kept.TryAdd(key, (image, ++_clock))) return;
            _bytes += Bytes(image);
            // With the default budget of 24L << 20 bytes (25,165,824), a 200×100 image costs
            // 80,000 bytes. The oldest entries go until the total fits, but the one just added
            // always stays, even if it alone exceeds the budget.
            while (_bytes > MaxBytes && Kept.Count > 1)
            {
                var oldest = Kept.MinBy(e => e.Value.Used);
                Kept.Remove(oldest.Key);
                _bytes -= Bytes(oldest.Value.Image);
            }
        }
    }

    private static long Bytes(BitmapSource image) => (long)image.PixelWidth * image.PixelHeight * 4;

    /// <summary>Remembers an ICAO that can't be drawn, once, so it isn't read and logged again on every
    /// redraw.</summary>
    private static void Fail(string icao, Exception e)
    {
        // TryAdd succeeds only once per code, so each failing type is logged a single time until
        // Forget clears it.
        if (Failed.TryAdd(icao, 0))
            Log.Warning(e, "The {Icao} silhouette couldn't be read; its type is drawn by its class", icao);
    }

    private static Stream Open(string name) =>
        Opened?.Invoke(name) ?? typeof(Silhouettes).Assembly.GetManifestResourceStream(name)
        ?? throw new IOException($"The silhouette {name} isn't in the app");

    private static BitmapSource Make(string name, int width, Color ink)
    {
        byte[] cutout;
        int mask, height;
        using (var pixels = Open(name))
        {
            // OnLoad decodes everything now, so the stream can close at the end of the using
            // block.
            BitmapSource frame = BitmapDecoder.Create(pixels, BitmapCreateOptions.PreservePixelFormat,
                BitmapCacheOption.OnLoad).Frames[0];
            if (frame.Format != PixelFormats.Gray8)
                frame = new FormatConvertedBitmap(frame, PixelFormats.Gray8, null, 0);

            mask = frame.PixelWidth;
            height = frame.PixelHeight;
            cutout = new byte[mask * height];
            frame.CopyPixels(cutout, mask, 0);
        }
        // Never wider than the picture itself.
        var work = Math.Min(width, mask);
        // The height keeps the aspect ratio and is never below 1. For example, 400×150 art at
        // width 100 gives Math.Round(37.5), which rounds to even, 38.
        var outHeight = Math.Max(1, (int)Math.Round((double)height * work / mask));
        var cut = work == mask ? cutout : Shrink(cutout, mask, height, work, outHeight);
        // The grey value is the coverage; the ink is premultiplied by it.
        var ours = new byte[work * outHeight * 4];
        // ScA is the ink's alpha on a 0..1 scale, so grey × ScA / 255 is the final coverage. Grey
        // 128 with an opaque ink gives about 0.502, so alpha is 128 and each colour channel is
        // about half the ink's.
        var a = ink.ScA / (double)byte.MaxValue;
        for (var i = 0; i < cut.Length; i++)
        {
            var c = cut[i] * a;
            ours[i * 4] = (byte)Math.Round(ink.B * c);
            ours[i * 4 + 1] = (byte)Math.Round(ink.G * c);
            ours[i * 4 + 2] = (byte)Math.Round(ink.R * c);
            ours[i * 4 + 3] = (byte)Math.Round(byte.MaxValue * c);
        }
        var kept = BitmapSource.Create(work, outHeight, 96, 96, PixelFormats.Pbgra32, null, ours, work * 4);
        // The bitmap is frozen so that one made on the thread pool by InkAsync can be used on the
        // UI thread and shared from the cache.
        kept.Freeze();
        return kept;
    }

    /// <summary>The anti-aliased shrink of a one-byte-per-pixel image: each destination pixel is the
    /// area-weighted mean of the source pixels it overlaps, columns first, then rows.</summary>
    internal static byte[] Shrink(byte[] source, int w, int h, int ow, int oh)
    {
        // The column pass produces a float image ow wide and h tall, and the row pass then reduces
        // it to ow by oh.
        var columns = Shares(w, ow);
        var blurred = new float[ow * h];
        for (var y = 0; y < h; y++)
        {
            var onSource = y * w;
            var onWork = y * ow;
            foreach (var (column, share, onWidth) in columns)
                blurred[onWork + onWidth] += source[onSource + column] * share;
        }

        var rows = Shares(h, oh);
        var blend = new float[ow * oh];
        foreach (var (row, share, onHeight) in rows)
        {
            var fromBlur = row * ow;
            var onWork = onHeight * ow;
            for (var x = 0; x < ow; x++) blend[onWork + x] += blurred[fromBlur + x] * share;
        }

        var result = new byte[ow * oh];
        // The shares for each destination pixel sum to 1, so values stay near 0..255, and the
        // clamp only catches float rounding.
        for (var i = 0; i < result.Length; i++) result[i] = (byte)Math.Clamp(MathF.Round(blend[i]), 0, byte.MaxValue);
        return result;
    }

    /// <summary>Each destination pixel's share of every source pixel it overlaps — <paramref name="size"/>
    /// → <paramref name="newSize"/> — as a fraction of the destination pixel's footprint.</summary>
    private static List<(int From, float Share, int To)> Shares(int size, int newSize)
    {
        var result = new List<(int From, float Share, int To)>(size + newSize);
        // A worked case, 3 to 2, gives a scale of 1.5. Destination 0 covers 0..1.5, taking column
        // 0 at 1/1.5 ≈ 0.667 and half of column 1 at 0.333. Destination 1 takes column 1 at 0.333
        // and column 2 at 0.667.
        var scale = (double)size / newSize;
        for (var onWidth = 0; onWidth < newSize; onWidth++)
        {
            var from = onWidth * scale;
            var to = from + scale;
            for (var column = (int)Math.Floor(from); column < Math.Min(size, (int)Math.Ceiling(to)); column++)
            {
                var share = Math.Min(column + 1, to) - Math.Max(column, from);
                if (share > 0) result.Add((column, (float)(share / scale), onWidth));
            }
        }
        return result;
    }
}
