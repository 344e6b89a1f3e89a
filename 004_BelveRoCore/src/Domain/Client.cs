/*
 * Holds one client: who they are, where they live and are now, their group and class, their trips
 * this year, what they intend next and who referred them. The profile travels as JSON in one column.
 */
namespace BelveRo.Core.Domain;

/// <summary>A person or household that books trips.</summary>
public sealed class Client : Entity
{
    public string ArchetypeId { get; set; } = "";
    public string? Company { get; set; }
    public string CurrentIcao { get; set; } = "";
    public ClientGroup Group { get; set; }
    public string HomeIcao { get; set; } = "";
    public DateTime? LastTripUtc { get; set; }
    public string Name { get; set; } = "";
    public AircraftClass PreferredClass { get; set; }
    public ClientProfile Profile { get; set; } = new();
    public string RegionId { get; set; } = "";
    public int TripYear { get; set; }
    public double TripsPerYear { get; set; }
    public int TripsThisYear { get; set; }
    public DateTime? LookingUntilUtc { get; set; }
    public Guid? UsualOperatorId { get; set; }
    public DateTime? WinBackUntilUtc { get; set; }
    public int BandShift { get; set; }
    public string? StatesJson { get; set; }
    public DateTime? AgendaThroughUtc { get; set; }
    public BelveRo.Core.Clients.ClientIntent Intent { get; set; }
    public Guid? IntentEntryId { get; set; }
    public string? IntentPlaceIcao { get; set; }
    public DateTime? IntentSinceUtc { get; set; }
    public Guid? IntentTripId { get; set; }
    public DateTime? IntentUntilUtc { get; set; }
    public Guid? ReferredById { get; set; }
    public Guid? ReferredForCompanyId { get; set; }
    public decimal SpentThisYear { get; set; }
    /// <summary>The firm the client works for, if any.</summary>
    public Guid? FirmId { get; set; }
    /// <summary>The client's household, kept as JSON; null until drawn.</summary>
    public BelveRo.Core.Clients.Household? Household { get; set; }
    /// <summary>The budget share life events set, and when the client's life was last drawn.</summary>
    public double LifeBudgetPercent { get; set; }
    public DateTime? LifeDrawnUtc { get; set; }
    /// <summary>When the client retired, if they have.</summary>
    public DateTime? RetiredUtc { get; set; }
}
