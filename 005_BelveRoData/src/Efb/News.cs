/*
 * Immutable records carrying news lines the desk has already written. EfbNews wraps the lines with
 * a version, a sequence stamp and a note, and each EfbNewsLine holds its six strings exactly as
 * given.
 */
using System.Collections.Generic;

namespace BelveRo.Data.Efb;

// The world news the company's intelligence desk assembled, for Cockpit and Dispatch alike. The desk
// never reaches Data, so every line arrives already written: at/headline/detail, a tone the
// app maps to its HTML class, and where and why as the desk's cited grounds. Note is a lead the desk
// did not resolve, not a claim about the weather. An empty lines list with a present note is the
// honest quiet hour the desk's own copy names. V/Seq stamp which brief this grammar reads.
public sealed record EfbNews(int V, long Seq, IReadOnlyList<EfbNewsLine> Lines, string Note)
{
    /// <summary>
    /// Kind is computed rather than positional, so it is always "news" whatever the constructor
    /// receives, and it adds no field to the record's value equality.
    /// </summary>
    public string Kind => "news";
}

/// <summary>One line of the agency news file; <paramref name="At"/> "Northwest Local" for portal
/// leads that have no issue hour, otherwise the file's 24-hour issue or observation hour.</summary>
public sealed record EfbNewsLine(string At, string Headline, string Detail, string Tone, string Where, string Why);
