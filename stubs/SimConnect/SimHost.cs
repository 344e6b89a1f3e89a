/*
 * A stand-in for the simulator's managed SimConnect library, for building and testing here: the
 * host program the connections reach. It keeps one parked user aircraft, whose simulation
 * variables the connections read and write, the objects they create beside it, the client data
 * areas they share, and the list of open connections. Values are kept in the units the project
 * asks for them in (degrees, feet, knots, US gallons, pounds); the world is flat at the field's
 * elevation and holds no scenery, so no airport, stand or parked-at-airport placing is known.
 */
using System.Diagnostics;

namespace Microsoft.FlightSimulator.SimConnect;

/// <summary>
/// The simulator the stand-in answers for: while <see cref="Running"/>, connections open; <see cref="Quit"/>
/// closes them all as the simulator does when it is quit to the desktop.
/// </summary>
public static class SimHost
{
    /// <summary>The object id the user aircraft has in listings.</summary>
    internal const uint UserObjectId = 1;

    /// <summary>The field elevation under everything, feet.</summary>
    private const double GroundFt = 1416;

    private static readonly object Gate = new();
    private static readonly HashSet<SimConnect> Connections = [];
    private static readonly Dictionary<uint, SimObject> Objects = [];
    private static readonly Dictionary<string, byte[]> Areas = new(StringComparer.OrdinalIgnoreCase);
    private static readonly List<(SimConnect Client, string Area, uint Request, uint Define)> AreaReaders = [];
    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static uint _nextObject = UserObjectId;

    /// <summary>Whether the simulator takes connections. On by default: the stand-in's aircraft sits parked in a flight.</summary>
    public static bool Running { get; set; } = true;

    internal const string Name = "SimConnect stand-in";

    /// <summary>Where the user aircraft's aircraft.cfg would be: the answer to the "AircraftLoaded" system state.</summary>
    internal const string AircraftLoaded = @"SimObjects\Airplanes\StandIn_LightJet\aircraft.cfg";

    static SimHost()
    {
        var user = Add("Stand-in Light Jet", "Stand-in House", aircraft: true);
        user.Texts["ATC MODEL"] = "SLJ";
        user.Texts["ATC TYPE"] = "STAND-IN";
        user.Texts["CATEGORY"] = "Airplane";
        user.Texts["LIVERY FOLDER"] = "StandIn_House";
        user.Vars["PLANE LATITUDE"] = 47.4581;
        user.Vars["PLANE LONGITUDE"] = 8.5480;
        user.Vars["PLANE ALTITUDE"] = GroundFt;
        user.Vars["PLANE HEADING DEGREES TRUE"] = 160;
        user.Vars["SIM ON GROUND"] = 1;
        user.Vars["BRAKE PARKING POSITION"] = 1;
        user.Vars["WING SPAN"] = 53.3;
        user.Vars["SIMULATION RATE"] = 1;
        user.Vars["G FORCE"] = 1;
        user.Vars["TIME OF DAY"] = 1;
        user.Vars["EMPTY WEIGHT"] = 12500;
        user.Vars["MAX GROSS WEIGHT"] = 21500;
        user.Vars["NUMBER OF ENGINES"] = 2;
        user.Vars["ENGINE TYPE"] = 1;
        user.Vars["UNUSABLE FUEL TOTAL QUANTITY"] = 6;
        user.Vars["DESIGN SPEED VC"] = 700;
        user.Vars["ESTIMATED CRUISE SPEED"] = 690;
        user.Vars["DESIGN CRUISE ALT"] = 41000;
        user.Vars["DESIGN TAKEOFF SPEED"] = 115;
        user.Vars["DESIGN SPEED VS0"] = 92;
        user.Vars["DESIGN SPEED VS1"] = 101;
        user.Vars["FUEL WEIGHT PER GALLON"] = 6.7;
        user.Vars["PRESSURIZATION CABIN ALTITUDE"] = GroundFt;
        foreach (var (tank, quantity, capacity) in new[] { ("LEFT MAIN", 150.0, 300.0), ("RIGHT MAIN", 150.0, 300.0), ("CENTER", 0.0, 200.0) })
        {
            user.Vars[$"FUEL TANK {tank} QUANTITY"] = quantity;
            user.Vars[$"FUEL TANK {tank} CAPACITY"] = capacity;
        }
    }

