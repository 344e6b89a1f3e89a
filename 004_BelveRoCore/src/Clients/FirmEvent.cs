/*
 * Record equality compares Visits by list reference, so events with equal visit dates can differ.
 */
namespace BelveRo.Core.Clients;

/// <summary>
/// SharePercent and People default to zero, indistinguishable from an explicitly passed zero.
/// </summary>
public sealed record FirmEvent(
    FirmEventKind Kind,
    Guid Firm,
    string? Health = null,
    Guid? Other = null,
    Guid? Unit = null,
    DateTime? SignsUtc = null,
    IReadOnlyList<DateTime>? Visits = null,
    double SharePercent = 0,
    int People = 0);
