/*
 * Holds the small immutable records the pages pass around: the inputs a pricing preview quotes
 * with, a home region offered by the base selector, and an airport turned up by base research. The
 * region and airport records carry their own display text, so a list can show them with no
 * template.
 */
using BelveRo.Core.Charters;
using BelveRo.Core.Domain;
using BelveRo.Core.Economy;
using BelveRo.Data;

namespace BelveRo.App.Pages;

/// <summary>What a pricing preview quotes with: the options, each class's profile, and the jet it assumes.</summary>
internal sealed record RowPricing(
    PricingOptions Options,
    IReadOnlyDictionary<AircraftClass, ClassProfile> Profiles,
    AircraftType Jet,
    double JetFactor);

/// <summary>
/// One of the home regions a surveyed operator is placed in, as the base selector lists them: the
/// key Data matches on, and the operators' own name for the region.
/// </summary>
public sealed record BoardRegionChoice(string Id, string Name)
{
    /// <summary>
    /// A list with no item template prints ToString, so the selector shows the region's name while
    /// the chosen item still carries its Id.
    /// </summary>
    public override string ToString() => Name;
}

/// <summary>
/// One airport turned up by the base research, printed as the list is filtered and parked on the
/// selection until the manager picks it. The short line is what the head line shows once it is.
/// </summary>
public sealed record FoundAirport(string Icao, string Line)
{
    /// <summary>
    /// The city is appended after a middle dot only when it is non-empty and the name does not
    /// already contain it, ignoring case. For example, ICAO "ABCD", name "Northfield Regional" and
    /// city "Northfield" give "ABCD Northfield Regional".
    /// </summary>
    public static FoundAirport Of(HomeBaseMatch m) => new(m.Icao,
        m.Icao + " " + m.Name + (m.City is { Length: > 0 } c && !m.Name.Contains(c, StringComparison.OrdinalIgnoreCase) ? " · " + c : ""));
}
