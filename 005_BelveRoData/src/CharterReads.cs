/*
 * Records for read-only quotes: the courses open to a crew member, each with the schools that run
 * it, and the cost and timing of moving a crew member between airports. Each quote lists its
 * problems, and Ok is true only when that list is empty.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;
using BelveRo.Core.Crew;

namespace BelveRo.Data;

/// <summary>A course on offer and the schools that run it.</summary>
public sealed record CourseQuote(CourseOffer Course, IReadOnlyList<CourseSchool> Schools);

/// <summary>
/// The courses open to one crew member, with any problems that keep them from training. Read only.
/// </summary>
public sealed record TrainingQuote(
    Guid                      CrewId,
    string                    Name,
    IReadOnlyList<CourseQuote> Courses,
    IReadOnlyList<string>     Problems)
{
    public bool Ok => Problems.Count == 0;
}

/// <summary>
/// A quote for moving one crew member from one airport to another: the distance, the cost, when
/// they set off and arrive, a summary, and any problems that stand in the way.
/// </summary>
public sealed record CrewTravelQuote(
    Guid                 CrewId,
    string               Name,
    string               FromIcao,
    string               ToIcao,
    double               Nm,
    decimal              Usd,
    DateTime             SetsOffUtc,
    DateTime             ArrivesUtc,
    string               Summary,
    IReadOnlyList<string> Problems)
{
    public bool Ok => Problems.Count == 0;

    /// <summary>
    /// Builds a quote that fails for one reason: the origin and summary are empty, the distance and
    /// cost are zero and both times are default, so callers should read Problems and not these
    /// fields.
    /// </summary>
    internal static CrewTravelQuote Refused(Guid id, string name, string to, string why)
        => new(id, name, "", to, 0, 0m, default, default, "", [why]);
}
