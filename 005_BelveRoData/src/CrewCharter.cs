/*
 * Records that carry a crew quote's figures and problems, work out whether it is clear and its
 * net, and hold a crew hand-over's outcome.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core;

namespace BelveRo.Data;

public sealed record CrewQuote(Guid TripId, IReadOnlyList<CrewPlanLeg> Legs, IReadOnlyList<string> Problems,
    decimal Price, decimal CrewPay, decimal Travel, decimal NightsAway, decimal Fuel, decimal Fees, decimal Maintenance,
    IReadOnlyList<string> Notes)
{
    /// <summary>
    /// Only problems affect this; notes never do.
    /// </summary>
    public bool Ok => Problems.Count == 0;

    /// <summary>What you keep once the crew are paid and the bills are in.</summary>
    public decimal Net => Price - CrewPay - Travel - NightsAway - Fuel - Fees - Maintenance;

    /// <summary>
    /// Set when the quote is created, or 0 if not set, rather than worked out from the cost fields.
    /// </summary>
    public decimal NetIfYouFly { get; init; }
}

public sealed record CrewHandOverResult(bool Ok, IReadOnlyList<string> Problems, string? Note = null, bool Gone = false);