    /// <summary>The simulator is quit: every connection is told so, and no new one opens until it runs again.</summary>
    public static void Quit()
    {
        SimConnect[] open;
        lock (Gate)
        {
            Running = false;
            open = [.. Connections];
        }
        foreach (var c in open) c.Quit();
    }

    internal static bool Open(SimConnect c)
    {
        lock (Gate)
        {
            if (!Running) return false;
            Connections.Add(c);
            return true;
        }
    }

    internal static void Close(SimConnect c)
    {
        lock (Gate)
        {
            Connections.Remove(c);
            AreaReaders.RemoveAll(r => r.Client == c);
        }
    }

    /// <summary>A simulated object in the host's world: its title, livery and simulation variables.</summary>
    internal sealed class SimObject(uint id, string title, string livery, bool aircraft)
    {
        public uint Id { get; } = id;
        public string Title { get; } = title;
        public string Livery { get; } = livery;
        public bool Aircraft { get; } = aircraft;
        public Dictionary<string, double> Vars { get; } = new(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Texts { get; } = new(StringComparer.OrdinalIgnoreCase) { ["TITLE"] = title, ["LIVERY NAME"] = livery };
    }

    private static SimObject Add(string title, string livery, bool aircraft)
    {
        var o = new SimObject(_nextObject++, title, livery, aircraft);
        Objects[o.Id] = o;
        return o;
    }

    /// <summary>The object an id names; <see cref="SimConnect.SIMCONNECT_OBJECT_ID_USER"/> names the user aircraft.</summary>
    internal static SimObject? Find(uint id)
    {
        lock (Gate) return Objects.GetValueOrDefault(id == SimConnect.SIMCONNECT_OBJECT_ID_USER ? UserObjectId : id);
    }

    internal static SimObject User => Find(UserObjectId)!;

    /// <summary>The titles that can be created: the user aircraft's, with its livery.</summary>
    internal static (string Title, string Livery)[] Creatable() => [(User.Title, User.Livery)];

    /// <summary>Creates an object at a position; on the ground it stands at the field elevation.</summary>
    internal static uint Create(string title, string livery, bool aircraft, SIMCONNECT_DATA_INITPOSITION at)
    {
        SimObject o;
        lock (Gate) o = Add(title, livery, aircraft);
        Place(o, at);
        return o.Id;
    }

    internal static bool Remove(uint id)
    {
        lock (Gate) return id != UserObjectId && Objects.Remove(id);
    }

    /// <summary>The aircraft within a radius of the user aircraft, the user's own first.</summary>
    internal static SimObject[] Around(double radiusM)
    {
        var user = User;
        lock (Gate)
        {
            return Objects.Values
                .Where(o => o.Aircraft && Metres(Read(user, "PLANE LATITUDE"), Read(user, "PLANE LONGITUDE"),
                    Read(o, "PLANE LATITUDE"), Read(o, "PLANE LONGITUDE")) <= radiusM)
                .OrderBy(o => o.Id)
                .ToArray();
        }
    }

    /// <summary>A variable's value as the object has it now, with the totals worked out from their parts.</summary>
    internal static double Read(SimObject o, string datum)
    {
        lock (Gate)
        {
            double Fuel() => o.Vars.Where(v => v.Key.StartsWith("FUEL TANK ", StringComparison.OrdinalIgnoreCase)
                                             && v.Key.EndsWith(" QUANTITY", StringComparison.OrdinalIgnoreCase)).Sum(v => v.Value);
            double Weight() => Fuel() * o.Vars.GetValueOrDefault("FUEL WEIGHT PER GALLON");
            return datum.ToUpperInvariant() switch
            {
                "FUEL TOTAL QUANTITY" => Fuel(),
                "FUEL TOTAL CAPACITY" => o.Vars.Where(v => v.Key.StartsWith("FUEL TANK ", StringComparison.OrdinalIgnoreCase)
                                                      && v.Key.EndsWith(" CAPACITY", StringComparison.OrdinalIgnoreCase)).Sum(v => v.Value),
                "FUEL TOTAL QUANTITY WEIGHT" => Weight(),
                "TOTAL WEIGHT" => o.Vars.GetValueOrDefault("EMPTY WEIGHT") + Weight(),
                "PLANE ALT ABOVE GROUND" => o.Vars.GetValueOrDefault("PLANE ALTITUDE") - GroundFt,
                "GROUND ALTITUDE" => GroundFt,
                "SIMULATION TIME" => Clock.Elapsed.TotalSeconds,
                _ => o.Vars.GetValueOrDefault(datum),
            };
        }
    }

