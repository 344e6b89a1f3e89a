/*
 * Buffers simulator samples raised by events while tracking is paused and merges them ahead of
 * newly polled samples when tracking resumes. LiveSamples collects from SampleReceived until
 * taken, and AfterTakeUp wraps the polling stream so its output only ever moves forward in
 * WallUtc.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;
using BelveRo.Sim.Tracking;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BelveRo.App.Pages;

public sealed partial class FlightPageViewModel : ObservableObject
{
    private sealed partial record TrackerView
    {
    }

    private sealed class LiveSamples : IDisposable
    {
        private readonly SimConnectManager _sim;
        private readonly ConcurrentQueue<SimSample> _queue = new();
        /// <summary>
        /// Zero while collecting; the atomic swap to one stops enqueueing and removes the handler
        /// exactly once.
        /// </summary>
        private int _stopped;

        public LiveSamples(SimConnectManager sim)
        {
            _sim = sim;
            sim.SampleReceived += OnSample;
        }

        private void OnSample(object? sender, SimSample s)
        {
            if (Volatile.Read(ref _stopped) == 0) _queue.Enqueue(s);
        }

        // Stop collecting, bring back everything captured so far.
        public List<SimSample> Take()
        {
            // Collection stops before the drain, so events raised afterwards are no longer
            // enqueued.
            Dispose();
            var taken = new List<SimSample>();
            while (_queue.TryDequeue(out var s)) taken.Add(s);
            return taken;
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _stopped, 1) == 0) _sim.SampleReceived -= OnSample;
        }
    }

    private sealed record TakenUp(
        DateTime LastUtc,
        int SimSession,
        LiveSamples? Live);

    private sealed class AfterTakeUp(SimConnectManager sim, TakenUp takenUp) : ISimSampleSource
    {
        public void SetFastSampling(bool fast) => sim.SetFastSampling(fast);

        public async IAsyncEnumerable<SimSample> ReadAsync(
            [EnumeratorCancellation] CancellationToken ct = default)
        {
            var lastUtc = takenUp.LastUtc;
            await using var rest = sim.ReadAsync(ct).GetAsyncEnumerator();

            while (true)
            {
                if (!await rest.MoveNextAsync()) yield break;
                var polled = rest.Current;

                // A buffered sample passes only if it is newer than the last one emitted and older
                // than the polled one; the rest are lost because Take has already emptied the
                // queue. Example: last 10, buffered 9, 11, 13, polled 12 yields 11, then 12.
                foreach (var s in takenUp.Live!.Take())
                    if (s.WallUtc > lastUtc && s.WallUtc < polled.WallUtc)
                    {
                        lastUtc = s.WallUtc;
                        yield return s;
                    }

                // Skipping a polled sample that is no newer than the last emitted keeps out
                // duplicates of replayed samples.
                if (polled.WallUtc <= lastUtc) continue;
                lastUtc = polled.WallUtc;
                yield return polled;
            }
        }
    }

    private sealed record RemoteFlight(
        Guid Id,
        Guid? LegId,
        DateTime OpenedUtc,
        string Purpose,
        string Phase,
        bool Suspended,
        DateTime? BlockOutUtc);
}
