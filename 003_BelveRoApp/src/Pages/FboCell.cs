namespace BelveRo.App.Pages;

/// <summary>One fact cell on the FBO page card - its own label, its own value, and (where it
/// needs one) its own one-line note, so the grid replaces the single mixed comma line.</summary>
public sealed record FboCell(string Label, string Value, string Note = "", string Tone = "");
