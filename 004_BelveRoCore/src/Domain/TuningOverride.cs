/*
 * One named decimal override with the UTC time it last changed. Unlike the other records it does
 * not derive from Entity.
 */
using System;

namespace BelveRo.Core.Domain
{
    /// <summary>
    /// One overridden tuning value (cue_2026.1): a number the Tuning console pinned
    /// for this dispatcher, read by the code that burns it.
    /// </summary>
    public sealed class TuningOverride
    {
        public required string Key { get; set; }
        public decimal Value { get; set; }
        public DateTime UpdatedUtc { get; set; }
    }
}
