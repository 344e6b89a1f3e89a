/*
 * Declares the payload of one sample of the user aircraft read from SimConnect: forty-three
 * float64 values followed by the aircraft's title and ATC model as 256-byte strings. Fields
 * names the simulator variables and their units in field order; the two strings are registered
 * after them. The sequential, unpadded layout lets the block the simulator sends map onto the
 * fields one by one, so the field count and order must match the Fields entries exactly.
 * SimModelData holds the loaded aircraft's identity and design figures for ModelScanner, its six
 * strings first and the float64 figures after them; JsFrame is one message in a client data area.
 */
using System.Runtime.InteropServices;

namespace BelveRo.Sim.Tracking;

[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
internal struct SimSampleData
{
    public double SimTimeSeconds;
    public double Latitude;
    public double Longitude;
    public double AltitudeFt;
    public double AltitudeAglFt;
    public double OnGround;
    public double GroundSpeedKt;
    public double TrueAirspeedKt;
    public double VerticalSpeedFpm;
    public double FuelLb;
    public double FuelTotalGal;
    public double TotalWeightLb;
    public double Engine1;
    public double Engine2;
    public double Engine3;
    public double Engine4;
    public double ParkingBrake;
    public double GForce;
    public double TouchdownNormalVelocityFps;
    public double SimRate;
    public double Slew;
    public double Crash;
    public double PitchDeg;
    public double BankDeg;
    public double HeadingTrueDeg;
    public double IndicatedAirspeedKt;
    // Tanks (match FuelTanksData layout)
    public double LeftMainGal;
    public double RightMainGal;
    public double CenterGal;
    public double LeftAuxGal;
    public double RightAuxGal;
    public double LeftTipGal;
    public double RightTipGal;
    public double GearHandle;
    public double FlapsHandle;
    public double Overspeed;
    public double FlapSpeedExceeded;
    public double GearSpeedExceeded;
    public double LateralAccelerationFps2;
    public double CabinAltitudeRateFpm;
    public double CabinAltitudeFt;
    public double MagneticVariationDeg;
    public double Seatbelt;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string Title;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
    public string AtcModel;

    /// <summary>
    /// The float64 variables with their units, in field order; the tank names are FuelTanksData's, so
    /// they fill LeftMainGal to RightTipGal.
    /// </summary>
    public static readonly (string Name, string Units)[] Fields =
    [
        ("SIMULATION TIME", "seconds"),
        ("PLANE LATITUDE", "degrees"),
        ("PLANE LONGITUDE", "degrees"),
        ("PLANE ALTITUDE", "feet"),
        ("PLANE ALT ABOVE GROUND", "feet"),
        ("SIM ON GROUND", "bool"),
        ("GROUND VELOCITY", "knots"),
        ("AIRSPEED TRUE", "knots"),
        ("VERTICAL SPEED", "feet per minute"),
        ("FUEL TOTAL QUANTITY WEIGHT", "pounds"),
        ("FUEL TOTAL QUANTITY", "gallons"),
        ("TOTAL WEIGHT", "pounds"),
        ("GENERAL ENG COMBUSTION:1", "bool"),
        ("GENERAL ENG COMBUSTION:2", "bool"),
        ("GENERAL ENG COMBUSTION:3", "bool"),
        ("GENERAL ENG COMBUSTION:4", "bool"),
        ("BRAKE PARKING POSITION", "bool"),
        ("G FORCE", "GForce"),
        ("PLANE TOUCHDOWN NORMAL VELOCITY", "feet per second"),
        ("SIMULATION RATE", "number"),
        ("IS SLEW ACTIVE", "bool"),
        ("CRASH FLAG", "enum"),
        ("PLANE PITCH DEGREES", "degrees"),
        ("PLANE BANK DEGREES", "degrees"),
        ("PLANE HEADING DEGREES TRUE", "degrees"),
        ("AIRSPEED INDICATED", "knots"),
        .. FuelTanksData.Fields.Select(f => (f, "gallons")),
        ("GEAR HANDLE POSITION", "bool"),
        ("FLAPS HANDLE PERCENT", "percent over 100"),
        ("OVERSPEED WARNING", "bool"),
        ("FLAP SPEED EXCEEDED", "bool"),
        ("GEAR SPEED EXCEEDED", "bool"),
        ("ACCELERATION BODY X", "feet per second squared"),
        ("PRESSURIZATION CABIN ALTITUDE RATE", "feet per minute"),
        ("PRESSURIZATION CABIN ALTITUDE", "feet"),
        ("MAGNETIC VARIATION", "degrees"),
        ("CABIN SEATBELTS ALERT SWITCH", "bool"),
    ];

    /// <summary>The strings after the numbers, each 256 bytes.</summary>
    public static readonly string[] Texts = ["TITLE", "ATC MODEL"];
}

[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
internal struct SimModelData
{
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Title;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string LiveryName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string LiveryFolder;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AtcModel;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string AtcType;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string Category;
    public double Engines;
    public double EngineType;
    public double EmptyWeightLb;
    public double MaxGrossWeightLb;
    public double FuelCapacityGal;
    public double UnusableFuelGal;
    public double FuelWeightPerGalLb;
    public double DesignCruiseFps;
    public double EstimatedCruiseFps;
    public double DesignCruiseAltFt;
    public double DesignTakeoffKt;
    public double StallFlapsKt;
    public double StallCleanKt;

    /// <summary>The strings, 256 bytes each, in field order.</summary>
    public static readonly string[] Texts = ["TITLE", "LIVERY NAME", "LIVERY FOLDER", "ATC MODEL", "ATC TYPE", "CATEGORY"];

    /// <summary>The float64 figures with their units, in field order after the strings.</summary>
    public static readonly (string Name, string Units)[] Fields =
    [
        ("NUMBER OF ENGINES", "number"),
        ("ENGINE TYPE", "enum"),
        ("EMPTY WEIGHT", "pounds"),
        ("MAX GROSS WEIGHT", "pounds"),
        ("FUEL TOTAL CAPACITY", "gallons"),
        ("UNUSABLE FUEL TOTAL QUANTITY", "gallons"),
        ("FUEL WEIGHT PER GALLON", "pounds"),
        ("DESIGN SPEED VC", "feet per second"),
        ("ESTIMATED CRUISE SPEED", "feet per second"),
        ("DESIGN CRUISE ALT", "feet"),
        ("DESIGN TAKEOFF SPEED", "knots"),
        ("DESIGN SPEED VS0", "knots"),
        ("DESIGN SPEED VS1", "knots"),
    ];
}

/// <summary>
/// One message to or from the tablet's pages in a client data area: its text, at most 8191 bytes and
/// ended by a zero.
/// </summary>
[StructLayout(LayoutKind.Sequential, Pack = 1, CharSet = CharSet.Ansi)]
internal struct JsFrame
{
    /// <summary>The size of a client data area, the most SimConnect allows.</summary>
    public const int Bytes = 8192;

    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = Bytes)]
    public string Data;
}
