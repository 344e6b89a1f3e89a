/*
 * Caches company logos by request path, fetching each path at most once at a time on the thread
 * pool and returning null until the image is ready. The first caller for a path records its mark
 * in Waiting and starts the fetch, and later callers for that path only join the list. When the
 * fetch ends, the path leaves Waiting under the same lock and is either stamped in Failed or
 * stored in Images and appended to Order. The waiting marks that are still alive are then
 * invalidated on their dispatcher, so they ask again and find the image.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using BelveRo.Data;

namespace BelveRo.App.Controls;

public static class LogoImageCache
{
    /// <summary>
    /// Cap on Images: with 200 logos held, storing a 201st evicts the one that was stored earliest.
    /// </summary>
    private const int MostKept = 200;

    private static readonly Dictionary<string, BitmapSource> Images = new();
    /// <summary>
    /// Records when each path last failed; Get returns null without fetching until RetryAfter has
    /// passed since then.
    /// </summary>
    private static readonly Dictionary<string, DateTime> Failed = new();
    private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(1);

    /// <summary>
    /// Marks waiting on a fetch that is still running, held weakly so a slow download does not keep
    /// a closed view alive; a path present here means a fetch is already under way.
    /// </summary>
    private static readonly Dictionary<string, List<WeakReference<CompanyMark>>> Waiting = new();

    /// <summary>
    /// Paths in the order they were stored, oldest first, used only to choose what to evict.
    /// </summary>
    private static readonly LinkedList<string> Order = new();

    /// <summary>
    /// Fetches the bytes of a company logo. Set by the app; while it is unset
    /// no logo is fetched.
    /// </summary>
    public static Func<string, CancellationToken, Task<byte[]>>? Fetch { get; set; }

    /// <summary>Whether the path is a company logo path this cache will fetch.</summary>
    public static bool IsLogoPath(string path) =>
        path.StartsWith("api/v1/companies/", StringComparison.Ordinal) &&
        path.Contains("/logo?v=", StringComparison.Ordinal) &&
        !path.Contains("..", StringComparison.Ordinal);

    /// <summary>
    /// The cached logo, or null while it is being fetched or shortly after a
    /// failed fetch. A mark that asked is repainted once the logo arrives.
    /// </summary>
    public static BitmapSource? Get(string path, CompanyMark mark)
    {
        // Read once, so the background task uses the same delegate that was checked for null here.
        var fetch = Fetch;
        if (!IsLogoPath(path) || fetch is null) return null;

        // Images is the one lock for all four collections, so checking and joining Waiting here
        // cannot interleave with the fetch task removing the path.
        lock (Images)
        {
            if (Images.TryGetValue(path, out var image)) return image;
            if (Failed.TryGetValue(path, out var tried) && AppClock.UtcNow - tried < RetryAfter) return null;

            if (Waiting.TryGetValue(path, out var pinged))
            {
                pinged.Add(new WeakReference<CompanyMark>(mark));
                return null;
            }
            Waiting[path] = [new WeakReference<CompanyMark>(mark)];
        }

        // Captured on the calling thread because the task below runs on the thread pool and must
        // repaint on the mark's own thread.
        var dispatcher = mark.Dispatcher;
        _ = Task.Run(async () =>
        {
            BitmapSource? image = null;
            try
            {
                // A fetch that runs longer than 30 seconds is cancelled, lands in the catch and is
                // recorded as a failure.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                image = Decode(await fetch(path, timeout.Token));
            }
            catch (Exception)
            {
                // A logo that cannot be had is tried again after RetryAfter.
            }

            List<WeakReference<CompanyMark>> asked;
            lock (Images)
            {
                // The path is removed even on failure, so a Get after RetryAfter starts a new
                // fetch instead of joining one that has ended.
                asked = Waiting.Remove(path, out var waiting) ? waiting : [];
                if (image is null)
                {
                    Failed[path] = AppClock.UtcNow;
                    return;
                }
                Failed.Remove(path);
                Images[path] = image;

                // Keep the newest MostKept logos, letting go of the oldest first.
                Order.AddLast(path);
                while (Order.Count > MostKept &&
                       Order.First is { } oldest)
                {
                    // Only the image is dropped; a later Get for that path fetches it again.
                    Images.Remove(oldest.Value);
                    Order.RemoveFirst();
                }
            }

            // Repaint the marks that asked and are still alive; a failure
            // leaves them as they were drawn.
            if (image is null) return;

            void Repaint()
            {
                foreach (var ask in asked)
                    if (ask.TryGetTarget(out var wanting)) wanting.InvalidateVisual();
            }
            _ = dispatcher.BeginInvoke(Repaint, System.Windows.Threading.DispatcherPriority.Background);
        });
        return null;
    }

    /// <summary>
    /// Decodes PNG bytes to a frozen bitmap 96 pixels wide; anything that is
    /// not a PNG gives null.
    /// </summary>
    internal static BitmapSource? Decode(byte[] bytes)
    {
        if (bytes.Length < 8 || bytes[0] != 137 || bytes[1] != 80 || bytes[2] != 78 || bytes[3] != 71)
            return null;

        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole stream during EndInit, and Freeze lets a bitmap decoded on the
        // thread pool be used on the UI thread; with only a width given, the height keeps the
        // aspect ratio.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
        image.DecodePixelWidth = 96;
        image.StreamSource = new MemoryStream(bytes);
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>So a deleted logo can be asked for again.</summary>
    public static void Clear()
    {
        // Waiting is left alone, so fetches already running still store their logo and repaint
        // their marks.
        lock (Images)
        {
            Images.Clear();
            Failed.Clear();
            Order.Clear();
        }
    }
}
