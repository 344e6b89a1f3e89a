/*
 * Reads aircraft lengths in metres from a JSON document whose root has a "types" object and a
 * "classes" object, each mapping a name to an object with a numeric "metres". For looks up the
 * exact type name first, then the class through its table key, and otherwise returns 15.5. Lookups
 * are ordinal, so they are case-sensitive.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BelveRo.Core.Domain;
using System.Text.Json;

namespace BelveRo.App;

/// <summary>
/// Aircraft lengths in metres, by type name and by aircraft class, read from a JSON table, with a
/// fallback length for an aircraft that is in neither.
/// </summary>
internal sealed class AircraftLengths
{
    /// <summary>What a length that's neither on the list nor a known class is held to be.</summary>
    internal const double Fallback = 15.5;

    private readonly IReadOnlyDictionary<string, double> _types;
    private readonly IReadOnlyDictionary<string, double> _classes;

    private AircraftLengths(
        IReadOnlyDictionary<string, double> types,
        IReadOnlyDictionary<string, double> classes)
    {
        _types = types;
        _classes = classes;
    }

    /// <summary>A table read off a stream.</summary>
    public static AircraftLengths Parse(Stream stream)
    {
        // Each entry's value must have a numeric "metres". GetProperty throws when it is missing,
        // and ToDictionary throws on a name that appears twice.
        Dictionary<string, double> metres(JsonElement element) =>
            element.EnumerateObject()
                .ToDictionary(p => p.Name, p => p.Value.GetProperty("metres").GetDouble(), StringComparer.Ordinal);

        using JsonDocument document = JsonDocument.Parse(stream);

        // Both "types" and "classes" must be present at the root, or GetProperty throws and no
        // table is made.
        return new AircraftLengths(
            metres(document.RootElement.GetProperty("types")),
            metres(document.RootElement.GetProperty("classes")));
    }

    /// <summary>
    /// The length for an aircraft by its type name and its class: the type's own length when the
    /// type is listed, else its class's, and the fallback for neither.
    /// </summary>
    public double For(string? typeName, AircraftClass? cls)
    {
        // A null type name skips straight to the class lookup.
        if (typeName != null && _types.TryGetValue(typeName, out double length))
        {
            return length;
        }

        // For example, an unlisted type with class Turboprop looks up "Turboprop". A null class,
        // or a key absent from the table, gives 15.5. Any enum value without its own key falls to
        // "Regional / Group Charter".
        return cls is { } c && _classes.TryGetValue(ClassKey(c), out length) ? length : Fallback;
    }

    /// <summary>
    /// The class's key in the table.
    /// </summary>
    internal static string ClassKey(AircraftClass c) => c switch
    {
        AircraftClass.PistonSingle => "Piston Single",
        AircraftClass.PistonTwin => "Piston Twin",
        AircraftClass.Turboprop => "Turboprop",
        AircraftClass.VeryLightJet => "Very Light Jet",
        AircraftClass.LightJet => "Light Jet",
        AircraftClass.MidsizeJet => "Midsize Jet",
        AircraftClass.SuperMidsizeJet => "Super Midsize Jet",
        AircraftClass.LargeJet => "Large Jet",
        AircraftClass.UltraLongRangeJet => "Ultra Long Range Jet",
        AircraftClass.Vvip => "VVIP / ACJ / BBJ",
        _ => "Regional / Group Charter",
    };

    /// <summary>No lengths.</summary>
    public static AircraftLengths None { get; } = new(
        new Dictionary<string, double>(), new Dictionary<string, double>());
}
