namespace BelveRo.Core.Inflight;

/// <summary>One span of service clock.</summary>
public sealed record ClockSpan(DateTime From, DateTime To);
