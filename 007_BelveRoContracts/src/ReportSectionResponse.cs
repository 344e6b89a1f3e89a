/*
 * Holds one report section; record equality compares Lines by reference.
 */
namespace BelveRo.Contracts;

public sealed record ReportSectionResponse(string Title, IReadOnlyList<string> Lines);
