/*
 * Another version's EfbCabinRow (forward and aft), moved here from EfbCabin.cs; EfbDebriefTypes.cs holds this version's.
 */

namespace BelveRo.Data.Efb;

/// <summary>One pair of cabins under the cab claim.</summary>
public sealed record EfbCabinRow(string Forward, string Aft);
