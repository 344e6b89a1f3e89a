namespace BelveRo.Data.Efb;

/// <summary>
/// The landing reading the tablet shows: sink rate beside the G the touchdown
/// pulled, with a word, a tone, the time it happened and a note.
/// </summary>
public sealed record EfbLanding(
    string Rate,
    string Word,
    string Tone,
    string G,
    string At,
    string Note);
