/*
 * Queues earth-painting requests from the window and paints them one at a time on a single
 * background thread. Each finished frame goes back through the dispatcher the request names. Paint
 * stores a job under the lock, replacing any job still waiting from the same asker, and then wakes
 * the thread. Run drains the list oldest first and counts the job in flight so Busy stays true
 * while it is painted. After painting, Run may bake the frame unless that asker has asked again.
 * _gate guards both the waiting list and the in-flight count.
 */
using System.Diagnostics;
using System.Windows;

namespace BelveRo.App.Controls;

/// <summary>Paints earths off the window's thread, as they're asked for.</summary>
/// <remarks>
///     One painter for the whole window: it is single-threaded by construction, so the
///     sheets can't be painted twice at once, and an earth that has been asked for again
///     before it was painted replaces the earlier request rather than being waited for.
/// </remarks>
public sealed class EarthPainter
{
    /// <summary>The one painter, built when it is first asked for.</summary>
    private static readonly Lazy<EarthPainter> Instance = new(() => new EarthPainter());

    /// <summary>What painting the earth took last time.</summary>
    public static TimeSpan LastPaint { get; private set; }

    /// <summary>What baking it into glass cost.</summary>
    public static TimeSpan LastBake { get; private set; }
    /// <summary>
    /// Guards _waiting and _painting together, so Busy always reads the two consistently.
    /// </summary>
    private readonly object _gate = new();
    private readonly List<Job> _waiting = [];
    /// <summary>
    /// Auto-reset, so several Paint calls made before the thread wakes release only one WaitOne;
    /// that is enough, because the inner loop drains the whole list.
    /// </summary>
    private readonly AutoResetEvent _wake = new(initialState: false);
    public static EarthPainter Shared => Instance.Value;

    /// <summary>Whether it was the fast pass, what painting took, and what baking took.</summary>
    public static event Action<bool, double, double?>? Measured;

    /// <summary>Waking it is all that has to happen for it to be here.</summary>
    public static void Warm() => _ = Shared;
    /// <summary>
    /// Jobs taken off the list but not yet finished; with one thread doing the painting, this is
    /// only ever 0 or 1.
    /// </summary>
    private int _painting;
    private EarthPainter()
    {
        // A background thread never keeps the process alive; STA is set because WPF objects
        // created on this thread need that apartment.
        var thread = new Thread(Run) { IsBackground = true, Name = "Earth painter" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
    }

    public void Paint(Job job)
    {
        lock (_gate)
        {
            // Askers are matched by reference. A job of theirs still waiting is dropped without
            // its Done ever being called, and the new job goes to the back of the list.
            _waiting.RemoveAll(j => j.Asker == job.Asker);
            _waiting.Add(job);
        }
        _wake.Set();
    }

    /// <summary>Whether the asker has asked for another earth since.</summary>
    private bool Waiting(object asker)
    {
        lock (_gate)
        {
            return _waiting.Any(j => j.Asker == asker);
        }
    }

    public bool Busy
    {
        get
        {
            lock (_gate)
            {
                // A job is counted in _painting under the same lock that removes it from _waiting,
                // so no moment exists where it is in neither and Busy reads false too early.
                return _waiting.Count > 0 || _painting > 0;
            }
        }
    }
    private void Run()
    {
        // The coast and the lights, before anyone has asked what either looks like.
        try
        {
            Earth.Warm();
        }
        catch (Exception e)   // On its own thread: nothing is there to hear it.
        {
            Trace.WriteLine($"The earth's coast and lights couldn't be read: {e}");
        }
        while (true)
        {
            _wake.WaitOne();
            while (true)
            {
                Job job;
                lock (_gate)
                {
                    // Leaving here returns to WaitOne; a job added after this check has already
                    // set the event, so it is not missed.
                    if (_waiting.Count == 0)
                    {
                        break;
                    }
                    job = _waiting[0];
                    _waiting.RemoveAt(0);
                    _painting++;
                }
                EarthFrame? frame = null;
                try
                {
                    var watch = Stopwatch.StartNew();
                    frame = Earth.Paint(job.View, job.Size, job.Night, job.Dpi, job.Draft,
                        job.Reuse, AppClock.UtcNow, job.SunLook, job.Detail,
                        job.MarksNight, job.FadesNight, job.Veil);
                    LastPaint = watch.Elapsed;
                    double? baked = null;   // set once it has been baked

                    var painted = frame;
                    // Posted rather than invoked, so the painter goes straight on to baking
                    // without waiting for the window's thread.
                    job.ReplyTo.BeginInvoke((Delegate)(() => job.Done(painted)));
                    // Baking needs both the Bake flag and a callback, and is skipped when a newer
                    // job from this asker waits, since that frame is about to be replaced.
                    if (job.Bake && job.Baked != null && !Waiting(job.Asker))
                    {
                        // Baked into glass here on the painter's thread, unless another earth
                        // has been asked for since.
                        watch.Restart();
                        // The with-expression makes a new frame carrying Baked, leaving the one
                        // already handed to Done as it was.
                        var withBake = frame with { Baked = GlassFrame.BakeEarth(frame) };
                        LastBake = watch.Elapsed;
                        baked = LastBake.TotalMilliseconds;
                        job.ReplyTo.BeginInvoke((Delegate)(() => job.Baked(withBake)));
                    }
                    // Raised on the painter's thread; the last argument is null when no bake took
                    // place.
                    Measured?.Invoke(job.Draft, LastPaint.TotalMilliseconds, baked);
                }
                catch (Exception e)
                {
                    Trace.WriteLine($"The earth couldn't be painted: {e}");
                    // If painting threw, the asker still gets Done(null) and is not left waiting;
                    // if the failure came after Done was posted, as in baking, no second Done is
                    // sent.
                    if (frame == null)
                    {
                        job.ReplyTo.BeginInvoke((Delegate)(() => job.Done(null)));
                    }
                }
                finally
                {
                    lock (_gate)
                    {
                        // In finally so a failed paint still lowers the count and Busy can turn
                        // false.
                        _painting--;
                    }
                }
            }
        }
    }

    /// <summary>A job on the earth's own thread.</summary>
    /// <param name="Dpi">Pixels per DIP.</param>
    /// <param name="Draft">The rough first pass; the finished one then follows.</param>
    /// <param name="Baked">Asked after the finished frame has been handed over, but only when nothing else has been asked for by the same asker since.</param>
    public sealed record Job(object Asker, EarthView View, Size Size, bool Night, double Dpi,
        bool Draft, bool Bake, EarthFrame? Reuse, System.Windows.Threading.Dispatcher ReplyTo,
        Action<EarthFrame?> Done, Action<EarthFrame>? Baked = null)
    {
        /// <summary>
        /// Further settings carried through unchanged to Earth.Paint.
        /// </summary>
        public bool SunLook { get; init; }
        public EarthDetail Detail { get; init; }
        public bool? MarksNight { get; init; }
        public bool? FadesNight { get; init; }
        public double Veil { get; init; }
    }
}
