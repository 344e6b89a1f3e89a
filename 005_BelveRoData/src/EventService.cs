/*
 * Lists the store's events in the look-ahead window that have an airport, ranked for display with
 * their tier, and for up to eight chosen events sums how full that airport's FBO halls are. The
 * fill check resolves its slot service from the optional provider, and returns nothing when that
 * service or the provider is absent. The records model one event's halls: a hall counts as full
 * unless the trip already holds a place, and the all-full note reads from that state.
 */
using System.Globalization;
using BelveRo.Core.Events;

namespace BelveRo.Data;

/// <summary>The dated crowds within the look-ahead period, so the requirement row and the notifications agree on the same source.</summary>
public sealed class EventService(EventStore store, EventOptions options, TimeProvider time, IServiceProvider? services = null,
    CharterDataFiles? files = null) : IEventService
{
    private readonly EventStore store = store;
    private readonly EventOptions options = options;
    private readonly TimeProvider time = time;
    private readonly IServiceProvider? services = services;

    /// <inheritdoc />
    public async Task<IReadOnlyList<EventFill>> SlotsAsync(IReadOnlyList<string> eventIds, CancellationToken ct = default)
    {
        // With no slot service or no ids, the result is an empty list rather than an error.
        if (services?.GetService(typeof(EventSlotService)) is not EventSlotService slots || eventIds.Count == 0) return [];
        // Only the first eight ids are used; duplicates collapse, and matching is ordinal, so case
        // must match exactly.
        var wanted = eventIds.Take(8).ToHashSet(StringComparer.Ordinal);
        // Today is the UTC date, so the window runs from today through today plus LookAheadDays.
        var today = DateOnly.FromDateTime(time.GetUtcNow().UtcDateTime);
        var events = (await store.ListAsync(today, today.AddDays(options.LookAheadDays), ct))
            .Where(e => wanted.Contains(e.Id) && e.AirportIcao is not null);
        var fills = new List<EventFill>();
        foreach (var e in events)
        {
            // An event already under way is roomed from now, not from its past start.
            var from = e.StartUtc > time.GetUtcNow().UtcDateTime ? e.StartUtc : time.GetUtcNow().UtcDateTime;
            var room = await slots.RoomAsync(e.AirportIcao!, from, ct: ct);
            // Taken is capped at capacity, so an overbooked hall (capacity 10, taken 12) adds 10
            // booked, not 12; a null room adds no row.
            if (room is not null) fills.Add(new(e.Id, room.AirportIcao, room.Day, room.Fbos.Count,
                room.Fbos.Count(f => f.Full), room.Fbos.Sum(f => f.Capacity),
                room.Fbos.Sum(f => Math.Min(f.Taken, f.Capacity))));
        }
        // Rows follow the store's order, not the order of the requested ids.
        return fills;
    }

    /// <inheritdoc />
    public async Task<IReadOnlyList<EventListing>> UpcomingAsync(CancellationToken ct = default)
    {
        var today = DateOnly.FromDateTime(time.GetUtcNow().UtcDateTime);
        // Sorted by date ascending, then importance descending, then name; a null tier gives an
        // empty tier name and a zero premium.
        return (await store.ListAsync(today, today.AddDays(options.LookAheadDays), ct))
            .Where(e => e.AirportIcao is not null) // with no airport, there is nothing for the crowd to fill
            .Select(e => new { Event = e, Tier = EventRules.Tier(e, options) })
            .OrderBy(x => x.Event.LocalDate).ThenByDescending(x => x.Event.Importance).ThenBy(x => x.Event.Name, StringComparer.CurrentCulture)
            .Select(x => new EventListing(x.Event.Id, x.Event.Name, x.Tier?.Name ?? "", x.Event.Importance,
                EventRules.IsMajor(x.Event, options), x.Tier?.PremiumPercent ?? 0,
                x.Event.Category.ToString(), x.Event.League,
                x.Event.LocalDate, x.Event.LastDay, x.Event.StartUtc, x.Event.AirportIcao!, x.Event.Venue, x.Event.City, x.Event.Country, x.Event.Source))
            .ToList();
    }

    /// <summary>The world pass's events step: the stored window from today is rewritten with the recurring
    /// table's editions through RecurringLookAheadDays, and events over more than KeepPastDays ago are
    /// pruned. Without the table nothing is touched.</summary>
    public async Task RefreshAsync(CancellationToken ct = default)
    {
        if (files?.RecurringEventsCsv is not { } path || !File.Exists(path)) return;
        List<RecurringRule> rules;
        using (var reader = new StreamReader(path)) rules = RecurringEvents.Parse(reader);
        var today = DateOnly.FromDateTime(time.GetUtcNow().UtcDateTime);
        var editions = RecurringEvents.Editions(rules, today, today.AddDays(options.RecurringLookAheadDays));
        await store.ReplaceFromAsync(today, EventRules.Merge(editions, options.SourcePriority), today.AddDays(-options.KeepPastDays), ct);
    }
}

/// <summary>One event's crowd at its airport: the FBO halls that host it and the night being roomed.</summary>
public sealed record EventRoom(string AirportIcao, DateOnly Day, EventCrowd Crowd, IReadOnlyList<FboRoom> Fbos)
{
    /// <summary>Every FBO full.</summary>
    public bool AllFull => Fbos.Count > 0 && Fbos.All(f => f.Full);

    /// <summary>The land-at-a-field-nearby sentence, with the overflow parking fee when there is one.</summary>
    public string AllFullNote(decimal overflow) =>
        string.Create(CultureInfo.InvariantCulture, $"Every FBO at {AirportIcao} is full for {Crowd.Name} on {Day:ddd d MMM}: land at a field nearby") +
            (overflow > 0 ? string.Create(CultureInfo.InvariantCulture, $", or pay ${overflow:N0} overflow parking there.") : ".");
}

/// <summary>One FBO's hall for an event's night: capacity and the bookings already taken.</summary>
public sealed record FboRoom(string FboId, string Name, int Capacity, int Taken, bool HeldByTrip)
{
    /// <summary>No room left, unless this trip already holds a place.</summary>
    public bool Full => !HeldByTrip && Taken >= Capacity;
}
