/*
 * Pairs a comfort weight note's words with its factors.
 */
namespace BelveRo.Core.Reputation;

public sealed record ComfortWeightNote(string Words, ComfortFactor Factors);
