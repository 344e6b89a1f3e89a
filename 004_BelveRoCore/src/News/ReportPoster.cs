/*
 * Stores a weekly report with its sections and its per-Guid fleet counts as JSON text, which is
 * parsed back on request.
 */
using System.Text.Json;

namespace BelveRo.Core.News;

/// <summary>A report's section: a title and its lines.</summary>
public sealed record ReportSection(string Title, List<string> Lines);

/// <summary>A stored weekly report, its sections and fleets kept as JSON.</summary>
public sealed class WeeklyReport
{
    public required string Week { get; set; }
    public DateTime AtUtc { get; set; }
    public required string Title { get; set; }

    /// <summary>
    /// Each call parses the text anew, so edits to the returned list never reach SectionsJson. The
    /// text "null" yields an empty list.
    /// </summary>
    public List<ReportSection> Sections() =>
        JsonSerializer.Deserialize<List<ReportSection>>(SectionsJson) ?? [];

    public Dictionary<Guid, int> Fleets() =>
        JsonSerializer.Deserialize<Dictionary<Guid, int>>(FleetsJson) ?? [];

    public string SectionsJson { get; set; } = "[]";
    public string FleetsJson { get; set; } = "{}";
}

public sealed record WhileLine(string Text, string Tone, string Kind);
