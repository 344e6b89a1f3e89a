namespace BelveRo.Core.Crew;

/// <summary>What a crew member costs, in USD — monthly and per day worked
/// (CrewCharter.md §3.9).</summary>
public sealed record CrewPay(decimal Monthly, decimal DayRate);
