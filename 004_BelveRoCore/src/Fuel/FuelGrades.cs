/*
 * Decides which fuel grade an aircraft burns, the density used to turn its pounds into gallons,
 * and its tank size. TankGallons relies on For and DensityLbPerGal, so the grade choice also
 * decides which density converts a pounds-only capacity.
 */
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;

namespace BelveRo.Core.Fuel;

/// <summary>
/// A null aircraft type gets Jet A, because a null class is not one of the piston classes; a piston
/// whose ICAO appears in JetAPistonIcaos, compared ignoring case with a missing ICAO treated as
/// empty, also gets Jet A.
/// </summary>
public static class FuelGrades
{
    /// <summary>
    /// 100LL for piston singles/multis off the jet list, Jet A for everything else.
    /// Turboprops burn Jet A.
    /// </summary>
    public static FuelGrade For(AircraftType? type, FuelOptions o) =>
        type?.Class is not (AircraftClass.PistonSingle or AircraftClass.PistonTwin)
           || o.JetAPistonIcaos.Contains(type!.Icao ?? "", StringComparer.OrdinalIgnoreCase)
            ? FuelGrade.JetA : FuelGrade.Avgas;

    /// <summary>
    /// Lb-per-US-gallon density for pricing weight. 100LL has its own datum (~6.7) — Jet A's 6.8 is
    /// fine for ~$4/gal milk runs but visibly over-bills at 100LL's $10-12/gal.
    /// </summary>
    public static decimal DensityLbPerGal(FuelGrade grade, FuelOptions o) =>
        grade == FuelGrade.Avgas && o.AvgasDensityLbPerUsGallon > 0
            ? o.AvgasDensityLbPerUsGallon : o.DensityLbPerUsGallon;

    /// <summary>
    /// Tank capacity in US gallons, grade-density aware: the datafile's gallons figure wins outright;
    /// otherwise the datafile's pounds figure divides by the GRADE's density, so 100LL's lower density
    /// means more gallons per pound. Null when the datafile carries neither (no fuel-fee loading for
    /// that aircraft).
    /// </summary>
    public static double? TankGallons(AircraftType? type, FuelOptions o)
    {
        // A gallons figure is returned exactly as stored, with no rounding or range check; only
        // the pounds path is checked and rounded.
        var g = type?.FuelCapacityUsGal;
        if (g is not null) return g.Value;
        // The density follows the grade For picks, so a piston on the Jet A list converts at the
        // Jet A density.
        var density = (double)DensityLbPerGal(For(type, o), o);
        var lb = type?.FuelCapacityLb;
        // Missing, zero or negative pounds, or a non-positive density, gives null instead of
        // dividing.
        if (lb is not > 0 || density <= 0) return null;
        // With a density of 6.0, 300 lb gives 50 gallons and 303 lb gives 50.5, which rounds away
        // from zero to 51.
        return Math.Round(lb.Value / density, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Any grade other than Avgas is labelled Jet A.
    /// </summary>
    public static string Name(FuelGrade grade) => grade == FuelGrade.Avgas ? "100LL" : "Jet A";
}
