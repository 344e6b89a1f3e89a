using System.Collections.Generic;

namespace BelveRo.Data.Efb;

/// <summary>
/// One in-flight system shaped for the tablet: a name, the state it's at in
/// simple words, a note, and whether it's live enough to touch.
///
/// Systems that can be put to a named state carry their choices, so the tablet
/// can lay the stops across the lever's travel and let the crew set any of them
/// with one press. A system without choices renders as a word and a chevron.
/// </summary>
public sealed record EfbMidFlight(
    string Id,
    string Label,
    string State,
    string Note,
    string Tone,
    string At,
    bool CanPress,
    string Confirm,
    /// <summary>
    /// The states the lever can be put in. Null on a system the tablet drives
    /// as a simple toggle rather than putting to a named state.
    /// </summary>
    IReadOnlyList<EfbChoice>? Choices = null,
    /// <summary>The lever's own reading, naming its current state.</summary>
    string? Target = null);
