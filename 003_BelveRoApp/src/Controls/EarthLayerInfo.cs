using BelveRo.Core;

namespace BelveRo.App.Controls;

/// <summary>
///     One working earth-map layer in the chooser's account - the layer, its group and name on the
///     menu, and what it shows, as the reference tip.
/// </summary>
/// <remarks>
///     The chooser's list is the things the dispatcher can have and have not, so each member joins
///     it by adding its own entry. The always-there wire is no member and no entry: with nothing
///     else to show there is nothing to turn off.
/// </remarks>
public sealed record EarthLayerInfo(EarthLayer Layer, string Group, string Name, string Shows);
