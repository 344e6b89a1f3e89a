/*
 * Queues a flight's tracker samples and pushes them to the server over the tracker connection, in
 * one of two modes set by the session the server returns. In the throttled mode, Add turns samples
 * into numbered position reports in _pending, and SendQueuedAsync sends them 300 at a time,
 * pruning by the highest acknowledged sequence. In the streamed mode, Queue and Interrupt append
 * numbered items to _stream, and SendStreamAsync sends them in size-capped batches, pruning by
 * item number and by the last sample time the server holds. A background loop started by
 * StartAsync or ResumeAsync flushes when signalled or once a second; list state is guarded by
 * _gate, and only one flush runs at a time. FinishAsync and DiscardAsync need a session, and both
 * stop the loop before they call the API.
 */
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Logging;
using BelveRo.Contracts;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Core.Tracking;

namespace BelveRo.Online;

/// <summary>
/// Takes a flight's positions off a tracker and hands them to the server.
///
/// Streamed is how the server took the flight, Stream is what the player asked for,
/// CabinOnServer says the server took the operator's cabin with it.
///
/// Streamed, samples go to the server as they happen, 300 to a batch. If the connection
/// drops or a batch is refused, they wait here and go again later. Otherwise position
/// reports are throttled and sent in batches, and the whole trace goes with the finish.
/// </summary>
public sealed partial class FlightSessionClient : IAsyncDisposable
{
    /// <summary>One report per this many seconds while nothing about the flight's state changes.</summary>
    public const double PositionSeconds = 2;

    /// <summary>One report per this many seconds while the flight is suspended.</summary>
    public const double SuspendedSeconds = 30;

    /// <summary>Most samples or reports one flight keeps here, waiting for the server.</summary>
    public const int MaxKept = 100_000;

    /// <summary>What one batch to the server may hold.</summary>
    private const int BatchSize = 300;

    /// <summary>Most bytes one batch's encoded samples may take.</summary>
    private const int MaxBatchBytes = 192 * 1024;
    /// <summary>A batch's events at most.</summary>
    private const int MaxEventsPerBatch = 16;

    /// <summary>Most samples in one stream batch.</summary>
    public const int SamplesPerBatch = BatchSize;

    /// <summary>Held between one stream batch and the next, while there are samples to go.</summary>
    private static readonly TimeSpan BatchPause = TimeSpan.FromMilliseconds(550);

    /// <summary>Waited before sending again after the server refuses a batch.</summary>
    public static readonly TimeSpan RefusedWait = TimeSpan.FromMinutes(1);

    /// <summary>What the rate limit refuses a batch as.</summary>
    private const string RateLimited = "Too many reports";

    /// <summary>How a refusal thrown by the server arrives in this client.</summary>
    private const string RefusalMarker = "HubException: ";

    /// <summary>
    /// Looked up on every use rather than stored in a field.
    /// </summary>
    private static ILogger Log => OnlineLog.For<FlightSessionClient>();

    private readonly CharterApi _api;
    private readonly TrackerConnection _tracker;
    private readonly FlightTraceBuilder _trace;
    /// <summary>
    /// Counts stream overflows in DropOldest; its warning is logged only when _drops.Failed()
    /// returns true.
    /// </summary>
    private readonly Repeats _drops = new();
    /// <summary>
    /// Guards _pending, _stream, _streamSamples, the sequence and stream counters, _streamedUntil,
    /// Streamed and Session; the send paths copy a batch out under it and release it before
    /// awaiting the server.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Throttled-mode reports in ascending Sequence, pruned to those above _acked before each send
    /// and capped at MaxKept, oldest removed first.
    /// </summary>
    private readonly List<PositionReport> _pending = [];
    /// <summary>
    /// Streamed-mode samples and events in the order taken, each with a rising Number; events never
    /// count toward _streamSamples.
    /// </summary>
    private readonly List<StreamItem> _stream = [];
    /// <summary>
    /// Capacity one: Add wakes the send loop early, and repeated releases collapse into a single
    /// wake-up.
    /// </summary>
    private readonly SemaphoreSlim _signal = new(0, 1);
    /// <summary>
    /// _sequence is the last number given to a report and _acked the highest the server accepted;
    /// _acked goes through Interlocked so LastAcked can be read without the lock.
    /// </summary>
    private long _sequence, _acked;
    private long _streamNumber;
    /// <summary>
    /// Number of sample items in _stream, kept in step on every add, trim and removal; DropOldest
    /// and the first-batch wait both read it.
    /// </summary>
    private int _streamSamples;
    /// <summary>
    /// Environment.TickCount64 of the last accepted stream batch, zero until one is accepted.
    /// </summary>
    private long _lastBatchTicks;
    /// <summary>
    /// Wall time of the latest sample the server holds; samples at or before it are neither queued
    /// nor kept.
    /// </summary>
    private DateTime? _streamedUntil;
    private DateTime? _lastStreamed;
    private DateTime? _lastSent;
    /// <summary>
    /// State of the last throttled report; a change in any field sends the next sample at once.
    /// </summary>
    private (string Phase, bool Suspended, bool OnGround, double Rate, bool Slew, bool Pause)? _lastKey;
    private CancellationTokenSource? _sending;
    private Task? _loop;
    private Task? _opening;
    private readonly record struct StreamItem(long Number, SimSample? Sample, StreamEvent? Event);
    /// <summary>
    /// TickCount64 deadline before which non-finishing flushes are skipped after a refusal; zero
    /// when no refusal stands, and any accepted batch sets it back to zero.
    /// </summary>
    private long _refusedUntil;
    /// <summary>
    /// Counts refusals; the finish loops compare it before and after a flush so they stop retrying
    /// once the server refuses.
    /// </summary>
    private long _refusals;
    /// <summary>
    /// Set to one the first time an ack reports dropped samples, so SamplesDropped fires once per
    /// client.
    /// </summary>
    private int _droppedSaid;
    private readonly Repeats _reports = new(), _opens = new(), _loopFailures = new();
    /// <summary>
    /// Lets one flush at a time reach the hub, so the loop and a caller's flush never send
    /// overlapping batches.
    /// </summary>
    private readonly SemaphoreSlim _flushing = new(1);

