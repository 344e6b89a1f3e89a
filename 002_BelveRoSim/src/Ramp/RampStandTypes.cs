/*
 * Fixed-layout records that receive raw simulator data for an airport, its parking stands, a
 * position, the time of day and the user aircraft. The field order and types in each struct set
 * its byte layout, so reordering or retyping a field shifts every field after it when the
 * simulator's bytes are copied in.
 */
using System.Runtime.InteropServices;

namespace BelveRo.Sim.Ramp;

// SimConnect-marshalable structs: LayoutKind.Sequential with Pack=1 to match
// the native packing.

// Airport-level data: lat/lon give us a known anchor for the query radius;
// ParkingCount tells us whether the airport has any parking records at all.
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct StandAirportData
{
    public double Latitude;
    public double Longitude;
    public int    ParkingCount;
}

// Object-level data: each queried STAND resolves to one of these. AboveGroundFt
// tells us whether the stand is at field elevation.
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct StandObjectData
{
    public double Latitude;
    public double Longitude;
    public double AltitudeFt;
    public double AboveGroundFt;
}

// Location-level detail for a single STAND object.
//
// Type: parking type code.
// Name: parking name index.
// Suffix: optional letter designator (e.g., "A" in "B 14A");
//         0 = empty.
// Number: the bare number (14 in "B 14"). Can be 0.
// Heading: orientation the aircraft faces after being parked.
// Radius: radius of the stand.
// BiasX/BiasZ: position offsets of the stand.
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct StandParkingData
{
    public int    Type;
    public int    Name;
    public int    Suffix;
    /// <summary>
    /// Number is unsigned, unlike the other integer fields, so it can never be negative; it is
    /// still 4 bytes wide, which keeps the record at 32 bytes.
    /// </summary>
    public uint   Number;
    public float  Heading;
    public float  Radius;
    public float  BiasX;
    public float  BiasZ;
}

/// <summary>
/// Latitude and longitude only, laid out like the leading pair of fields in StandAirportData and
/// StandObjectData: 16 bytes with no padding.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct StandPositionData
{
    public double Latitude;
    public double Longitude;
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct StandTimeData
{
    public double TimeOfDay;
}

// Aircraft-state snapshot for user-aircraft traffic classification.
//
// Captures the five SimVars read per aircraft:
//   - position (Lat/Lon)
//   - heading (True)
//   - WingspanFt, in feet (ft)
//   - OnGround
[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct StandUserData
{
    public double Latitude;
    public double Longitude;
    public double HeadingTrue;
    public double WingspanFt;
    /// <summary>
    /// OnGround is held as a double, not a bool, so every field in the record is 8 bytes wide, 40
    /// bytes in all.
    /// </summary>
    public double OnGround;
}
