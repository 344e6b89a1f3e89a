/*
 * Classifies aircraft families, inspection kinds and squawks by category, cause, limit, affected
 * system and tier. SquawkCategory.B and SquawkLimit.None are the zero members that unset fields
 * take.
 */
namespace BelveRo.Core.Maintenance;

public enum AircraftFamily { Piston, Turboprop, Jet }

public enum InspectionKind { Minor, Major, Engine }

public enum SquawkCategory { B, C, D }

public enum SquawkCause { Wear, Landing, Bounce, Taxi, Speed, Crash }

public enum SquawkLimit
{
    None, Seat, Wifi, Galley, Lavatory, Ceiling, Apu, DayOnly, Thunderstorms, Runway
}

public enum SquawkSystem
{
    Cabin, Lights, Avionics, Instruments, Electrical, Hydraulics, Pressurization,
    Engine, Gear, Tyres, Brakes, Steering, Flaps, GearDoors, Airframe
}

public enum SquawkTier { Minor, Moderate, NoGo, Check, Damage }
