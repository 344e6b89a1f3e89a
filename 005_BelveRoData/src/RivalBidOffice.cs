/*
 * Immutable positional records carry offer details, answer outcomes and starter eligibility as
 * plain values, with only the value equality and deconstruction that records provide.
 */
using System;
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Fleet;

namespace BelveRo.Data;

/// <summary>One offer on the office desk - enough to render a card and route an answer.</summary>
public sealed record RivalOfferInfo(
    Guid Id, Guid ClientId, string ClientName, string ClientCompany, string OperatorName,
    double Percent, DateTime ExpiresUtc, double Loyalty, decimal MatchRebate,
    double SweetenPercent, decimal SweetenRebate, double SweetenLoyalty, double LetGoLoyalty,
    string? Firm = null, int People = 1);

/// <summary>
/// Pairs a completion flag with a message; two results are equal only when both values match.
/// </summary>
public sealed record RivalAnswerResult(bool Done, string Message);

/// <summary>
/// Offers is exposed as a read-only list, so holders cannot add or remove items through it.
/// </summary>
public sealed record StarterState(bool Eligible, string Why, IReadOnlyList<StarterOffer> Offers);
