using System.Collections.Generic;
using System.Windows.Media;

namespace BelveRo.App.Controls;

/// <summary>
/// One piece of an aircraft's drawing.
/// </summary>
/// <param name="Geometry">The piece's path.</param>
/// <param name="Role">
/// The fill role, a single letter that the theme resolves to a colour, so one
/// set of drawings serves every theme.
/// </param>
/// <param name="Gear">True for the landing gear.</param>
public sealed record DrawingPart(Geometry Geometry, char Role, bool Gear);

/// <summary>
/// An aircraft's drawing.
/// </summary>
/// <param name="Key">The aircraft's type code.</param>
/// <param name="Name">The aircraft's name.</param>
/// <param name="Top">
/// Where the aircraft sits on the image, as a fraction of the image's height.
/// </param>
public sealed record AircraftArt(
    string Key,
    string Name,
    double Top,
    bool FixedGear,
    IReadOnlyList<DrawingPart> Parts);
