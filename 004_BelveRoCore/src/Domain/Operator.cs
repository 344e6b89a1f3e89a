/*
 * Holds the other charter operators of the world and their airframes: their base, cash, health,
 * trading window and the airframes they can rent out to a company.
 */
namespace BelveRo.Core.Domain;

/// <summary>A rival charter operator with its base, money and fleet.</summary>
public sealed class Operator : Entity
{
    /// <summary>The operator's airframes.</summary>
    public List<OperatorAircraft> Fleet { get; set; } = [];
    public string HomeIcao { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>The name folded to a key, unique among operators.</summary>
    public string NameKey { get; set; } = "";
    public string RegionId { get; set; } = "";
    public DateTime? BaseCheckedUtc { get; set; }
    public string? BaseFboId { get; set; }
    public double BaseGallonsPerDay { get; set; }
    public DateTime? BaseReviewUtc { get; set; }
    public double? BaseScore { get; set; }
    public DateTime? BasedUtc { get; set; }
    public DateTime? BookedThroughUtc { get; set; }
    public DateTime? BooksFromUtc { get; set; }
    public decimal Cash { get; set; }
    public int DaysInRed { get; set; }
    public DateTime? FoldedUtc { get; set; }
    public DateTime? FoundedUtc { get; set; }
    public BelveRo.Core.Operators.OperatorHealth Health { get; set; }
    public DateTime? LastTradeUtc { get; set; }
    public int StrugglingDays { get; set; }
    public double? UtilizationPercent { get; set; }
    public double WindowBlockHours { get; set; }
    public decimal WindowCosts { get; set; }
    public double WindowJobs { get; set; }
    public decimal WindowRevenue { get; set; }
    public DateTime? WindowUtc { get; set; }
    /// <summary>The operator it merged into, or the company that acquired it, and when.</summary>
    public Guid? MergedIntoId { get; set; }
    public DateTime? MergedUtc { get; set; }
    public Guid? AcquiredByCompanyId { get; set; }
    public DateTime? AcquiredUtc { get; set; }
}

/// <summary>One airframe of an operator, which a company may rent.</summary>
public sealed class OperatorAircraft : Entity
{
    public string LocationIcao { get; set; } = "";
    public Guid OperatorId { get; set; }
    public string Registration { get; set; } = "";
    public Guid? RentedByCompanyId { get; set; }
    public string TypeName { get; set; } = "";
    public double AirframeHours { get; set; }
    public decimal MonthlyCharge { get; set; }
    public DateTime? RentCheaperFromUtc { get; set; }
    public int YearBuilt { get; set; }
}
