/*
 * Keeps one SimConnect session to the simulator alive and samples the user aircraft through it,
 * the way RampSimConnection keeps the ramp's: a pump thread opens the connection, waits on the
 * wake event, dispatches incoming messages to the handlers, and then runs the closures the public
 * methods queued, once the sim has sent its open message. Every SampleIntervalMs (or
 * FastSampleIntervalMs while fast sampling is asked for) the pump asks for one reading of the
 * user aircraft; each answer becomes a SimSample that is kept as the latest, raised and handed to
 * every ReadAsync reader. A one-off read (the tanks, the model) parks a TaskCompletionSource by
 * request id; the tablet's pages are reached through client data areas, one per event name. When
 * a connection ends, every pending read is settled and the loop dials again after a pause.
 */
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.FlightSimulator.SimConnect;
using BelveRo.Core.Tracking;
using BelveRo.Sim.Ramp;

namespace BelveRo.Sim.Tracking;

/// <summary>
/// The program's link to MSFS 2024 for tracking: the user aircraft's samples, its fuel tanks, the restore of a
/// suspended flight, the seat-belt sign, the sim's running and pause state, and the tablet's pages.
/// </summary>
public sealed class SimConnectManager : ISimSampleSource, ITabletLink, IDisposable
{
    /// <summary>How long to wait before dialling MSFS 2024 again after it refuses.</summary>
    private static readonly TimeSpan RetryInterval = TimeSpan.FromSeconds(5);

    private readonly ILogger<SimConnectManager> _logger;
    private readonly TimeProvider _time;
    private readonly TrackingOptions _options;

    /// <summary>Guards _thread and _cts, as in RampSimConnection.</summary>
    private readonly object _gate = new();
    private readonly ConcurrentQueue<Action<SimConnect>> _actions = new();
    private AutoResetEvent? _wake;
    private CancellationTokenSource? _cts;
    private Thread? _thread;
    private volatile bool _connected;
    private volatile bool _redial;
    private int _lastOpenFailure;
    private int _nextRequest = 100;

    /// <summary>Pending one-off reads, by request id, each settled with what came or null. None outlives its connection.</summary>
    private readonly ConcurrentDictionary<uint, TaskCompletionSource<object?>> _reads = new();

    /// <summary>The send id of each one-off read, to match a refusal to it.</summary>
    private readonly ConcurrentDictionary<uint, uint> _sentAs = new();

    /// <summary>Every name the tablet's pages are listened to for, kept across connections.</summary>
    private readonly ConcurrentDictionary<string, byte> _listening = new();

    /// <summary>The connection's client data area id of each name, and the names it reads, by request. Pump thread only.</summary>
    private readonly Dictionary<string, uint> _areas = [];
    private readonly HashSet<string> _created = [];
    private readonly ConcurrentDictionary<uint, string> _heardAs = new();

    /// <summary>The open ReadAsync streams, each fed every sample.</summary>
    private readonly List<Channel<SimSample>> _readers = [];

    private volatile SimSample? _latest;
    private volatile bool _simRunning;
    private volatile uint _pause;
    private volatile bool _fast;
    private long _flightSinceTicks;
    private int _session;

    /// <summary>
    /// Construction does no I/O; nothing dials until Start.
    /// </summary>
    public SimConnectManager(ILogger<SimConnectManager> logger, TimeProvider time, TrackingOptions options)
    {
        _logger = logger;
        _time = time;
        _options = options;
    }

    /// <summary>Read at each dial.</summary>
    public string ConnectionName { get; init; } = "Charter Inc";

    /// <summary>Where the name of each message sent to the tablet's pages is written before it goes, or null for nowhere.</summary>
    public string? TrailFile { get; init; }

    public SimConnectionState State => _connected ? SimConnectionState.Connected : SimConnectionState.Disconnected;

    /// <summary>Raised on the pump thread when the connection opens or closes, or the sim loads or leaves a flight.</summary>
    public event EventHandler? StateChanged;

    /// <summary>Raised on the pump thread for every sample.</summary>
    public event EventHandler<SimSample>? SampleReceived;

    /// <summary>The last sample read, kept after the connection closes.</summary>
    public SimSample? LatestSample => _latest;

