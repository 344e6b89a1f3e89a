/*
 * Places each trip leg on the clock without storing any times. Times derives the departure from
 * the leg's window, the trip's deadline and a per-trip, per-leg fraction, and Airborne and
 * LastLandsUtc both go through it, so every caller sees the same schedule for a trip.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Market;

/// An aircraft in the air now: the trip, the leg it flies, its departure and landing, UTC,
/// and how far through the leg it is.
public sealed record LiveFlight(Trip Trip, ItineraryLeg Leg, DateTime DepartsUtc, DateTime LandsUtc, double Progress);

public static class LiveFlights
{
    /// When a leg departs and lands, UTC, derived not stored: the window's start plus a fixed
    /// per-trip-and-leg share of the slack, the slack ending where the trip's deadline still
    /// leaves room for the block time.
    public static (DateTime DepartsUtc, DateTime LandsUtc) Times(Trip trip, ItineraryLeg leg, int index)
    {
        // Block time has a floor of 0.25 hours, so a leg is never shorter than 15 minutes.
        var block = Math.Max(0.25, leg.BlockHours);
        var end = leg.WindowEndUtc;
        if (trip.DeadlineUtc is { } deadline && deadline.AddHours(-block) < end) end = deadline.AddHours(-block);
        // Window 10:00 to 14:00, block 2 hours, deadline 15:00: the end becomes 13:00, the slack
        // 180 minutes, and a fraction of 0.5 departs at 11:30 and lands at 13:30. An end before
        // the start gives zero slack, so the leg departs at the window's start.
        var slack = Math.Max(0, (end - leg.WindowStartUtc).TotalMinutes);
        var dep = leg.WindowStartUtc.AddMinutes(Math.Round(slack * Fraction(trip.Id, index)));
        return (dep, dep.AddHours(block));
    }

    /// The leg the trip is flying at now, with its progress; null when none is.
    public static LiveFlight? Airborne(Trip trip, DateTime now)
    {
        var legs = Itinerary.Of(trip);
        for (var i = 0; i < legs.Count; i++)
        {
            var (dep, lands) = Times(trip, legs[i], i);
            // The span is half-open, so progress runs from 0 at departure up to just under 1; the
            // first leg in itinerary order that contains now wins.
            if (now >= dep && now < lands)
                return new LiveFlight(trip, legs[i], dep, lands, (now - dep).TotalMinutes / (lands - dep).TotalMinutes);
        }
        return null;
    }

    /// The trip's last landing, UTC.
    public static DateTime LastLandsUtc(Trip trip)
    {
        var legs = Itinerary.Of(trip);
        return Times(trip, legs[^1], legs.Count - 1).LandsUtc;
    }

    /// A fixed point in [0,1] per trip and leg.
    internal static double Fraction(Guid id, int index)
    {
        var b = id.ToByteArray();
        // XORs the Guid's first and last four bytes with the index times a constant, with the long
        // product cut to its low 32 bits, then divides by uint.MaxValue so the result lies in
        // [0,1].
        return (unchecked(BitConverter.ToUInt32(b, 0) ^ BitConverter.ToUInt32(b, 12)) ^ (uint)(index * 0x9E3779B9L)) / (double)uint.MaxValue;
    }
}
