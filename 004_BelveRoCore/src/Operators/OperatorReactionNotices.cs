using BelveRo.Core.Domain;

namespace BelveRo.Core.Operators;

/// <summary>The player-facing view of one notice.</summary>
public sealed record OperatorReactionView(
    Guid Id, Guid OperatorId, string OperatorName, string Kind, string Status,
    string? Text, DateTime StartsUtc, DateTime? UntilUtc, DateTime? ExpiresUtc,
    IReadOnlyList<OperatorReactionAnswer> Answers, DateTime? AnsweredUtc = null);

/// <summary>One prepared answer on a rival's notice.</summary>
public sealed record OperatorReactionAnswer(
    string Key, string Label, decimal Cost);
