namespace BelveRo.App.Pages;

/// <summary>
/// One line in a dossier — the matter, the summary, the mood and a glyph.
/// </summary>
public sealed record DossierLine(string Label, string Text, string Tone, string Icon);
