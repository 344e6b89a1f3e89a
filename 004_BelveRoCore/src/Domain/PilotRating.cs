// The captain's ratings: the methods the firm has approved, kept as their
// own rows so legacy saves deserialize absent lists.
using System;

namespace BelveRo.Core.Domain;

/// <summary>One Codex method the firm has approved.</summary>
public sealed class PilotRating : Entity
{
    /// <summary>
    /// Ratings hang off the company, not a crew member: CompanyId is the only owner key, and Code
    /// is required so every row names its method.
    /// </summary>
    public Guid CompanyId { get; set; }

    /// <summary>The method's code.</summary>
    public required string Code { get; set; }

    /// <summary>When it was earned, for the pilot view's order.</summary>
    public DateTime EarnedUtc { get; set; }

    /// <summary>How it came to the card; shown beside the fee.</summary>
    public string Source { get; set; } = "";
}
