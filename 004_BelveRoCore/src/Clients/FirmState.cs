namespace BelveRo.Core.Clients;

/// <summary>
/// The operating state of one firm instance inside a market.
/// </summary>
/// <param name="Id">The record's identity, for updates.</param>
/// <param name="People">The people of the firm.</param>
/// <param name="MaxTravellers">The most travellers per trip the firm books.</param>
/// <param name="FoundedUtc">
/// When the firm was incorporated, or null when it is not known.
/// </param>
/// <param name="ParentId">The firm's parent, or null for none.</param>
/// <param name="Health">Whether the firm is growing, steady or struggling.</param>
/// <param name="HealthSinceUtc">When the current standing was taken, or null.</param>
/// <param name="Debt">What the firm owes.</param>
/// <param name="DebtUtc">
/// When the debt began, or null while the firm is clear.
/// </param>
/// <param name="TakeoverUtc">
/// When a takeover began, or null when none has.
/// </param>
/// <param name="InTalks">
/// Whether the firm is in talks, default false.
/// </param>
/// <param name="OpenAccount">
/// Whether the firm holds an open account, default false.
/// </param>
public sealed record FirmState(
    Guid Id,
    int People,
    int MaxTravellers,
    DateTime? FoundedUtc,
    Guid? ParentId,
    string Health,
    DateTime? HealthSinceUtc,
    double Debt = 0,
    DateTime? DebtUtc = null,
    DateTime? TakeoverUtc = null,
    bool InTalks = false,
    bool OpenAccount = false);

/// <summary>
/// The firms of one sector in one region, for a month.
/// </summary>
public sealed record FirmMarket(
    string RegionId,
    string Sector,
    IReadOnlyList<FirmState> Firms,
    DateTime MonthUtc);
