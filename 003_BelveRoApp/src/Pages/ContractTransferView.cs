/*
 * Two immutable records carry display strings and lists for contract rows and cards, with computed
 * flags that tell whether an offer, missed items, last month or month cells exist.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BelveRo.Sim;

namespace BelveRo.App.Pages;

/// <summary>
/// One row of the contracts table; a row with a non-empty offer shows it.
/// </summary>
public sealed record ContractChainRow(
    string Key,
    string Name,
    string Where,
    string Used,
    string Saved,
    string Level,
    string Terms,
    bool CanSign,
    string Blocked,
    string Offer)
{
    /// <summary>
    /// Offer is read through Length, so it must never be null.
    /// </summary>
    public bool HasOffer => Offer.Length > 0;
}

/// <summary>
/// A contract's card — its cells, then the month on screen with its tone, the missed
/// items beneath and the previous month's line.
/// </summary>
public sealed record ContractCardRow(
    string Title,
    string Renews,
    IReadOnlyList<FboCell> Cells,
    string Month,
    string MonthTone,
    IReadOnlyList<string> Missed,
    string LastMonth,
    IReadOnlyList<FboCell> MonthCells = null,
    string Note = "")
{
    /// <summary>
    /// Missed and LastMonth are read directly, so both must be non-null, unlike MonthCells.
    /// </summary>
    public bool HasMissed => Missed.Count > 0;
    public bool HasLastMonth => LastMonth.Length > 0;
    /// <summary>
    /// The property pattern yields false when MonthCells keeps its null default.
    /// </summary>
    public bool HasMonthCells => MonthCells is { Count: > 0 };
}
