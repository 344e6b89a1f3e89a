/*
 * Records listing, per leg, which pilots are at the departure airport or riding along.
 */
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>Who is on the books: "there" / "riding" per leg.</summary>
public sealed record RiderRow(Guid CrewId, string Name, string AtIcao, bool There, bool Riding);

/// <summary>
/// Holds one leg's sequence number, route and seats together with its pilot rows.
/// </summary>
public sealed record LegRiders(
    Guid LegId, int Sequence, string FromIcao, string ToIcao, int Seats,
    IReadOnlyList<RiderRow> Pilots);
