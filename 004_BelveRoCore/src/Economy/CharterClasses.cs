/*
 * Gives the charter class keys as string constants. Several drop the Jet suffix used by
 * AircraftClass (VeryLight versus VeryLightJet), and Regional sits after UltraLongRange here, so
 * mapping between the two needs explicit pairs, not name or position.
 */
namespace BelveRo.Core.Economy;

public static class CharterClasses
{
    public const string PistonSingle = "PistonSingle";
    public const string PistonTwin = "PistonTwin";
    public const string Turboprop = "Turboprop";
    public const string VeryLight = "VeryLight";
    public const string Light = "Light";
    public const string Midsize = "Midsize";
    public const string SuperMidsize = "SuperMidsize";
    public const string Large = "Large";
    public const string UltraLongRange = "UltraLongRange";
    public const string Regional = "Regional";
    public const string Vvip = "Vvip";
}
