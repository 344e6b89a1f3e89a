/*
 * Keeps a local copy of the live flights on a tracker hub. WatchAsync registers the delta handler
 * and the reconnect hook before the first snapshot is awaited, so no change can slip in between.
 * Deltas and snapshots update the dictionary and the sequence under one lock, and Changed is
 * raised outside it. Dispose stops both feeds and, while still connected, asks the server to stop
 * sending.
 */
using System.Collections.Concurrent;
using Microsoft.AspNetCore.SignalR.Client;
using BelveRo.Contracts;

namespace BelveRo.Online;

/// The live map's connection, kept current by deltas instead of re-asked. It asks for a
/// snapshot once and then listens: every change to a flight arrives as the difference, and
/// the whole map is asked again on reconnecting or when a delta shows one was missed.
public sealed class LiveMapClient : IDisposable
{
    private readonly TrackerConnection _tracker;
    private IDisposable? _handler;
    private Func<string?, Task>? _reconnected;
    /// <summary>
    /// Sequence of the last delta or snapshot applied; it is written only under _gate but read
    /// without the lock through Interlocked.
    /// </summary>
    private long _sequence;
    /// <summary>
    /// _ready stays false until the first snapshot lands, so any delta received before then is
    /// dropped.
    /// </summary>
    private bool _ready, _disposed;
    private readonly ConcurrentDictionary<Guid, LiveFlight> _flights = new();
    private readonly object _gate = new();

    public event Action<LiveFlightsDelta>? Changed;
    /// <summary>
    /// Returns a copy, so callers may enumerate it while deltas keep arriving.
    /// </summary>
    public IReadOnlyCollection<LiveFlight> Flights => [.. _flights.Values];
    public long Sequence => Interlocked.Read(ref _sequence);

    public int Deltas { get; private set; }
    public int Snapshots { get; private set; }

    private LiveMapClient(TrackerConnection tracker) => _tracker = tracker;

    public static async Task<LiveMapClient> WatchAsync(TrackerConnection tracker, CancellationToken ct = default)
    {
        var map = new LiveMapClient(tracker);
        map._handler = tracker.Hub.On<LiveFlightsDelta>("LiveFlights", map.Apply);
        // A reconnect re-reads the whole map with no cancellation, independent of the token given
        // to WatchAsync.
        map._reconnected = _ => map.SnapshotAsync(CancellationToken.None);
        tracker.Hub.Reconnected += map._reconnected;
        try
        {
            await map.SnapshotAsync(ct);
        }
        catch
        {
            map.Dispose();
            throw;
        }
        return map;
    }

    /// A delta is applied only after a snapshot and only when it is newer than the state
    /// held; one that skips a sequence number asks for the whole map again.
    private void Apply(LiveFlightsDelta delta)
    {
        bool behind;
        lock (_gate)
        {
            if (_disposed || !_ready || delta.Sequence <= Sequence) return;

            // With Sequence at 7, delta 8 is applied normally, while delta 10 is still applied but
            // shows that 8 and 9 were missed, so a fresh snapshot follows; delta 7 or lower is
            // ignored.
            behind = delta.Sequence > Sequence + 1;
            foreach (var f in delta.Changed) _flights[f.Id] = f;
            foreach (var id in delta.Ended) _flights.TryRemove(id, out _);
            Interlocked.Exchange(ref _sequence, delta.Sequence);
            Deltas++;
        }
        // The snapshot is started without awaiting and outside the lock, since it awaits the
        // server.
        if (behind) _ = SnapshotAsync(CancellationToken.None);

        // Changed fires for every applied delta, including one that was behind, and only after the
        // lock is released.
        Changed?.Invoke(delta);
    }

    /// <summary>
    /// again limits the retry on an outdated snapshot to a single extra request.
    /// </summary>
    private async Task SnapshotAsync(CancellationToken ct, bool again = true)
    {
        // The request is awaited outside the lock, so deltas may still be applied while it runs.
        var snapshot = await _tracker.WatchLiveAsync(ct);
        bool missed;
        lock (_gate)
        {
            if (_disposed) return;
            // An older snapshot must not overwrite the newer state already applied.
            missed = _ready && snapshot.Sequence < Sequence;
            if (!missed)
            {
                // A snapshot with a sequence equal to or newer than the held one replaces the
                // whole map.
                _flights.Clear();
                foreach (var f in snapshot.Flights) _flights[f.Id] = f;
                Interlocked.Exchange(ref _sequence, snapshot.Sequence);
                _ready = true;
                Snapshots++;
            }
        }
        // An outdated snapshot is asked for once more.
        if (missed && again) await SnapshotAsync(ct, again: false);
    }

    public void Dispose()
    {
        // Once this flag is set under the lock, any later Apply or snapshot returns without
        // changing state.
        lock (_gate) _disposed = true;
        _handler?.Dispose();
        if (_reconnected is not null) _tracker.Hub.Reconnected -= _reconnected;
        if (_tracker.Hub.State == HubConnectionState.Connected)
            _ = _tracker.UnwatchLiveAsync().ContinueWith(_ => { }, TaskScheduler.Default);
    }
}
