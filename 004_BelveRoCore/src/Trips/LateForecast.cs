/*
 * Forecasts how late each occupied stop of a passenger charter will arrive by chaining its planned
 * and dispatched legs in sequence, each leg starting where the previous one ended. Legs already
 * flying are timed from a live position or from block-out plus the plan's block. The first leg not
 * yet flying waits for known holds and the ready time. Later legs add a turn after occupied legs
 * and wait for the client's window. Each stop's arrival is compared with its scheduled time,
 * shifted by quick-stop adjustments, and carries a cause string that follows the momentum from leg
 * to leg.
 */
using BelveRo.Core.Clients;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Core.Trips;

/// <summary>
/// The <b>late notice</b>: how late is the charter <em>right now</em>, stop by stop?
///
/// <para>
/// The forecast is a running momentum over the trip's legs. Each leg starts when the one
/// before it ends, so an earlier departure brings every later stop forward by itself. A leg
/// that has left is timed by its live position when there is one. Otherwise it is timed
/// by its block-out and the plan's block. A leg still to fly waits for the known waits, the
/// ready time, the turn and the client's window. Every occupied stop on the itinerary is
/// compared with its scheduled arrival.
/// </para>
/// </summary>
public static class LateForecast
{
    /// <summary>The itinerary leg that carries a trip leg, when that is what it is:
    /// the nth leg of the flown itinerary is trip leg n. A leg off the
    /// itinerary's shape — or one whose stop its shape disputes — has no
    /// arrival deadline to state.</summary>
    public static ItineraryLeg WholeLeg(Trip trip, TripLeg leg)
    {
        // Stop is one-based and nullable, so a leg with no stop gives a null index and no
        // itinerary leg.
        var i = leg.Stop - 1;
        // ElementAtOrDefault gives null for an index past either end, so a stop outside the
        // itinerary also yields no leg.
        var hop = i is not null ? Itinerary.Of(trip).ElementAtOrDefault(i.Value) : null;
        return hop is not null
            && string.Equals(hop.FromIcao, leg.FromIcao, StringComparison.OrdinalIgnoreCase)
            && string.Equals(hop.ToIcao, leg.ToIcao, StringComparison.OrdinalIgnoreCase)
                ? hop
                : null;
    }

    /// <summary>Whether the momentum forecast (<see cref="StopForecast"/>) runs against
    /// this trip: an accepted or booked passenger charter for a client that is not
    /// a ferry, freelance, contract or tender trip and is not part of a subcharter
    /// or roadshow.</summary>
    public static bool Forecasts(Trip trip) =>

        trip.Status is TripStatus.Accepted or TripStatus.Booked
            && !trip.IsFerry && !trip.IsFreelance && !trip.IsContract && !trip.IsTender

            && trip.Pax > 0

            && trip.ClientId is not null && trip.SubcharterId is null && trip.RoadshowId is null;

    /// <summary>The momentum run against the trip's own legs.</summary>
    public static IReadOnlyList<StopForecast> Of(Trip trip, LateFacts f, LateNoticeOptions o) =>
        Of(trip, trip.Legs, f, o);