    public FlightSessionClient(CharterApi api, TrackerConnection tracker, FlightCheckOptions checks)
    {
        _api = api;
        _tracker = tracker;
        // The trace builder gets every sample given, whatever is or isn't sent to the server.
        _trace = new FlightTraceBuilder(checks);
    }

    public FlightSessionResponse? Session { get; private set; }

    /// <summary>Highest sequence the server has accepted.</summary>
    public long LastAcked => Interlocked.Read(ref _acked);

    /// <summary>Samples the server has taken, as its acknowledgements say.</summary>
    public int SamplesAcked { get; private set; }

    /// <summary>Reports waiting to go out.</summary>
    public int Pending { get { lock (_gate) return _pending.Count + _stream.Count; } }
    private int StreamPending { get { lock (_gate) return _stream.Count; } }

    /// <summary>What the player asked for: samples sent as they happen rather than at the end.</summary>
    public bool Stream { get; init; }

    /// <summary>What the player asked for the cabin: the operator's on the server.</summary>
    public bool ServerCabin { get; init; }

    /// <summary>Whether the server took this flight streamed and with the operator's cabin.</summary>
    public bool CabinOnServer => Session is { Streamed: true, ServerCabin: true };

    /// <summary>Whether this flight's samples go to the server as they happen.</summary>
    public bool Streamed { get; private set; }

    /// <summary>The server isn't taking this flight's positions any more.</summary>
    public bool Closed { get; private set; }

    /// <summary>The positions this flight has been given.</summary>
    public IReadOnlyList<SimSample> Trace => _trace.Samples;

    /// <summary>Opens (or reopens) the server leg of the flight, and starts sending.</summary>
    public async Task<FlightSessionResponse> StartAsync(Guid aircraftId, FlightPurpose purpose, string clientFlightId, CancellationToken ct = default)
    {
        // Set from the purpose before any sample arrives.
        _trace.EverySample = purpose == FlightPurpose.Delivery;
        // A streamed leg is asked for only if the player chose it, and the server cabin only when
        // streaming is also asked.
        var session = await _api.StartFlightAsync(
            new StartFlightRequest(aircraftId, purpose.ToString(), clientFlightId, Stream, Stream && ServerCabin), ct);
        // Opened sets the mode and numbering before the loop starts, so the loop's first flush
        // already sees the session; if the API call throws, neither step runs.
        Opened(session);
        StartSending();
        return session;
    }

    /// <summary>
    /// Picks a flight back up. A flight the server already has closed resolves there and
    /// then; otherwise the session is opened again. When the server can't be reached,
    /// it keeps trying in the background and this returns null.
    /// </summary>
    public async Task<FlightSessionResponse?> ResumeAsync(Guid aircraftId, FlightPurpose purpose, string clientFlightId, Guid? sessionId, CancellationToken ct = default)
    {
        _trace.EverySample = purpose == FlightPurpose.Delivery;
        // Set before the server answers, so samples taken while the session reopens are queued for
        // streaming; Opened later sets it from the session.
        lock (_gate) Streamed = Stream;
        try
        {
            return await OpenAgainAsync(aircraftId, purpose, clientFlightId, sessionId, ct);
        }
        catch (Exception e) when (Failure.Transient(e, ct) && !ct.IsCancellationRequested)
        {
            // Starts the loop without a session: FlushCoreAsync returns false until
            // KeepOpeningAsync sets one, while Add and Queue keep collecting.
            StartSending();
            var stopping = _sending!.Token;
            // The reopen runs on the loop's token, so StopSendingAsync cancels and awaits it
            // together with the loop.
            _opening = Task.Run(() => KeepOpeningAsync(aircraftId, purpose, clientFlightId, sessionId, stopping), stopping);
            return null;
        }
    }

