/*
 * Keeps one SimConnect session to the simulator alive and turns its callback-style answers into
 * awaitable tasks for the ramp. Public methods run on the caller's thread: each takes a fresh
 * request id, parks a TaskCompletionSource in the table for its kind of answer, and queues a
 * closure for the pump thread. The pump opens the connection, waits on the wake event, dispatches
 * incoming messages to handlers that settle the matching table entry, and then runs queued
 * closures once the sim has sent its open message. A refusal comes back carrying only a send id,
 * so _sentAs maps send ids back to request ids. When a connection ends, every pending request is
 * settled and the loop dials again after a pause.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using Microsoft.FlightSimulator.SimConnect;
using BelveRo.Core.Airports;
using BelveRo.Core.Ramp;

namespace BelveRo.Sim.Ramp;

/// <summary>
/// The ramp's link to MSFS 2024, working the SimConnect API directly.
///
/// The work is this much: a message pump on its own thread, because SimConnect answers through
/// callbacks that must not be blocked; an in-order queue of work for it; and a
/// <see cref="TaskCompletionSource{TResult}"/> per request, matched back up in the pump's
/// callbacks. Callers only enqueue the work and await; nothing does I/O on their thread.
/// </summary>
public sealed partial class RampSimConnection : IRampSim, IDisposable
{
    /// <summary>
    /// How long to wait before dialling MSFS 2024 again after it refuses.
    ///
    /// The sim may not be running yet; the link must not dial it without pause while nothing is
    /// listening.
    /// </summary>
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Used from both the caller's threads and the pump thread.
    /// </summary>
    private ILogger<RampSimConnection> _logger;

    /// <summary>
    /// Guards _thread and _cts so that Start and Dispose racing each other see one consistent pair.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// First in, first out, and only ever run on the pump thread, which hands each closure the live
    /// SimConnect instance.
    /// </summary>
    private readonly ConcurrentQueue<Action<SimConnect>> _actions = new();
    /// <summary>
    /// The event of the current connection, replaced on each dial; the sim signals it when messages
    /// arrive, and Post signals it when work is queued. It is read and written with Volatile
    /// because Post runs on other threads.
    /// </summary>
    private AutoResetEvent? _wake;

    /// <summary>
    /// Pending creations, by the request's id: the id the sim hands back, or how it refused. Every
    /// pending one belongs to the live connection — none outlives it.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<RampCreated>> _creates = new();

    /// <summary>
    /// Pending listings, by request, with the titles gathered so far.
    /// </summary>
    private readonly ConcurrentDictionary<uint, (TaskCompletionSource<IReadOnlyList<SimTitle>> Done, List<(string Title, string Livery)> Items)> _lists = new();

    /// <summary>
    /// The send-id of each request, to find which one an <c>EXCEPTION</c> is about — that message
    /// carries only that, not which call it refused.
    /// </summary>
    private readonly ConcurrentDictionary<uint, uint> _sentAs = new();

    /// <summary>
    /// Shared by every kind of request, so an id is never in two tables at once and the
    /// single-table lookups in the handlers cannot pick the wrong one. Interlocked.Increment makes
    /// the first id 101.
    /// </summary>
    private int _nextRequest = 100;

    /// <summary>
    /// The sim object the client's own aircraft has in a by-type listing.
    /// </summary>
    private const uint UserObjectInList = 1;
    /// <summary>
    /// Cancelled by Dispose; its token stops both the retry wait and the pump loop.
    /// </summary>
    private CancellationTokenSource? _cts;
    private Thread? _thread;
    /// <summary>
    /// Written only by the pump thread, through Ended and after the open message; volatile so
    /// callers on other threads see the change at once.
    /// </summary>
    private volatile bool _connected;
    /// <summary>
    /// HResult of the last failed open; reset to 0 after a successful open so the next failure is
    /// logged again.
    /// </summary>
    private int _lastOpenFailure;

    /// <summary>
    /// Pending stand listings, by request: the airport asked for, its own data once it has come,
    /// and the stands gathered so far.
    /// </summary>
    private readonly ConcurrentDictionary<uint, (TaskCompletionSource<SimStandList> Done, string Icao, StandAirportData? Airport, List<SimStand> List)> _stands = new();

    /// <summary>
    /// Pending traffic sweeps, by request, with the positions gathered so far.
    /// </summary>
    private readonly ConcurrentDictionary<uint, (TaskCompletionSource<IReadOnlyList<double[]>> Done, List<double[]> Items)> _traffic = new();

    /// <summary>
    /// Single-answer requests that settle with null, never an exception, on timeout, refusal or
    /// disconnect.
    /// </summary>
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<UserAircraft?>> _user = new();
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<SimObjectPlace?>> _where = new();
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<int?>> _time = new();

    /// <summary>
    /// The creates that asked for a free-standing model rather than an aircraft.
    /// </summary>
    private readonly ConcurrentDictionary<uint, byte> _figures = new();

    /// <summary>
    /// Construction does no I/O; nothing dials until Start.
    /// </summary>
    public RampSimConnection(ILogger<RampSimConnection> logger) => _logger = logger;

    /// <summary>
    /// Runs <paramref name="action"/> on the pump's own thread, and wakes it to do so now if it is
    /// resting — without which a request could wait for the next tick. Returns
    /// before it has run.
    /// </summary>
    private void Post(Action<SimConnect> action)
    {
        // The closure waits in the queue until the pump drains it, which only happens once the sim
        // has sent its open message.
        _actions.Enqueue(action);
        // _wake is null before the first dial, and after a connection it can point to a disposed
        // event, which is the case the catch handles.
        try { Volatile.Read(ref _wake)?.Set(); }
        catch (ObjectDisposedException) { /* the pump has gone; the action waits for the next connection */ }
    }

    /// <summary>
    /// Read at each dial, so a change applies to the next connection, not the current one.
    /// </summary>
    public string ConnectionName { get; set; } = "Charter Inc ramp link";

    public bool Connected => _connected;

    /// <summary>
    /// Whether MSFS 2024 closed the connection itself — the player choosing "Quit to Desktop",
    /// which sends SimConnect a <c>SIMCONNECT_RECV_ID_QUIT</c> before the game process goes.
    /// </summary>
    public bool ClosedBySim { get; private set; }

    /// <summary>
    /// Raised on the pump thread, only when _connected actually flips, so repeated failed dials
    /// raise nothing.
    /// </summary>
    public event EventHandler? StateChanged;

    /// <summary>
    /// Starting twice is a no-op while a thread is held. Dispose clears _thread, so a later Start
    /// builds a new token source and thread.
    /// </summary>
    public void Start()
    {
        // The check and the assignment of _thread must be atomic, or two callers could start two
        // pumps.
        lock (_gate)
        {
            if (_thread is not null)
            {
                return;
            }

            _cts = new CancellationTokenSource();
            _thread = new Thread(() => Run(_cts.Token))
            {
                IsBackground = true,
                Name = "SimConnect ramp",
            };
            _thread.Start();
        }
    }

    /// <summary>
    /// Waits, up to <paramref name="within"/>, until what has been asked of the sim has gone
    /// through to it — the queue has been drained — and a further moment for the sim to act on
    /// them.
    ///
    /// <para>
    /// Closing the connection does NOT let a message already sent go through first, so a process
    /// about to leave has to wait before closing. The queue being drained alone is not enough
    /// either: the pump hands a request to the sim and moves on, so the extra moment gives the sim
    /// time to act on the last one.
    /// </para>
    /// </summary>
    public void Flush(TimeSpan within)
    {
        // Polls every 20 ms. For example, with within set to one second and a queue that drains
        // after 60 ms, it sleeps three times and then another 200 ms. It returns at once if the
        // link is down.
        var deadline = DateTime.UtcNow + within;
        while (_connected && !_actions.IsEmpty && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(20);
        }

        if (_connected)
        {
            // The extra pause applies even when the deadline expired with work still queued.
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// Cancels under the lock, then waits for the pump outside it, so the pump's own lock-free work
    /// can finish.
    /// </summary>
    public void Dispose()
    {
        Thread? t;
        lock (_gate)
        {
            _cts?.Cancel();
            t = _thread;
            _thread = null;
        }
        // A thread that was never started counts as ended, so _cts, which may be null, is disposed
        // then too.
        if (t is null || t.Join(TimeSpan.FromSeconds(3)))
        {
            _cts?.Dispose();
            // A thread that has not ended keeps its CancellationToken; disposing the
            // CancellationTokenSource out from under it would make it throw a different error from
            // the one it is coded for, so the source is left to the garbage collector instead.
        }
    }

    /// <summary>
    /// Not connected is reported as a faulted task here, unlike the create methods, which return a
    /// RampCreated carrying the reason.
    /// </summary>
    public Task<IReadOnlyList<SimTitle>> ListAsync(CancellationToken ct)
    {
        if (!_connected)
        {
            return Task.FromException<IReadOnlyList<SimTitle>>(
                new InvalidOperationException("MSFS 2024 isn't connected."));
        }

        var id = NextRequest();
        var tcs = new TaskCompletionSource<IReadOnlyList<SimTitle>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The entry exists before the request is queued, so an answer can never arrive before
        // there is something to settle.
        _lists[id] = (tcs, []);
        // TryRemove makes the cancel, the answer, the refusal and the disconnect race for the
        // entry; whichever removes it settles the task, and the rest find nothing.
        ct.Register(() =>
        {
            if (_lists.TryRemove(id, out var pending))
            {
                pending.Done.TrySetCanceled(ct);
            }
        });

        Post(sim =>
        {
            sim.EnumerateSimObjectsAndLiveries(
                (Req)id,
                SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT);
            // GetLastSentPacketID must be read right after the send, on this same thread, or it
            // would name another packet.
            _sentAs[sim.GetLastSentPacketID()] = id;
        });
        return tcs.Task;
    }

    /// <summary>
    /// Every outcome, including not connected, a timeout, a refusal or a disconnect, comes back as
    /// a RampCreated, never as a faulted or cancelled task.
    /// </summary>
    public Task<RampCreated> CreateAsync(string title, string livery, string tailNumber, string icao, CancellationToken ct)
    {
        if (!_connected)
        {
            return Task.FromResult(new RampCreated(null, "MSFS 2024 isn't connected"));
        }

        var id = NextRequest();
        var tcs = new TaskCompletionSource<RampCreated>(TaskCreationOptions.RunContinuationsAsynchronously);
        _creates[id] = tcs;
        // Cancellation settles with a reason rather than cancelling the task; an object that the
        // sim makes afterwards is removed by OnAssigned.
        ct.Register(() =>
        {
            if (_creates.TryRemove(id, out var pending))
            {
                pending.TrySetResult(new RampCreated(null, "MSFS 2024 didn't answer in time"));
            }
        });

        Post(sim =>
        {
            // The sim chooses the parking spot at the given airport; no position is passed.
            sim.AICreateParkedATCAircraft_EX1(title, livery, tailNumber, icao, (Req)id);
            _sentAs[sim.GetLastSentPacketID()] = id;
            _logger.LogInformation(
                "Asked for {Title} ({Livery}) as {Tail}, parked at {Icao} (request {Id})",
                title,
                livery.Length > 0 ? livery : "its default livery",
                tailNumber,
                icao,
                id);
        });
        return tcs.Task;
    }

    /// <summary>
    /// Fire and forget: no task and no entry in _sentAs, so a refusal only reaches OnException's
    /// general log line.
    /// </summary>
    public void Remove(uint objectId)
    {
        if (!_connected)
        {
            return;
        }

        // The id is taken so the removal has its own request id, but nothing waits for an answer
        // to it.
        var id = NextRequest();
        Post(sim =>
        {
            sim.AIRemoveObject(objectId, (Req)id);
            _logger.LogInformation("Removed aircraft {Object}", objectId);
        });
    }

    /// <summary>
    /// Atomic, because callers on any thread and the pump thread, in OnAssigned, all draw ids.
    /// </summary>
    private uint NextRequest() => (uint)Interlocked.Increment(ref _nextRequest);

    /// <summary>
    /// Each pass is one connection's whole life, followed by its cleanup. Cancellation between
    /// passes or inside one ends the loop.
    /// </summary>
    private void Run(CancellationToken ct)
    {
        _logger.LogInformation("The ramp link's connection waits for MSFS 2024");

        while (!ct.IsCancellationRequested)
        {
            // Any exception out of a connection, including one thrown by a queued closure, ends
            // that connection and leads to a new dial.
            try { RunConnection(ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "The ramp link's connection was lost");
            }

            // Runs after failed dials too, so any work queued while no connection was open is
            // dropped then.
            Ended("the connection closed");

            // A failed open in the managed binding is a COMException, so the attempts are paced
            // here, in the loop, where the exception lands.
            if (ct.WaitHandle.WaitOne(RetryInterval))
            {
                break;
            }
        }

        // Settles anything queued between the last cleanup and the stop.
        Ended("the ramp link stopped");
        _logger.LogInformation("The ramp link's connection stopped");
    }

    /// <summary>
    /// The pending work has nowhere to go: no request of the work outlives its connection.
    /// </summary>
    private void Ended(string why)
    {
        // Queued closures are discarded rather than carried over, because they were meant for a
        // session that is gone.
        while (_actions.TryDequeue(out _)) { }

        // Keys is a snapshot, and TryRemove guards against a cancellation callback that removes
        // the same entry at the same moment.
        foreach (var id in _creates.Keys)
        {
            if (_creates.TryRemove(id, out var pending))
            {
                pending.TrySetResult(new RampCreated(null, "MSFS 2024 isn't connected: " + why));
            }
        }

        // A listing fails with an exception, matching how ListAsync reports not connected.
        foreach (var id in _lists.Keys)
        {
            if (_lists.TryRemove(id, out var pending))
            {
                pending.Done.TrySetException(
                    new InvalidOperationException("MSFS 2024 isn't connected: " + why));
            }
        }

        // The ground tables are settled by their own rules: stands fail, traffic returns what it
        // has, and the others return null.
        EndGround(why);
        // Send ids belong to the closed session and must not match a packet of the next one.
        _sentAs.Clear();

        // Only a true-to-false change raises StateChanged, so calling Ended twice in a row stays
        // silent.
        if (_connected)
        {
            _connected = false;
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Returns quietly when the dial fails. Otherwise it pumps until the sim quits or the token is
    /// cancelled, and the using blocks close both the session and the event.
    /// </summary>
    private void RunConnection(CancellationToken ct)
    {
        using var wake = new AutoResetEvent(false);
        // Published before the dial so that Post can wake this connection as soon as it exists.
        Volatile.Write(ref _wake, wake);

        if (Dial(ConnectionName, wake, _logger, ref _lastOpenFailure) is not { } sim)
        {
            return;
        }

        using (sim)
        {
            var quit = false;
            var opened = false;
            // Reset for each connection, so it only reflects the session that has just ended.
            ClosedBySim = false;
            // The handlers run inside ReceiveMessage on this thread, so the locals they set need
            // no synchronisation.
            sim.OnRecvOpen += (_, d) =>
            {
                opened = true;
                _logger.LogInformation(
                    "The ramp link is connected to {Sim} {Major}.{Minor}",
                    d.szApplicationName,
                    d.dwApplicationVersionMajor,
                    d.dwApplicationVersionMinor);
            };
            sim.OnRecvQuit += (_, _) =>
            {
                _logger.LogInformation("MSFS 2024 closed the ramp link's connection");
                ClosedBySim = true;
                quit = true;
            };
            // All three handlers look up the shared request tables, so an answer is matched no
            // matter which thread asked.
            sim.OnRecvException += (_, d) => OnException(d);
            sim.OnRecvAssignedObjectId += (_, d) => OnAssigned(sim, d);
            sim.OnRecvEnumerateSimobjectAndLiveryList += (_, d) => OnListed(d);

            // Definitions belong to a session, so they are registered again on every connection.
            RegisterGround(sim);

            // Counts the messages each ReceiveMessage dispatched, so the drain below knows when
            // nothing more is waiting.
            var dispatched = 0;
            // Subscribed after the real handlers, so a message is counted only after it has been
            // handled.
            sim.OnRecvOpen += (_, _) => dispatched++;
            sim.OnRecvQuit += (_, _) => dispatched++;
            sim.OnRecvException += (_, _) => dispatched++;
            sim.OnRecvAssignedObjectId += (_, _) => dispatched++;
            sim.OnRecvEnumerateSimobjectAndLiveryList += (_, _) => dispatched++;
            sim.OnRecvFacilityData += (_, _) => dispatched++;
            sim.OnRecvFacilityDataEnd += (_, _) => dispatched++;
            sim.OnRecvSimobjectDataBytype += (_, _) => dispatched++;
            sim.OnRecvSimobjectData += (_, _) => dispatched++;

            while (!quit)
            {
                ct.ThrowIfCancellationRequested();

                // A bounded wait rather than the event alone, so the loop never rests longer than
                // this before looking at the sim and the queue again.
                WaitHandle.WaitAny([wake, ct.WaitHandle], 250);

                Drain(sim, ref dispatched, ref quit);

                // Open is the connection's acceptance: only then is the link reported connected.
                if (opened && !_connected)
                {
                    // Set only on the pump thread, which is what lets the public methods use
                    // _connected as their gate.
                    _connected = true;
                    StateChanged?.Invoke(this, EventArgs.Empty);
                }

                // Work for the sim goes through here: a queued action is sent only once the
                // sim has accepted the connection.
                while (opened && _actions.TryDequeue(out var action))
                {
                    // Runs on the pump thread with the open session; an exception here ends the
                    // connection through Run's catch.
                    action(sim);
                }
            }
        }
    }

    /// <summary>
    /// Dials MSFS 2024 under the given name, or returns null when it refuses. The tracking link
    /// dials through here too.
    /// </summary>
    internal static SimConnect? Dial(string name, AutoResetEvent wake, ILogger logger, ref int lastOpenFailure)
    {
        SimConnect sim;
        try
        {
            // Handing the wake event to SimConnect lets the sim signal it when messages are
            // waiting, which ends the pump's WaitAny early.
            sim = new SimConnect(name, IntPtr.Zero, 0, wake, 0);
        }
        catch (COMException ex)
        {
            // Not installed, not running, or refusing: the loop comes back in a moment. The
            // reason is logged once, and again only when it changes, or a session's log would
            // carry the same line every five seconds.
            if (ex.HResult != lastOpenFailure)
            {
                lastOpenFailure = ex.HResult;
                logger.LogInformation("MSFS 2024 isn't taking connections yet ({Reason}, 0x{HResult:X8})", ex.Message, ex.HResult);
            }
            return null;
        }
        // Cleared so that a later failure with the same HResult as before the success is still
        // logged.
        lastOpenFailure = 0;
        return sim;
    }

    /// <summary>
    /// One turn's dispatch of what is waiting. The tracking link drains through here too.
    /// </summary>
    internal static void Drain(SimConnect sim, ref int dispatched, ref bool quit)
    {
        // A bounded drain per turn, so a connection that has something queued for it every
        // time gets to the acceptance check and the work after it instead of being dispatched
        // forever.
        for (var drain = 0; drain < 512; drain++)
        {
            // Each ReceiveMessage handles at most one message. If a call runs no counted
            // handler, either nothing was waiting or the message was of an uncounted kind;
            // either way the drain ends for this turn. For example, three queued answers
            // take four calls, the last finding nothing.
            dispatched = 0;
            sim.ReceiveMessage();
            if (dispatched == 0 || quit)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Finds which request a refusal belongs to through its send id, then tries the tables in turn:
    /// creates, listings, then the ground tables. A refusal that matches none, such as a removal,
    /// is only logged.
    /// </summary>
    private void OnException(SIMCONNECT_RECV_EXCEPTION d)
    {
        // The failure is named by its constant's name where SimConnect has one; the raw
        // number is only the fallback.
        var name = Enum.GetName(typeof(SIMCONNECT_EXCEPTION), d.dwException)
                   ?? d.dwException.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // Removing the send id here means a later duplicate refusal for the same packet falls
        // through to the log line.
        if (_sentAs.TryRemove(d.dwSendID, out var id))
        {
            if (_creates.TryRemove(id, out var create))
            {
                // KindOf also drops the request's entry in _figures.
                _logger.LogInformation("MSFS 2024 didn't make the {Kind} of request {Id}: {Exception}", KindOf(id), id, name);
                create.TrySetResult(new RampCreated(null, name));
                return;
            }
            if (_lists.TryRemove(id, out var list))
            {
                list.Done.TrySetException(
                    new InvalidOperationException("MSFS 2024 refused the listing: " + name));
                return;
            }
            if (GroundFailed(id, name))
            {
                return;
            }
        }

        // Reached for removals, for sends already forgotten, and for requests whose waiter has
        // already gone.
        _logger.LogInformation("SimConnect exception {Exception} on the ramp link (send id {SendId})", name, d.dwSendID);
    }

    /// <summary>
    /// Settles a create with the id the sim assigned; an object that arrives after its request
    /// was given up is removed again.
    /// </summary>
    private void OnAssigned(SimConnect sim, SIMCONNECT_RECV_ASSIGNED_OBJECT_ID d)
    {
        // The create's entry being gone means it was cancelled or settled by Ended, which is why
        // the else branch removes the object.
        if (_creates.TryRemove(d.dwRequestID, out var create))
        {
            // The send id is no longer needed once the create has its answer.
            Forget(d.dwRequestID);
            _logger.LogInformation(
                KindOf(d.dwRequestID) == "figure"
                    ? "Figure {Object} stands (request {Id})"
                    : "Aircraft {Object} is parked (request {Id})",
                d.dwObjectID,
                d.dwRequestID);
            create.TrySetResult(new RampCreated(d.dwObjectID, null));
        }
        else
        {
            _logger.LogInformation(
                "The {Kind} {Object} came after its request {Id} was given up: removed",
                KindOf(d.dwRequestID),
                d.dwObjectID,
                d.dwRequestID);
            // The caller has already been given a timeout result, so nothing else would ever own
            // this object. The removal gets a fresh id and is not tracked.
            sim.AIRemoveObject(d.dwObjectID, (Req)NextRequest());
        }
    }

    /// <summary>
    /// The sim answers a listing in several messages. Each one appends to the pending list, and the
    /// last one settles the task.
    /// </summary>
    private void OnListed(SIMCONNECT_RECV_ENUMERATE_SIMOBJECT_AND_LIVERY_LIST d)
    {
        // A listing that was cancelled or ended has no entry; its remaining messages are ignored.
        if (!_lists.TryGetValue(d.dwRequestID, out var pending))
        {
            return;
        }

        foreach (var obj in d.rgData)
        {
            if (obj is not SIMCONNECT_ENUMERATE_SIMOBJECT_LIVERY item)
            {
                continue;
            }

            var title = item.AircraftTitle;
            if (title is not null && title.Length > 0)
            {
                // Items is a reference held in the tuple, so adding through this copy changes the
                // stored list.
                pending.Items.Add((title.Trim(), item.LiveryName?.Trim() ?? ""));
            }
        }

        // Entries count from 0. For example, with dwOutOf 3, entries 0 and 1 return here, and
        // entry 2 gives 3 < 3, which is false, so it finishes.
        if (d.dwEntryNumber + 1 < d.dwOutOf)
        {
            return;
        }

        // Removed only on the last message, so a cancellation before then still finds and cancels
        // it.
        _lists.TryRemove(d.dwRequestID, out _);
        Forget(d.dwRequestID);
        // Titles are grouped ignoring case, keeping the first spelling seen. For example, "A320"
        // with "Blue" and "a320" with "blue" and "" become one title "A320" with the single livery
        // "Blue"; empty liveries are dropped.
        var titles = pending.Items
            .GroupBy(i => i.Title, StringComparer.OrdinalIgnoreCase)
            .Select(g => new SimTitle(
                g.Key,
                g
                    .Select(i => i.Livery)
                    .Where(l => l.Length > 0)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList()))
            .OrderBy(t => t.Title, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The second count is the raw number of title and livery pairs before grouping.
        _logger.LogInformation("MSFS 2024 listed {Titles} aircraft titles with {Liveries} liveries", titles.Count, pending.Items.Count);
        pending.Done.TrySetResult(titles);
    }

    /// <summary>
    /// The map runs from send id to request id, so finding a request's send ids means scanning the
    /// whole map.
    /// </summary>
    private void Forget(uint id)
    {
        foreach (var (sentId, requestId) in _sentAs)
        {
            if (requestId == id)
            {
                _sentAs.TryRemove(sentId, out _);
            }
        }
    }

    /// <summary>
    /// The parking stands the sim's scenery has for an airport, requested as facility data by
    /// the airport's own identifier.
    /// </summary>
    public Task<SimStandList> StandsAsync(string icao, CancellationToken ct)
    {
        // Like ListAsync, a missing connection gives a faulted task.
        if (!_connected)
        {
            return Task.FromException<SimStandList>(
                new InvalidOperationException("MSFS 2024 isn't connected."));
        }

        // Normalised before it is stored and sent, so " kjfk " is requested and reported as
        // "KJFK".
        icao = icao.Trim().ToUpperInvariant();
        var id = NextRequest();
        var tcs = new TaskCompletionSource<SimStandList>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The airport record is null until the sim sends it; OnStandData writes it in.
        _stands[id] = (tcs, icao, null, []);
        ct.Register(() =>
        {
            if (_stands.TryRemove(id, out var pending))
            {
                pending.Done.TrySetCanceled(ct);
            }
        });

        Post(sim =>
        {
            // The answer arrives as one AIRPORT record and then its TAXI_PARKING records, followed
            // by an end message that OnStandsEnd handles.
            sim.RequestFacilityData(Def.StandAirport, (Req)id, icao, "");
            _sentAs[sim.GetLastSentPacketID()] = id;
        });
        return tcs.Task;
    }

    /// <summary>
    /// The positions of the aircraft the sim has within <paramref name="radiusM"/> of the user
    /// aircraft, the user's own left out: one request, answered as a by-type listing.
    /// </summary>
    public Task<IReadOnlyList<double[]>> TrafficAsync(double radiusM, CancellationToken ct)
    {
        if (!_connected)
        {
            return Task.FromException<IReadOnlyList<double[]>>(
                new InvalidOperationException("MSFS 2024 isn't connected."));
        }

        var id = NextRequest();
        var tcs = new TaskCompletionSource<IReadOnlyList<double[]>>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A refusal or a disconnect settles this with the positions gathered so far, not with an
        // error.
        _traffic[id] = (tcs, []);
        ct.Register(() =>
        {
            if (_traffic.TryRemove(id, out var pending))
            {
                pending.Done.TrySetCanceled(ct);
            }
        });

        // SimConnect reads the radius as metres.
        var radius = (uint)Math.Clamp(radiusM, 100.0, 200000.0);
        // The radius is clamped to between 100 and 200000 m and then truncated: 50 becomes 100,
        // 500000 becomes 200000 and 5000.7 becomes 5000.
        Post(sim =>
        {
            sim.RequestDataOnSimObjectType(
                (Req)id,
                Def.Position,
                radius,
                SIMCONNECT_SIMOBJECT_TYPE.AIRCRAFT);
            _sentAs[sim.GetLastSentPacketID()] = id;
        });
        return tcs.Task;
    }

    /// <summary>
    /// The user aircraft's wingspan, position, heading and ground state, or null when the answer
    /// did not come in time or the sim refused it.
    /// </summary>
    public Task<UserAircraft?> UserAsync(CancellationToken ct)
    {
        // Not connected returns null, the same value as a timeout, so callers handle one case.
        if (!_connected)
        {
            return Task.FromResult<UserAircraft?>(null);
        }

        var id = NextRequest();
        var tcs = new TaskCompletionSource<UserAircraft?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _user[id] = tcs;
        ct.Register(() =>
        {
            if (_user.TryRemove(id, out var pending))
            {
                pending.TrySetResult(null);
            }
        });

        Post(sim =>
        {
            // SIMCONNECT_OBJECT_ID_USER asks for the client's own aircraft; PERIOD.ONCE gives a
            // single reply to OnObjectData.
            sim.RequestDataOnSimObject((Req)id, Def.User, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            _sentAs[sim.GetLastSentPacketID()] = id;
        });
        return tcs.Task;
    }

    /// <summary>
    /// Where a sim object is now, and how far off the ground it is, for the arrival watch:
    /// null when the answer does not come in time or the object is gone. ONCE is the SDK's own
    /// spelling of one reading.
    /// </summary>
    public Task<SimObjectPlace?> WhereAsync(uint objectId, CancellationToken ct)
    {
        if (!_connected)
        {
            return Task.FromResult<SimObjectPlace?>(null);
        }

        var id = NextRequest();
        var tcs = new TaskCompletionSource<SimObjectPlace?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _where[id] = tcs;
        ct.Register(() =>
        {
            if (_where.TryRemove(id, out var pending))
            {
                pending.TrySetResult(null);
            }
        });

        Post(sim =>
        {
            // The same single-reply request as UserAsync, but aimed at the given object id with
            // the Place definition.
            sim.RequestDataOnSimObject((Req)id, Def.Place, objectId, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
            _sentAs[sim.GetLastSentPacketID()] = id;
        });
        return tcs.Task;
    }

    /// <summary>
    /// The sim's local time cycle, for the acceptance output's daylight line — gate lights only
    /// read as on in the dark cycles. Null when the answer does not come in time.
    /// </summary>
    public Task<int?> TimeOfDayAsync(CancellationToken ct)
    {
        if (!_connected)
        {
            return Task.FromResult<int?>(null);
        }

        var id = NextRequest();
        var tcs = new TaskCompletionSource<int?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _time[id] = tcs;
        ct.Register(() =>
        {
            if (_time.TryRemove(id, out var pending))
            {
                pending.TrySetResult(null);
            }
        });

        Post(sim =>
        {
            // Read from the user aircraft's object, since the time-of-day value is requested like
            // any other data on an object.
            sim.RequestDataOnSimObject(
                (Req)id,
                Def.TimeOfDay,
                SimConnect.SIMCONNECT_OBJECT_ID_USER,
                SIMCONNECT_PERIOD.ONCE,
                SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT,
                0,
                0,
                0);
            _sentAs[sim.GetLastSentPacketID()] = id;
        });
        return tcs.Task;
    }

    /// <summary>
    /// The ground-side definitions the requests are made of, registered once per connection: the
    /// facility definition and its two structures, the data definitions, and their handlers.
    /// Nothing else uses them.
    /// </summary>
    private void RegisterGround(SimConnect sim)
    {
        // The OPEN and CLOSE entries nest the parking fields inside the airport. The order
        // matters, because the replies are read as the structs registered below, field by field.
        foreach (var field in new[]
                 {
                     "OPEN AIRPORT", "LATITUDE", "LONGITUDE", "N_TAXI_PARKINGS",
                     "OPEN TAXI_PARKING", "TYPE", "NAME", "SUFFIX", "NUMBER", "HEADING", "RADIUS", "BIAS_X", "BIAS_Z",
                     "CLOSE TAXI_PARKING", "CLOSE AIRPORT",
                 })
        {
            sim.AddToFacilityDefinition(Def.StandAirport, field);
        }

        // Ties each facility data type to the struct its records are read as in OnStandData.
        sim.RegisterFacilityDataDefineStruct<StandAirportData>(SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT);
        sim.RegisterFacilityDataDefineStruct<StandParkingData>(SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING);

        // Only latitude and longitude, one pair per aircraft in a traffic sweep, read as
        // StandPositionData.
        sim.AddToDataDefinition(Def.Position, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sim.AddToDataDefinition(Def.Position, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sim.RegisterDataDefineStruct<StandPositionData>(Def.Position);

        sim.AddToDataDefinition(Def.User, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sim.AddToDataDefinition(Def.User, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sim.AddToDataDefinition(Def.User, "PLANE HEADING DEGREES TRUE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sim.AddToDataDefinition(Def.User, "WING SPAN", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        // Read as FLOAT64 like the rest, which is why OnObjectData tests it against 0.5 rather
        // than as a bool.
        sim.AddToDataDefinition(Def.User, "SIM ON GROUND", "bool", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sim.RegisterDataDefineStruct<StandUserData>(Def.User);

        sim.AddToDataDefinition(Def.Place, "PLANE LATITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sim.AddToDataDefinition(Def.Place, "PLANE LONGITUDE", "degrees", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sim.AddToDataDefinition(Def.Place, "PLANE ALTITUDE", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sim.AddToDataDefinition(Def.Place, "PLANE ALT ABOVE GROUND", "feet", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        // Altitude and height above ground, both in feet, follow the position; OnObjectData
        // rejects any of the four that is not finite.
        sim.RegisterDataDefineStruct<StandObjectData>(Def.Place);

        // Read as a floating-point number; OnObjectData accepts only values from 0 to 3.
        sim.AddToDataDefinition(Def.TimeOfDay, "TIME OF DAY", "Enum", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        sim.RegisterDataDefineStruct<StandTimeData>(Def.TimeOfDay);

        // Subscribed before the counting handlers in RunConnection, so that each message is
        // handled before it is counted.
        sim.OnRecvFacilityData += (_, d) => OnStandData(d);
        sim.OnRecvFacilityDataEnd += (_, d) => OnStandsEnd(d.RequestId);
        sim.OnRecvSimobjectDataBytype += (_, d) => OnTraffic(d);
        sim.OnRecvSimobjectData += (_, d) => OnObjectData(d);
    }

    /// <summary>
    /// Handles one record of a stand listing at a time. The airport record is stored first, and
    /// each parking record is placed relative to it.
    /// </summary>
    private void OnStandData(SIMCONNECT_RECV_FACILITY_DATA d)
    {
        if (!_stands.TryGetValue(d.UserRequestId, out var pending))
        {
            return;
        }

        // Any other record type in the answer is ignored.
        switch ((SIMCONNECT_FACILITY_DATA_TYPE)d.Type)
        {
            case SIMCONNECT_FACILITY_DATA_TYPE.AIRPORT:
                // Airport is a value inside the tuple, so the updated tuple must be written back
                // to the table; List needs no write-back because it is a shared reference.
                _stands[d.UserRequestId] = pending with { Airport = (StandAirportData)d.Data[0] };
                break;
            case SIMCONNECT_FACILITY_DATA_TYPE.TAXI_PARKING:
                // A parking record that arrives with no airport record yet is dropped, since its
                // offset has nothing to be measured from.
                if (pending.Airport is { } airport)
                {
                    var p = (StandParkingData)d.Data[0];
                    // The scenery stores each stand as an offset from the airport's reference
                    // point, so its place is worked out from the airport's position.
                    var (lat, lon) = StandPicker.Place(airport.Latitude, airport.Longitude, p.BiasX, p.BiasZ);
                    // The index is the stand's position in arrival order, starting at 0.
                    pending.List.Add(new SimStand(
                        pending.List.Count,
                        p.Type,
                        p.Name,
                        p.Suffix,
                        (int)p.Number,
                        lat,
                        lon,
                        p.Heading,
                        p.Radius));
                }
                break;
        }
    }

    /// <summary>
    /// The sim has sent all of an airport's facility data: the stands gathered so far are the
    /// answer.
    /// </summary>
    private void OnStandsEnd(uint requestId)
    {
        // A request that was cancelled or refused is already gone, and its end message is ignored.
        if (!_stands.TryRemove(requestId, out var pending))
        {
            return;
        }

        Forget(requestId);
        // Without an airport record the position is reported as 0, 0, and the list is empty, since
        // parking records are kept only after that record.
        var lat = pending.Airport?.Latitude ?? 0;
        var lon = pending.Airport?.Longitude ?? 0;
        _logger.LogInformation("{Icao}: the sim's scenery has {Count} parking stands", pending.Icao, pending.List.Count);
        pending.Done.TrySetResult(new SimStandList(pending.Icao, lat, lon, pending.List));
    }

    /// <summary>
    /// A by-type answer comes as one message per object. Each is added unless it is the user's own
    /// aircraft, and the last one settles the sweep.
    /// </summary>
    private void OnTraffic(SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE d)
    {
        if (!_traffic.TryGetValue(d.dwRequestID, out var pending))
        {
            return;
        }

        // dwoutof is 0 when no aircraft is in range, in which case there is nothing to read.
        if (d.dwObjectID != UserObjectInList && d.dwoutof > 0
            && d.dwData is { Length: >= 1 } data0 && data0[0] is StandPositionData p)
        {
            pending.Items.Add([p.Latitude, p.Longitude]);
        }

        // With dwoutof at 0 this does not return, so an empty sweep settles at once with no
        // positions.
        if (d.dwoutof > 0 && d.dwentrynumber + 1 < d.dwoutof)
        {
            return;
        }

        // A late cancellation finds nothing to remove and leaves the result as it was.
        _traffic.TryRemove(d.dwRequestID, out _);
        Forget(d.dwRequestID);
        pending.Done.TrySetResult(pending.Items);
    }

    /// <summary>
    /// Each request is in only one table, so the first TryRemove that succeeds decides how the
    /// reply is read.
    /// </summary>
    private void OnObjectData(SIMCONNECT_RECV_SIMOBJECT_DATA d)
    {
        // One handler for the user aircraft, the watched objects and the time of day: a request
        // is in one of the three tables, and its id is the key into that table.
        if (_user.TryRemove(d.dwRequestID, out var user))
        {
            // The wingspan comes in feet and is stored in metres to two places: 35.8 ft times
            // 0.3048 is 10.91184, which rounds to 10.91 m.
            Forget(d.dwRequestID);
            // One struct per reading, in the order the User definition names its fields.
            user.TrySetResult(d.dwData is { Length: >= 1 } du && du[0] is StandUserData s
                ? new UserAircraft(Math.Round(s.WingspanFt * 0.3048, 2), s.Latitude, s.Longitude, s.HeadingTrue, s.OnGround > 0.5)
                : null);
        }
        else if (_where.TryRemove(d.dwRequestID, out var where))
        {
            Forget(d.dwRequestID);
            // An object that has stopped existing, or a read that did not place it, settles
            // as null rather than a number, so the watch reads it for what it is.
            where.TrySetResult(d.dwData is { Length: >= 1 } dp && dp[0] is StandObjectData o
                               && double.IsFinite(o.Latitude) && double.IsFinite(o.Longitude)
                               && double.IsFinite(o.AltitudeFt) && double.IsFinite(o.AboveGroundFt)
                ? new SimObjectPlace(o.Latitude, o.Longitude, o.AltitudeFt, o.AboveGroundFt)
                : null);
        }
        else if (_time.TryRemove(d.dwRequestID, out var time))
        {
            Forget(d.dwRequestID);
            // Outside 0 to 3 it settles as null. Math.Round rounds halves to even, so 2.4 gives 2,
            // 2.6 gives 3 and 2.5 gives 2.
            time.TrySetResult(d.dwData is { Length: >= 1 } dt && dt[0] is StandTimeData t
                              && t.TimeOfDay is >= 0 and <= 3
                ? (int)Math.Round(t.TimeOfDay)
                : null);
        }
    }

    /// <summary>
    /// Settles a ground request the sim refused, so whoever asked does not wait out its timeout.
    /// </summary>
    private bool GroundFailed(uint id, string exception)
    {
        // Tries each ground table in turn and returns false when none holds the id, leaving the
        // caller to log the refusal.
        if (_stands.TryRemove(id, out var stands))
        {
            _logger.LogInformation("MSFS 2024 refused {Icao}'s stands: {Exception}", stands.Icao, exception);
            stands.Done.TrySetException(new InvalidOperationException("MSFS 2024 refused the stands: " + exception));
            return true;
        }
        // A refused sweep counts as a sweep that found nothing, or whatever it had gathered by
        // then, rather than an error.
        if (_traffic.TryRemove(id, out var traffic))
        {
            traffic.Done.TrySetResult(traffic.Items);
            return true;
        }
        // The user and place requests settle as null without a log line, the same value as a
        // timeout.
        if (_user.TryRemove(id, out var user))
        {
            user.TrySetResult(null);
            return true;
        }
        if (_where.TryRemove(id, out var where))
        {
            where.TrySetResult(null);
            return true;
        }
        if (_time.TryRemove(id, out var time))
        {
            _logger.LogInformation("MSFS 2024 refused its time of day: {Exception}", exception);
            time.TrySetResult(null);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Runs from Ended on the pump thread. Each table is settled by the same rule GroundFailed uses
    /// for it.
    /// </summary>
    private void EndGround(string why)
    {
        // Keys is a snapshot, and TryRemove stops a cancellation that is running at the same
        // moment from settling twice.
        foreach (var id in _stands.Keys)
        {
            if (_stands.TryRemove(id, out var pending))
            {
                pending.Done.TrySetException(
                    new InvalidOperationException("MSFS 2024 isn't connected: " + why));
            }
        }
        foreach (var id in _traffic.Keys)
        {
            if (_traffic.TryRemove(id, out var pending))
            {
                pending.Done.TrySetResult(pending.Items);
            }
        }
        foreach (var id in _user.Keys)
        {
            if (_user.TryRemove(id, out var pending))
            {
                pending.TrySetResult(null);
            }
        }
        foreach (var id in _where.Keys)
        {
            if (_where.TryRemove(id, out var pending))
            {
                pending.TrySetResult(null);
            }
        }
        foreach (var id in _time.Keys)
        {
            if (_time.TryRemove(id, out var pending))
            {
                pending.TrySetResult(null);
            }
        }
    }

    /// <summary>
    /// What a create was asking for — a parked aircraft or a free-standing model, both of which
    /// answer through the same handler. It is taken when the answer is read.
    /// </summary>
    private string KindOf(uint requestId) => _figures.TryRemove(requestId, out _) ? "figure" : "aircraft";

    /// <summary>
    /// A free-standing simulated object where asked. The position goes in degrees and feet, and
    /// the assigned id comes back through the same handler the parked create's does — the kind is
    /// read off which of the two asked.
    /// </summary>
    public Task<RampCreated> PlaceAsync(string title, double latitude, double longitude, double headingTrue, CancellationToken ct)
        => Place(title, latitude, longitude, null, headingTrue, ct);

    /// <inheritdoc/>
    public Task<RampCreated> PlaceAtAsync(string title, double latitude, double longitude, double altitudeFt, double headingTrue, CancellationToken ct)
        => Place(title, latitude, longitude, altitudeFt, headingTrue, ct);

    /// <summary>
    /// Placement and parking share _creates and OnAssigned with CreateAsync; the only difference is
    /// the _figures marker set here.
    /// </summary>
    private Task<RampCreated> Place(string title, double latitude, double longitude, double? altitudeFt, double headingTrue, CancellationToken ct)
    {
        if (!_connected)
        {
            return Task.FromResult(new RampCreated(null, "MSFS 2024 isn't connected"));
        }

        var id = NextRequest();
        var tcs = new TaskCompletionSource<RampCreated>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The marker is set before the create entry, so it is already there when the answer or a
        // refusal reads it.
        _figures[id] = 0;
        _creates[id] = tcs;
        ct.Register(() =>
        {
            if (_creates.TryRemove(id, out var pending))
            {
                pending.TrySetResult(new RampCreated(null, "MSFS 2024 didn't answer in time"));
            }
        });

        Post(sim =>
        {
            // With an altitude the object goes exactly there; without one it is put on the
            // ground for the sim to find the surface itself.
            sim.AICreateSimulatedObject_EX1(
                title,
                "",
                new SIMCONNECT_DATA_INITPOSITION
                {
                    Latitude = latitude,
                    Longitude = longitude,
                    Altitude = altitudeFt ?? 0,
                    Pitch = 0,
                    Bank = 0,
                    Heading = headingTrue,
                    OnGround = altitudeFt is null ? 1u : 0u,
                    Airspeed = 0,
                },
                (Req)id);
            _sentAs[sim.GetLastSentPacketID()] = id;
            if (altitudeFt is { } alt)
            {
                _logger.LogInformation(
                    "Asked for {Title} at {Latitude:0.000000}, {Longitude:0.000000}, {Altitude:0.00} ft, facing {Heading:000}° (request {Id})",
                    title,
                    latitude,
                    longitude,
                    alt,
                    headingTrue,
                    id);
            }
            else
            {
                _logger.LogInformation(
                    "Asked for {Title} at {Latitude:0.000000}, {Longitude:0.000000}, facing {Heading:000}° (request {Id})",
                    title,
                    latitude,
                    longitude,
                    headingTrue,
                    id);
            }
        });
        return tcs.Task;
    }

    /// <summary>
    /// Unlike CreateAsync, the caller chooses the spot: the aircraft is created at this exact
    /// position and heading rather than at a stand the sim picks at an airport.
    /// </summary>
    public Task<RampCreated> ParkAsync(string title, string livery, string tailNumber, double latitude, double longitude, double headingTrue, CancellationToken ct)
    {
        if (!_connected)
        {
            return Task.FromResult(new RampCreated(null, "MSFS 2024 isn't connected"));
        }

        var id = NextRequest();
        var tcs = new TaskCompletionSource<RampCreated>(TaskCreationOptions.RunContinuationsAsynchronously);
        _creates[id] = tcs;
        ct.Register(() =>
        {
            if (_creates.TryRemove(id, out var pending))
            {
                pending.TrySetResult(new RampCreated(null, "MSFS 2024 didn't answer in time"));
            }
        });

        // The documented call for an AI aircraft outside air traffic control, with its initial
        // position spelled out: on the ground at rest, facing the given heading.
        Post(sim =>
        {
            // Altitude 0 with OnGround set leaves the height for the sim to find, as in the ground
            // case of Place.
            sim.AICreateNonATCAircraft_EX1(
                title,
                livery,
                tailNumber,
                new SIMCONNECT_DATA_INITPOSITION
                {
                    Latitude = latitude,
                    Longitude = longitude,
                    Altitude = 0,
                    Pitch = 0,
                    Bank = 0,
                    Heading = headingTrue,
                    OnGround = 1,
                    Airspeed = 0,
                },
                (Req)id);
            // Recorded so that a refusal of this creation reaches its task through OnException.
            _sentAs[sim.GetLastSentPacketID()] = id;
            _logger.LogInformation(
                "Asked for {Title} ({Livery}) as {Tail}, parked at {Latitude:0.000000}, {Longitude:0.000000} facing {Heading:000}° (request {Id})",
                title,
                livery.Length > 0 ? livery : "its default livery",
                tailNumber,
                latitude,
                longitude,
                headingTrue,
                id);
        });
        return tcs.Task;
    }

    /// <summary>
    /// Each member names one facility or data definition registered in RegisterGround and passed to
    /// the matching request; the values only have to differ from each other within a session.
    /// </summary>
    private enum Def : uint
    {
        StandAirport = 9001,
        Position = 9002,
        User = 9003,
        Place = 9004,
        TimeOfDay = 9005,
    }

    /// <summary>
    /// Request ids are drawn from <see cref="NextRequest"/> and cast to this type at each call, so it
    /// names no members; SimConnect takes the id as an enum.
    /// </summary>
    private enum Req : uint
    {
    }
}
