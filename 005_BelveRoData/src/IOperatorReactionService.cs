using BelveRo.Core.Operators;

namespace BelveRo.Data;

/// <summary>How the Operators you manage are taking the news: the feeling they are carrying (Milestone XI-e), and "ask your Operator" - answering a question an Operator has
/// put to you, which sets their plan as they ask. Server-only. One view of one Operator's situation, which the host builds where its desk already is.
/// REST is offline-first: nothing here is decided without the host.</summary>
public interface IOperatorReactionService
{
    /// <summary>What your Operators are feeling and could ask about: one line for every open feeling an Operator you manage carries (pass any Operator's id), or one Operator's
    /// in full - the read-only detail and, when it can ask, the question. Newest first. P3: read-only, one free endpoint, not the paged shape.</summary>
    [Online(OnlineRun.Server, ReadOnly = true)]
    Task<IReadOnlyList<OperatorReactionView>> ReactionsAsync(Guid? operatorId = null,
        CancellationToken ct = default);

    /// <summary>Answer "ask your Operator": <c>Yes</c>, <c>No</c>, or <c>Defer</c> (with an optional wait in hours, as the desk defer chip's
    /// twelve hours). Every answer raises the standing question again next sim day if it still holds. Server-only: the host writes the
    /// thread and any decided consequence in one go; an honest "he cannot be reached" names what is missing.</summary>
    [Online(OnlineRun.Server)]
    Task<(bool Success, string Message)> AnswerAsync(Guid reactionId, string answer,
        CancellationToken ct = default);
}
