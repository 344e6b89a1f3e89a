/*
 * Holds the company-owned or rented airframes and what hangs off them: installed cabin options and
 * parts, the listings on the used market and the rentals that bring an operator's airframe into
 * the fleet. The classes have no behaviour; the fleet, cabin and rental rules set their values.
 */
namespace BelveRo.Core.Domain;

/// <summary>One airframe in a company's fleet: where it is, its hours, wear, fuel and maintenance state.</summary>
public sealed class Aircraft : Entity
{
    /// <summary>The type this airframe is, loaded with it where asked.</summary>
    public AircraftType Type { get; set; } = null!;
    public Guid AircraftTypeId { get; set; }
    public double AirframeHours { get; set; }
    public Guid CompanyId { get; set; }
    public double ConditionPercent { get; set; }
    public int Cycles { get; set; }
    public DateTime? DeliveryDueUtc { get; set; }
    public double? FuelOnBoardGal { get; set; }
    public string? FuelOrderAirportIcao { get; set; }
    public string? FuelOrderFboId { get; set; }
    public double FuelOrderGal { get; set; }
    public DateTime? InFlightSinceUtc { get; set; }
    public DateTime? InMaintenanceUntilUtc { get; set; }
    public double LastEngineHours { get; set; }
    public DateTime? LastEngineUtc { get; set; }
    public double LastMajorHours { get; set; }
    public DateTime? LastMajorUtc { get; set; }
    public double LastMinorHours { get; set; }
    public DateTime? LastMinorUtc { get; set; }
    public string LocationIcao { get; set; } = "";
    public decimal MaintenanceReserve { get; set; }
    public string Registration { get; set; } = "";
    public AircraftTenure Tenure { get; set; }
    public DateTime? WearCheckedUtc { get; set; }
    public int YearBuilt { get; set; }
    public bool CleanWhenDue { get; set; }
    public bool ExecutiveLayout { get; set; }
    public int FlightsSinceClean { get; set; }
    public DateTime? RentOutCheckedUtc { get; set; }
    public decimal? RentOutHourlyRate { get; set; }
    public decimal RentalEarned { get; set; }
    public Guid? RentedFromAircraftId { get; set; }
    public double RentedOutHours { get; set; }
    public DateTime? RentedOutSinceUtc { get; set; }
    public string? RentedOutTo { get; set; }
    public DateTime? RentedOutUntilUtc { get; set; }
    public int? PayloadCapacityKg { get; set; }
    /// <summary>Where the airframe is parked, at which FBO and on which stand (JSON); null when not parked at one.</summary>
    public string? ParkedAtIcao { get; set; }
    public string? ParkedFboId { get; set; }
    public string? StandJson { get; set; }
    /// <summary>When to book a hangar overnight for it.</summary>
    public BelveRo.Core.Facilities.HangarOvernight HangarOvernight { get; set; }
    /// <summary>The management agreement it flies under, and the client whose aircraft it is.</summary>
    public Guid? ManagementId { get; set; }
    public Guid? ManagedForClientId { get; set; }
    /// <summary>What was paid for it, and when.</summary>
    public decimal? PaidUsd { get; set; }
    public DateTime? PaidUtc { get; set; }
    /// <summary>From when the resale guard counts the holding.</summary>
    public DateTime? GuardFromUtc { get; set; }

    /// <summary>Still being delivered to <see cref="LocationIcao"/> at <paramref name="nowUtc"/>.</summary>
    public bool IsOnItsWay(DateTime nowUtc) => DeliveryDueUtc is { } due && due > nowUtc;
}

/// <summary>A cabin option installed on one aircraft, with what was paid and when the next fee falls.</summary>
public sealed class AircraftOption : Entity
{
    public Guid AircraftId { get; set; }
    public Guid CompanyId { get; set; }
    public DateTime InstalledUtc { get; set; }
    public BelveRo.Core.Cabin.CabinItem Item { get; set; }
    public DateTime? NextFeeUtc { get; set; }
    public decimal PricePaid { get; set; }
    /// <summary>Whether the item's monthly plan is running (Wi-Fi); a stopped plan pays no fee.</summary>
    public bool PlanRunning { get; set; }
}

/// <summary>A part fitted to an aircraft, with its condition.</summary>
public sealed class AircraftPart
{
    public Guid Id { get; set; }
    public Guid? AircraftId { get; set; }
    public decimal Condition { get; set; }
    public decimal Conspicuity { get; set; }
    public DateTime? InstalledEpochUtc { get; set; }
    public string Item { get; set; } = "";
    public Guid JobTypeId { get; set; }
}

/// <summary>An airframe offered for sale on the used market.</summary>
public sealed class AircraftListing : Entity
{
    public double AirframeHours { get; set; }
    public decimal AskingPrice { get; set; }
    public double ConditionPercent { get; set; }
    public int Cycles { get; set; }
    public DateTime ExpiresUtc { get; set; }
    public DateTime ListedUtc { get; set; }
    public string LocationIcao { get; set; } = "";
    public string Registration { get; set; } = "";
    public string Seller { get; set; } = "";
    public string TypeName { get; set; } = "";
    public int YearBuilt { get; set; }
    public Guid? RentedByCompanyId { get; set; }
    public DateTime? SoldToOperatorUtc { get; set; }
}

/// <summary>A rental of an operator's airframe by a company: rates, deposit, what was paid and when it ended.</summary>
public sealed class AircraftRental : Entity
{
    public Guid AircraftId { get; set; }
    public Guid CompanyId { get; set; }
    public decimal DailyRate { get; set; }
    public decimal Deposit { get; set; }
    public DateTime? EndedUtc { get; set; }
    public string HomeIcao { get; set; } = "";
    public decimal HourlyRate { get; set; }
    public Guid OperatorAircraftId { get; set; }
    public Guid OperatorId { get; set; }
    public string OperatorName { get; set; } = "";
    public DateTime PaidThroughUtc { get; set; }
    public DateTime StartedUtc { get; set; }
    public Guid? ListingId { get; set; }
    public double DamagePoints { get; set; }
    public Guid? OwnerAircraftId { get; set; }
    public Guid? OwnerCompanyId { get; set; }
    public decimal Paid { get; set; }
    public DateTime? RecalledUtc { get; set; }
}
