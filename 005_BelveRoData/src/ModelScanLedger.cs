/*
 * Defines two immutable positional records with value equality: a proposed aircraft type with
 * optional sourced figures, and the result of reviewing a simulator model.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using BelveRo.Core.Domain;
using BelveRo.Core.ModelScans;
using BelveRo.Core.Pilot;

namespace BelveRo.Data;

/// <summary>A figure a type draft gives, with the kind of figure it is and where it was read.</summary>
public sealed record SourcedFigure(double Value, string Kind, string Source);

/// <summary>
/// Every figure after Sources defaults to null, so callers name only the figures they have;
/// UsedValueAgeYears is a plain double that defaults to 0 rather than null.
/// </summary>
public sealed record NewTypeDraft(
    string Name,
    AircraftClass? Class,
    string? Icao,
    string? ReferenceModel,
    string? InProduction,
    Powerplant Powerplant,
    int Engines,
    string TypeRating,
    SimModel Sim,
    string ModelName,
    string Sources,
    SourcedFigure? MinCrew = null,
    SourcedFigure? MaxPax = null,
    SourcedFigure? RangeNm = null,
    SourcedFigure? MaxCruiseKtas = null,
    SourcedFigure? CeilingFt = null,
    SourcedFigure? TakeoffFt = null,
    SourcedFigure? LandingFt = null,
    SourcedFigure? MtowLb = null,
    SourcedFigure? FuelCapacityUsGal = null,
    SourcedFigure? BasicOperatingWeightLb = null,
    SourcedFigure? MaxPayloadLb = null,
    SourcedFigure? MaxZeroFuelWeightLb = null,
    SourcedFigure? FirstDeliveryYear = null,
    SourcedFigure? NewPriceMillionsUsd = null,
    SourcedFigure? UsedValueUsd = null,
    double UsedValueAgeYears = 0,
    string? Note = null);

/// <summary>
/// Built from only Refusal and Message, Decision defaults to Approve and Warnings stays null, so
/// readers must handle a null list.
/// </summary>
public sealed record ModelReviewOutcome(
    string? Refusal,
    string? Message,
    ModelDecision Decision = ModelDecision.Matched,
    IReadOnlyList<string>? Warnings = null);