    /// <summary>Connected, with a flight loaded rather than the menus.</summary>
    public bool SimRunning => _connected && _simRunning;

    /// <summary>Whether MSFS 2024 closed the last connection itself (quit to the desktop).</summary>
    public bool ClosedBySim { get; private set; }

    /// <summary>Connected, and the sim's pages run: neither the full nor the legacy pause is on.</summary>
    public bool PagesListen => _connected && SimPause.PagesRun(_pause);

    /// <summary>Connected and paused in any way.</summary>
    public bool Paused => _connected && _pause != 0;

    /// <summary>In a flight, and the latest sample is off the ground.</summary>
    public bool Airborne => SimRunning && _latest is { OnGround: false };

    /// <summary>Whether the faster sampling interval is in use.</summary>
    public bool FastSampling => _fast;

    /// <summary>
    /// When the sim's current flight began: the first sample of a loaded flight less the sim time it
    /// reports. Null while no flight is loaded.
    /// </summary>
    public DateTime? FlightSinceUtc
    {
        get
        {
            var ticks = Interlocked.Read(ref _flightSinceTicks);
            return ticks == 0 || !SimRunning ? null : new DateTime(ticks, DateTimeKind.Utc);
        }
    }

    /// <summary>The sim's name and version from its open message, empty before the first.</summary>
    public string SimVersion { get; private set; } = "";

    // ---- ITabletLink --------------------------------------------------------

    public bool Connected => _connected;
    public bool Ready => PagesListen;
    public bool CanReconnect => true;
    public event EventHandler? LinkReady;
    public event EventHandler<JsMessage>? JsMessageReceived;

