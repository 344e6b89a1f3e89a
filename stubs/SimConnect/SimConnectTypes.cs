/*
 * A stand-in for the simulator's managed SimConnect library, for building and testing here: the
 * enums, the position struct and the received-message classes the project's code reads, with only
 * the members it uses. The numbers are the SDK's; the exception codes are read back by name from a
 * uint, so that enum is uint-based.
 */
using System.Runtime.InteropServices;

namespace Microsoft.FlightSimulator.SimConnect;

/// <summary>How one datum of a data definition is laid out in the struct it is read into.</summary>
public enum SIMCONNECT_DATATYPE
{
    FLOAT64 = 4,
    STRING256 = 9,
    INITPOSITION = 12,
}

/// <summary>How often a data request is answered.</summary>
public enum SIMCONNECT_PERIOD
{
    ONCE = 1,
}

/// <summary>Flags of a data request.</summary>
public enum SIMCONNECT_DATA_REQUEST_FLAG
{
    DEFAULT = 0,
}

/// <summary>Flags of a data write.</summary>
public enum SIMCONNECT_DATA_SET_FLAG
{
    DEFAULT = 0,
}

/// <summary>The kinds of simulated object a by-type request or a listing covers.</summary>
public enum SIMCONNECT_SIMOBJECT_TYPE
{
    AIRCRAFT = 2,
}

/// <summary>The record kinds of a facility-data answer.</summary>
public enum SIMCONNECT_FACILITY_DATA_TYPE
{
    AIRPORT = 0,
    TAXI_PARKING = 15,
}

/// <summary>Group priorities a client event is sent with.</summary>
public enum SIMCONNECT_GROUP_PRIORITY : uint
{
    HIGHEST = 1,
}

/// <summary>Flags of a transmitted client event.</summary>
public enum SIMCONNECT_EVENT_FLAG
{
    GROUPID_IS_PRIORITY = 0x10,
}

/// <summary>Flags of a client data area's creation.</summary>
public enum SIMCONNECT_CREATE_CLIENT_DATA_FLAG
{
    DEFAULT = 0,
}

/// <summary>How often a client data request is answered.</summary>
public enum SIMCONNECT_CLIENT_DATA_PERIOD
{
    ON_SET = 3,
}

/// <summary>Flags of a client data request.</summary>
public enum SIMCONNECT_CLIENT_DATA_REQUEST_FLAG
{
    DEFAULT = 0,
}

/// <summary>Flags of a client data write.</summary>
public enum SIMCONNECT_CLIENT_DATA_SET_FLAG
{
    DEFAULT = 0,
}

/// <summary>Why the simulator refused a request; carried as a uint in <see cref="SIMCONNECT_RECV_EXCEPTION"/>.</summary>
public enum SIMCONNECT_EXCEPTION : uint
{
    SIZE_MISMATCH = 2,
    UNRECOGNIZED_ID = 3,
    NAME_UNRECOGNIZED = 7,
    CREATE_OBJECT_FAILED = 22,
    ALREADY_CREATED = 32,
}

/// <summary>Where and how an object is put: position in degrees and feet, attitude in degrees.</summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
public struct SIMCONNECT_DATA_INITPOSITION
{
    public double Latitude;
    public double Longitude;
    public double Altitude;
    public double Pitch;
    public double Bank;
    public double Heading;
    public uint OnGround;
    public uint Airspeed;
}

/// <summary>One creatable aircraft with one of its liveries.</summary>
public struct SIMCONNECT_ENUMERATE_SIMOBJECT_LIVERY
{
    public string AircraftTitle;
    public string LiveryName;
}

public class SIMCONNECT_RECV_OPEN
{
    public string szApplicationName = "";
    public uint dwApplicationVersionMajor;
    public uint dwApplicationVersionMinor;
}

public class SIMCONNECT_RECV_QUIT
{
}

public class SIMCONNECT_RECV_EXCEPTION
{
    public uint dwException;
    public uint dwSendID;
}

public class SIMCONNECT_RECV_EVENT
{
    public uint uEventID;
    public uint dwData;
}

public class SIMCONNECT_RECV_SYSTEM_STATE
{
    public uint dwRequestID;
    public uint dwInteger;
    public string szString = "";
}

public class SIMCONNECT_RECV_ASSIGNED_OBJECT_ID
{
    public uint dwRequestID;
    public uint dwObjectID;
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA
{
    public uint dwRequestID;
    public uint dwObjectID;
    public uint dwentrynumber;
    public uint dwoutof;
    public object[] dwData = [];
}

public class SIMCONNECT_RECV_SIMOBJECT_DATA_BYTYPE : SIMCONNECT_RECV_SIMOBJECT_DATA
{
}

public class SIMCONNECT_RECV_CLIENT_DATA : SIMCONNECT_RECV_SIMOBJECT_DATA
{
}

public class SIMCONNECT_RECV_FACILITY_DATA
{
    public uint UserRequestId;
    public uint Type;
    public object[] Data = [];
}

public class SIMCONNECT_RECV_FACILITY_DATA_END
{
    public uint RequestId;
}

public class SIMCONNECT_RECV_ENUMERATE_SIMOBJECT_AND_LIVERY_LIST
{
    public uint dwRequestID;
    public uint dwEntryNumber;
    public uint dwOutOf;
    public object[] rgData = [];
}
