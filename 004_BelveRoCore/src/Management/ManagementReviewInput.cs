namespace BelveRo.Core.Management;

/// <summary>The probation record a review is decided from — counted, so the same inputs decide the same way.</summary>
public sealed record ManagementReviewInput(
    int OwnerTrips,
    int SquawksOpenPastDays,
    bool Damage,
    decimal CharterNetToOwner);
