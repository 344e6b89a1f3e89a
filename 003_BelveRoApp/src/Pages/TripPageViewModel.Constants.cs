/*
 * Holds the trip page's fixed constants, a helper that turns a weight and its limit into a bar,
 * and a per-leg watcher whose stage flags fire once each. AddWeightBar appends to a list owned by
 * the caller. StandWatch keeps its flags as ints swapped atomically, so concurrent callers still
 * get one true per stage.
 */
using System.Globalization;
using System.Windows;

namespace BelveRo.App.Pages;

public sealed partial class TripPageViewModel : PageViewModel
{
    /// <summary>The open part of the cockpit picture, as fractions of the image's rendered box.</summary>
    internal static readonly Rect OpenGround = new(0.42, 0.42, 0.55, 0.54);

    /// <summary>How long a raised question may stay unanswered before it counts as unread.</summary>
    internal static readonly TimeSpan AnswerUnreadWithin = TimeSpan.FromSeconds(30);

    private static readonly CultureInfo LateInv = CultureInfo.InvariantCulture;

    /// <summary>
    /// One weight bar: without a usable limit it is a plain reading; with one it shows the
    /// share used, what is left to spare or how far over it is.
    /// </summary>
    private static void AddWeightBar(List<WeightBar> bars, string label, double? lb, double? max)
    {
        // A missing weight adds no bar at all.
        if (lb is not { } weight) return;
        // A missing, zero or negative limit would give a meaningless share, so the bar gets no
        // fill and no note.
        if (max is not { } limit || limit <= 0d)
        {
            bars.Add(new WeightBar(label, Lb(weight), null, "", "Info"));
            return;
        }
        double percent = 100d * weight / limit;
        // 9,600 lb against 10,000 lb gives 96: fill 96, Warn, 400 lb to spare. 10,500 lb gives
        // 105: fill capped at 100, Bad, 500 lb over.
        bars.Add(new WeightBar(label, Lb(weight), Math.Min(100d, percent),
            weight <= limit
                ? $"max {limit:N0} lb · {limit - weight:N0} lb to spare"
                : $"max {limit:N0} lb · {weight - limit:N0} lb over",
            percent > 100d ? "Bad" : percent >= 95d ? "Warn" : "Info"));
    }

    /// <summary>Watches one leg's arrival stand; each stage reports true only the first time.</summary>
    private sealed class StandWatch
    {
        private int _near;
        private int _landed;
        private int _parked;

        public StandWatch(Guid legId, string icao, (double, double)? point)
        {
            LegId = legId;
            Icao = icao;
            Point = point;
        }

        public Guid LegId { get; }

        public string Icao { get; }

        public (double, double)? Point { get; }

        /// <summary>
        /// Exchange returns the prior value, so only the first call sees 0, and the flags never
        /// reset.
        /// </summary>
        public bool Near() => Interlocked.Exchange(ref _near, 1) == 0;

        public bool Landed() => Interlocked.Exchange(ref _landed, 1) == 0;

        public bool Parked() => Interlocked.Exchange(ref _parked, 1) == 0;
    }
}
