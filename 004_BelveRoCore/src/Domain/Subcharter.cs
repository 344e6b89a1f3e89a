// A booked trip flown on another operator's aircraft.
using System;

namespace BelveRo.Core.Domain;

/// <summary>One trip lifted by another operator for the firm.</summary>
public sealed class Subcharter : Entity
{
    /// <summary>
    /// Company the lift is made for; operator and aircraft details are copied in as text beside
    /// their ids.
    /// </summary>
    public Guid CompanyId { get; set; }

    public Guid TripId { get; set; }

    public Guid? ClientId { get; set; }

    public Guid OperatorId { get; set; }

    public string OperatorName { get; set; } = "";

    public Guid OperatorAircraftId { get; set; }

    public string Registration { get; set; } = "";

    public string TypeName { get; set; } = "";

    /// <summary>
    /// Quote, Refunded, GoodwillOwed and GoodwillPaid are separate decimal amounts; owed and paid
    /// goodwill are kept as two fields rather than one balance.
    /// </summary>
    public decimal Quote { get; set; }

    public decimal Refunded { get; set; }

    public decimal GoodwillOwed { get; set; }

    public decimal GoodwillPaid { get; set; }

    public SubcharterStatus Status { get; set; }

    public DateTime ConfirmedUtc { get; set; }

    public DateTime SetsOffUtc { get; set; }

    public DateTime LastLandsUtc { get; set; }

    public DateTime? FailToldUtc { get; set; }

    /// <summary>
    /// Defaults to true, so a new row counts as told unless something sets it false.
    /// </summary>
    public bool Told { get; set; } = true;

    public double NoticeLoyalty { get; set; }

    public Guid? BookedAircraftId { get; set; }

    /// <summary>
    /// An int counter that starts at 0 on a new row.
    /// </summary>
    public int LegsLanded { get; set; }

    public DateTime? SettledUtc { get; set; }

    /// <summary>
    /// Seed and PlanJson default to empty strings rather than null.
    /// </summary>
    public string Seed { get; set; } = "";

    public string PlanJson { get; set; } = "";
}
