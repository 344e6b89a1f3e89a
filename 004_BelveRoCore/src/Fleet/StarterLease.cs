/*
 * Holds the starter-lease offer's defaults as settable properties that configuration can override,
 * and a record pairing a starter rating's catalog code and name with its fee.
 */
using System.Text.Json;
using BelveRo.Core.Domain;

namespace BelveRo.Core.Fleet;

/// <summary>The starter-lease offer's options.</summary>
public sealed class StarterLeaseOptions
{
    public string MaxClass { get; set; } = "Light";   // top of the class ladder
    public int MaxMinCrew { get; set; } = 1;          // single-pilot only
    public double StretchFromHoursPerWeek { get; set; } = 15; // single-pilot window
    public int TermYears { get; set; } = 7;           // the canon-standard lease term
    public int AgeYears { get; set; } = 8;            // how old a typical trainer is
    public double ConditionPercent { get; set; } = 85; // private ownership's careful class
    public int TrainingTermYears { get; set; } = 2;
}

/// <summary>A starter rating: its catalog code, display name and fee.</summary>
public sealed record StarterRating(string Code, string Name, decimal FeeUsd);
