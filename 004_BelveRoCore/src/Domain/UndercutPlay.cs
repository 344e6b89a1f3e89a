/*
 * The persisted state of one price undercut against an operator for a client. It records the
 * market price, the operator's price and the offered price, the fee, the odds of winning and the
 * status. It also holds deadlines for the decision, for an optional sweetening window and for
 * honouring the deal. The links to a trip and an aircraft are optional.
 */
using System;
using BelveRo.Core.Clients;

namespace BelveRo.Core.Domain
{
    /// <summary>One attempt to win a client from an operator on price.</summary>
    public sealed class UndercutPlay : Entity
    {
        /// <summary>Denormalised so every query scoped to a company is one WHERE.</summary>
        public Guid CompanyId { get; set; }
        public UndercutKind Kind { get; set; }
        public Guid ClientId { get; set; }
        public Guid OperatorId { get; set; }
        public Guid? TripId { get; set; }
        public Guid? AircraftId { get; set; }
        public decimal MarketPrice { get; set; }
        public decimal OperatorPrice { get; set; }
        public decimal OfferedPrice { get; set; }
        public decimal Fee { get; set; }
        public double OddsPercent { get; set; }
        public UndercutStatus Status { get; set; }
        public DateTime DecidesUtc { get; set; }
        public DateTime? SweetenUntilUtc { get; set; }
        public DateTime? ResolvedUtc { get; set; }
        public double DiscountPercent { get; set; }
        public DateTime? HonourUntilUtc { get; set; }
        public string OperatorName { get; set; } = "";
        public string Summary { get; set; } = "";
        /// <summary>
        /// A new play starts at round 1, and OperatorName and Summary start as empty strings rather
        /// than null.
        /// </summary>
        public int Round { get; set; } = 1;
    }
}
