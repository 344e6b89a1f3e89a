/*
 * A stand-in for the simulator's managed SimConnect library, for building and testing here: one
 * client connection to the host program (SimHost). Every call counts as a sent packet; its answers
 * are queued as messages, the connection's wait handle is set, and ReceiveMessage raises at most
 * one of them on the caller's thread, as the library does. Data definitions are laid out byte by
 * byte from their datums and copied into the registered struct, so a struct whose layout does not
 * match its definition is refused with SIZE_MISMATCH.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text;

namespace Microsoft.FlightSimulator.SimConnect;

/// <summary>A connection to the simulator.</summary>
public class SimConnect : IDisposable
{
    public const uint SIMCONNECT_OBJECT_ID_USER = 0;
    public const uint SIMCONNECT_UNUSED = 0xFFFFFFFF;

    public delegate void RecvEventHandler<T>(SimConnect sender, T data);

    public event RecvEventHandler<SIMCONNECT_RECV_OPEN>? OnRecvOpen;
    public event RecvEventHandler<SIMCONNECT_RECV_QUIT>? OnRecvQuit;
    public event RecvEventHandler<SIMCONNECT_RECV_EXCEPTION>? OnRecvException;
    public event RecvEventHandler<SIMCONNECT_RECV_EVENT>? OnRecvEvent;
    public event RecvEventHandler<SIMCONNECT_RECV_SYSTEM_STATE>? OnRecvSystemState;
    public event RecvEventHandler<SIMCONNECT_RECV_ASSIGNED_OBJECT_ID>? OnRecvAssignedObjectId;
    public event RecvEventHandler<SIMCONNECT_RECV_ENUMERATE_SIMOBJECT_AND_LIVERY_LIST>? OnRecvEnumerateSimobjectAndLiveryList;
    public event RecvEventHandler<SIMCONNECT_RECV_FACILITY_DATA>? OnRecvFacilityData;
    public event RecvEventHandler<SIMCONNECT_RECV_FACILITY_DATA_END>? OnRecvFacilityDataEnd;
    public event RecvEventHandler<SIMCONNECT_RECV_SIMOBJECT_DATA>? OnRecvSimobjectData;
    public event RecvEventHandler<SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE>? OnRecvSimobjectDataBytype;
    public event RecvEventHandler<SIMCONNECT_RECV_CLIENT_DATA>? OnRecvClientData;

    private readonly EventWaitHandle? _signal;
    private readonly ConcurrentQueue<Action> _inbox = new();
    private readonly Dictionary<uint, List<(string Datum, SIMCONNECT_DATATYPE Type)>> _defines = [];
    private readonly Dictionary<uint, Type> _structs = [];
    private readonly HashSet<uint> _facilityDefines = [];
    private readonly Dictionary<uint, string> _events = [];
    private readonly Dictionary<uint, string> _areas = [];
    private readonly ConcurrentDictionary<uint, (uint Offset, uint Size)> _areaDefines = new();
    private readonly ConcurrentDictionary<uint, Type> _areaStructs = new();
    private uint _packet;
    private bool _closed;

    /// <summary>Opens a connection; throws a COMException when the simulator isn't running.</summary>
    public SimConnect(string szName, IntPtr hWnd, uint UserEventWin32, WaitHandle hEventHandle, uint ConfigIndex)
    {
        if (!SimHost.Open(this))
        {
            throw new COMException("The simulator isn't running.", unchecked((int)0x80004005));
        }
        _signal = hEventHandle as EventWaitHandle;
        Post(() => OnRecvOpen?.Invoke(this, new SIMCONNECT_RECV_OPEN
        {
            szApplicationName = SimHost.Name,
            dwApplicationVersionMajor = 1,
            dwApplicationVersionMinor = 0,
        }));
    }

    /// <summary>Raises the next waiting message, if any, on this thread.</summary>
    public void ReceiveMessage()
    {
        if (_inbox.TryDequeue(out var message)) message();
    }

    public uint GetLastSentPacketID() => _packet;

    public void Dispose()
    {
        if (_closed) return;
        _closed = true;
        SimHost.Close(this);
    }

    internal void Quit() => Post(() => OnRecvQuit?.Invoke(this, new SIMCONNECT_RECV_QUIT()));

    private void Post(Action message)
    {
        if (_closed) return;
        _inbox.Enqueue(message);
        try { _signal?.Set(); }
        catch (ObjectDisposedException) { }
    }

    private uint Send() => ++_packet;

    private void Refuse(uint packet, SIMCONNECT_EXCEPTION why) =>
        Post(() => OnRecvException?.Invoke(this, new SIMCONNECT_RECV_EXCEPTION { dwException = (uint)why, dwSendID = packet }));

    private static uint Id(Enum e) => Convert.ToUInt32(e);

    // ---- data on objects ---------------------------------------------------

    public void AddToDataDefinition(Enum DefineID, string DatumName, string UnitsName, SIMCONNECT_DATATYPE DatumType, float fEpsilon, uint DatumID)
    {
        Send();
        var id = Id(DefineID);
        if (!_defines.TryGetValue(id, out var fields)) _defines[id] = fields = [];
        fields.Add((DatumName, DatumType));
    }

    public void RegisterDataDefineStruct<T>(Enum dwID) => _structs[Id(dwID)] = typeof(T);

    /// <summary>
    /// Period, flags, origin, interval and limit are ignored in this stub, so each request is
    /// answered once, at once. The library repeats answers for periods such as SECOND or SIM_FRAME
    /// and sends none for NEVER.
    /// </summary>
    public void RequestDataOnSimObject(Enum RequestID, Enum DefineID, uint ObjectID, SIMCONNECT_PERIOD Period,
        SIMCONNECT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
    {
        var packet = Send();
        var o = SimHost.Find(ObjectID);
        if (o is null) { Refuse(packet, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID); return; }
        if (Read(Id(DefineID), o, packet) is not { } data) return;
        Post(() => OnRecvSimobjectData?.Invoke(this, new SIMCONNECT_RECV_SIMOBJECT_DATA
        {
            dwRequestID = Id(RequestID), dwObjectID = o.Id, dwentrynumber = 1, dwoutof = 1, dwData = [data],
        }));
    }

    /// <summary>
    /// The object type is ignored here, so every object SimHost finds in range is answered. The
    /// library answers only objects of the asked type.
    /// </summary>
    public void RequestDataOnSimObjectType(Enum RequestID, Enum DefineID, uint dwRadiusMeters, SIMCONNECT_SIMOBJECT_TYPE type)
    {
        var packet = Send();
        var found = SimHost.Around(dwRadiusMeters);
        var answers = new List<SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE>();
        foreach (var o in found)
        {
            if (Read(Id(DefineID), o, packet) is not { } data) return;
            answers.Add(new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE
            {
                dwRequestID = Id(RequestID), dwObjectID = o.Id, dwentrynumber = (uint)answers.Count, dwoutof = (uint)found.Length, dwData = [data],
            });
        }
        // Nothing in range is still answered, once, with an entry count of zero.
        if (answers.Count == 0)
        {
            answers.Add(new SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE { dwRequestID = Id(RequestID) });
        }
        foreach (var a in answers) Post(() => OnRecvSimobjectDataBytype?.Invoke(this, a));
    }

    public void SetDataOnSimObject(Enum DefineID, uint ObjectID, SIMCONNECT_DATA_SET_FLAG Flags, object pDataSet)
    {
        var packet = Send();
        var o = SimHost.Find(ObjectID);
        if (o is null || !_defines.TryGetValue(Id(DefineID), out var fields)) { Refuse(packet, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID); return; }
        var bytes = Bytes(pDataSet);
        if (bytes.Length != fields.Sum(f => Size(f.Type))) { Refuse(packet, SIMCONNECT_EXCEPTION.SIZE_MISMATCH); return; }
        var at = 0;
        foreach (var (datum, type) in fields)
        {
            // Only FLOAT64 and INITPOSITION datums are written here; other types count toward the
            // size but change nothing. The library sets any writable variable.
            if (type == SIMCONNECT_DATATYPE.FLOAT64) SimHost.Write(o, datum, BitConverter.ToDouble(bytes, at));
            else if (type == SIMCONNECT_DATATYPE.INITPOSITION) SimHost.Place(o, Struct<SIMCONNECT_DATA_INITPOSITION>(bytes[at..(at + Size(type))]));
            at += Size(type);
        }
    }

    /// <summary>An object's datums laid out as a definition says, copied into its registered struct; null (and refused) when that can't be done.</summary>
    private object? Read(uint define, SimHost.SimObject o, uint packet)
    {
        if (!_defines.TryGetValue(define, out var fields) || !_structs.TryGetValue(define, out var type))
        {
            Refuse(packet, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID);
            return null;
        }
        var bytes = new byte[fields.Sum(f => Size(f.Type))];
        var at = 0;
        foreach (var (datum, datumType) in fields)
        {
            // Only FLOAT64 and STRING256 datums are filled here; any other type stays as zero
            // bytes, where the library returns its value.
            if (datumType == SIMCONNECT_DATATYPE.FLOAT64) BitConverter.TryWriteBytes(bytes.AsSpan(at), SimHost.Read(o, datum));
            else if (datumType == SIMCONNECT_DATATYPE.STRING256)
            {
                var text = Encoding.ASCII.GetBytes(SimHost.Text(o, datum));
                text.AsSpan(0, Math.Min(text.Length, 255)).CopyTo(bytes.AsSpan(at));
            }
            at += Size(datumType);
        }
        if (Marshal.SizeOf(type) != bytes.Length)
        {
            Refuse(packet, SIMCONNECT_EXCEPTION.SIZE_MISMATCH);
            return null;
        }
        return Struct(bytes, type);
    }

    /// <summary>
    /// Every type other than FLOAT64 and STRING256 takes an INITPOSITION's size here, where the
    /// library gives INT32 and FLOAT32 four bytes each.
    /// </summary>
    private static int Size(SIMCONNECT_DATATYPE type) => type switch
    {
        SIMCONNECT_DATATYPE.FLOAT64 => 8,
        SIMCONNECT_DATATYPE.STRING256 => 256,
        _ => Marshal.SizeOf<SIMCONNECT_DATA_INITPOSITION>(),
    };

    private static byte[] Bytes(object data)
    {
        var size = Marshal.SizeOf(data.GetType());
        var p = Marshal.AllocHGlobal(size);
        try
        {
            Marshal.StructureToPtr(data, p, false);
            var bytes = new byte[size];
            Marshal.Copy(p, bytes, 0, size);
            return bytes;
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    private static object Struct(byte[] bytes, Type type)
    {
        var p = Marshal.AllocHGlobal(Math.Max(bytes.Length, Marshal.SizeOf(type)));
        try
        {
            Marshal.Copy(bytes, 0, p, bytes.Length);
            return Marshal.PtrToStructure(p, type)!;
        }
        finally { Marshal.FreeHGlobal(p); }
    }

    private static T Struct<T>(byte[] bytes) => (T)Struct(bytes, typeof(T));

    // ---- facilities ----------------------------------------------------------

    public void AddToFacilityDefinition(Enum DefineID, string FieldName)
    {
        Send();
        _facilityDefines.Add(Id(DefineID));
    }

    /// <summary>
    /// Empty in this stub: no struct is kept. Facility requests here bring only the end message, so
    /// no record is ever built.
    /// </summary>
    public void RegisterFacilityDataDefineStruct<T>(SIMCONNECT_FACILITY_DATA_TYPE dwType)
    {
    }

    /// <summary>The host holds no scenery: a known definition gets the end of an answer with no records in it.</summary>
    public void RequestFacilityData(Enum DefineID, Enum RequestID, string ICAO, string Region)
    {
        var packet = Send();
        if (!_facilityDefines.Contains(Id(DefineID))) { Refuse(packet, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID); return; }
        var request = Id(RequestID);
        Post(() => OnRecvFacilityDataEnd?.Invoke(this, new SIMCONNECT_RECV_FACILITY_DATA_END { RequestId = request }));
    }

    // ---- objects ---------------------------------------------------------------

    public void EnumerateSimObjectsAndLiveries(Enum RequestID, SIMCONNECT_SIMOBJECT_TYPE Type)
    {
        Send();
        // The object type is ignored here, so every creatable entry is listed, where the library
        // lists only the asked type.
        var items = SimHost.Creatable()
            .Select(c => (object)new SIMCONNECT_ENUMERATE_SIMOBJECT_LIVERY { AircraftTitle = c.Title, LiveryName = c.Livery })
            .ToArray();
        var request = Id(RequestID);
        Post(() => OnRecvEnumerateSimobjectAndLiveryList?.Invoke(this, new SIMCONNECT_RECV_ENUMERATE_SIMOBJECT_AND_LIVERY_LIST
        {
            dwRequestID = request, dwEntryNumber = 0, dwOutOf = 1, rgData = items,
        }));
    }

    /// <summary>Parking at an airport needs its scenery, which the host doesn't hold: refused.</summary>
    public void AICreateParkedATCAircraft_EX1(string szContainerTitle, string szLivery, string szTailNumber, string szAirportID, Enum RequestID) =>
        Refuse(Send(), SIMCONNECT_EXCEPTION.CREATE_OBJECT_FAILED);

    public void AICreateNonATCAircraft_EX1(string szContainerTitle, string szLivery, string szTailNumber, SIMCONNECT_DATA_INITPOSITION InitPos, Enum RequestID) =>
        Create(szContainerTitle, szLivery, true, InitPos, RequestID);

    public void AICreateSimulatedObject_EX1(string szContainerTitle, string szLivery, SIMCONNECT_DATA_INITPOSITION InitPos, Enum RequestID) =>
        Create(szContainerTitle, szLivery, false, InitPos, RequestID);

    private void Create(string title, string livery, bool aircraft, SIMCONNECT_DATA_INITPOSITION at, Enum requestId)
    {
        var packet = Send();
        if (string.IsNullOrWhiteSpace(title)) { Refuse(packet, SIMCONNECT_EXCEPTION.CREATE_OBJECT_FAILED); return; }
        var id = SimHost.Create(title, livery, aircraft, at);
        var request = Id(requestId);
        Post(() => OnRecvAssignedObjectId?.Invoke(this, new SIMCONNECT_RECV_ASSIGNED_OBJECT_ID { dwRequestID = request, dwObjectID = id }));
    }

    public void AIRemoveObject(uint ObjectID, Enum RequestID)
    {
        var packet = Send();
        if (!SimHost.Remove(ObjectID)) Refuse(packet, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID);
    }

    // ---- events and system state ----------------------------------------------

    /// <summary>The host's state stays as it is (a flight loaded, not paused), so a subscription brings no event until it changes.</summary>
    public void SubscribeToSystemEvent(Enum EventID, string SystemEventName)
    {
        var packet = Send();
        // Only "Sim" and "Pause_EX1" are known here. The library also takes names such as "1sec",
        // "Frame" and "Crashed", which this stub refuses.
        if (SystemEventName is not ("Sim" or "Pause_EX1")) Refuse(packet, SIMCONNECT_EXCEPTION.NAME_UNRECOGNIZED);
    }

    /// <summary>"Sim" answers 1 while a flight is loaded, which it always is here; "AircraftLoaded" the user aircraft's aircraft.cfg.</summary>
    public void RequestSystemState(Enum RequestID, string szState)
    {
        var packet = Send();
        var request = Id(RequestID);
        // Only "Sim" and "AircraftLoaded" are answered here. The library also answers
        // "DialogMode", "FlightLoaded" and "FlightPlan", which this stub refuses.
        SIMCONNECT_RECV_SYSTEM_STATE? answer = szState switch
        {
            "Sim" => new() { dwRequestID = request, dwInteger = 1 },
            "AircraftLoaded" => new() { dwRequestID = request, szString = SimHost.AircraftLoaded },
            _ => null,
        };
        if (answer is null) Refuse(packet, SIMCONNECT_EXCEPTION.NAME_UNRECOGNIZED);
        else Post(() => OnRecvSystemState?.Invoke(this, answer));
    }

    public void MapClientEventToSimEvent(Enum EventID, string EventName)
    {
        Send();
        _events[Id(EventID)] = EventName;
    }

    public void TransmitClientEvent(uint ObjectID, Enum EventID, uint dwData, Enum GroupID, SIMCONNECT_EVENT_FLAG Flags)
    {
        var packet = Send();
        if (SimHost.Find(ObjectID) is not { } o || !_events.TryGetValue(Id(EventID), out var name)) { Refuse(packet, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID); return; }
        // The event's dwData, group and flags are dropped in this stub, where the library passes
        // dwData on with the sim event.
        SimHost.Event(o, name);
    }

    // ---- client data -----------------------------------------------------------

    public void MapClientDataNameToID(string szClientDataName, Enum ClientDataID)
    {
        Send();
        _areas[Id(ClientDataID)] = szClientDataName;
    }

    public void CreateClientData(Enum ClientDataID, uint dwSize, SIMCONNECT_CREATE_CLIENT_DATA_FLAG Flags)
    {
        var packet = Send();
        if (!_areas.TryGetValue(Id(ClientDataID), out var name)) Refuse(packet, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID);
        else if (!SimHost.CreateArea(name, dwSize)) Refuse(packet, SIMCONNECT_EXCEPTION.ALREADY_CREATED);
    }

    public void AddToClientDataDefinition(Enum DefineID, uint dwOffset, uint dwSizeOrType, float fEpsilon, uint DatumID)
    {
        Send();
        // dwSizeOrType is always taken as a byte count here. The library also takes its negative
        // type constants in this argument.
        _areaDefines[Id(DefineID)] = (dwOffset, dwSizeOrType);
    }

    public void RegisterStruct<RECV, T>(Enum dwID) => _areaStructs[Id(dwID)] = typeof(T);

    public void RequestClientData(Enum ClientDataID, Enum RequestID, Enum DefineID, SIMCONNECT_CLIENT_DATA_PERIOD Period,
        SIMCONNECT_CLIENT_DATA_REQUEST_FLAG Flags, uint origin, uint interval, uint limit)
    {
        var packet = Send();
        if (!_areas.TryGetValue(Id(ClientDataID), out var name) || !_areaDefines.ContainsKey(Id(DefineID))) { Refuse(packet, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID); return; }
        SimHost.ReadArea(this, name, Id(RequestID), Id(DefineID));
    }

    public void SetClientData(Enum ClientDataID, Enum DefineID, SIMCONNECT_CLIENT_DATA_SET_FLAG Flags, uint dwReserved, object pDataSet)
    {
        var packet = Send();
        if (!_areas.TryGetValue(Id(ClientDataID), out var name) || !_areaDefines.TryGetValue(Id(DefineID), out var field)) { Refuse(packet, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID); return; }
        var bytes = Bytes(pDataSet);
        if (bytes.Length != field.Size) { Refuse(packet, SIMCONNECT_EXCEPTION.SIZE_MISMATCH); return; }
        if (!SimHost.WriteArea(name, field.Offset, bytes)) Refuse(packet, SIMCONNECT_EXCEPTION.UNRECOGNIZED_ID);
    }

    /// <summary>An area this connection reads has been written: its part of it, as the registered struct.</summary>
    internal void ClientData(uint request, uint define, byte[] area)
    {
        if (!_areaDefines.TryGetValue(define, out var field) || !_areaStructs.TryGetValue(define, out var type)) return;
        var data = Struct(area[(int)field.Offset..(int)(field.Offset + field.Size)], type);
        Post(() => OnRecvClientData?.Invoke(this, new SIMCONNECT_RECV_CLIENT_DATA
        {
            dwRequestID = request, dwentrynumber = 1, dwoutof = 1, dwData = [data],
        }));
    }
}
