namespace BelveRo.Core.Management;

/// <summary>
/// Everything a managed charter is judged against, in one place.
/// </summary>
/// <remarks>
/// The record lets the check be taken without a trip and without a database. A service can build it
/// over real repositories and a test can build it over doubles, and the decision is the same.
///
/// The clock is not an input here. The hours and days are totals that the caller has already measured.
/// </remarks>
public sealed record ManagedCharterCheck(
    double HoursUsed,
    double TripHours,
    double AllowanceHours,
    double DaysAway,
    bool PetAboard,
    bool NoPets,
    bool OverOwnerTrip,
    // The opt-ins an owner ticks on the trip.
    bool Checkride = false,
    bool Freelance = false,
    bool RentOut = false);
