/*
 * Carries one aircraft's fleet-screen card as display-ready data: preformatted text, tone names,
 * percentages and the flags that enable each action.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using BelveRo.Data;
using BelveRo.Online;

namespace BelveRo.App.Pages;

/// <summary>
/// Only the first twelve parameters are required; the rest default to an owned aircraft with no
/// actions allowed, zero condition and unknown (null) fuel, so callers set only what applies.
/// </summary>
public sealed record FleetCard(
    string Registration,
    string TypeName,
    string Class,
    string Status,
    string StatusDetail,
    Type Page,
    string PageLabel,
    string Location,
    string Fuel,
    string FuelOrder,
    string Utilization,
    IReadOnlyList<SpecItem> Specs,
    Guid Id = default,
    string Condition = "",
    string Ownership = "",
    bool CanActivate = false,
    bool CanSell = false,
    bool CanReturn = false,
    bool CanBuyOut = false,
    string ReturnLabel = "Return lease",
    string LocationIcao = "",
    double ConditionPercent = 0,
    double? FuelPercent = null,
    string Tenure = "Owned",
    string TenureTone = "Good",
    string StatusTone = "Muted",
    string Hours = "",
    string Pax = "",
    bool IsWanted = false,
    string RentTag = "",
    string RentTagTone = "Muted",
    string RentOut = "",
    bool CanOfferForRent = false,
    string OfferLabel = "Offer for rent",
    bool CanStopOffering = false,
    bool CanTakeBack = false,
    CabinBlock? Cabin = null,
    string Squawks = "")
{
    /// <summary>
    /// Cabin defaults to null, so cards built without one report false.
    /// </summary>
    public bool HasCabin => Cabin is not null;
    /// <summary>
    /// Being required, every construction must also set Board in an object initializer, or it fails
    /// to compile.
    /// </summary>
    public required BoardRow Board { get; init; }
}
