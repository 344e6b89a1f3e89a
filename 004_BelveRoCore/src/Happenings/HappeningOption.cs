/*
 * Immutable record pairing a HappeningChoice with its label and effect strings.
 */
using BelveRo.Core.Domain;

namespace BelveRo.Core.Happenings;

public sealed record HappeningOption(HappeningChoice Choice, string Label, string Effect);
