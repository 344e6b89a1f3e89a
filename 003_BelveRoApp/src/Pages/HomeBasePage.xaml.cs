/*
 * Holds one immutable caption and display-text pair for listing.
 */
namespace BelveRo.App.Pages;

/// <summary>
/// Record equality compares Label and Value by value.
/// </summary>
public sealed record HomeBaseRow(string Label, string Value);