    internal static string Text(SimObject o, string datum)
    {
        lock (Gate) return o.Texts.GetValueOrDefault(datum, "");
    }

    /// <summary>
    /// Takes a write. Only the tank quantities are settable, each held between empty and its capacity;
    /// the simulator leaves every other variable as it computes it.
    /// </summary>
    internal static void Write(SimObject o, string datum, double value)
    {
        if (!datum.StartsWith("FUEL TANK ", StringComparison.OrdinalIgnoreCase)
            || !datum.EndsWith(" QUANTITY", StringComparison.OrdinalIgnoreCase)) return;
        lock (Gate)
        {
            var capacity = o.Vars.GetValueOrDefault(datum[..^" QUANTITY".Length] + " CAPACITY");
            o.Vars[datum] = Math.Clamp(value, 0, capacity);
        }
    }

    /// <summary>Puts an object where an initial position says, at rest or moving at its airspeed.</summary>
    internal static void Place(SimObject o, SIMCONNECT_DATA_INITPOSITION at)
    {
        lock (Gate)
        {
            var v = o.Vars;
            v["PLANE LATITUDE"] = at.Latitude;
            v["PLANE LONGITUDE"] = at.Longitude;
            v["PLANE ALTITUDE"] = at.OnGround != 0 ? GroundFt : at.Altitude;
            v["PLANE PITCH DEGREES"] = at.Pitch;
            v["PLANE BANK DEGREES"] = at.Bank;
            v["PLANE HEADING DEGREES TRUE"] = at.Heading;
            v["SIM ON GROUND"] = at.OnGround != 0 ? 1 : 0;
            v["AIRSPEED TRUE"] = v["AIRSPEED INDICATED"] = v["GROUND VELOCITY"] = at.Airspeed;
        }
    }

    /// <summary>A client event sent to an object: the ones the simulator knows flip the switch they name.</summary>
    internal static void Event(SimObject o, string name)
    {
        if (!name.Equals("CABIN_SEATBELTS_ALERT_SWITCH_TOGGLE", StringComparison.OrdinalIgnoreCase)) return;
        lock (Gate) o.Vars["CABIN SEATBELTS ALERT SWITCH"] = o.Vars.GetValueOrDefault("CABIN SEATBELTS ALERT SWITCH") > 0.5 ? 0 : 1;
    }

    /// <summary>Creates a client data area; false when one of that name is there already.</summary>
    internal static bool CreateArea(string name, uint size)
    {
        lock (Gate) return Areas.TryAdd(name, new byte[size]);
    }

    internal static void ReadArea(SimConnect c, string area, uint request, uint define)
    {
        lock (Gate) AreaReaders.Add((c, area, request, define));
    }

    /// <summary>Writes into a client data area and hands the new contents to every client reading it.</summary>
    internal static bool WriteArea(string name, uint offset, byte[] data)
    {
        (SimConnect Client, string Area, uint Request, uint Define)[] readers;
        byte[] copy;
        lock (Gate)
        {
            if (!Areas.TryGetValue(name, out var area) || offset + data.Length > area.Length) return false;
            data.CopyTo(area, (int)offset);
            copy = (byte[])area.Clone();
            readers = AreaReaders.Where(r => string.Equals(r.Area, name, StringComparison.OrdinalIgnoreCase)).ToArray();
        }
        foreach (var r in readers) r.Client.ClientData(r.Request, r.Define, copy);
        return true;
    }

    /// <summary>Great-circle distance, metres.</summary>
    private static double Metres(double lat1, double lon1, double lat2, double lon2)
    {
        const double R = 6371008.8;
        double rad(double d) => d * Math.PI / 180;
        var a = Math.Pow(Math.Sin(rad(lat2 - lat1) / 2), 2)
                + Math.Cos(rad(lat1)) * Math.Cos(rad(lat2)) * Math.Pow(Math.Sin(rad(lon2 - lon1) / 2), 2);
        return 2 * R * Math.Asin(Math.Sqrt(a));
    }
}
