/*
 * Declares the payloads read from SimConnect: FuelTanksData holds seven tank quantities, and
 * FuelStateData holds the same seven followed by seven capacities. Each struct has a Fields list
 * naming the simulator variables in field order. The sequential, unpadded layout lets a block of
 * float64 values map onto the fields one by one, so field count and order must match the Fields
 * entries exactly. JsMessage pairs a name with a text payload.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.FlightSimulator.SimConnect;
using BelveRo.Core.Domain;

namespace BelveRo.Sim.Tracking;

/// <summary>
/// A JetStream message with a name and its data.
/// </summary>
public sealed record JsMessage(string Name, string Data);

// ── POD Structs ─────────────────────────────────────────────────────
// Every field must be 8 bytes (float64) to match SimConnect's DATATYPE_FLOAT64.
// The Fields arrays must exactly match the order of struct fields.

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FuelTanksData
{
    public double LeftMainGal;
    public double RightMainGal;
    public double CenterGal;
    public double LeftAuxGal;
    public double RightAuxGal;
    public double LeftTipGal;
    public double RightTipGal;

    /// <summary>
    /// Position in this array is what ties a variable to a field: the first name fills LeftMainGal,
    /// the seventh fills RightTipGal.
    /// </summary>
    public static readonly string[] Fields =
    [
        "FUEL TANK LEFT MAIN QUANTITY",
        "FUEL TANK RIGHT MAIN QUANTITY",
        "FUEL TANK CENTER QUANTITY",
        "FUEL TANK LEFT AUX QUANTITY",
        "FUEL TANK RIGHT AUX QUANTITY",
        "FUEL TANK LEFT TIP QUANTITY",
        "FUEL TANK RIGHT TIP QUANTITY"
    ];
}

[StructLayout(LayoutKind.Sequential, Pack = 1)]
internal struct FuelStateData
{
    // Quantities (match FuelTanksData layout)
    public double LeftMainGal;
    public double RightMainGal;
    public double CenterGal;
    public double LeftAuxGal;
    public double RightAuxGal;
    public double LeftTipGal;
    public double RightTipGal;
    // Capacities
    public double LeftMainCapGal;
    public double RightMainCapGal;
    public double CenterCapGal;
    public double LeftAuxCapGal;
    public double RightAuxCapGal;
    public double LeftTipCapGal;
    public double RightTipCapGal;

    /// <summary>
    /// The spread puts the seven quantity names first, matching the first seven fields, so the
    /// capacity names start at the eighth entry, which fills LeftMainCapGal.
    /// </summary>
    public static readonly string[] Fields =
    [
        .. FuelTanksData.Fields,
        "FUEL TANK LEFT MAIN CAPACITY",
        "FUEL TANK RIGHT MAIN CAPACITY",
        "FUEL TANK CENTER CAPACITY",
        "FUEL TANK LEFT AUX CAPACITY",
        "FUEL TANK RIGHT AUX CAPACITY",
        "FUEL TANK LEFT TIP CAPACITY",
        "FUEL TANK RIGHT TIP CAPACITY"
    ];
}
