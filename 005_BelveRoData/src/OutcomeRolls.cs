/*
 * Supplies percentile rolls and a random generator, both shared by default and overridable by
 * subclasses.
 */
using System;

namespace BelveRo.Data;

/// <summary>
/// Random source for outcome resolution (d100 rolls, flat-test coin flips). Virtual members
/// so tests can subclass and inject deterministic values without touching global Random state.
/// </summary>
public class OutcomeRolls
{
    /// <summary>
    /// Returns 0 up to but never 100, since NextDouble stays below 1; it reads Random.Shared
    /// directly, not the Random property.
    /// </summary>
    public virtual double Percent() => Random.Shared.NextDouble() * 100;
    public virtual Random Random => Random.Shared;
}
