/*
 * What one catch-up pass hands back.
 */
namespace BelveRo.Data;

/// <summary>What a catch-up pass produced: the day's headlines and any service-level problem
/// (cached values stand when the refresh couldn't be had).</summary>
public sealed record CatchUpResult(IReadOnlyList<string> News, string? Problem);
