/*
 * Keeps a catalogue snapshot in static fields and answers every lookup from it: display names,
 * simulator model text, airframe class and whether a flyable model exists. Know replaces both
 * dictionaries and rebuilds the text pattern together, so it must run again after any catalogue
 * reload. Until it first runs, the dictionaries are empty and the pattern is null, so Name returns
 * the raw identifier and InText returns the text unchanged.
 */
using System.Text.RegularExpressions;
using BelveRo.Core.Domain;
using BelveRo.Core.Pilot;

namespace BelveRo.App;

/// <summary>
/// Catalogue display names for aircraft types, so the pilot reads plain-English names
/// ("Boeing 737-800") instead of raw identifiers like "PMDG 737-800".
/// </summary>
public static class AircraftLabels
{
    /// <summary>The note shown when an aircraft has no MSFS 2024 model (D-4).</summary>
    public const string NoModelNote = "No MSFS 2024 model: use an AI crew, or scan your add-on";

    /// <summary>
    /// Keyed by raw type name; Name and ClassOf read it, so a name missing here falls back to
    /// itself or to a null class.
    /// </summary>
    private static IReadOnlyDictionary<string, AircraftType> _types =
        new Dictionary<string, AircraftType>();

    /// <summary>
    /// Keyed by raw type name; SimModel and HasNoModel read it, and a name missing here counts as
    /// having a model.
    /// </summary>
    private static IReadOnlyDictionary<string, AircraftRatingInfo> _infos =
        new Dictionary<string, AircraftRatingInfo>();

    // A type name appearing inside free text (a draft simulator recipe's rules and notes
    // prose quote them directly): swapped for its plain-English name. Longest first, so
    // "PMDG 737-700BCF" wins over any shorter name it contains.
    private static Regex? _bare;

    /// <summary>Load the labels from the catalogue (on view entry, after any reload).</summary>
    public static void Know(
        IReadOnlyDictionary<string, AircraftType> types,
        IReadOnlyDictionary<string, AircraftRatingInfo> infos)
    {
        _types = types;
        _infos = infos;
        // Alternatives are tried in order at each position, so longest first keeps the full "PMDG
        // 737-700BCF" from losing to a shorter prefix. A match must not follow a word character or
        // hyphen, nor precede one, a plus, or " (ICAO)" for that type. An empty catalogue gives no
        // pattern.
        _bare = types.Count == 0
            ? null
            : new Regex(
                string.Join('|', types.Values
                    .OrderByDescending(t => t.JetCardName.Length)
                    .Select(t => @"(?<![\w-])" + Regex.Escape(t.JetCardName)
                        // already followed by a series word or a "(ICAO)" tag stays as is
                        + @"(?![\w+-]| \(" + Regex.Escape(t.Icao) + @"\))")),
                RegexOptions.CultureInvariant);
    }

    /// <summary>
    /// Replace every bare type name in <paramref name="text"/> with its display name —
    /// for prose the labels can't be bound onto directly (the simulator's recipe
    /// notes and rules quote raw names).
    /// </summary>
    public static string InText(string text)
        => _bare?.Replace(text, m => Name(m.Value)) ?? text;

    /// <summary>Display name for a simulator type name; falls back to the name itself.</summary>
    public static string Name(string? typeName)
        => typeName is null ? "" : _types.GetValueOrDefault(typeName)?.DisplayName ?? typeName;

    /// <summary>The plain-text model named in the simulator — "" if absent.</summary>
    public static string SimModel(string? typeName)
        => typeName is null ? "" : _infos.GetValueOrDefault(typeName)?.SimModelText ?? "";

    /// <summary>The airframe class, for load targets sized by class.</summary>
    public static AircraftClass? ClassOf(string? typeName)
        => typeName is null ? null : _types.GetValueOrDefault(typeName)?.Class;

    /// <summary>
    /// Whether the aircraft has NO flyable MSFS 2024 model (D-4). An unknown or absent
    /// type counts as having a model. A classic-legacy model still flies (the sim
    /// converts it — D-15).
    /// </summary>
    public static bool HasNoModel(string? typeName)
    {
        var info = typeName is null ? null : _infos.GetValueOrDefault(typeName);
        // Only a type present in the ratings map whose Sim value SimModels rejects is reported as
        // lacking a model.
        return info is not null && !SimModels.IsFlyable(info.Sim);
    }

    /// <summary>The note to show beneath the aircraft: D-4's note, or "" when it has a model.</summary>
    public static string NoModelNoteFor(string? typeName)
        => HasNoModel(typeName) ? NoModelNote : "";
}
