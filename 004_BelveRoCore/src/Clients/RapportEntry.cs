namespace BelveRo.Core.Clients;

/// <summary>One beat in a relationship's history: when, what it's worth, in a human clause.</summary>
public sealed record RapportEntry(DateTime AtUtc, int Points, string What);
