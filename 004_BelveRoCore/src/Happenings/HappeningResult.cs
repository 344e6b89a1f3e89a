/*
 * Immutable outcome record; Settlement and Taken default to null when omitted, so unset Taken
 * differs from false.
 */
using BelveRo.Core.Trips;

namespace BelveRo.Core.Happenings;

public sealed record HappeningResult(
    string Note,
    TripSettlement? Settlement = null,
    bool? Taken = null);