    /// <summary>The momentum run itself. The leg stream is a parameter so callers can
    /// hand over stored legs or planned ones (<see cref="Planned"/>). Only planned and
    /// dispatched legs are run, in sequence order.</summary>
    public static IReadOnlyList<StopForecast> Of(Trip trip, IEnumerable<TripLeg> legs, LateFacts f, LateNoticeOptions o)
    {
        // A trip that fails the eligibility test gets an empty forecast rather than an error.
        if (!Forecasts(trip)) return [];

        var itinerary = Itinerary.Of(trip);
        var weatherHeld = trip.WeatherDelayUntilUtc is not null || trip.WeatherDiversionWaived;
        var forecast = new List<StopForecast>();
        // moment is where the next leg may start, carry is the cause passed to later stops, and
        // running is the quick-stop shift applied to later windows and deadlines.
        var moment = f.NowUtc;
        var eligible = true;
        var first = true;
        var priorOccupied = false;
        string carry = null;
        var running = TimeSpan.Zero;

        // Other statuses are skipped entirely, and so they neither consume time nor advance the
        // chain.
        foreach (var leg in legs
                     .Where(l => l.Status is LegStatus.Pending or LegStatus.Dispatched)
                     .OrderBy(l => l.Sequence))
        {
            DateTime start;
            DateTime end;
            // A live position naming this leg counts it as flying even when the leg itself is not
            // marked as left.
            if (LegProgress.HasLeft(leg) || f.Live?.LegId == leg.Id)
            {
                // A leg that has left is timed by the live position, or else by its block-out and the plan's block.
                start = leg.BlockOutUtc ?? f.NowUtc;
                if (f.Live is { } live && live.LegId == leg.Id)
                {
                    // The end is never earlier than now, so a live ETA of 09:50 read at 10:00 is
                    // treated as arriving at 10:00, and the live cause replaces any earlier one.
                    end = Later(live.EtaUtc, f.NowUtc);
                    carry = live.Cause;
                }
                else
                {
                    // This path is reached only when HasLeft is true, because a matching live
                    // position takes the branch above.
                    end = Later(leg.BlockOutUtc!.Value + f.Block(leg), f.NowUtc);
                    carry ??= "In the air, timed by the plan's block";
                }
            }
            else
            {
                var at = moment;
                // A turn is added only after an occupied leg, because positioning legs already
                // include their turn in their own end time.
                if (priorOccupied) at = at.AddMinutes(o.TurnMinutes);
                // eligible is true only for the first leg in the run that is not yet flying; legs
                // already flying before it leave it eligible.
                if (eligible)
                {
                    // Waits are taken in end order, so the latest one that ends after the moment
                    // wins, along with its cause: from 10:00 with waits ending 09:30, 10:20 and
                    // 10:45, the leg starts at 10:45.
                    foreach (var wait in f.Waits.OrderBy(w => w.UntilUtc))
                    {
                        if (wait.UntilUtc > at)
                        {
                            at = wait.UntilUtc;
                            carry = wait.Cause;
                        }
                    }
                    // The ready time can only push the start later, and it leaves the cause
                    // unchanged.
                    if (TripRules.ReadyFromUtc(trip, leg) is { } ready && ready > at)
                        at = ready;
                }
                // Every leg after the first in the run, the one after flying legs too, waits for
                // the client's window.
                if (!first)
                {
                    // The client's window moves with the running quick-stop shift, and the cause
                    // is cleared because the delay then comes from the client's own time.
                    if (TripRules.WaitsForClient(trip, leg)
                        && leg.WindowStartUtc is { } windowStart
                        && windowStart + running > at)
                    {
                        at = windowStart + running;
                        carry = null;
                    }
                }

                var block = f.Block(leg);
                start = at;
                end = at + block;
                // A positioning leg's turn is added to its own end, so the following occupied leg
                // starts after it.
                if (!leg.IsOccupied)
                {
                    end = end.AddMinutes(o.TurnMinutes);
                    carry ??= $"Positioning from {leg.FromIcao}: {LegProgress.Span(block)} and a {o.TurnMinutes}-minute turn";
                }
            }

            moment = end;
            eligible = eligible && (LegProgress.HasLeft(leg) || f.Live?.LegId == leg.Id);
            first = false;
            priorOccupied = leg.IsOccupied;
            // shift is captured before running is replaced, so this stop's deadline uses the shift
            // built up by earlier stops only.
            var shift = running;
            if (leg.IsOccupied) running = TripRules.QuickStopShift(trip, leg, end);

            // Only a stop whose itinerary leg ends at the same airport, matched exactly, produces
            // a forecast.
            if (leg.IsOccupied
                && leg.Stop is { } stop
                && stop >= 1 && stop <= itinerary.Count
                && itinerary[stop - 1].ToIcao == leg.ToIcao)
            {
                var due = Itinerary.ArriveByUtc(trip, stop) + shift;
                // The value rounds up, so an arrival 30 seconds after the deadline counts as 1
                // minute late, and an early arrival is stored as 0.
                var lateMinutes = (int)Math.Ceiling((end - due).TotalMinutes);
                // The carried cause is reported only when the stop is late; otherwise the text
                // names the flying time.
                forecast.Add(new StopForecast(stop, leg.Id, leg.ToIcao, due, end, Math.Max(0, lateMinutes),
                    lateMinutes > 0 && carry is not null
                        ? carry
                        : "The flying: " + LegProgress.Span(f.Block(leg)) + " to " + leg.ToIcao,
                    weatherHeld, start));
            }
        }
        return forecast;
    }

