using BelveRo.Core.Domain;
using BelveRo.Core.Fleet;
using BelveRo.Core.Management;

namespace BelveRo.Data;

/// <summary>
/// A management agreement joined with everything the page shows — the owner's
/// name, the managed aircraft's type, registration, and where it is based.
/// </summary>
public sealed record ManagementRow(
    Guid Id,
    ManagementStatus Status,
    Guid ClientId,
    string OwnerName,
    string TypeName,
    string Registration,
    int YearBuilt,
    double AirframeHours,
    double ConditionPercent,
    string BaseIcao,
    Guid? AircraftId,
    decimal FeePerMonth,
    decimal SharePercent,
    double AllowanceHours,
    double AllowanceUsedHours,
    double MaxDaysAway,
    bool NoPets,
    DateTime? OfferExpiresUtc,
    DateTime? StartedUtc,
    DateTime? NextFeeUtc,
    NoticeBy NoticeBy,
    DateTime? EndsUtc,
    ManagementEnd End,
    DateTime? EndedUtc);

/// <summary>
/// What the Management page lays out.
/// </summary>
public sealed record ManagementView(IReadOnlyList<ManagementRow> Agreements);