    /// <summary>
    /// True while a background reopen is running and no session has arrived yet.
    /// </summary>
    public bool Waiting => Session is null && _opening is not null;

    private async Task<FlightSessionResponse?> OpenAgainAsync(Guid aircraftId, FlightPurpose purpose, string clientFlightId, Guid? sessionId, CancellationToken ct)
    {
        // Only a known session id is looked up; a null answer from the lookup also falls through
        // to a fresh start.
        var existing = sessionId is not null ? await _api.FlightAsync(sessionId.Value, ct) : null;
        // A session in any state but Open is final: kept reports and stream items are cleared and
        // Closed is set, so later flushes send nothing.
        if (existing is not null && existing.Status != "Open")
        {
            lock (_gate)
            {
                _pending.Clear();
                ClearStream();
                Session = existing;
                Closed = true;
            }
            return existing;
        }
        // An open or unknown session is started again under the same client flight id.
        return await StartAsync(aircraftId, purpose, clientFlightId, ct);
    }

    /// <summary>Keeps trying to open the flight's session again, waiting longer each time, until the server answers.</summary>
    private async Task KeepOpeningAsync(Guid aircraftId, FlightPurpose purpose, string clientFlightId, Guid? sessionId, CancellationToken ct)
    {
        var attempt = 0;
        while (true)
        {
            // Waits before every try: 2 << min(attempt, 4) gives 2, 4, 8 and 16 seconds, then 32
            // capped to 30, so every wait from the fifth on is 30 seconds.
            await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 << Math.Min(attempt, 4))), ct);
            try
            {
                var session = await OpenAgainAsync(aircraftId, purpose, clientFlightId, sessionId, ct);
                // A closed session ends the loop with a Refused message; an open one ends it
                // silently, because StartAsync has already called Opened and found the loop
                // running.
                if (session is { Status: not "Open" })
                    Refused?.Invoke("The server already has this flight " + session.Status + ": it takes no more of its positions.");
                break;
            }
            catch (Exception e) when (Failure.Transient(e, ct) && !ct.IsCancellationRequested)
            {
                // Only exceptions Failure.Transient accepts are retried; any other exception, or
                // cancellation, ends the task, and StopSendingAsync swallows the result.
                if (_opens.Failed())
                    Log.LogWarning(e, "Flight {File}'s session couldn't be opened again ({Failed} tries so far): it keeps trying",
                        clientFlightId, _opens.Count);
            }
            attempt++;
        }
    }

    /// <summary>
    /// Switches to the session's mode and brings the local numbering in line with what the server
    /// holds, all under _gate.
    /// </summary>
    private void Opened(FlightSessionResponse session)
    {
        lock (_gate)
        {
            if (session.Streamed)
            {
                // A streamed session never uses _pending, so reports taken before it are
                // discarded.
                _pending.Clear();
                // Everything up to and including what the server already holds is done with.
                _streamedUntil = session.StreamedUntilUtc;
                if (_streamedUntil is { } done) DropStreamed(done);
            }
            else
            {
                // A non-streamed session drops stream items, including any queued while
                // ResumeAsync assumed streaming.
                ClearStream();
                // Reports taken before there was a session are numbered on from where the server is.
                if (Session is null && _pending.Count > 0)
                {
                    // Only on the first open. Example: with the server at 40 and three waiting
                    // reports numbered 1 to 3, they become 41, 42 and 43, and _sequence is 43.
                    var n = session.LastSequence;
                    for (var i = 0; i < _pending.Count; i++) _pending[i] = _pending[i] with { Sequence = ++n };
                    _sequence = n;
                }
                else _sequence = Math.Max(_sequence, session.LastSequence);
                // On a reopen _sequence only moves forward, and _acked rises to the server's last
                // sequence, so reports it already holds are pruned before the next send rather
                // than sent again.
                Interlocked.Exchange(ref _acked, Math.Max(LastAcked, session.LastSequence));
            }
            Streamed = session.Streamed;
            Session = session;
        }
    }

    /// <summary>Waits for a session still being opened in the background.</summary>
    private async Task OpenedAsync(CancellationToken ct)
    {
        // Lets Finish and Discard run after a ResumeAsync that returned null; a background reopen
        // that failed or was cancelled rethrows here.
        if (Session is null && _opening is { } starting) await starting.WaitAsync(ct);
    }

    private void StartSending()
    {
        // Idempotent: a second call, such as the StartAsync inside a background reopen, keeps the
        // running loop and its token.
        if (_loop is not null) return;
        _sending = new CancellationTokenSource();
        var stopping = _sending.Token;
        _loop = Task.Run(() => SendLoopAsync(stopping), stopping);
    }

    /// <summary>Takes a sample from the tracker.</summary>
    public void Add(SimSample s, FlightTracker tracker)
    {
        // Every sample reaches the trace, whether or not it is reported.
        _trace.Add(s, tracker);
        if (Queue(s)) return;     // a streamed flight sends what comes, not what passes the throttle
        var suspended = tracker.IsSuspended;
        // While suspended, the tracker's last known state is reported instead of the new sample,
        // when there is one.
        var state = suspended && tracker.LastKnownState is { } last ? last : s;
        (string Phase, bool Suspended, bool OnGround, double Rate, bool Slew, bool Pause) key =
            (tracker.Phase.ToString(), suspended, state.OnGround, s.SimRate, s.SlewActive, s.Paused);
        // A report is skipped only when the state key is unchanged and less than 2 seconds (30
        // when suspended) of wall time have passed since the last one; with the last report at 10
        // s, a sample at 11.5 s is skipped and one at 12 s is kept.
        if (_lastKey is { } k && k.Phase == key.Phase && k.Suspended == key.Suspended && k.OnGround == key.OnGround && k.Rate == key.Rate
              && k.Slew == key.Slew && k.Pause == key.Pause
            && _lastSent is { } last2 && (s.WallUtc - last2).TotalSeconds < (suspended ? SuspendedSeconds : PositionSeconds))
            return;
        // Both are set even if the report is later trimmed, so the throttle counts from this
        // sample.
        _lastKey = key;
        _lastSent = s.WallUtc;
        lock (_gate)
        {
            _pending.Add(new PositionReport(
                ++_sequence,
                s.WallUtc,
                state.Latitude, state.Longitude, state.AltitudeFt, state.AltitudeAglFt,
                state.GroundSpeedKt, state.HeadingTrueDeg, state.VerticalSpeedFpm, state.OnGround,
                tracker.Phase.ToString(),
                s.SimRate, s.SlewActive, s.Paused,
                suspended));
            // Past MaxKept the oldest go: with 100,001 reports waiting, the one with the lowest
            // sequence is removed.
            if (_pending.Count > MaxKept) _pending.RemoveRange(0, _pending.Count - MaxKept);
        }
        // The count check avoids most full-semaphore exceptions; the catch covers another release
        // landing in between.
        if (_signal.CurrentCount == 0)
        {
            try { _signal.Release(); } catch (SemaphoreFullException) { }
        }
    }

    /// <summary>A sample a recording gave: added to the trace and, streamed, queued for the server.</summary>
    public void Replay(SimSample s, FlightTracker tracker)
    {
        // Replayed samples skip the throttle, so a non-streamed flight only keeps them in the
        // trace.
        _trace.Add(s, tracker);
        Queue(s);
    }

    /// <summary>Hands an interruption to the tracker and, streamed, to the server with the next batch.</summary>
    public Guid Interrupt(FlightTracker tracker, DateTime wallUtc, string reason)
    {
        // The id is made here and returned so the caller can refer to the event.
        var id = Guid.NewGuid();
        Interrupt(tracker, id, wallUtc, reason);
        return id;
    }

    public void Interrupt(FlightTracker tracker, Guid id, DateTime wallUtc, string reason)
    {
        // The tracker hears of every interruption; the server hears of it only on a streamed
        // flight.
        tracker.Interrupt(wallUtc, reason);
        lock (_gate)
            if (Streamed)
            {
                // Batch rewrites AfterIndex to the index, within its batch, of the last sample
                // before the event, with -1 meaning none.
                _stream.Add(new StreamItem(++_streamNumber, null, new StreamEvent(id,"Interrupt", -1, wallUtc, reason)));
            }
    }

    /// <summary>
    /// Puts a streamed flight's sample among those the next batch goes out on, unthrottled;
    /// returns whether the flight is streamed, so the non-streamed path keeps its throttle.
    /// </summary>
    private bool Queue(SimSample s)
    {
        lock (_gate)
        {
            if (!Streamed) return false;
            if (_lastStreamed is not { } lastKept || s.WallUtc > lastKept) _lastStreamed = s.WallUtc;
            // What the server already holds doesn't go again.
            if (_streamedUntil is { } taken && s.WallUtc <= taken) return true;
            // Samples the server already holds return before this, still reported as streamed so
            // that Add doesn't throttle them.
            _stream.Add(new StreamItem(++_streamNumber, s, null));
            // Once the count passes MaxKept, a thousand samples are trimmed at once, so the trim
            // doesn't run on every new sample.
            if (++_streamSamples > MaxKept)
                DropOldest();
            return true;
        }
    }

    /// <summary>Drops the oldest samples the server hasn't taken yet; the events among them are kept.</summary>
    private void DropOldest()
    {
        // Example: at 100,001 samples, drop is 1,001, which leaves 99,000 and room for 1,000 more
        // before the next trim.
        var drop = _streamSamples - MaxKept + 1000;   // a thousand below the limit at a time, not one to one
        if (_drops.Failed())
            Log.LogWarning("Flight {Session}'s server has been away for {Kept:N0} samples: the oldest {Drop:N0} go ({Times} times so far)", Session?.Id, _streamSamples, drop, _drops.Count);
        var kept = new List<StreamItem>(_stream.Count);
        // Walks from the front, so the earliest samples go, and events in that span stay in order
        // among what is kept.
        foreach (var item in _stream)
            if (item.Sample is not null && drop > 0)
            {
                drop--;
                _streamSamples--;
            }
            else kept.Add(item);
        _stream.Clear();
        _stream.AddRange(kept);
    }

    private void DropStreamed(DateTime until)
    {
        // Only samples match, because an event's null Sample makes the lifted comparison false.
        var dropped = _stream.RemoveAll(i => i.Sample?.WallUtc <= until);
        _streamSamples -= dropped;
    }

    private void ClearStream()
    {
        _stream.Clear();
        _streamSamples = 0;
    }

    /// <summary>What the server refused this flight's positions for; null once it takes them again.</summary>
    public event Action<string>? Refused;

    /// <summary>The server dropped samples of a streamed flight rather than store them — why — once.</summary>
    public event Action<string>? SamplesDropped;

    /// <summary>The server says it has no such flight.</summary>
    public bool Lost { get; private set; }

    /// <summary>Sends whatever is waiting. False when it couldn't get through, which is not an error.</summary>
    public Task<bool> FlushAsync(CancellationToken ct = default, bool finishing = false) =>
        FlushCoreAsync(ct, finishing, paced: false);

    private async Task<bool> FlushCoreAsync(CancellationToken ct, bool finishing, bool paced)
    {
        // Read once, so the whole flush works against the same session.
        var session = Session;
        // Returns true when closed, since nothing more can be sent, and false while there is no
        // session yet.
        if (session is null || Closed) return Closed;
        // A disconnected tracker returns false without waiting on _flushing.
        if (!_tracker.Connected) return false;
        await _flushing.WaitAsync(ct);
        try
        {
            // Checked again after the wait, because the flush ahead may have closed the flight or
            // set a refusal.
            if (Closed) return true;      // it closed while this waited behind it
            // A finishing flush ignores the refusal wait and tries anyway.
            if (!finishing && Refusing) return false;
            // Only the loop's flushes are paced; a caller's flush or a finishing one sends at
            // once.
            return Streamed
                ? await SendStreamAsync(session, finishing || !paced, ct)
                : await SendQueuedAsync(session, ct);
        }
        finally { _flushing.Release(); }
    }

    /// <summary>
    /// Sends waiting reports batch by batch until none remain, a send fails, or the ack says the
    /// flight is no longer Open.
    /// </summary>
    private async Task<bool> SendQueuedAsync(FlightSessionResponse session, CancellationToken ct)
    {
        ReportAck ack;
        do
        {
            PositionReport[] batch;
            lock (_gate)
            {
                var acked = LastAcked;
                // Pruned here under the lock, before the copy, so reports added during the await
                // are kept for later.
                _pending.RemoveAll(p => p.Sequence <= acked);
                if (_pending.Count == 0) return true;
                // The 300 lowest sequences, copied so the list can change while the batch is in
                // flight.
                batch = _pending.Take(BatchSize).ToArray();
            }
            try
            {
                ack = await _tracker.ReportAsync(session.Id, batch, ct);
                // Logs only when Recovered() returns a number above zero.
                if (_reports.Recovered() is { } restored and > 0)
                    Log.LogInformation("Flight {Session}'s positions are taken again after {Failed} failed reports", session.Id, restored);
                // A standing refusal is cleared, and Refused is raised with null to say positions
                // are taken again.
                if (Interlocked.Exchange(ref _refusedUntil, 0) != 0) Refused?.Invoke(null!);
            }
            catch (HubException e) when (!ct.IsCancellationRequested && RefusedByServer(e.Message))
            {
                // Non-finishing flushes stay off for RefusedWait, one minute from now.
                Interlocked.Exchange(ref _refusedUntil, Environment.TickCount64 + (long)RefusedWait.TotalMilliseconds);
                Interlocked.Increment(ref _refusals);
                // This message marks the flight Lost; the batch stays in _pending either way.
                if (e.Message.Contains("No such flight", StringComparison.Ordinal)) Lost = true;
                if (_reports.Failed())
                    Log.LogWarning(e, "The server refused flight {Session}'s positions ({Failed} reports so far): asked again in a minute", session.Id, _reports.Count);
                // Refused carries only the text after the last refusal marker.
                Refused?.Invoke(Refusal(e.Message));
                return false;
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                // Any other failure keeps the batch, and the next flush sends it again with the
                // same sequences.
                if (_reports.Failed())
                    Log.LogWarning(e, "Flight {Session}'s positions weren't taken ({Failed} reports so far): {Pending} kept for the next try", session.Id, _reports.Count, Pending);
                return false;
            }

            // Takes the largest of the current value, the ack and the batch's last sequence, so it
            // never goes down; with 40 acked, a batch of 41 to 340 and an ack of 300, _acked
            // becomes 340.
            Interlocked.Exchange(ref _acked, Math.Max(LastAcked, Math.Max(ack.LastSequence, batch[^1].Sequence)));
        }
        while (ack.Status == "Open");

        // The server closed the flight; it takes no more.
        Closed = true;
        // Reports left when the server closes the flight are dropped.
        lock (_gate) _pending.Clear();
        return true;
    }

    /// <summary>
    /// Sends stream items batch by batch, pausing BatchPause between them, until the queue is
    /// empty, a send fails or the flight closes.
    /// </summary>
    private async Task<bool> SendStreamAsync(FlightSessionResponse session, bool now, CancellationToken ct)
    {
        var sent = 0;
        while (true)
        {
            SampleBatch batch;
            SampleAck ack;
            StreamItem[] items;
            lock (_gate)
            {
                // An empty queue counts as success. A paced pass with fewer than 300 samples
                // queued, within two seconds of the last accepted batch, sends nothing and returns
                // false, so 120 samples 1.5 s after a batch wait for a later pass.
                if (_stream.Count == 0) return true;
                // The first batch of a pass waits for a whole batch, or for two seconds since the last one.
                if (sent == 0 && !now && _streamSamples < BatchSize
                    && Environment.TickCount64 - _lastBatchTicks < 2000) return false;
                // Head copies up to 300 samples and 16 events from the front while the lock is
                // held.
                items = Head();
            }
            // The pause falls between the batches of one pass, never before the first.
            if (sent > 0) await Task.Delay(BatchPause, ct);
            // Batch may send fewer items than Head took; count says how many, and only those are
            // removed after the ack.
            batch = Batch(items, out var count);
            try
            {
                ack = await _tracker.SamplesAsync(session.Id, batch, ct);
                if (_reports.Recovered() is { } restored and > 0)
                    Log.LogInformation("Flight {Session}'s samples are taken again after {Failed} failed batches", session.Id, restored);
                if (Interlocked.Exchange(ref _refusedUntil, 0) != 0) Refused?.Invoke(null!);
            }
            catch (HubException e) when (!ct.IsCancellationRequested && RefusedByServer(e.Message) && e.Message.Contains(RateLimited, StringComparison.Ordinal))
            {
                // A full window, not a bad batch: tried again on the next pass.
                return false;
            }
            catch (HubException e) when (!ct.IsCancellationRequested && RefusedByServer(e.Message))
            {
                // Any other refusal starts the one-minute wait, as in the queued path; the
                // rate-limit refusal above returns without it, so the next paced pass tries again.
                Interlocked.Exchange(ref _refusedUntil, Environment.TickCount64 + (long)RefusedWait.TotalMilliseconds);
                Interlocked.Increment(ref _refusals);
                if (e.Message.Contains("No such flight", StringComparison.Ordinal)) Lost = true;
                if (_reports.Failed())
                    Log.LogWarning(e, "The server refused flight {Session}'s samples ({Failed} batches so far): asked again in a minute", session.Id, _reports.Count);
                Refused?.Invoke(Refusal(e.Message));
                return false;
            }
            catch (Exception e) when (!ct.IsCancellationRequested)
            {
                // A failed batch stays at the head of _stream and goes again on the next try.
                if (_reports.Failed())
                    Log.LogWarning(e, "Flight {Session}'s samples weren't taken ({Failed} batches so far): {Pending} kept for the next try", session.Id, _reports.Count, StreamPending);
                return false;
            }

            lock (_gate)
            {
                // Everything up to the last sent item's Number is removed, and its samples are
                // counted off first.
                var last = items[count - 1].Number;
                _streamSamples -= _stream.Count(i => i.Number <= last && i.Sample is not null);
                _stream.RemoveAll(i => i.Number <= last);
                // What the server says it holds doesn't go again.
                if (ack.LastSampleUtc is { } took && (_streamedUntil is not { } till || took > till))
                {
                    // _streamedUntil only moves forward, and queued samples the ack shows as held
                    // are dropped with it.
                    _streamedUntil = took;
                    DropStreamed(took);
                }
                // Restarts the two-second wait for the next paced pass.
                _lastBatchTicks = Environment.TickCount64;
                // Never goes down, even if an ack reports fewer.
                SamplesAcked = Math.Max(SamplesAcked, ack.Samples);
            }
            // The exchange makes the warning and the event happen once, on the first ack that
            // reports drops.
            if (ack.Dropped > 0 && Interlocked.Exchange(ref _droppedSaid, 1) == 0)
            {
                Log.LogWarning("The server dropped {Dropped} of flight {Session}'s samples: {Why}", ack.Dropped, session.Id, ack.DroppedReason);
                SamplesDropped?.Invoke(ack.DroppedReason ?? "");
            }
            if (ack.Status != "Open")
            {
                // The server closed the flight; it takes no more.
                Closed = true;
                // Anything still queued is dropped once the server stops taking the flight.
                lock (_gate) { _stream.Clear(); _streamSamples = 0; }
                return true;
            }
            // Counts accepted batches, so later batches in the pass skip the first-batch wait and
            // pause instead.
            sent++;
        }
    }

    /// <summary>The next samples and what has to sit among them: a batch's worth, plus any events up to the cap.</summary>
    private StreamItem[] Head()
    {
        var samples = 0;
        var events = 0;
        var end = 0;
        // Stops at the item that would make 301 samples or 17 events, so the head keeps its order
        // and its events stay among its samples.
        for (; end < _stream.Count; end++)
        {
            if (_stream[end].Sample is not null)
            {
                if (samples == BatchSize) break;
                samples++;
            }
            else
            {
                if (events == MaxEventsPerBatch) break;
                events++;
            }
        }
        return _stream.GetRange(0, end).ToArray();
    }

    /// <summary>A batch's samples and what sits among them, cut to a size the hub will store.</summary>
    private static SampleBatch Batch(StreamItem[] items, out int count)
    {
        // Starts from every item and halves the count until the encoding fits MaxBatchBytes or one
        // item is left; 300 items over the limit become 150, then 75, and so on.
        count = items.Length;
        while (true)
        {
            var samples = new List<SimSample>(count);
            List<StreamEvent>? events = null;
            for (var i = 0; i < count; i++)
            {
                // Each event is tied to the index of the last sample before it in this batch, or
                // -1 if none is.
                var sample = items[i].Sample;
                if (sample is not null) samples.Add(sample);
                else if (items[i].Event is { } ev)
                    (events ??= []).Add(ev with { AfterIndex = samples.Count - 1 });
            }
            // A batch of events only carries no sample data.
            var data = samples.Count == 0 ? [] : SampleBatches.Encode(samples);
            // A single item goes out even when it is over the limit, so the halving always ends.
            if (data.Length <= MaxBatchBytes || count <= 1) return new SampleBatch(data, events);
            count = Math.Max(1, count / 2);       // too big to keep: send what fits, finish behind it
        }
    }

    /// <summary>
    /// TickCount64 counts milliseconds since system start, so wall-clock changes don't move the
    /// wait.
    /// </summary>
    private bool Refusing => Environment.TickCount64 < Interlocked.Read(ref _refusedUntil);

    /// <summary>Whether a hub error is a refusal the server threw.</summary>
    internal static bool RefusedByServer(string message) => message.Contains(RefusalMarker, StringComparison.Ordinal);

    /// <summary>What the hub wrapped a refusal in, as it was spoken.</summary>
    internal static string Refusal(string message)
    {
        // Takes the text after the last marker, so "X HubException: No such flight" gives "No such
        // flight"; without a marker the message is returned whole.
        var at = message.LastIndexOf(RefusalMarker, StringComparison.Ordinal);
        return at < 0 ? message : message[(at + RefusalMarker.Length)..];
    }

    /// <summary>
    /// Lands the tracker's result: sends what is waiting, then finishes the flight with
    /// its report and trace, asking again until the server takes it.
    /// </summary>
    public async Task<FlightSessionResponse> FinishAsync(FlightTracker tracker, CancellationToken ct = default)
    {
        // Waits out a background reopen first, so a resumed flight can finish once its session
        // arrives.
        await OpenedAsync(ct);
        var session = Session ?? throw new InvalidOperationException("Start the flight first.");
        // Closed before the final sends, and before the request is built from its samples.
        _trace.Close();

        if (Streamed)
            return await FinishStreamedAsync(session, tracker, ct);

        // Up to ten flushes a second apart, stopping early on success or on any new refusal, since
        // waiting one out would take a minute.
        for (var i = 0; i < 10 && Pending > 0; i++)
        {
            var refusals = Interlocked.Read(ref _refusals);
            if (await FlushAsync(ct, finishing: true) || Interlocked.Read(ref _refusals) != refusals) break;
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }

        // The loop is stopped before the request is built, so no flush runs alongside the finish.
        await StopSendingAsync();
        // Reports still waiting are left out; the request carries the tracker's result and the
        // trace's bytes in base64.
        var request = new FinishFlightRequest(
            FlightReports.Of(tracker.Result),
            Convert.ToBase64String(FlightTraceJson.ToBytes(_trace.Samples)),
            null);

        return await SendFinishAsync(session, request, ct);
    }

    /// <summary>Sends the finish, asked again until the server takes it.</summary>
    private async Task<FlightSessionResponse> SendFinishAsync(FlightSessionResponse session, FinishFlightRequest request, CancellationToken ct)
    {
        // Retries without limit on failures Failure.Transient accepts, with the same waits as
        // KeepOpeningAsync; anything else, or cancellation, reaches the caller.
        for (var attempt = 0;; attempt++)
        {
            try
            {
                // Session becomes the server's answer to the finish.
                Session = await _api.FinishFlightAsync(session.Id, request, ct);
                return Session;
            }
            catch (Exception e) when (Failure.Transient(e, ct) && !ct.IsCancellationRequested)
            {
                Log.LogWarning(e, "Flight {Session}'s finish failed (try {Try}, {Kind}{Status}): asked again",
                    session.Id, attempt + 1, Failure.Of(e, ct), e is CharterApiException x ? $", {(int)x.Status} {x.Code} {x.Detail}" : "");
                await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, 2 << Math.Min(attempt, 4))), ct);
            }
        }
    }

    /// <summary>Sends whatever is left of the stream, for a few seconds at most.</summary>
    private async Task SendRestAsync(CancellationToken ct)
    {
        // The same ten tries a second apart as the non-streamed finish, also stopping when the
        // flight closes.
        for (var i = 0; i < 10 && StreamPending > 0 && !Closed; i++)
        {
            var refusals = Interlocked.Read(ref _refusals);
            if (await FlushAsync(ct, finishing: true) || Interlocked.Read(ref _refusals) != refusals) return;
            await Task.Delay(TimeSpan.FromSeconds(1), ct);
        }
    }

    /// <summary>
    /// Finishes a streamed flight: what is left of the stream goes first, then the report, with
    /// the stream's end (its last sample, and when and why an abandoned run was abandoned) in place
    /// of a trace, since the server holds the samples already; asked again until the server takes it.
    /// </summary>
    private async Task<FlightSessionResponse> FinishStreamedAsync(FlightSessionResponse session, FlightTracker tracker, CancellationToken ct)
    {
        await SendRestAsync(ct);
        await StopSendingAsync();
        DateTime? last;
        lock (_gate) last = _lastStreamed;
        var request = new FinishFlightRequest(FlightReports.Of(tracker.Result), "", new FinishStream(last, tracker.Abandoned?.At, tracker.Abandoned?.Reason));
        return await SendFinishAsync(session, request, ct);
    }

    /// <summary>Ends the flight without finishing it.</summary>
    public async Task<FlightSessionResponse> DiscardAsync(CancellationToken ct = default)
    {
        // Waits out a background reopen, then stops sending; anything still queued is left unsent.
        await OpenedAsync(ct);
        var session = Session ?? throw new InvalidOperationException("Start the flight first.");
        await StopSendingAsync();
        return Session = await _api.DiscardFlightAsync(session.Id, ct);
    }

    /// <summary>Hands the recording to the server.</summary>
    public Task UploadRecordingAsync(byte[] gzipped, CancellationToken ct = default) =>
        _api.UploadRecordingAsync((Session ?? throw new InvalidOperationException("Start the flight first.")).Id, gzipped, ct);

    /// <summary>
    /// Stops only the loop and any reopen; the session on the server is left as it is.
    /// </summary>
    public async ValueTask DisposeAsync() => await StopSendingAsync();

    private async Task SendLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Wakes when Add signals or after a second, whichever comes first, and a paced
                // flush follows either way.
                await _signal.WaitAsync(TimeSpan.FromSeconds(1), ct);
                await FlushCoreAsync(ct, finishing: false, paced: true);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception e)
            {
                // Other failures are logged when _loopFailures allows it, and the loop carries on.
                if (_loopFailures.Failed())
                    Log.LogWarning(e, "Sending a flight's positions failed ({Failed} times so far)", _loopFailures.Count);
            }
        }
    }

    private async Task StopSendingAsync()
    {
        // Nothing to stop if sending never started; a second call also returns here.
        if (_sending is null) return;
        await _sending.CancelAsync();
        // Waits for the loop and any reopen to end, swallowing their cancellation or failure.
        foreach (var task in new[] { _loop, _opening })
            if (task is not null)
                try { await task; }
                catch (Exception) { }
        // Clearing the fields lets a later StartSending start a fresh loop.
        _sending.Dispose();
        _sending = null;
        _loop = null;
        _opening = null;
    }
}
