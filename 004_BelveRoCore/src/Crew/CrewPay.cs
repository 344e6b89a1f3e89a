namespace BelveRo.Core.Crew;

/// <summary>What a crew member costs, in USD — monthly and per day worked.</summary>
public sealed record CrewPay(decimal Monthly, decimal DayRate);
