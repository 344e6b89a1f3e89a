/*
 * Records one use of an FBO by a company: what was done, at what posted price, cost basis and
 * payment, and what a chain contract saved. It also records whether the use counted as kept, and
 * the handling fee with its waiver.
 */
namespace BelveRo.Core.Domain;

/// <summary>An FBO use at one airport (<c>docs/fbo-and-standing.md</c>).</summary>
public sealed class FboUse : Entity
{
    public Guid CompanyId { get; set; }
    /// <summary>
    /// Nullable, so a use can be logged without an aircraft.
    /// </summary>
    public Guid? AircraftId { get; set; }
    public required string AirportIcao { get; set; }
    /// <summary>
    /// FboId and ChainKey are string keys, not Guids.
    /// </summary>
    public required string FboId { get; set; }

    /// <summary>
    /// The chain of the FBO that served (<c>docs/fbo-and-standing.md</c>); null where none.
    /// </summary>
    public string? ChainKey { get; set; }
    public FboUseKind Kind { get; set; }

    /// <summary>When the use happened.</summary>
    public DateTime AtUtc { get; set; }

    /// <summary>
    /// The leg the use belongs to; null where there is none.
    /// </summary>
    public Guid? LegId { get; set; }

    /// <summary>Fuel gallons.</summary>
    public double Gallons { get; set; }

    /// <summary>The posted price (<c>docs/fbo-and-standing.md</c>).</summary>
    public decimal Posted { get; set; }

    /// <summary>The cost basis (<c>docs/maths.md</c>).</summary>
    public decimal CostBasis { get; set; }

    /// <summary>What was paid.</summary>
    public decimal Paid { get; set; }
    /// <summary>
    /// The chain contract in force, if any. Kept is null where the airport has no contract, so true
    /// and false speak only to uses made under one.
    /// </summary>
    public Guid? ContractId { get; set; }
    /// <summary>What the contract saved (<c>docs/maths.md</c>).</summary>
    public decimal Saved { get; set; }

    /// <summary>Whether the contract was kept (<c>docs/fbo-and-standing.md</c>); null when the
    /// airport has no contract.</summary>
    public bool? Kept { get; set; }

    /// <summary>Why the contract did not count (<c>docs/fbo-and-standing.md</c> →
    /// "What counts").</summary>
    public BelveRo.Core.Facilities.ContractExemption Exemption { get; set; }
    /// <summary>The handling due.</summary>
    public decimal HandlingDue { get; set; }

    /// <summary>Whether the handling was waived (<c>docs/fbo-and-standing.md</c>).</summary>
    public bool HandlingWaived { get; set; }
}
