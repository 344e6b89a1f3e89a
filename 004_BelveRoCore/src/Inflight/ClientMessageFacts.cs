/*
 * Immutable record of one message; the conclusion time and answer default to null.
 */
namespace BelveRo.Core.Inflight;

public sealed record ClientMessageFacts(
    Guid Id,
    string Title,
    bool Open,
    DateTime AnswerByUtc,
    string DefaultText,
    DateTime? ConcludedUtc = null,
    string? Answer = null);
