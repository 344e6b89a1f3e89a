/*
 * Turns a client's booking habits into factors: how far ahead they book tilts the lead-time bands a
 * charter's departure is drawn from, and how punctual they are scales the chance they turn up late.
 * With the habits off, or no client, every factor is 1 and nothing moves.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Clients;

/// <summary>The client's habits as factors on the charter draw and the late-client chance.</summary>
public static class ClientHabits
{
    /// <summary>
    /// How far ahead this client books against the reference: their middle lead time
    /// (<see cref="ClientStyles.LeadMid"/>) over <see cref="LeadTimeHabitOptions.ReferenceDays"/>,
    /// clamped to the factor range. A client booking 8 days ahead against a reference of 4 gives 2.
    /// </summary>
    public static double LeadFactor(Client? c, ClientHabitsOptions? o, ClientStylesOptions? styles, DateTime nowUtc)
    {
        if (c is null || o is not { Enabled: true } || o.LeadTime.ReferenceDays <= 0) return 1d;
        var mid = styles is null
            ? Math.Max(0.5, (c.Profile.LeadTimeDaysMin + Math.Max(c.Profile.LeadTimeDaysMin, c.Profile.LeadTimeDaysMax)) / 2.0)
            : ClientStyles.LeadMid(c, styles);
        return Math.Clamp(mid / o.LeadTime.ReferenceDays, o.LeadTime.MinFactor, Math.Max(o.LeadTime.MinFactor, o.LeadTime.MaxFactor));
    }

    /// <summary>
    /// The four lead-time shares tilted by a lead factor: a factor above 1 moves weight from the
    /// near bands to the far ones, below 1 the other way, and 1 leaves them as they are. The
    /// same-day and later bands move by the whole factor, the next-day and week bands by its root.
    /// </summary>
    public static (double SameDay, double NextDay, double Week, double Later) Tilt(
        double sameDay, double nextDay, double week, double later, double leadFactor)
    {
        if (leadFactor <= 0 || leadFactor == 1d) return (sameDay, nextDay, week, later);
        var root = Math.Sqrt(leadFactor);
        return (sameDay / leadFactor, nextDay / root, week * root, later * leadFactor);
    }

    /// <summary>
    /// How much likelier this client is to be late than a client of the reference punctuality: the
    /// share of trips they miss the time on over the reference's, clamped to the factor range.
    /// Punctuality 0.6 against a reference of 0.8 gives 2; an unknown client gives 1.
    /// </summary>
    public static double LateFactor(double? punctuality, ClientHabitsOptions? o)
    {
        if (punctuality is not { } p || o is not { Enabled: true } || o.Punctuality.Reference >= 1) return 1d;
        var late = Math.Clamp(1 - p, 0, 1) / (1 - o.Punctuality.Reference);
        return Math.Clamp(late, o.Punctuality.MinFactor, Math.Max(o.Punctuality.MinFactor, o.Punctuality.MaxFactor));
    }
}