    /// <summary>
    /// Starting twice is a no-op while a thread is held.
    /// </summary>
    public void Start()
    {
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
                Name = "SimConnect tracking",
            };
            _thread.Start();
        }
    }

    public void Dispose()
    {
        Thread? t;
        lock (_gate)
        {
            _cts?.Cancel();
            t = _thread;
            _thread = null;
        }
        if (t is null || t.Join(TimeSpan.FromSeconds(3)))
        {
            _cts?.Dispose();
        }
        // Open readers end rather than wait for samples that will not come.
        lock (_readers)
        {
            foreach (var r in _readers) r.Writer.TryComplete();
        }
    }

    /// <summary>Every sample from now on, until <paramref name="ct"/> is cancelled or the manager is disposed.</summary>
    public async IAsyncEnumerable<SimSample> ReadAsync([EnumeratorCancellation] CancellationToken ct)
    {
        var channel = Channel.CreateUnbounded<SimSample>(new UnboundedChannelOptions { SingleReader = true });
        lock (_readers) _readers.Add(channel);
        try
        {
            await foreach (var sample in channel.Reader.ReadAllAsync(ct))
            {
                yield return sample;
            }
        }
        finally
        {
            lock (_readers) _readers.Remove(channel);
        }
    }

    /// <summary>The tracker's wish: the faster interval applies from the next sample on.</summary>
    public void SetFastSampling(bool fast) => _fast = fast;

    /// <summary>
    /// The tanks' quantities and capacities, read once. Not connected, a refusal or a disconnect give all
    /// zeros, which reads as nothing usable.
    /// </summary>
    public async Task<FuelTanks> ReadFuelTanksAsync(CancellationToken ct)
    {
        return await ReadUserAsync(Def.FuelState, ct) is FuelStateData f
            ? new FuelTanks(
                [f.LeftMainGal, f.RightMainGal, f.CenterGal, f.LeftAuxGal, f.RightAuxGal, f.LeftTipGal, f.RightTipGal],
                [f.LeftMainCapGal, f.RightMainCapGal, f.CenterCapGal, f.LeftAuxCapGal, f.RightAuxCapGal, f.LeftTipCapGal, f.RightTipCapGal])
            : NoTanks();
    }

    /// <summary>The loaded aircraft's identity and design figures, read once; null when not connected or refused.</summary>
    internal async Task<SimModelData?> ReadModelAsync(CancellationToken ct) =>
        await ReadUserAsync(Def.Model, ct) is SimModelData m ? m : null;

    /// <summary>A system state's text (such as "AircraftLoaded", the loaded aircraft.cfg's path); null when not connected or refused.</summary>
    internal async Task<string?> ReadSystemStateAsync(string state, CancellationToken ct) =>
        await AskAsync(sim => (id => sim.RequestSystemState((Req)id, state)), ct) as string;

    private Task<object?> ReadUserAsync(Def def, CancellationToken ct) =>
        AskAsync(sim => (id => sim.RequestDataOnSimObject((Req)id, def, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0)), ct);

    /// <summary>
    /// One request with its own id, answered once: the answer, or null when not connected, refused or cut
    /// off by a disconnect.
    /// </summary>
    private Task<object?> AskAsync(Func<SimConnect, Action<uint>> send, CancellationToken ct)
    {
        if (!_connected)
        {
            return Task.FromResult<object?>(null);
        }

        var id = NextRequest();
        var tcs = new TaskCompletionSource<object?>(TaskCreationOptions.RunContinuationsAsynchronously);
        _reads[id] = tcs;
        ct.Register(() =>
        {
            if (_reads.TryRemove(id, out var pending))
            {
                pending.TrySetCanceled(ct);
            }
        });

        Post(sim =>
        {
            send(sim)(id);
            _sentAs[sim.GetLastSentPacketID()] = id;
        });
        return tcs.Task;
    }

    /// <summary>Sets the seven tanks, in US gallons, in FuelTanksData's order. Nothing is sent while not connected.</summary>
    public void SetFuelTanks(double[] gallons)
    {
        if (!_connected)
        {
            return;
        }

        var g = new double[FuelTanks.Count];
        Array.Copy(gallons, g, Math.Min(gallons.Length, g.Length));
        _logger.LogInformation("Setting the fuel tanks to {Total:N1} gal", g.Sum());
        Post(sim => sim.SetDataOnSimObject(Def.FuelTanks, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, new FuelTanksData
        {
            LeftMainGal = g[0], RightMainGal = g[1], CenterGal = g[2], LeftAuxGal = g[3], RightAuxGal = g[4], LeftTipGal = g[5], RightTipGal = g[6],
        }));
    }

    /// <summary>
    /// Puts the user aircraft back where a sample has it: position, attitude, heading, airspeed and whether on
    /// the ground, and its tanks as they were then.
    /// </summary>
    public void Restore(SimSample state)
    {
        if (!_connected)
        {
            return;
        }

        Post(sim => sim.SetDataOnSimObject(Def.Restore, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_DATA_SET_FLAG.DEFAULT, new SIMCONNECT_DATA_INITPOSITION
        {
            Latitude = state.Latitude,
            Longitude = state.Longitude,
            Altitude = state.AltitudeFt,
            Pitch = state.PitchDeg,
            Bank = state.BankDeg,
            Heading = state.HeadingTrueDeg,
            OnGround = state.OnGround ? 1u : 0u,
            Airspeed = (uint)Math.Max(0, Math.Round(state.TrueAirspeedKt)),
        }));
        SetFuelTanks([state.FuelLeftMainGal, state.FuelRightMainGal, state.FuelCenterGal, state.FuelLeftAuxGal,
            state.FuelRightAuxGal, state.FuelLeftTipGal, state.FuelRightTipGal]);
    }

    /// <summary>Flips the seat-belt sign.</summary>
    public void ToggleSeatbeltSign()
    {
        if (!_connected)
        {
            return;
        }

        Post(sim => sim.TransmitClientEvent(SimConnect.SIMCONNECT_OBJECT_ID_USER, Evt.SeatbeltToggle, 0,
            SIMCONNECT_GROUP_PRIORITY.HIGHEST, SIMCONNECT_EVENT_FLAG.GROUPID_IS_PRIORITY));
    }

    /// <summary>
    /// The name a trail file holds, or null when there is none or it can't be read.
    /// </summary>
    public static string? ReadTrail(string file)
    {
        try { return File.ReadAllText(file).Trim(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Writes the event into the area of its name; the name goes down the trail file first, so a copy that dies
    /// in the send leaves it behind. False while not connected or when the data is too long for an area.
    /// </summary>
    public bool SendToJs(string eventName, string data)
    {
        if (!_connected || data.Length >= JsFrame.Bytes)
        {
            return false;
        }

        if (TrailFile is { } trail)
        {
            try { File.WriteAllText(trail, eventName); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }

        Post(sim =>
        {
            var area = Area(sim, eventName);
            // The first writer makes the area; the sim refuses the others with ALREADY_CREATED, which is let be.
            if (_created.Add(eventName))
            {
                sim.CreateClientData(area, JsFrame.Bytes, SIMCONNECT_CREATE_CLIENT_DATA_FLAG.DEFAULT);
            }
            sim.SetClientData(area, Def.Frame, SIMCONNECT_CLIENT_DATA_SET_FLAG.DEFAULT, 0, new JsFrame { Data = data });
        });
        return true;
    }

    /// <summary>Listens for a name on this connection, if there is one, and on every later one.</summary>
    public void ListenToJs(string eventName)
    {
        if (_listening.TryAdd(eventName, 0) && _connected)
        {
            Post(sim => Listen(sim, eventName));
        }
    }

    /// <summary>Ends the current connection; the pump dials again at once.</summary>
    public void Reconnect()
    {
        _redial = true;
        try { Volatile.Read(ref _wake)?.Set(); }
        catch (ObjectDisposedException) { }
    }

    private void Post(Action<SimConnect> action)
    {
        _actions.Enqueue(action);
        try { Volatile.Read(ref _wake)?.Set(); }
        catch (ObjectDisposedException) { /* the pump has gone; the action waits for the next connection */ }
    }

    private uint NextRequest() => (uint)Interlocked.Increment(ref _nextRequest);

    private static FuelTanks NoTanks() => new(new double[FuelTanks.Count], new double[FuelTanks.Count]);

    /// <summary>
    /// Each pass is one connection's whole life, followed by its cleanup.
    /// </summary>
    private void Run(CancellationToken ct)
    {
        _logger.LogInformation("The tracking connection waits for MSFS 2024");

        while (!ct.IsCancellationRequested)
        {
            try { RunConnection(ct); }
            catch (OperationCanceledException) { break; }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "The tracking connection was lost");
            }

            Ended("the connection closed");

            // A reconnect asked for dials again at once.
            if (_redial)
            {
                _redial = false;
                continue;
            }

            if (ct.WaitHandle.WaitOne(RetryInterval))
            {
                break;
            }
        }

        Ended("tracking stopped");
        _logger.LogInformation("The tracking connection stopped");
    }

    /// <summary>
    /// The pending work has nowhere to go: reads settle as nothing read, and the sim's state is forgotten.
    /// </summary>
    private void Ended(string why)
    {
        while (_actions.TryDequeue(out _)) { }

        foreach (var id in _reads.Keys)
        {
            if (_reads.TryRemove(id, out var pending))
            {
                pending.TrySetResult(null);
            }
        }
        _sentAs.Clear();
        _areas.Clear();
        _created.Clear();
        _heardAs.Clear();
        _simRunning = false;
        _pause = 0;
        Interlocked.Exchange(ref _flightSinceTicks, 0);

        if (_connected)
        {
            _connected = false;
            _logger.LogInformation("MSFS 2024 isn't connected: {Why}", why);
            StateChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    private void RunConnection(CancellationToken ct)
    {
        using var wake = new AutoResetEvent(false);
        Volatile.Write(ref _wake, wake);
        // A reconnect asked for before this dial is answered by the dial itself.
        _redial = false;

        if (RampSimConnection.Dial(ConnectionName, wake, _logger, ref _lastOpenFailure) is not { } sim)
        {
            return;
        }

        using (sim)
        {
            var quit = false;
            var opened = false;
            var dispatched = 0;
            ClosedBySim = false;

            sim.OnRecvOpen += (_, d) =>
            {
                opened = true;
                SimVersion = $"{d.szApplicationName} {d.dwApplicationVersionMajor}.{d.dwApplicationVersionMinor}";
                _logger.LogInformation("Connected to {Sim}", SimVersion);
            };
            sim.OnRecvQuit += (_, _) =>
            {
                _logger.LogInformation("MSFS 2024 closed the tracking connection");
                ClosedBySim = true;
                quit = true;
            };
            sim.OnRecvException += (_, d) => OnException(d);
            sim.OnRecvEvent += (_, d) => OnEvent(d);
            sim.OnRecvSystemState += (_, d) =>
            {
                if (d.dwRequestID == (uint)Req.SimState) Running(d.dwInteger == 1);
                else Answered(d.dwRequestID, d.szString);
            };
            sim.OnRecvSimobjectData += (_, d) => OnObjectData(d);
            sim.OnRecvClientData += (_, d) => OnClientData(d);
            sim.OnRecvOpen += (_, _) => dispatched++;
            sim.OnRecvQuit += (_, _) => dispatched++;
            sim.OnRecvException += (_, _) => dispatched++;
            sim.OnRecvEvent += (_, _) => dispatched++;
            sim.OnRecvSystemState += (_, _) => dispatched++;
            sim.OnRecvSimobjectData += (_, _) => dispatched++;
            sim.OnRecvClientData += (_, _) => dispatched++;

            Register(sim);

            var nextSample = _time.GetTimestamp();
            while (!quit && !_redial)
            {
                ct.ThrowIfCancellationRequested();

                var every = _fast ? _options.FastSampleIntervalMs : _options.SampleIntervalMs;
                WaitHandle.WaitAny([wake, ct.WaitHandle], every > 0 ? Math.Clamp(every, 10, 250) : 250);

                RampSimConnection.Drain(sim, ref dispatched, ref quit);

                if (opened && !_connected)
                {
                    _connected = true;
                    _session++;
                    StateChanged?.Invoke(this, EventArgs.Empty);
                    foreach (var name in _listening.Keys)
                    {
                        Listen(sim, name);
                    }
                    LinkReady?.Invoke(this, EventArgs.Empty);
                }

                while (opened && _actions.TryDequeue(out var action))
                {
                    action(sim);
                }

                // A manager made without sampling intervals (the tablet's copy) asks for no samples.
                if (opened && every > 0 && _time.GetElapsedTime(nextSample).TotalMilliseconds >= 0)
                {
                    sim.RequestDataOnSimObject(Req.Sample, Def.Sample, SimConnect.SIMCONNECT_OBJECT_ID_USER, SIMCONNECT_PERIOD.ONCE, SIMCONNECT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
                    nextSample = _time.GetTimestamp() + (long)(every / 1000.0 * _time.TimestampFrequency);
                }
            }
        }
    }

    /// <summary>The definitions, subscriptions and event names, registered again on every connection.</summary>
    private static void Register(SimConnect sim)
    {
        foreach (var (name, units) in SimSampleData.Fields)
        {
            sim.AddToDataDefinition(Def.Sample, name, units, SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        }
        foreach (var name in SimSampleData.Texts)
        {
            sim.AddToDataDefinition(Def.Sample, name, null!, SIMCONNECT_DATATYPE.STRING256, 0, SimConnect.SIMCONNECT_UNUSED);
        }
        sim.RegisterDataDefineStruct<SimSampleData>(Def.Sample);

        foreach (var name in FuelStateData.Fields)
        {
            sim.AddToDataDefinition(Def.FuelState, name, "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        }
        sim.RegisterDataDefineStruct<FuelStateData>(Def.FuelState);

        foreach (var name in FuelTanksData.Fields)
        {
            sim.AddToDataDefinition(Def.FuelTanks, name, "gallons", SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        }
        sim.RegisterDataDefineStruct<FuelTanksData>(Def.FuelTanks);

        sim.AddToDataDefinition(Def.Restore, "Initial Position", null!, SIMCONNECT_DATATYPE.INITPOSITION, 0, SimConnect.SIMCONNECT_UNUSED);

        foreach (var name in SimModelData.Texts)
        {
            sim.AddToDataDefinition(Def.Model, name, null!, SIMCONNECT_DATATYPE.STRING256, 0, SimConnect.SIMCONNECT_UNUSED);
        }
        foreach (var (name, units) in SimModelData.Fields)
        {
            sim.AddToDataDefinition(Def.Model, name, units, SIMCONNECT_DATATYPE.FLOAT64, 0, SimConnect.SIMCONNECT_UNUSED);
        }
        sim.RegisterDataDefineStruct<SimModelData>(Def.Model);

        sim.AddToClientDataDefinition(Def.Frame, 0, JsFrame.Bytes, 0, 0);
        sim.RegisterStruct<SIMCONNECT_RECV_CLIENT_DATA, JsFrame>(Def.Frame);

        sim.SubscribeToSystemEvent(Evt.Sim, "Sim");
        sim.SubscribeToSystemEvent(Evt.Pause, "Pause_EX1");
        sim.RequestSystemState(Req.SimState, "Sim");
        sim.MapClientEventToSimEvent(Evt.SeatbeltToggle, "CABIN_SEATBELTS_ALERT_SWITCH_TOGGLE");
    }

    /// <summary>The connection's client data area for a name, mapped on first use.</summary>
    private AreaId Area(SimConnect sim, string name)
    {
        if (!_areas.TryGetValue(name, out var id))
        {
            _areas[name] = id = (uint)_areas.Count + 1;
            sim.MapClientDataNameToID(name, (AreaId)id);
        }
        return (AreaId)id;
    }

    private void Listen(SimConnect sim, string name)
    {
        var id = NextRequest();
        _heardAs[id] = name;
        sim.RequestClientData(Area(sim, name), (Req)id, Def.Frame, SIMCONNECT_CLIENT_DATA_PERIOD.ON_SET, SIMCONNECT_CLIENT_DATA_REQUEST_FLAG.DEFAULT, 0, 0, 0);
    }

    private void Running(bool running)
    {
        if (running == _simRunning)
        {
            return;
        }

        _simRunning = running;
        Interlocked.Exchange(ref _flightSinceTicks, 0);
        _logger.LogInformation(running ? "MSFS 2024 has a flight loaded" : "MSFS 2024 is in its menus");
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void OnEvent(SIMCONNECT_RECV_EVENT d)
    {
        switch ((Evt)d.uEventID)
        {
            case Evt.Sim:
                Running(d.dwData == 1);
                break;
            case Evt.Pause:
                _pause = d.dwData;
                break;
        }
    }

    private void OnException(SIMCONNECT_RECV_EXCEPTION d)
    {
        var name = Enum.GetName(typeof(SIMCONNECT_EXCEPTION), d.dwException)
                   ?? d.dwException.ToString(System.Globalization.CultureInfo.InvariantCulture);
        if (_sentAs.TryRemove(d.dwSendID, out var id) && _reads.TryRemove(id, out var read))
        {
            _logger.LogInformation("MSFS 2024 refused read {Id}: {Exception}", id, name);
            read.TrySetResult(null);
            return;
        }
        // A tablet area another client made first is the one written to.
        if (name == nameof(SIMCONNECT_EXCEPTION.ALREADY_CREATED))
        {
            return;
        }
        _logger.LogInformation("SimConnect exception {Exception} on the tracking connection (send id {SendId})", name, d.dwSendID);
    }

    private void OnObjectData(SIMCONNECT_RECV_SIMOBJECT_DATA d)
    {
        if (d.dwRequestID == (uint)Req.Sample)
        {
            if (d.dwData is { Length: >= 1 } data && data[0] is SimSampleData s)
            {
                Sampled(ToSample(s));
            }
        }
        else
        {
            Answered(d.dwRequestID, d.dwData is { Length: >= 1 } data ? data[0] : null);
        }
    }

    /// <summary>Settles a one-off read with its answer and forgets its send id.</summary>
    private void Answered(uint requestId, object? answer)
    {
        if (!_reads.TryRemove(requestId, out var read))
        {
            return;
        }

        foreach (var (sent, request) in _sentAs)
        {
            if (request == requestId) _sentAs.TryRemove(sent, out _);
        }
        read.TrySetResult(answer);
    }

    private void OnClientData(SIMCONNECT_RECV_CLIENT_DATA d)
    {
        if (_heardAs.TryGetValue(d.dwRequestID, out var name) && d.dwData is { Length: >= 1 } data && data[0] is JsFrame frame)
        {
            JsMessageReceived?.Invoke(this, new JsMessage(name, frame.Data ?? ""));
        }
    }

    /// <summary>Keeps the sample as the latest and hands it on.</summary>
    private void Sampled(SimSample sample)
    {
        if (_simRunning && Interlocked.Read(ref _flightSinceTicks) == 0)
        {
            Interlocked.Exchange(ref _flightSinceTicks, sample.WallUtc.AddSeconds(-Math.Max(0, sample.SimTimeSeconds)).Ticks);
        }

        _latest = sample;
        SampleReceived?.Invoke(this, sample);
        lock (_readers)
        {
            foreach (var r in _readers) r.Writer.TryWrite(sample);
        }
    }

    private SimSample ToSample(SimSampleData d) => new()
    {
        WallUtc = _time.GetUtcNow().UtcDateTime,
        SimTimeSeconds = d.SimTimeSeconds,
        Latitude = d.Latitude,
        Longitude = d.Longitude,
        AltitudeFt = d.AltitudeFt,
        AltitudeAglFt = d.AltitudeAglFt,
        OnGround = d.OnGround > 0.5,
        GroundSpeedKt = d.GroundSpeedKt,
        TrueAirspeedKt = d.TrueAirspeedKt,
        VerticalSpeedFpm = d.VerticalSpeedFpm,
        FuelLb = d.FuelLb,
        FuelTotalGal = d.FuelTotalGal,
        TotalWeightLb = d.TotalWeightLb,
        EngineRunning = d.Engine1 > 0.5 || d.Engine2 > 0.5 || d.Engine3 > 0.5 || d.Engine4 > 0.5,
        ParkingBrakeSet = d.ParkingBrake > 0.5,
        GForce = d.GForce,
        TouchdownNormalVelocityFps = Math.Abs(d.TouchdownNormalVelocityFps),
        SimRate = d.SimRate,
        SlewActive = d.Slew > 0.5,
        Paused = _pause != 0,
        Crashed = d.Crash != 0,
        SimSession = _session,
        AircraftTitle = (d.Title ?? "").Trim(),
        AtcModel = (d.AtcModel ?? "").Trim(),
        PitchDeg = d.PitchDeg,
        BankDeg = d.BankDeg,
        HeadingTrueDeg = d.HeadingTrueDeg,
        IndicatedAirspeedKt = d.IndicatedAirspeedKt,
        FuelLeftMainGal = d.LeftMainGal,
        FuelRightMainGal = d.RightMainGal,
        FuelCenterGal = d.CenterGal,
        FuelLeftAuxGal = d.LeftAuxGal,
        FuelRightAuxGal = d.RightAuxGal,
        FuelLeftTipGal = d.LeftTipGal,
        FuelRightTipGal = d.RightTipGal,
        GearDown = d.GearHandle > 0.5,
        FlapsHandle = d.FlapsHandle,
        Overspeed = d.Overspeed > 0.5,
        FlapSpeedExceeded = d.FlapSpeedExceeded > 0.5,
        GearSpeedExceeded = d.GearSpeedExceeded > 0.5,
        // Feet per second squared, in g.
        LateralG = d.LateralAccelerationFps2 / 32.174,
        CabinAltitudeRateFpm = d.CabinAltitudeRateFpm,
        CabinAltitudeFt = d.CabinAltitudeFt,
        HeadingMagneticDeg = ((d.HeadingTrueDeg - d.MagneticVariationDeg) % 360 + 360) % 360,
        SeatbeltSwitchOn = d.Seatbelt > 0.5,
    };

    /// <summary>The data definitions; the values only have to differ from each other within a session.</summary>
    private enum Def : uint
    {
        Sample = 1,
        FuelState = 2,
        FuelTanks = 3,
        Restore = 4,
        Frame = 5,
        Model = 6,
    }

    /// <summary>The fixed requests; the one-off reads and the listens take ids from <see cref="NextRequest"/>, from 101 up.</summary>
    private enum Req : uint
    {
        Sample = 1,
        SimState = 2,
    }

    private enum Evt : uint
    {
        Sim = 1,
        Pause = 2,
        SeatbeltToggle = 3,
    }

    /// <summary>Client data area ids, numbered per connection from 1.</summary>
    private enum AreaId : uint
    {
    }
}
