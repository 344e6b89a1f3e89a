/*
 * Keeps a client's intent fields consistent as trips are requested, booked and ended and as the
 * client lands. Every event method writes through Set, and Released hands over to Landed to choose
 * between home and away. Repair is the catch-up pass: it checks the intent against the trip's
 * status and the client's current airport, and reports whether anything that matters changed.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Trips;

namespace BelveRo.Core.Clients;

/// <summary>What someone is doing, and the three places that have to stay true about it.</summary>
public static class ClientIntents
{
    /// <summary>
    /// All six fields are written together, so nothing from an earlier intent, such as an old trip
    /// id, survives a change.
    /// </summary>
    private static void Set(Client c, ClientIntent intent, Guid? trip, Guid? entry, string? place,
        DateTime sinceUtc, DateTime? untilUtc)
    {
        c.Intent = intent;
        c.IntentTripId = trip;
        c.IntentEntryId = entry;
        c.IntentPlaceIcao = place;
        c.IntentSinceUtc = sinceUtc;
        c.IntentUntilUtc = untilUtc;
    }

    /// <summary>Someone has asked us to carry them.</summary>
    public static void Requested(Client c, Trip job, DateTime nowUtc)
    {
        // A second leg never knocks the first off.
        if (c.Intent == ClientIntent.Booked && c.IntentTripId != job.Id && c.IntentUntilUtc > nowUtc) return;
        // A Booked intent with no until time does not block a new request, because the lifted
        // comparison in the guard is then false.
        Set(c, ClientIntent.Requested, job.Id, job.AgendaEntryId, job.OriginIcao, nowUtc, job.ExpiresUtc);
    }

    /// <summary>They booked, and the intent holds until the trip ends.</summary>
    public static void Booked(Client c, Trip trip, DateTime nowUtc) =>
        Set(c, ClientIntent.Booked, trip.Id, trip.AgendaEntryId, trip.OriginIcao, nowUtc, Itinerary.EndsUtc(trip));

    public static void Planning(Client c, Guid entryId, string placeIcao, DateTime nowUtc, DateTime startUtc)
    {
        // Planning only fills idle time. Its until time is the entry's start, so Repair releases
        // it once that start has passed.
        if (c.Intent is ClientIntent.Booked or ClientIntent.Requested) return; // still stands until it lapses
        Set(c, ClientIntent.Planning, null, entryId, placeIcao, nowUtc, startUtc);
    }

    /// <summary>Someone has landed.</summary>
    public static void Landed(Client c, string atIcao, DateTime nowUtc)
    {
        if (string.Equals(atIcao, c.HomeIcao, StringComparison.OrdinalIgnoreCase)) Set(c, ClientIntent.Home, null, null, null, nowUtc, null);
        else Set(c, ClientIntent.Away, null, null, atIcao, nowUtc, null);
    }

    /// <summary>Their trip is over. Address it where they actually ended up.</summary>
    public static void Released(Client c, DateTime nowUtc) =>
        Landed(c, c.CurrentIcao.Length > 0 ? c.CurrentIcao : c.HomeIcao, nowUtc);

    /// <summary>
    /// Brings the intent back in line with the trip and where they are. True when anything changed,
    /// so the caller knows to rematch.
    /// </summary>
    public static bool Repair(Client c, TripStatus? tripStatus, DateTime nowUtc, DateTime? tripEndsUtc = null)
    {
        var was = (c.Intent, c.IntentTripId, c.IntentPlaceIcao);
        switch (c.Intent)
        {
            // Requested becomes Booked once the trip is taken, accepted or booked. The trip id and
            // place are kept, and the until time moves only when an end is supplied.
            case ClientIntent.Requested when tripStatus is TripStatus.Taken or TripStatus.Accepted or TripStatus.Booked:
                c.Intent = ClientIntent.Booked;
                c.IntentSinceUtc = nowUtc;
                if (tripEndsUtc is { } end) c.IntentUntilUtc = end;
                break;
            // A null status counts as none of the listed ones, so a missing trip status releases
            // both a Requested and a Booked intent.
            case ClientIntent.Requested when tripStatus is not (TripStatus.Open or TripStatus.Tendered):
            case ClientIntent.Booked when tripStatus is not (TripStatus.Taken or TripStatus.Accepted or TripStatus.Booked):
            case ClientIntent.Planning when c.IntentUntilUtc is { } until && until < nowUtc:
                Released(c, nowUtc);
                break;
            // Home and Away are corrected against CurrentIcao; an empty CurrentIcao never moves a
            // Home intent.
            case ClientIntent.Home when c.CurrentIcao.Length > 0 && !string.Equals(c.CurrentIcao, c.HomeIcao, StringComparison.OrdinalIgnoreCase):
            case ClientIntent.Away when string.Equals(c.CurrentIcao, c.HomeIcao, StringComparison.OrdinalIgnoreCase):
                Released(c, nowUtc); // In person anyway, so no longer "away".
                break;
        }
        // Only the kind, trip and place count as change; a new since or until time on its own
        // returns false.
        return (c.Intent, c.IntentTripId, c.IntentPlaceIcao) is var now && (was.Item1 != now.Item1 || was.Item2 != now.Item2 || was.Item3 != now.Item3);
    }
}
