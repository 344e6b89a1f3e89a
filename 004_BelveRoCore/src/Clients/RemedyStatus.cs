/*
 * Two immutable records hold remedy-option and late-softening values, and a remedy's availability
 * is derived rather than stored.
 */
using System.Collections.Generic;

namespace BelveRo.Core.Clients
{
    public sealed record RemedyStatus(
        string Key,
        string Label,
        decimal? Usd,
        double SharePercent,
        string? Blocked,
        string Note,
        double? WithNoticePercent = null)
    {
        /// <summary>
        /// Computed on each read, so a copy made with Blocked set to null reports as available.
        /// </summary>
        public bool Available => Blocked == null;
    }

    public sealed record LateSoftening(double SharePercent, double Loyalty, IReadOnlyList<string> Lines, bool EarlyKept, bool Moved = false);
}
