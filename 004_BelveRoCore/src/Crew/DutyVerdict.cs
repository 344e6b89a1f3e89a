/*
 * Reports whether a pilot can take a leg's duty; Fits is the shared passing verdict.
 */
namespace BelveRo.Core.Crew;

/// <summary>
/// Whether a pilot could fly a leg's duty, why not, and
/// <see cref="FreeFromUtc"/> when he would be free.
/// </summary>
public sealed record DutyVerdict(bool Ok, string? Why = null, DateTime? FreeFromUtc = null)
{
    public static DutyVerdict Fits { get; } = new(true);
}
