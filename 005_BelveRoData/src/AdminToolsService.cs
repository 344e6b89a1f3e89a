/*
 * Records for reporting an old-jobs cleanup: a scope with a posted-before cutoff and category
 * flags, a row per job, and a report holding cleared and kept rows with summary text.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

public sealed record OldJobsScope(DateTime PostedBeforeUtc, bool Open = false, bool Taken = false, bool Players = false, bool Dated = false)
{
    /// <summary>
    /// True only when Open, Taken or Players is set; Dated alone leaves it false.
    /// </summary>
    public bool Any => Open || Taken || Players;
}

public sealed record OldJobRow(string Scope, string Kind, string Region, string Status, string? KeptBecause = null);

public sealed record OldJobsReport(bool Applied, IReadOnlyList<OldJobRow> Cleared, IReadOnlyList<OldJobRow> Kept, string Text);
