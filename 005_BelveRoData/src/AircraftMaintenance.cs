using BelveRo.Core.Maintenance;

using Microsoft.EntityFrameworkCore;

namespace BelveRo.Data;

/// <summary>One aircraft's maintenance position: inspections + jobs + blockers, in one object.</summary>
public sealed record AircraftMaintenance(
    Core.Domain.Aircraft Aircraft,
    IReadOnlyList<InspectionStatus> Inspections,
    IReadOnlyList<Core.Domain.Squawk> OpenSquawks,
    IReadOnlyList<string> FlyBlockers,
    IReadOnlyList<MaintenanceJob> Jobs,
    IReadOnlyList<Core.Domain.MaintenanceWork> History,
    bool AtShop);