    /// <summary>The legs to forecast against: the trip's own when any of them is
    /// planned or dispatched, otherwise the plan built from the itinerary, led by a
    /// positioning leg when the aircraft stands somewhere other than the origin.</summary>
    public static IReadOnlyList<TripLeg> Planned(Trip trip, string aircraftAtIcao)
    {
        // This returns every leg of the trip, not only the active ones; the run itself filters
        // them.
        if (trip.Legs.Any(l => l.Status is LegStatus.Pending or LegStatus.Dispatched)) return trip.Legs;

        var legs = new List<TripLeg>();
        // An empty location adds no positioning leg, and a null location would throw on Length.
        if (aircraftAtIcao.Length > 0 && aircraftAtIcao != trip.OriginIcao)
            legs.Add(new TripLeg
            {
                TripId = trip.Id,
                Sequence = 1,
                FromIcao = aircraftAtIcao,
                ToIcao = trip.OriginIcao,
                IsOccupied = false,
            });

        var stop = 0;
        foreach (var hop in Itinerary.Of(trip))
        {
            // Sequence continues after any positioning leg, while stop numbers always start at 1.
            legs.Add(new TripLeg
            {
                TripId = trip.Id,
                Sequence = legs.Count + 1,
                FromIcao = hop.FromIcao,
                ToIcao = hop.ToIcao,
                IsOccupied = true,
                Stop = ++stop,
                WindowStartUtc = trip.IsDeadlineJob ? null : hop.WindowStartUtc,
                WindowEndUtc = trip.IsDeadlineJob ? null : hop.WindowEndUtc,
            });
        }
        return legs;
    }

    /// <summary>The first stop forecast to be late, if any.</summary>
    public static StopForecast FirstLate(IReadOnlyList<StopForecast> stops) =>
        stops.FirstOrDefault(s => s.Late);

    /// <summary>The arrival estimate for a leg in the air: from the live position when
    /// the distance and a usable ground speed are known, else by the plan's block.</summary>
    public static (DateTime, string) LiveEta(TripLeg leg, TimeSpan plannedBlock, double? distanceLeftNm, double? groundSpeedKt, DateTime nowUtc, LateNoticeOptions o)
    {
        if (distanceLeftNm is { } distance && groundSpeedKt is { } speed && speed >= o.MinLiveGroundSpeedKt)
        {
            // Negative distance counts as zero: 300 nm at 400 kt is 0.75 h, or 45 minutes, plus
            // taxi-in.
            var eta = nowUtc.AddHours(Math.Max(0d, distance) / speed).AddMinutes(o.TaxiInMinutes);
            return (eta, FormattableString.Invariant($"ETA {eta:HH:mm}Z from the live position: {distance:N0} nm to go at {speed:N0} kt"));
        }

        // Without block-out the planned block runs from now, and the result is never earlier than
        // now.
        var planned = Later(leg.BlockOutUtc.GetValueOrDefault(nowUtc) + plannedBlock, nowUtc);
        return (planned, FormattableString.Invariant($"ETA {planned:HH:mm}Z by the plan's block"));
    }

    private static DateTime Later(DateTime a, DateTime b) => a > b ? a : b;
}
