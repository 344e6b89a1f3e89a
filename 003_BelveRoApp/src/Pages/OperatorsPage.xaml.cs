/*
 * Two immutable records hold row data, compared by value across all fields.
 */
namespace BelveRo.App.Pages;

public sealed record OperatorLine(string Text, string Detail, string Pill = "", string Tone = "Muted");
public sealed record OperatorBaseRow(string Icao, string Aircraft, string Note);
