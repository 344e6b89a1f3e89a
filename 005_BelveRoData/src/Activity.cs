using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;

namespace BelveRo.Data;

/// <summary>
/// One settled trip, as the activity screen reads it: the fare it produced
/// and what it cost to produce it.
/// </summary>
public sealed record TripFigures(
    Guid Id,
    DateTime SettledUtc,
    string Route,
    string Client,
    string Kind,
    TripOutcome Outcome,
    decimal Revenue,
    decimal Costs,
    decimal Net);

/// <summary>
/// The shape of the whole task: how many, how well, and the two ends.
/// </summary>
public sealed record TripSummary(
    int Count,
    int Shown,
    int Profitable,
    decimal AverageNet,
    TripFigures? Best,
    TripFigures? Worst);

/// <summary>
/// One point on the company's balance sheet — a moment to measure it at.
/// </summary>
public sealed record SheetPoint(
    DateTime AtUtc,
    bool IsNow,
    decimal Cash,
    decimal AircraftValue,
    decimal Deposits,
    decimal Loans,
    decimal Overdraft,
    decimal Assets,
    decimal Liabilities,
    decimal Equity,
    decimal CardBalances = 0m);
