using BelveRo.Core.Cabin;

namespace BelveRo.Data;

/// <summary>One request the client made for a leg, with its name, result, reason and price, and whether
/// it is booked or can be.</summary>
public sealed record ServiceRow(
    CabinRequest Request, string Name, RequestResult Result, string Why,
    decimal ClientPays, bool Booked, bool CanBook);
