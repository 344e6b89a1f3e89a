using System.Collections.Generic;

namespace BelveRo.Core.Trips;

/// <summary>
/// A single 'why' or 'booking' line.
/// </summary>
public sealed record DossierReason(DossierKind Kind, string Label, string Text);

/// <summary>
/// The structured why-this and booking-pane data for a trip: a headline, the motive, the ordered
/// list of reasons, the booking lines, an optional tag, and the ties and companions aboard.
/// </summary>
public sealed record Dossier(
    string Headline,
    DossierKind Motive,
    IReadOnlyList<DossierReason> Why,
    IReadOnlyList<DossierReason> Booking,
    string Tag = "",
    IReadOnlyList<DossierTie>? Ties = null,
    IReadOnlyList<DossierTrait>? Aboard = null);

/// <summary>
/// One named tie the run left: <see cref="Role"/> tells the kind of tie, <see cref="Place"/> where it lies.
/// </summary>
public sealed record DossierTie(string Role, string Place);

/// <summary>
/// One companion aboard a <see cref="Dossier"/>, with the effect it has.
/// </summary>
public sealed record DossierTrait(string Name, string Effect);

/// <summary>
/// The note one port pinned; <see cref="Market"/> is the port the note hung at, and the
/// remaining members are the optional conditions under which it applies.
/// </summary>
public sealed record PlaceNote(
    string Market,
    string Note,
    string Place = "",                            // "" = None (any run)
    IReadOnlySet<string>? Character = null,       // null = Any
    IReadOnlySet<int>? Season = null,             // null = Any
    double? Latitude = null);                      // null = Any
