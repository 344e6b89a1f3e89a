/*
 * Holds a cabin check's pass or fail with text to show.
 */
namespace BelveRo.Core.Inflight;

public sealed record CabinAnswer(bool Ok, string Text);
