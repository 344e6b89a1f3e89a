using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.Tracking;

namespace BelveRo.Data;

/// <summary>Counts describing the installed airport database.</summary>
public sealed record AirportDatabaseInfo(
    int AirportCount,
    int RunwayCount,
    DateTime? LastImportUtc,
    int TowerCount = 0);
