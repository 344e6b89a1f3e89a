/*
 * Records pairing pieces of text with optional page, view, tip and URL targets.
 */
namespace BelveRo.App.Controls;

public sealed record LinkTarget(Type Page, string View, string Tip, string? Url = null);

public sealed record LinkPart(string Text, LinkTarget? Target);
