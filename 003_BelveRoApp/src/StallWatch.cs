/*
 * Finds the window's stalls and names them. Time marks what the UI thread is doing (a span, ended
 * by Dispose) and logs a span that ran long; Page is the page on screen. Once started, a
 * background thread posts a beat to the window's dispatcher every second and, when a beat waits
 * too long, logs how long the window hung, in which span and on which page.
 */
using System.Diagnostics;
using System.Windows.Threading;
using Serilog;

namespace BelveRo.App;

/// <summary>What the window was doing when it stalled.</summary>
public static class StallWatch
{
    /// <summary>A span longer than this is logged.</summary>
    public static readonly TimeSpan LongSpan = TimeSpan.FromMilliseconds(250);

    /// <summary>A beat that waits longer than this is a stall.</summary>
    public static readonly TimeSpan Stall = TimeSpan.FromSeconds(2);

    private static volatile string? _doing;
    private static int _started;

    /// <summary>The page on screen, for the log.</summary>
    public static string? Page { get; set; }

    /// <summary>Marks what runs until the returned span is disposed.</summary>
    public static Span Time(string what) => new(what);

    /// <summary>Starts the beat on the dispatcher; later calls do nothing.</summary>
    public static void Start(Dispatcher dispatcher)
    {
        if (Interlocked.Exchange(ref _started, 1) != 0) return;
        new Thread(() => Beat(dispatcher)) { IsBackground = true, Name = "Stall watch" }.Start();
    }

    private static void Beat(Dispatcher dispatcher)
    {
        while (!dispatcher.HasShutdownStarted)
        {
            long posted = Stopwatch.GetTimestamp();
            var beat = dispatcher.BeginInvoke(DispatcherPriority.Send, () => { });
            if (beat.Wait(Stall) != DispatcherOperationStatus.Completed)
            {
                string? doing = _doing;
                beat.Wait();
                Log.Warning("The window hung {Seconds:N1} s, in {Doing} on {Page}",
                    Stopwatch.GetElapsedTime(posted).TotalSeconds, doing ?? "no marked work", Page ?? "no page");
            }
            Thread.Sleep(1000);
        }
    }

    /// <summary>One marked piece of work.</summary>
    public readonly struct Span : IDisposable
    {
        private readonly string _what;
        private readonly string? _outer;
        private readonly long _began;

        internal Span(string what)
        {
            _what = what;
            _outer = _doing;
            _began = Stopwatch.GetTimestamp();
            _doing = what;
        }

        public void Dispose()
        {
            _doing = _outer;
            var took = Stopwatch.GetElapsedTime(_began);
            if (took > LongSpan)
                Log.Debug("{What} took {Ms:N0} ms on {Page}", _what, took.TotalMilliseconds, Page ?? "no page");
        }
    }
}
